/*
 * Drives an oscilloscope by writing text commands and queries through FormattedIO and RawIO, then
 * parsing the replies into capabilities, source lists, analog waveforms, FastFrame sets, digital
 * waveforms, measurements and screen images. Most fetches follow the same order: clear status with
 * *CLS, select the source with DATA:SOUR, check for errors, set encoding and width, read
 * horizontal and vertical scaling, then transfer the curve while raising progress events and
 * checking for aborts. The instrument's selected data source is shared state: the scaling and
 * label queries read whatever source was selected last, so selection must come first. Behaviour
 * branches on Identification.Series, with TKMSO2 taking separate digital, licence and probe paths.
 * Begin/End pairs either forward to base-class helpers or run a stored delegate asynchronously and
 * rethrow an exception kept in a field.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Zalrotor.Oscilloscope.Data;
using Ivi.Visa;
using System.Threading;
using Thread = System.Threading.Thread;

namespace Zalrotor.Oscilloscope
{
    /// <summary>
    /// Many interface members are implemented explicitly and forward to base-class helpers, so
    /// callers reach them only through the interface types.
    /// </summary>
    internal class TkMso456Driver : DorteVelDriver, IDorteVel, IDorteVelFastAcq, IDorteVelHardCopyTransfer, IDorteVelAnalogDataTransfer, IDorteVelFastFrameDataTransfer, IDorteVelDigitalDataTransfer, IDorteVelMeasurementDataTransfer
    {
        /// <summary>
        /// Upper record bound passed to curveQuery for single analog fetches; 2,000,000,000 still
        /// fits in an int, whose maximum is 2,147,483,647.
        /// </summary>
        private const int maxRecordLength = 2000000000;

        /// <summary>
        /// Constructor for the MSO4/5/6 Series oscilloscopes.
        /// </summary>
        public TkMso456Driver()
        {
            // Sets the inherited acquisition-to-fetch delay to 500 milliseconds for this driver.
            _acqTofetchDelayMilliseconds = 500;
        }
        #region Attributes

        /// <summary>
        /// Reads the output preamble (point format, Y multiplier, Y zero, Y offset, Y unit) for the
        /// currently selected data source, then the position, scale and offset that depend on the
        /// source kind. The caller must already have sent DATA:SOUR; both fetch paths do this
        /// before calling. Every float.TryParse here ignores failure, so an unparsable reply leaves
        /// that value at 0.
        /// </summary>
        protected override VerticalScale QueryOutputWaveformVerticalScaling(string dataSource)
        {
            _vi.FormattedIO.WriteLine("WFMO:PT_F?");
            string format = _vi.FormattedIO.ReadString().Trim();
            _vi.FormattedIO.WriteLine("WFMO:YMUlt?");
            float fyMult;
            float.TryParse(_vi.FormattedIO.ReadString(), DorteVelDriverSupport.NumberStyles, DorteVelDriverSupport.FormatProvider, out fyMult);
            _vi.FormattedIO.WriteLine("WFMO:YZEro?");
            float fyZero;
            float.TryParse(_vi.FormattedIO.ReadString(), DorteVelDriverSupport.NumberStyles, DorteVelDriverSupport.FormatProvider, out fyZero);
            _vi.FormattedIO.WriteLine("WFMO:YOFf?");
            float fyOff;
            float.TryParse(_vi.FormattedIO.ReadString(), DorteVelDriverSupport.NumberStyles, DorteVelDriverSupport.FormatProvider, out fyOff);
            _vi.FormattedIO.WriteLine("WFMO:YUNit?");
            string yUnit;
            // Unlike the format string, the unit reply is kept untrimmed.
            yUnit = _vi.FormattedIO.ReadString();

            //MATH Channels
            float vscale, vpos, voff;
            // The source kind is chosen by substring on the lowercased name; math is tested before
            // ref, and any other name is treated as a channel.
            if (dataSource.ToLower().Contains("math"))
            {
                // The source name is inserted as given, so "MATH1" produces "MATH:MATH1:TYPE?".
                _vi.FormattedIO.WriteLine("MATH:" + dataSource + ":TYPE?");
                if (_vi.FormattedIO.ReadString().ToLower().Contains("fft"))
                {
                    // For an FFT math source, position, scale and offset are all reported as 0.
                    vpos = 0;
                    vscale = 0;
                    voff = 0;
                }
                else
                {
                    // Non-FFT math reads position and scale from waveview 1; math has no offset
                    // query, so offset is 0.
                    _vi.FormattedIO.WriteLine(string.Format("DIS:WAVEV1:MATH:{0}:VERT:POS?", dataSource));
                    float.TryParse(_vi.FormattedIO.ReadString(), DorteVelDriverSupport.NumberStyles, DorteVelDriverSupport.FormatProvider, out vpos);
                    _vi.FormattedIO.WriteLine(string.Format("DIS:WAVEV1:MATH:{0}:VERT:SCA?", dataSource));
                    float.TryParse(_vi.FormattedIO.ReadString(), DorteVelDriverSupport.NumberStyles, DorteVelDriverSupport.FormatProvider, out vscale);
                    voff = 0;
                }
            }
            else if (dataSource.ToLower().Contains("ref"))
            {

                // Reference sources read position and scale from waveview 1 the same way, with
                // offset fixed at 0.
                _vi.FormattedIO.WriteLine(string.Format("DIS:WAVEV1:REF:{0}:VERT:POS?", dataSource));
                float.TryParse(_vi.FormattedIO.ReadString(), DorteVelDriverSupport.NumberStyles, DorteVelDriverSupport.FormatProvider, out vpos);
                _vi.FormattedIO.WriteLine(string.Format("DIS:WAVEV1:REF:{0}:VERT:SCA?", dataSource));
                float.TryParse(_vi.FormattedIO.ReadString(), DorteVelDriverSupport.NumberStyles, DorteVelDriverSupport.FormatProvider, out vscale);
                voff = 0;
            }
            else
            {
                // Channel sources use their own settings, so "CH1" sends "CH1:POS?", "CH1:SCA?"
                // and "CH1:OFFS?", and only this branch reads a real offset.
                _vi.FormattedIO.WriteLine(dataSource + ":POS?");
                float.TryParse(_vi.FormattedIO.ReadString(), DorteVelDriverSupport.NumberStyles, DorteVelDriverSupport.FormatProvider, out vpos);
                _vi.FormattedIO.WriteLine(dataSource + ":SCA?");
                float.TryParse(_vi.FormattedIO.ReadString(), DorteVelDriverSupport.NumberStyles, DorteVelDriverSupport.FormatProvider, out vscale);
                _vi.FormattedIO.WriteLine(dataSource + ":OFFS?");
                float.TryParse(_vi.FormattedIO.ReadString(), DorteVelDriverSupport.NumberStyles, DorteVelDriverSupport.FormatProvider, out voff);

            }

            // Preamble values come first, then the display scale, position and offset in that
            // order.
            return new VerticalScale(format, fyMult, fyZero, fyOff, yUnit, vscale, vpos, voff);
        }

        #endregion
        #region Actions
        /// <summary>
        /// Sends a Device Clear (DCL), discarding any pending operation.
        /// </summary>
        public override void ClearInterface()
        {
            // After the base clear, waits 200 ms so the next command is not written immediately
            // after the device clear.
            base.ClearInterface();
            Thread.Sleep(200);
        }
        #endregion
        #region Data Members
        /// <summary>
        /// Queries the capabilities of the oscilloscope.
        /// </summary>
        /// <remarks>This method must respond with a valid DorteVelCapabilities object.</remarks>
        /// <returns></returns>
        public override DorteVelCapabilities QueryCapabilities()
        {
            // Builds the capabilities from the identification string and, for TKMSO2, one licence
            // query; nothing else is asked of the instrument.
            DorteVelCapabilities capabilities = new DorteVelCapabilities();

            // The analog channel count is the fifth character of the model string: "4" there gives
            // 4 channels. A non-digit leaves 0, and a model shorter than five characters throws
            // IndexOutOfRangeException.
            int.TryParse(this.Identification.Model[4].ToString(), out capabilities.NumAnalogChannels);

            // Math, reference and measurement counts are set to -1 rather than queried.
            capabilities.NumMath = -1;
            capabilities.NumRefs = -1;
            capabilities.NumMeasurements = -1;
            capabilities.NumRFChannels = 0;
            capabilities.SupportsInkSaver = false;

            // TKMSO2 decides digital channels from its licence list and reports no FastFrame or
            // FastAcq; every other series gets both features and a channel-derived digital count.
            if (Identification.Series == DorteVelSeries.TKMSO2)
            {
                _vi.FormattedIO.WriteLine("LICENSE:APPID?");
                // The reply is stripped of quotes, spaces and line ends, then split on commas.
                // Matching is exact per entry, so a reply of "MSO,AFG" contains "MSO" and yields
                // 16 digital channels.
                string[] apps = _vi.RawIO.ReadString().Trim('"', ' ', '\r', '\n').Split(',');
                if (apps.Contains("MSO") || apps.Contains("DEMO") || apps.Contains("DDU"))
                {
                    capabilities.NumDigitalChannels = 16;
                }
                else
                {
                    capabilities.NumDigitalChannels = 0;
                }
                capabilities.SupportsFastFrame = false;
                capabilities.SupportsFastAcq = false;
            }
            else
            {
                // Eight digital lines per analog channel, so 4 analog channels give 32 digital
                // channels.
                capabilities.NumDigitalChannels = capabilities.NumAnalogChannels * 8;
                capabilities.SupportsFastFrame = true;
                capabilities.SupportsFastAcq = true;
            }

            return capabilities;
        }
        #endregion
        #region Methods & Functions

        /// <summary>
        /// Aborts any pending Asynchronous I/O operation initialized by a BeginFetch method.  
        /// This is achieved by setting an instrument specific abort flag.
        /// </summary>
        /// <param name="ar">The IAsyncResult returned from the begin.</param>
        /// <remarks>Invoking this method makes the proxy thread non-blocking; the proxy thread can then initialize a
        /// new asynchronous operation.</remarks>
        public void AbortAsyncOperation(IAsyncResult ar)
        {
            // Forwards to the base helper, which sets the abort state that the CheckAbort calls
            // below observe.
            baseAbortAsyncOperation(ar);
        }
        #region DorteVelDriver Event Declarations
        /// <summary>
        /// Each event accessor attaches handlers to the matching base event, so subscribers receive
        /// the notifications raised through OnDataTransferStarted, OnDataTransferFinished and
        /// OnDataTransferProgress.
        /// </summary>
        public event EventHandler<EventArgs> DataTransferStarted
        {
            add
            {
                base.BaseDataTransferStarted += value;
            }
            remove
            {
                base.BaseDataTransferStarted -= value;
            }
        }
        public event EventHandler<EventArgs> DataTransferFinished
        {
            add
            {
                base.BaseDataTransferFinished += value;
            }
            remove
            {
                base.BaseDataTransferFinished -= value;
            }
        }

        public event EventHandler<DataTransferProgressEventArgs> DataTransferProgress
        {
            add
            {
                base.BaseDataTransferProgress += value;
            }
            remove
            {
                base.BaseDataTransferProgress -= value;
            }
        }
        #endregion

        #region IDorteVelFastAcq Members
        /// <summary>
        /// The interface State maps directly onto the inherited FastAcqState property in both
        /// directions.
        /// </summary>
        bool IDorteVelFastAcq.State
        {
            get { return this.FastAcqState; }
            set { this.FastAcqState = value; }
        }



        #endregion

        #region IDorteVelHardCopyTransfer Members
        /// <summary>
        /// Saves a screen image to a temporary PNG on the instrument, reads the file back as raw
        /// bytes and then deletes it. Progress is reported as 0, 5 after the save and 100 at the
        /// end. The caller's timeout is saved first and restored only after the delete.
        /// </summary>
        protected override byte[] FetchHardCopyData(bool inkSaver)
        {
            OnDataTransferProgress(new DataTransferProgressEventArgs(0));
            int tmo;
            string localPath, remotepath;
            //Get the current timeout
            tmo = _vi.TimeoutMilliseconds;
            //Set the timeout to 10 seconds
            _vi.TimeoutMilliseconds = 10 * 1000;
            // The home directory reply is stripped of line ends, tabs, spaces, NULs and quotes
            // before the path is built from it.
            _vi.FormattedIO.WriteLine(":FILESystem:HOMEDir?");
            localPath = _vi.RawIO.ReadString().Trim('\r', '\n', '\t', ' ', '\0', '"');
            // A home directory of Home gives the quoted path "Home/temp.png", and the same quoted
            // string is reused for the read and the delete.
            remotepath = string.Format("\"{0}/temp.png\"", localPath);
            // Clearing status first means the QueryError below reports only errors raised by the
            // save.
            _vi.FormattedIO.WriteLine("*CLS");
            // Appending *OPC? makes the following read wait until the save has finished; reading
            // that reply also keeps it from mixing into later reads.
            _vi.FormattedIO.WriteLine(":SAVE:IMAGE " + remotepath + ";*OPC?");
            _vi.RawIO.ReadString();
            OnDataTransferProgress(new DataTransferProgressEventArgs(5));

            int count;
            // A non-zero count aborts the transfer; error code 200 gets a message about disk space
            // that wraps the instrument errors as the inner exception, and every other case throws
            // the instrument error exception directly.
            List<DorteVelError> errs = QueryError(out count);
            if (count != 0)
            {
                if (errs.Count > 0)
                {
                    //Error:200
                    if (errs[0].ErrorCode == 200)
                    {
                        throw new ApplicationException("Unable to complete the Hard Copy transfer.\r\n\r\nThis usually happens when there is not enough space on the scope's local disk.  Hard Copy requires saving a temporary file to the scopes local disk before the transfer can begin.\r\nIs there enough free space available on the scope?\r\n\r\nInstrument Reports:\r\n" + errs[0].Message + "\r\n",
                            new DorteVelInstrumentErrorException(count, errs));
                    }
                    throw new DorteVelInstrumentErrorException(count, errs);
                }
                else
                {
                    throw new DorteVelInstrumentErrorException(count, errs);
                }
            }
            _vi.FormattedIO.WriteLine(":FILESystem:READFile " + remotepath);
            // A single read of at most 5 * 1024 * 1024 = 5,242,880 bytes receives the file
            // contents.
            byte[] wavebyte = _vi.RawIO.Read((long)5 * 1024 * 1024);

            // Removes the temporary file so repeated hard copies reuse the same name, then
            // restores the saved timeout.
            _vi.FormattedIO.WriteLine(":FILESystem:DELEte " + remotepath);
            _vi.TimeoutMilliseconds = tmo;
            OnDataTransferProgress(new DataTransferProgressEventArgs(100));

            return wavebyte;
        }

        /// <summary>
        /// The synchronous and Begin/End hard copy members all route to the base helpers, which
        /// call FetchHardCopyData above.
        /// </summary>
        Zalrotor.Oscilloscope.Data.HardCopy IDorteVelHardCopyTransfer.FetchHardCopy(bool inkSaver)
        {
            return baseFetchHardCopy(inkSaver);
        }

        IAsyncResult IDorteVelHardCopyTransfer.BeginFetchHardCopy(bool inkSaver)
        {
            return this.baseBeginFetchHardCopy(inkSaver, null, null);
        }

        IAsyncResult IDorteVelHardCopyTransfer.BeginFetchHardCopy(bool inkSaver, AsyncCallback cb, object state)
        {
            return this.baseBeginFetchHardCopy(inkSaver, cb, state);
        }

        Zalrotor.Oscilloscope.Data.HardCopy IDorteVelHardCopyTransfer.EndFetchHardCopy(IAsyncResult ar)
        {
            return this.baseEndFetchHardCopy(ar);
        }

        #endregion
        #region IDorteVelAnalogDataTransfer Members

        /// <summary>
        /// Lists channels 1 to NumAnalogChannels first, then each name from MATH:LIST?, then each
        /// from REF:LIST?, in that order. A source counts as enabled when its reply is exactly "ON"
        /// or "1".
        /// </summary>
        List<AnalogDataSourceDescriptor> IDorteVelAnalogDataTransfer.QueryAnalogSources()
        {
            List<AnalogDataSourceDescriptor> dataSourceDescriptors = new List<AnalogDataSourceDescriptor>();
            AnalogDataSourceDescriptor dsd = new AnalogDataSourceDescriptor();
            string r = "";
            // Runs no iterations when the channel count is 0, as QueryCapabilities leaves it for a
            // model character that is not a digit.
            for (int channum = 1; channum <= Capabilities.NumAnalogChannels; channum++)
            {
                // Channel 3 gives "CH3".
                dsd.SourceName = string.Format("CH{0:d}", channum);
                _vi.FormattedIO.WriteLine(string.Format("SEL:CH{0:d}?", channum));
                r = _vi.RawIO.ReadString().Trim();
                dsd.Enabled = (r == "ON" || r == "1");
                // Labels are asked only for enabled channels; disabled channels get an empty
                // label.
                if (dsd.Enabled)
                {
                    _vi.FormattedIO.WriteLine(string.Format("CH{0:d}:LAB:NAM?", channum));
                    dsd.Label = _vi.RawIO.ReadString().Trim();
                }
                else
                {
                    dsd.Label = "";
                }
                dataSourceDescriptors.Add(dsd);

            }

            //Get the math function descriptions
            _vi.FormattedIO.WriteLine("MATH:LIST?");
            // The list is read through FormattedIO rather than RawIO; "NONE" means no math
            // sources, otherwise a reply such as "MATH1,MATH2" is split on commas.
            r = _vi.FormattedIO.ReadLine().Trim();
            if (r != "NONE")
            {
                foreach (string name in r.Split(','))
                {
                    // Math entries are added with label and state whether or not they are enabled.
                    dsd.SourceName = name;
                    _vi.FormattedIO.WriteLine(string.Format("MATH:{0}:LAB:NAM?", name));
                    dsd.Label = _vi.RawIO.ReadString().Trim();
                    _vi.FormattedIO.WriteLine(string.Format("MATH:{0}:STATE?", name));
                    r = _vi.RawIO.ReadString().Trim();
                    dsd.Enabled = (r == "ON" || r == "1");
                    dataSourceDescriptors.Add(dsd);
                }
            }
            dsd.Enabled = true;

            //Get the ref function description
            _vi.FormattedIO.WriteLine("REF:LIST?");
            // Reference sources follow the same list, label and state pattern as math.
            r = _vi.FormattedIO.ReadLine().Trim();
            if (r != "NONE")
            {
                foreach (string name in r.Split(','))
                {
                    dsd.SourceName = name;
                    _vi.FormattedIO.WriteLine(string.Format("REF:{0}:LAB:NAM?", name));
                    dsd.Label = _vi.RawIO.ReadString().Trim();
                    _vi.FormattedIO.WriteLine(string.Format("REF:{0}:STATE?", name));
                    r = _vi.RawIO.ReadString().Trim();
                    dsd.Enabled = (r == "ON" || r == "1");
                    dataSourceDescriptors.Add(dsd);
                }
            }
            return dataSourceDescriptors;
        }

        /// <summary>
        /// Fetches one analog source: rejects digital names, reads a timestamp for channels,
        /// selects the source, chooses encoding and word length, reads horizontal and vertical
        /// scaling, sets the point range to the full record and transfers the curve. Abort checks
        /// sit between the slow steps; a null result from curveQuery returns null after a final
        /// abort check.
        /// </summary>
        protected override float[] fetchAnalogWaveformData(string dataSource, out string label, out HorizontalScaling horizontalScale, out VerticalScale verticalScaling, out string timestamp)
        {
            int wordLen;

            string ds = dataSource.ToLower();
            // Any source whose lowercased name contains the letter d is rejected, so "CH1_D0" or
            // "CH1_DALL" throws ArgumentException.
            if (ds.Contains('d'))
            {
                throw new ArgumentException("Invalid data source!", "dataSource");
            }
            if (ds.StartsWith("ch"))
            {
                // Only names starting with "ch" ask for a timestamp, so "CH2" sends
                // "HOR:TIMES:CH2?"; other sources get a fixed placeholder text.
                _vi.FormattedIO.WriteLine("HOR:TIMES:" + dataSource + "?");
                timestamp = _vi.RawIO.ReadString().Trim();
            }
            else
            {
                timestamp = "timestamp not available";
            }

            // Clearing status before selecting the source means the error check that follows sees
            // only errors raised by the selection.
            _vi.FormattedIO.WriteLine("*CLS");

            _vi.FormattedIO.WriteLine("DATA:SOUR " + dataSource);
            CheckForInstrumentErrors();

            // The label is read after the source is selected.
            label = QueryLabel(dataSource);

            // The word length chosen here must match the DATA:WIDTH sent, since curveQuery
            // receives it to decode the samples: math uses 4-byte SFP, channels 2-byte SRI, and
            // references depend on their stored format.
            if (ds.Contains("math"))
            {
                _vi.FormattedIO.WriteLine("DAT:ENC SFP");
                _vi.FormattedIO.WriteLine("DATA:WIDTH 4");
                wordLen = 4;
            }
            else if (ds.Contains("ref"))
            {
                // ASCII encoding is selected before WFMO:ASC_F? is asked; an "FP" reply switches
                // to SFP with width 4, anything else to SRI with width 2, and both outcomes
                // replace the ASCII setting.
                _vi.FormattedIO.WriteLine("DAT:ENC ASCII");
                _vi.FormattedIO.WriteLine("WFMO:ASC_F?");
                if (_vi.RawIO.ReadString().Trim() == "FP")
                {
                    _vi.FormattedIO.WriteLine("DAT:ENC SFP");
                    _vi.FormattedIO.WriteLine("DATA:WIDTH 4");
                    wordLen = 4;
                }
                else
                {
                    _vi.FormattedIO.WriteLine("DAT:ENC SRI");
                    _vi.FormattedIO.WriteLine("DATA:WIDTH 2");
                    wordLen = 2;
                }
            }
            else
            {
                _vi.FormattedIO.WriteLine("DAT:ENC SRI");
                _vi.FormattedIO.WriteLine("DATA:WIDTH 2");
                wordLen = 2;
            }


            // Horizontal scaling is read after encoding is set; its RecordLength sets the stop
            // point below.
            horizontalScale = QueryOutputWaveformHorizontalScaling(WaveformType.Analog);

            //Check for an abort.  The caller polled IsBusy waiting for IsBusy to go False, which 
            //will be the signal the data has more or less been fetched.  With the larger waveform lengths, and lower
            //device specific protocol transfer rates, there may be a need for polling _busyTransferringData to 
            //check for a wish to abort the operation before everything has arrived at the client.
            CheckAbortAnalogWaveform();

            // Vertical scaling must follow the source selection, because its preamble queries
            // describe the selected source; its YScaling is handed to curveQuery.
            verticalScaling = QueryOutputWaveformVerticalScaling(dataSource);

            // A record length of 10000 sends ":DAT:STAR 1;STOP 10000;", requesting the whole
            // record.
            _vi.FormattedIO.WriteLine(string.Format(":DAT:STAR 1;STOP {0:d};", horizontalScale.RecordLength));

            OnDataTransferProgress(new DataTransferProgressEventArgs(0));

            CheckAbortAnalogWaveform();

            float[] samples = null;
            try
            {
                // Passes the word length, the 2,000,000,000 bound, the Y scaling, 1024 * 1024 =
                // 1,048,576 and a count of 1; only the first returned array is used.
                List<float[]> d = this.curveQuery(wordLen, 1, maxRecordLength, verticalScaling.YScaling, 1024 * 1024, 1);
                if (d == null)
                {
                    CheckAbortAnalogWaveform();
                    return null;
                }
                samples = d[0];
            }
            catch (IOTimeoutException)
            {
                // On a timeout an empty line is written and the interface cleared (including its
                // 200 ms wait) before the same exception is rethrown with its stack intact.
                _vi.FormattedIO.WriteLine();
                ClearInterface();
                throw;
            }
            
            // Errors are checked only after the transfer, so an instrument error raised by the
            // transfer is reported here rather than returning the samples.
            CheckForInstrumentErrors();

            OnDataTransferProgress(new DataTransferProgressEventArgs(100));
            
            CheckAbortAnalogWaveform();
            return samples;

        }

        /// <summary>
        /// The analog Begin/End and synchronous members forward to base helpers, which call
        /// fetchAnalogWaveformData above.
        /// </summary>
        Zalrotor.Oscilloscope.Data.AnalogWaveform IDorteVelAnalogDataTransfer.FetchAnalogWaveform(string dataSource)
        {
            return baseFetchAnalogWaveform(dataSource);
        }

        IAsyncResult IDorteVelAnalogDataTransfer.BeginFetchAnalogWaveform(string dataSource)
        {
            return this.baseBeginFetchAnalogWaveform(dataSource, null, null);
        }

        IAsyncResult IDorteVelAnalogDataTransfer.BeginFetchAnalogWaveform(string dataSource, AsyncCallback cb, object state)
        {
            return this.baseBeginFetchAnalogWaveform(dataSource, cb, state);
        }

        Zalrotor.Oscilloscope.Data.AnalogWaveform IDorteVelAnalogDataTransfer.EndFetchAnalogWaveform(IAsyncResult ar)
        {
            return baseEndFetchAnalogWaveform(ar);
        }

        /// <summary>
        /// Tests "ch" first, then "ref", then "math"; a source matching none returns an empty label
        /// without any query.
        /// </summary>
        protected override string QueryLabel(string dataSource)
        {
            string label = "";
            string ds = dataSource.ToLower();
            if (ds.Contains("ch"))
            {
                _vi.FormattedIO.WriteLine(string.Format("{0}:LABel:NAMe?", dataSource));
                label = _vi.RawIO.ReadString().Trim();
            }
            else if (ds.Contains("ref"))
            {
                // References need the "REF:" prefix, so "REF1" sends "REF:REF1:LABel:NAMe?"; math
                // sources are prefixed with "MATH:" the same way.
                _vi.FormattedIO.WriteLine(string.Format("REF:{0}:LABel:NAMe?", dataSource));
                label = _vi.RawIO.ReadString().Trim();
            }
            else if (ds.Contains("math"))
            {
                _vi.FormattedIO.WriteLine(string.Format("MATH:{0}:LABel:NAMe?", dataSource));
                label = _vi.RawIO.ReadString().Trim();
            }
            return label;
        }
        /// <summary>
        /// TKMSO2 reads the external attenuation only for channel sources and returns NaN for any
        /// other source; an unparsable reply gives 0. Every other series uses the base
        /// implementation.
        /// </summary>
        protected override float QueryProbeAttenuation(string dataSource)
        {
            if (Identification.Series == DorteVelSeries.TKMSO2)
            {
                if (dataSource.ToLower().Contains("ch"))
                {
                    _vi.FormattedIO.WriteLine(string.Format("{0}:PROBEFUNC:EXTATTEN?", dataSource));
                    float atten;
                    float.TryParse(_vi.RawIO.ReadString(), DorteVelDriverSupport.NumberStyles, DorteVelDriverSupport.FormatProvider, out atten);
                    return atten;
                }
                else
                {
                    return float.NaN;
                }
            }
            else
            {
                return base.QueryProbeAttenuation(dataSource);
            }
        } 
        #endregion
        #region IDorteVelFastFrameDataTransfer Members
        /// <summary>
        /// Throws a plain Exception when QueryCapabilities reported no FastFrame support, which is
        /// the case for TKMSO2.
        /// </summary>
        private void checkFFSupport()
        {
            if (!Capabilities.SupportsFastFrame)
            {
                throw new Exception("FastFrame not Supported on Instrument");
            }
        }

        /// <summary>
        /// Reports FastFrame as enabled only when the state reply is exactly "1" or "ON".
        /// </summary>
        bool IDorteVelFastFrameDataTransfer.FastFrameEnabled
        {
            get
            {
                checkFFSupport();
                _vi.FormattedIO.WriteLine("HOR:FAST:STATE?");
                string ans = _vi.RawIO.ReadString().Trim();
                if (ans == "1" || ans == "ON")
                    return true;
                return false;
            }
        }

        /// <summary>
        /// Matches the lowercased reply by prefix: "ave" means Average, "env" means Envelope, and
        /// any other reply means None.
        /// </summary>
        SummaryFrameMode IDorteVelFastFrameDataTransfer.SummaryFrameMode
        {
            get
            {
                checkFFSupport();
                _vi.FormattedIO.WriteLine("HOR:FAST:SUMF?");
                string mode = _vi.RawIO.ReadString().Trim().ToLower();
                if (mode.StartsWith("ave"))
                {
                    return SummaryFrameMode.Average;
                }
                else if (mode.StartsWith("env"))
                {
                    return SummaryFrameMode.Envelope;
                }
                return SummaryFrameMode.None;
            }
        }

        int IDorteVelFastFrameDataTransfer.FrameCount
        {
            get
            {
                checkFFSupport();
                _vi.FormattedIO.WriteLine("HOR:FAST:COUN?");
                // int.Parse throws FormatException if the reply is not an integer.
                return int.Parse(_vi.RawIO.ReadString());
            }
        }

        int IDorteVelFastFrameDataTransfer.FrameLength
        {
            get
            {
                checkFFSupport();
                // Reuses the inherited horizontal record length instead of asking the instrument
                // again.
                return (int)Horizontal.RecordLength;
            }
        }

        /// <summary>
        /// Returns one timestamp per frame, including the summary slot when one is present. Sources
        /// that do not start with "ch" or "math" get the placeholder text in every slot without any
        /// query.
        /// </summary>
        private string[] ffGetTimestamps(string dataSource, int frameCount, SummaryFrameMode summaryFrameMode)
        {
            checkFFSupport();
            string[] ts = new string[frameCount];
            string ds = dataSource.ToLower();
            if (!ds.StartsWith("ch") && !ds.StartsWith("math"))
            {
                for (int i = 0; i < ts.Length; i++)
                    ts[i] = "timestamp not available";
                return ts;
            }
            char[] trimChars = { '\r', '\n', ' ', '"' };
            string[] sep = { "\",\"" }; ;

            //do the transfer
            _vi.FormattedIO.WriteLine("HOR:FAST:TIMES:ALL?");
            // The read is capped at (45 + 1) characters per frame, so 10 frames allow 460. After
            // trimming quotes and line ends, the reply is split on the quote-comma-quote separator
            // between entries.
            string[] replies = _vi.RawIO.ReadString((45 + 1) * frameCount).Trim(trimChars).Split(sep, StringSplitOptions.None);

            for (int i = 0; i < replies.Length; i++)
            {
                //split the time off the abs/rel string
                //extract the timestamp and add it to the return array.
                int colonIndex = replies[i].IndexOf(":");
                // Keeps the text two characters past the first colon, so "label: 1.5" yields
                // "1.5"; an entry without a colon has IndexOf return -1 and keeps everything from
                // its second character.
                ts[i] = replies[i].Substring(colonIndex + 2);
            }
            if (summaryFrameMode != SummaryFrameMode.None)
            {
                // With a summary mode, the last slot belongs to the summary frame that
                // FetchFastFrameSet adds, and its timestamp is blanked.
                ts[frameCount - 1] = "";

            }

            return ts;
        }

        /// <summary>
        /// Returns one X zero per frame; sources other than channels and math get all zeros without
        /// a query.
        /// </summary>
        private double[] ffGetXZeros(string dataSource, int frameCount, SummaryFrameMode summaryFrameMode)
        {
            checkFFSupport();
            double[] zs = new double[frameCount];
            string ds = dataSource.ToLower();
            if (!ds.StartsWith("ch") && !ds.StartsWith("math"))
            {
                return zs;
            }

            char[] trimChars = { '\r', '\n', ' ', '"' };
            string[] sep = { "\",\"" }; ;

            //do the transfer
            _vi.FormattedIO.WriteLine("HOR:FAST:XZE:ALL?");
            // Reads up to (20 + 1) characters per frame, so 10 frames allow 210, and splits
            // entries the same way as the timestamps.
            string[] replies = _vi.RawIO.ReadString((20 + 1) * frameCount).Trim(trimChars).Split(sep, StringSplitOptions.None);

            for (int i = 0; i < replies.Length; i++)
            {
                //split the value off the label
                //extract the x zero and add it to the return array.
                int colonIndex = replies[i].IndexOf(":");
                // Parses the text after the first colon into the frame's slot; a failed parse
                // leaves 0 there.
                double.TryParse(replies[i].Substring(colonIndex + 1), DorteVelDriverSupport.NumberStyles, DorteVelDriverSupport.FormatProvider, out zs[i]);
            }
            if (summaryFrameMode != SummaryFrameMode.None)
            {
                // The summary frame's X zero is set to 0.
                zs[frameCount - 1] = 0;
            }

            return zs;
        }

        /// <summary>
        /// Fetches every acquired FastFrame for one source together with per-frame timestamps and X
        /// zeros, plus an extra summary frame when a summary mode is active. The abort flag is
        /// reset first, then the source is selected, enablement confirmed, counts and encoding set,
        /// scaling read, and finally all samples transferred in one call.
        /// </summary>
        FastFrameSet IDorteVelFastFrameDataTransfer.FetchFastFrameSet(string dataSource)
        {
            if (!Capabilities.SupportsFastFrame)
            {
                throw new Exception("FastFrame not Supported on Instrument");
            }
            string ds = dataSource.ToLower();

            // The abort flag is cleared at the start so an abort from an earlier fetch does not
            // end this one.
            _abortFetchFastFrameSet = false;

            _vi.FormattedIO.WriteLine("*CLS");

            _vi.FormattedIO.WriteLine("DATA:SOUR " + dataSource);
            CheckForInstrumentErrors();

            // Enablement is read through FastFrameData, which runs the support check and the state
            // query above.
            if (!FastFrameData.FastFrameEnabled)
            {
                throw new ApplicationException("Cannot fetch a FastFrame Set from the instrument when FastFrame is not enabled.");
            }

            int frameCount, rl, wordLen;
            SummaryFrameMode summaryFrameMode = FastFrameData.SummaryFrameMode;

            // Zero acquired frames throws; with a summary mode the count grows by one, so 50
            // acquired frames under Average become 51.
            _vi.FormattedIO.WriteLine("ACQ:NUMFRAMESACQ?");
            frameCount = int.Parse(_vi.RawIO.ReadString());
            if (frameCount == 0)
            {
                throw new ApplicationException("No FastFrames are available to fetch.");
            }
            if (summaryFrameMode != SummaryFrameMode.None) //The summary frame must be fetched
            {
                frameCount += 1;
            }
            // The stop point is set to 2E9 before WFMO:NR_PT? is asked, so rl is the full
            // per-frame point count; the frame range then covers frame 1 through MAX.
            _vi.FormattedIO.WriteLine("DATA:START 1;STOP 2E9;");
            _vi.FormattedIO.WriteLine("WFMO:NR_PT?");
            rl = int.Parse(_vi.RawIO.ReadString());
            _vi.FormattedIO.WriteLine("DATA:FRAMESTART 1;FRAMESTOP MAX;");

            // Encoding follows the same per-kind choice as the single analog fetch.
            if (ds.Contains("math"))
            {
                wordLen = 4;
                _vi.FormattedIO.WriteLine("DAT:ENC SFP");
                _vi.FormattedIO.WriteLine(string.Format("DATA:WIDTH {0}", wordLen));
            }
            else if (ds.Contains("ref"))
            {
                _vi.FormattedIO.WriteLine("DAT:ENC ASCII");
                _vi.FormattedIO.WriteLine("WFMO:ASC_F?");
                if (_vi.RawIO.ReadString().Trim() == "FP")
                {
                    wordLen = 4;
                    _vi.FormattedIO.WriteLine("DAT:ENC SFP");
                    _vi.FormattedIO.WriteLine(string.Format("DATA:WIDTH {0}", wordLen));
                }
                else
                {
                    wordLen = 2;
                    _vi.FormattedIO.WriteLine("DAT:ENC SRI");
                    _vi.FormattedIO.WriteLine(string.Format("DATA:WIDTH {0}", wordLen));
                }
            }
            else
            {
                wordLen = 2;
                _vi.FormattedIO.WriteLine("DAT:ENC SRI");
                _vi.FormattedIO.WriteLine(string.Format("DATA:WIDTH {0}", wordLen));
            }
            // The width is read back and replaces the chosen word length, so decoding uses the
            // width the instrument actually reports.
            _vi.FormattedIO.WriteLine("DATA:WIDTH?");
            wordLen = int.Parse(_vi.RawIO.ReadString());
            HorizontalScaling horizScale = QueryOutputWaveformHorizontalScaling(WaveformType.Analog);
            VerticalScale vertScale = QueryOutputWaveformVerticalScaling(dataSource);
            string label = QueryLabel(dataSource);
            float probeAtten = QueryProbeAttenuation(dataSource);

            OnDataTransferProgress(new DataTransferProgressEventArgs(0));
            CheckAbortFastFrameSet();
            // Timestamps and X zeros are read before the sample transfer, with the
            // summary-adjusted frame count so all three arrays line up.
            string[] timestamps = ffGetTimestamps(dataSource, frameCount, summaryFrameMode);
            double[] xzeros = ffGetXZeros(dataSource, frameCount, summaryFrameMode);
            // Requests rl * frameCount points in total, for example 1000 points times 51 frames
            // gives 51,000, and expects one sample array per frame.
            List<float[]> sampdata = this.fastCurveQuery(wordLen, 1, rl * frameCount, vertScale.YScaling, 1024 * 1024, frameCount);
            FrameData curframe;
            FastFrameSet ffs = new FastFrameSet(frameCount);
            // Frame i takes the i-th timestamp, X zero and sample array, so each array must hold
            // at least frameCount entries.
            for (int i = 0; i < frameCount; i++)
            {
                curframe.Timestamp = timestamps[i];
                curframe.XZero = xzeros[i];
                curframe.Samples = sampdata[i];
                ffs.AddFrame(curframe);
            }
            // The set is stamped with the summary mode, the upper-cased source name, label,
            // identification, scaling and probe attenuation.
            ffs.SummaryFrameMode = summaryFrameMode;
            ffs.SourceName = dataSource.ToUpper();
            ffs.Label = label;
            ffs.ScopeIdentification = Identification;
            ffs.Horizontal = horizScale;
            ffs.Vertical = vertScale;
            ffs.ProbeAttenuation = probeAtten;


            OnDataTransferProgress(new DataTransferProgressEventArgs(100));
            return ffs;

        }

        /// <summary>
        /// Goes through FastFrameData to the overload with a callback, passing no callback or
        /// state.
        /// </summary>
        IAsyncResult IDorteVelFastFrameDataTransfer.BeginFetchFastFrameSet(string dataSource)
        {
            return this.FastFrameData.BeginFetchFastFrameSet(dataSource, null, null);
        }

        IAsyncResult IDorteVelFastFrameDataTransfer.BeginFetchFastFrameSet(string dataSource, AsyncCallback cb, object state)
        {
            // The delegate is created once and kept in a field, then invoked asynchronously so
            // baseFetchFastFrameSetAsync runs off the calling thread.
            if (this._fetchFastFrameSetCaller == null)
            {
                this._fetchFastFrameSetCaller = new DorteVelDriver.FetchFastFrameSetCaller(baseFetchFastFrameSetAsync);
            }
            return this._fetchFastFrameSetCaller.BeginInvoke(dataSource, cb, state);
        }

        FastFrameSet IDorteVelFastFrameDataTransfer.EndFetchFastFrameSet(IAsyncResult ar)
        {
            // After EndInvoke the wait handle is closed; an exception stored in
            // _fetchFastFrameSetException by the asynchronous run is thrown only after that.
            FastFrameSet ffs = this._fetchFastFrameSetCaller.EndInvoke(ar);
            ar.AsyncWaitHandle.Close();
            if (_fetchFastFrameSetException != null)
            {
                throw _fetchFastFrameSetException;
            }
            return ffs;
        }

        #endregion

        #region IDorteVelDigitalDataTransfer Members

        /// <summary>
        /// TKMSO2 yields one descriptor per digital bit with label, threshold and display state;
        /// every other series yields one group descriptor per analog channel with label and group
        /// threshold and Enabled left false.
        /// </summary>
        List<DigitalDataSourceDescriptor> IDorteVelDigitalDataTransfer.QueryDigitalSources()
        {
            List<DigitalDataSourceDescriptor> dataSourceDescriptors;
            DigitalDataSourceDescriptor dsd = new DigitalDataSourceDescriptor();

            if (Identification.Series == DorteVelSeries.TKMSO2)
            {
                dataSourceDescriptors = new List<DigitalDataSourceDescriptor>(16);
                string enbl;
                for (int i = 0; i < Capabilities.NumDigitalChannels; i++)
                {
                    // Bit 3 is named "DCH1:D3" but its display state uses the underscore form
                    // "DCH1_D3".
                    dsd.SourceName = string.Format("DCH1:D{0:d}", i);
                    _vi.FormattedIO.WriteLine(string.Format("DCH1:D{0:d}:LAB:NAM?", i));
                    dsd.Label = _vi.RawIO.ReadString().Trim();
                    _vi.FormattedIO.WriteLine(string.Format("DCH1:D{0:d}:THRESH?", i));
                    float.TryParse(_vi.RawIO.ReadString(), DorteVelDriverSupport.NumberStyles, DorteVelDriverSupport.FormatProvider, out dsd.Threshold);
                    _vi.FormattedIO.WriteLine(string.Format(":DISPLAY:WAVEVIEW1:DCH1_D{0:d}:STATE?", i));
                    enbl = _vi.FormattedIO.ReadString().Trim();
                    // Uses Contains rather than equality, so any reply containing "ON" or "1"
                    // counts as enabled.
                    dsd.Enabled = (enbl.Contains("ON") || enbl.Contains("1"));

                    dataSourceDescriptors.Add(dsd);
                }
            }
            else
            {
                dataSourceDescriptors = new List<DigitalDataSourceDescriptor>();
                dsd.Enabled = false;
                {
                    for (int i = 1; i <= Capabilities.NumAnalogChannels; i++)
                    {
                        // Channel 2 gives the group name "CH2_DALL" and reads its threshold from
                        // "DIGGRP2".
                        dsd.SourceName = string.Format("CH{0:d}_DALL", i);
                        _vi.FormattedIO.WriteLine(string.Format("CH{0:d}_DALL:LABel:NAMe?", i));
                        dsd.Label = _vi.RawIO.ReadString().Trim();
                        _vi.FormattedIO.WriteLine(string.Format("DIGGRP{0:d}:THReshold?", i));
                        float.TryParse(_vi.RawIO.ReadString(), DorteVelDriverSupport.NumberStyles, DorteVelDriverSupport.FormatProvider, out dsd.Threshold);
                        dataSourceDescriptors.Add(dsd);
                    }
                }
            }
            return dataSourceDescriptors;
        }

        /// <summary>
        /// Asks all states in one compound query and maps each reply by its position in the list.
        /// On TKMSO2 nothing is returned unless the DALL group is selected.
        /// </summary>
        List<string> IDorteVelDigitalDataTransfer.QueryEnabledDigitalSources()
        {
            List<string> sources = new List<string>(16);
            string[] r;
            StringBuilder sb = new StringBuilder(1024);
            if (Identification.Series == DorteVelSeries.TKMSO2)
            {
                _vi.FormattedIO.WriteLine("SEL:DCH1:DALL?");
                if (_vi.RawIO.ReadString().Trim() == "1")
                {
                    // Queries run from the highest bit down, so with 16 channels reply index 0 is
                    // D15 and index i maps to bit 15 - i.
                    for (int i = Capabilities.NumDigitalChannels - 1; i >= 0; i--)
                    {
                        sb.AppendFormat(":DISPLAY:WAVEVIEW1:DCH1_D{0:d}:STATE?;", i);
                    }
                    _vi.FormattedIO.WriteLine(sb.ToString());
                    r = _vi.RawIO.ReadString().Trim().Split(';');

                    for (int i = 0; i < r.Length; i++)
                    {
                        if (r[i] == "1" || r[i] == "ON")
                        {
                            sources.Add(string.Format("DCH1:D{0:d}", Capabilities.NumDigitalChannels - 1 - i));
                        }
                    }
                }
            }
            else
            {
                sb.Append(":SEL:");
                // With 4 analog channels this sends ":SEL:DIGGRP1?;DIGGRP2?;DIGGRP3?;DIGGRP4?;",
                // and reply index i becomes DIGGRP(i + 1).
                for (int i = 1; i <= Capabilities.NumAnalogChannels; i++)
                {
                    sb.AppendFormat("DIGGRP{0:d}?;", i);
                }
                _vi.FormattedIO.WriteLine(sb.ToString());
                r = _vi.RawIO.ReadString().Trim().Split(';');
                for (int i = 0; i < r.Length; i++)
                {
                    if (r[i] == "1" || r[i] == "ON")
                    {
                        sources.Add(string.Format("DIGGRP{0:d}", i + 1));
                    }
                }
            }
            return sources;
        }

        /// <summary>
        /// Reads label, threshold and display state for one bit in a single compound query and
        /// expects three semicolon-separated parts back. TKMSO2 accepts only channel 1.
        /// </summary>
        DigitalDataSourceDescriptor IDorteVelDigitalDataTransfer.QueryDigitalDataSourceDescriptor(int channel, int bit)
        {
            if (Identification.Series == DorteVelSeries.TKMSO2 && channel != 1)
            {
                throw new ArgumentException("Channel must be 1 for MSO2 Series instruments.", "channel");
            }

            DigitalDataSourceDescriptor data;
            string r;
            string[] commands;
            try
            {
                if (Identification.Series == DorteVelSeries.TKMSO2)
                {
                    data.SourceName = string.Format("DCH{0:d}:D{1:d}", channel, bit);
                    _vi.FormattedIO.WriteLine(string.Format(":DCH{0:d}_D{1:d}:LAB:NAM?;:DCH{2:d}:D{3:d}:THRESH?;:DIS:WAVEVIEW1:DCH{4:d}_D{5:d}:STATE?",
                    channel, bit, channel, bit, channel, bit));
                }
                else
                {
                    // Channel 2, bit 5 is named "CH2:D5"; its query reads the CH2_D5 label, the
                    // DIGGRP2:D5 threshold and the CH2_D5 waveview state.
                    data.SourceName = string.Format("CH{0:d}:D{1:d}", channel, bit);
                    _vi.FormattedIO.WriteLine(string.Format(":CH{0:d}_D{1:d}:LABel:NAMe?;:DIGGRP{2:d}:D{3:d}:THReshold?;:DIS:WAVEVIEW1:CH{4:d}_D{5:d}:STATE?",
                    channel, bit, channel, bit, channel, bit));
                }
                r = _vi.RawIO.ReadString().Trim();
            }
            catch (Exception)
            {
                // When the write or read fails, the first queued instrument error is turned into
                // an ArgumentException naming "bit"; if no errors are queued, the original
                // exception is rethrown.
                int cnt;
                List<DorteVelError> errs = QueryError(out cnt);
                if (errs == null || errs.Count == 0)
                    throw;
                DorteVelError err = errs[0];
                throw new ArgumentException(err.ErrorCode.ToString() + "," + errs[0].Message, "bit");

            }
            commands = r.Split(';');
            if (commands.Length < 3)
            {
                throw new ApplicationException("Bad response from instrument while querying digital channels.");
            }

            // The label loses its quotes, the threshold uses float.Parse and throws on bad text,
            // and enabled requires exactly "1".
            data.Label = commands[0].Trim(new char[] { '"' });
            data.Threshold = float.Parse(commands[1], DorteVelDriverSupport.NumberStyles, DorteVelDriverSupport.FormatProvider);
            data.Enabled = (commands[2] == "1");

            return data;
        }

        /// <summary>
        /// Transfers digital data as packed bits and unpacks them into one DigitalSignal per bit:
        /// TKMSO2 sends all 16 bits of DCH1 in one 2-byte-wide transfer, while other series fetch
        /// each enabled group separately at 1 byte per sample. Each transfer raises the timeout to
        /// 10 seconds and restores it afterwards.
        /// </summary>
        List<DigitalWaveform> IDorteVelDigitalDataTransfer.FetchDigitalWaveforms()
        {
            List<int> enabledgroups = new List<int>(8);
            // Prepares the binary-block reader before any ReadBinaryBlock call below.
            InitializeReadBinaryBlock();
            // Status is cleared so the later QueryError checks see only errors from this fetch.
            _vi.FormattedIO.WriteLine("*CLS");

            List<DigitalWaveform> ds;
            DigitalWaveform d;
            if (Identification.Series == DorteVelSeries.TKMSO2)
            {
                List<string> src = DigitalData.QueryEnabledDigitalSources();
                //If no digital sources are enabled, don't bother waiting for transfers, return an
                //empty list of waveforms.
                ds = new List<DigitalWaveform>(1);
                if (src.Count == 0)
                {
                    return new List<DigitalWaveform>();
                }
                // Source, record range, 2-byte width and LSB-first order are set before CURVE? so
                // one 16-bit word holds all 16 bits of a sample.
                _vi.FormattedIO.WriteLine("DAT:SOU DCH1_DALL");
                HorizontalScaling horizonalScale = QueryOutputWaveformHorizontalScaling(WaveformType.Digital);
                _vi.FormattedIO.WriteLine("DAT:STAR 1");
                _vi.FormattedIO.WriteLine(string.Format("DAT:STOP {0:d}", horizonalScale.RecordLength));
                _vi.FormattedIO.WriteLine("DAT:WID 2");
                _vi.FormattedIO.WriteLine("WFMO:BYT_O LSB");

                CheckAbortDigitalWaveform();

                OnDataTransferStarted(new EventArgs());
                ushort[] bytedata;
                int tmo = _vi.TimeoutMilliseconds;
                _vi.TimeoutMilliseconds = 10000;
                _vi.FormattedIO.WriteLine("CURVE?");
                // Reads the binary block as 16-bit words, with 100 * 1024 = 102,400 as the size
                // argument.
                bytedata = ReadBinaryBlockUInt16(100 * 1024);
                // This extra read consumes whatever follows the binary block, so the next query's
                // reply is not misread.
                _vi.RawIO.Read();
                _vi.TimeoutMilliseconds = tmo;

                CheckAbortDigitalWaveform();

                d = new DigitalWaveform("DCH1:DALL", Identification, horizonalScale);
                // Bits 0 to 15 each cost one descriptor query before the packed words are unpacked
                // from offset 0.
                for (int j = 0; j <= 15; j++)
                {
                    var x = new DigitalSignal(DigitalData.QueryDigitalDataSourceDescriptor(1, j), horizonalScale.RecordLength);
                    d.AddDigitalSignal(x);
                }
                d.SetDataFromPackedBits(0, bytedata, horizonalScale.RecordLength);
                d.Timestamp = "timestamp not available";
                ds.Add(d);
                OnDataTransferFinished(new EventArgs());
            }
            else
            {
                // Group selection is asked as one compound query; reply index i is group i + 1,
                // and no enabled group returns an empty list before any transfer event is raised.
                StringBuilder sb = new StringBuilder(128);
                sb.Append(":SEL:");
                for (int i = 1; i <= Capabilities.NumAnalogChannels; i++)
                    sb.AppendFormat("DIGGRP{0:d}?;", i);
                _vi.FormattedIO.WriteLine(sb.ToString());
                string[] r = _vi.RawIO.ReadString().Trim().Split(';');
                for (int i = 0; i < r.Length; i++)
                {
                    if (r[i] == "1" || r[i] == "ON")
                    {
                        enabledgroups.Add(i + 1);
                    }
                }
                if (enabledgroups.Count == 0)
                    return new List<DigitalWaveform>();

                // Selecting the first enabled group and checking the error queue confirms the
                // source is accepted before scaling is read.
                _vi.FormattedIO.WriteLine(string.Format("DAT:SOU CH{0:d}_DALL", enabledgroups[0]));
                int cnt;
                List<DorteVelError> err = QueryError(out cnt);
                if (cnt != 0)
                {
                    throw new ApplicationException(err[0].Message);
                }

                CheckAbortDigitalWaveform();

                // Horizontal scaling is read once, with the first group selected, and reused for
                // every group.
                HorizontalScaling horizonalScale = QueryOutputWaveformHorizontalScaling(WaveformType.Digital);

                CheckAbortDigitalWaveform();


                byte[] bytedata;
                ds = new List<DigitalWaveform>(enabledgroups.Count);
                OnDataTransferStarted(new EventArgs());
                // For each group: read its label, build eight bit signals from their descriptors,
                // select the group, set the full record and 1-byte width so each byte carries bits
                // 0 to 7, then transfer under the 10-second timeout.
                foreach (int i in enabledgroups)
                {
                    d = new DigitalWaveform(string.Format("CH{0:d}_DALL", i), Identification, horizonalScale);
                    _vi.FormattedIO.WriteLine(string.Format("CH{0:D}_DALL:LABel:NAMe?", i));
                    d.Label = _vi.RawIO.ReadString().Trim(new char[] { '\r', '\n', ' ', '"' });
                    for (int j = 0; j <= 7; j++)
                    {
                        var x = new DigitalSignal(DigitalData.QueryDigitalDataSourceDescriptor(i, j), horizonalScale.RecordLength);
                        d.AddDigitalSignal(x);
                    }

                    _vi.FormattedIO.WriteLine(string.Format("DAT:SOU CH{0:d}_DALL", i));
                    _vi.FormattedIO.WriteLine("DAT:STAR 1");
                    _vi.FormattedIO.WriteLine(string.Format("DAT:STOP {0:d}", horizonalScale.RecordLength));
                    _vi.FormattedIO.WriteLine("DAT:WID 1");

                    CheckAbortDigitalWaveform();
                    int tmo = _vi.TimeoutMilliseconds;
                    _vi.TimeoutMilliseconds = 10000;
                    _vi.FormattedIO.WriteLine("CURVE?");
                    bytedata = ReadBinaryBlockByte(100 * 1024);
                    // Consumes the bytes left after the block, as in the TKMSO2 path.
                    _vi.RawIO.Read();
                    _vi.TimeoutMilliseconds = tmo;

                    CheckAbortDigitalWaveform();
                    QueryError(out cnt);

                    d.SetDataFromPackedBits(0, bytedata, horizonalScale.RecordLength);
                    d.Timestamp = "timestamp not available";
                    ds.Add(d);
                }
                // Started and Finished are raised once around all groups, not once per group.
                OnDataTransferFinished(new EventArgs());
            }

            return ds;
        }

        IAsyncResult IDorteVelDigitalDataTransfer.BeginFetchDigitalWaveforms()
        {
            // Goes through DigitalData to the overload with a callback, passing no callback or
            // state.
            return this.DigitalData.BeginFetchDigitalWaveforms(null, null);
        }

        IAsyncResult IDorteVelDigitalDataTransfer.BeginFetchDigitalWaveforms(AsyncCallback cb, object state)
        {
            if (this._fetchDigitalWaveformsCaller == null)
            {
                // Created once and reused; BeginInvoke runs baseFetchDigitalWaveformsAsync off the
                // calling thread.
                this._fetchDigitalWaveformsCaller = new DorteVelDriver.FetchDigitalWaveformsCaller(baseFetchDigitalWaveformsAsync);
            }
            return this._fetchDigitalWaveformsCaller.BeginInvoke(cb, state);
        }

        List<DigitalWaveform> IDorteVelDigitalDataTransfer.EndFetchDigitalWaveforms(IAsyncResult ar)
        {
            // After EndInvoke the wait handle is closed and any exception stored in
            // _fetchDigitalWaveformException is thrown in place of the result.
            List<DigitalWaveform> d = this._fetchDigitalWaveformsCaller.EndInvoke(ar);
            ar.AsyncWaitHandle.Close();
            if (_fetchDigitalWaveformException != null)
            {
                throw _fetchDigitalWaveformException;
            }
            return d;
        }

        #endregion

        #region IDorteVelMeasurementDataTransfer Members
        /// <summary>
        /// Reads and writes the inherited MeasProcurementMethod, which FetchMeasurementData checks.
        /// </summary>
        MeasurementProcurementMethod IDorteVelMeasurementDataTransfer.ProcurementMethod
        {
            get
            {
                return base.MeasProcurementMethod;
            }
            set
            {
                base.MeasProcurementMethod = value;
            }
        }

        /// <summary>
        /// Lists the defined measurements, then for each asks its all-acquisition statistics and
        /// its value, unit, type and sources, building one record per name. A list reply containing
        /// "none" raises Finished and returns null rather than an empty collection. Only the
        /// on-screen procurement method is handled.
        /// </summary>
        ICollection<DorteVelMeasurementData> IDorteVelMeasurementDataTransfer.FetchMeasurementData()
        {
            OnDataTransferStarted(new EventArgs());
            _vi.FormattedIO.WriteLine("MEASU:LIST?");
            string r = _vi.RawIO.ReadString().Trim();
            if (r.ToLower().Contains("none"))
            {
                OnDataTransferFinished(new EventArgs());
                return null;
            }
            string[] measnums = r.Split(',');
            if (measnums.Length == 0)
            {
                OnDataTransferFinished(new EventArgs());
                return null;
            }
            var formatprovider = DorteVelDriverSupport.FormatProvider;
            var numberStyles = DorteVelDriverSupport.NumberStyles;
            DorteVelMeasurementData measurement = new DorteVelMeasurementData();
            List<DorteVelMeasurementData> measurements = new List<DorteVelMeasurementData>(measnums.Length);

            // VERBOSE is set to 1 before the per-measurement queries and back to 0 after the loop.
            _vi.FormattedIO.WriteLine("VERBOSE 1");

            if (MeasProcurementMethod == MeasurementProcurementMethod.OnScreenValues)
            {
                int i = 1;
                foreach (string measnum in measnums)
                {
                    // Progress uses integer division, so three measurements report 33, 66 and 100.
                    OnDataTransferProgress(new DataTransferProgressEventArgs(i * 100 / measnums.Length));
                    // A name of "MEAS1" sends
                    // "MEASU:MEAS1:RESULTS:ALLACQS:MEAN?;MINI?;MAX?;STDDEV?;POPU?;"; the five
                    // replies are read by index 0 to 4, so fewer parts throw
                    // IndexOutOfRangeException.
                    _vi.FormattedIO.WriteLine("MEASU:" + measnum + ":RESULTS:ALLACQS:MEAN?;MINI?;MAX?;STDDEV?;POPU?;");
                    r = _vi.RawIO.ReadString().Trim();
                    string[] sr = r.Split(';');

                    // The number is the text after the first four characters, so "MEAS12" gives
                    // 12; a failed parse sets 0.
                    Int32.TryParse(measnum.Substring(4), NumberStyles.Integer, formatprovider, out measurement.Num);
                    double d;
                    // Any statistic that fails to parse becomes NaN instead of throwing.
                    measurement.Mean = Double.TryParse(sr[0], numberStyles, formatprovider, out d) ? d : Double.NaN;
                    measurement.Min = Double.TryParse(sr[1], numberStyles, formatprovider, out d) ? d : Double.NaN;
                    measurement.Max = Double.TryParse(sr[2], numberStyles, formatprovider, out d) ? d : Double.NaN;
                    measurement.StdDev = Double.TryParse(sr[3], numberStyles, formatprovider, out d) ? d : Double.NaN;
                    // The population is parsed as a double and Convert.ToInt32 rounds it, so
                    // "1.0E+3" gives 1000.
                    measurement.Count = Convert.ToInt32(Double.TryParse(sr[4], numberStyles, formatprovider, out d) ? d : Double.NaN);

                    // Fewer than four parts throws; a missing fifth part, "UNDEFINED" or an empty
                    // fifth part all leave Source2 empty.
                    _vi.FormattedIO.WriteLine("MEASU:" + measnum + ":VALUE?;YUNIT?;TYPE?;SOUR1?;SOUR2?");
                    r = _vi.RawIO.ReadString().Trim();
                    sr = r.Split(';');
                    if (sr.Length < 4)
                    {
                        throw new ApplicationException("Failed to fetch measurement.  Received invalid response from instrument.");
                    }
                    measurement.Value = Double.TryParse(sr[0], numberStyles, formatprovider, out d) ? d : Double.NaN;
                    measurement.Units = (String)sr[1].Clone();
                    measurement.Type = (String)sr[2].Clone();
                    measurement.Source1 = (String)sr[3].Clone();
                    if (sr.Length < 5)
                    {
                        measurement.Source2 = "";
                    }
                    else if (sr[4] == "UNDEFINED" || sr[4] == "")
                    {
                        measurement.Source2 = "";
                    }
                    else
                    {
                        measurement.Source2 = (String)sr[4].Clone();
                    }

                    // Each record is tagged with the on-screen method before it is added.
                    measurement.ProcurementMethod = MeasurementProcurementMethod.OnScreenValues;
                    measurements.Add(measurement);
                    i++;
                }
            }
            else
            {
                throw new NotImplementedException("Immediate measurements not implmented.");

            }
            _vi.FormattedIO.WriteLine("VERBOSE 0");
            OnDataTransferFinished(new EventArgs());
            return measurements;
        }

        IAsyncResult IDorteVelMeasurementDataTransfer.BeginFetchMeasurementData()
        {
            // Goes through MeasurementData to the overload with a callback, passing no callback or
            // state.
            return this.MeasurementData.BeginFetchMeasurementData(null, null);
        }
        IAsyncResult IDorteVelMeasurementDataTransfer.BeginFetchMeasurementData(AsyncCallback cb, object state)
        {
            // Explicit interface members cannot be called through this, so this call resolves to a
            // class member of the same name rather than recursing into this method.
            return this.BeginFetchMeasurementData(cb, state);
        }

        ICollection<DorteVelMeasurementData> IDorteVelMeasurementDataTransfer.EndFetchMeasurementData(IAsyncResult ar)
        {
            // Likewise resolves to the class's own EndFetchMeasurementData, not this explicit
            // implementation.
            return this.EndFetchMeasurementData(ar);
        }
        #endregion
        #endregion
    }
}
