/*
 * Drives a family of oscilloscopes through the VISA session _vi by writing text commands and
 * reading their replies, building on the DorteVelDriver base class. QueryCapabilities picks
 * channel, math, reference and measurement counts by series, and the source queries and fetch
 * loops below iterate over those counts. The explicit interface members mostly forward to base
 * helpers, while the protected overrides do the instrument-specific work: select a source, set
 * encoding and width, read scaling, then pull a binary curve. Fetches reset or check the shared
 * abort flags between steps. They raise the session timeout around bulk reads and put it back
 * afterwards. The hard copy path saves instrument settings first and restores them after the
 * transfer.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using Zalrotor.Oscilloscope.Data;
using Ivi.Visa;

namespace Zalrotor.Oscilloscope
{
    /// <summary>
    /// One driver class serves several series; behaviour differs through Identification.Series
    /// checks inside each member rather than through subclasses.
    /// </summary>
    internal class TkDpoMso5k7k70kDriver : DorteVelDriver, IDorteVel, IDorteVelFastAcq,
    IDorteVelHardCopyTransfer, IDorteVelAnalogDataTransfer, IDorteVelFastFrameDataTransfer,
    IDorteVelDigitalDataTransfer, IDorteVelMeasurementDataTransfer
    {

        #region Local Constants
        /// <summary>
        /// Passed as the size limit to curveQuery for single analog waveforms, so a full record of
        /// any length up to two billion points is requested in one transfer.
        /// </summary>
        private const int maxRecordLength = 2000000000;
        #endregion;


        #region Constructor  
        public TkDpoMso5k7k70kDriver()
            : base()
        {
            // Sets the base field _acqTofetchDelayMilliseconds to 500 for this family; every other
            // setting comes from the base constructor.
            _acqTofetchDelayMilliseconds = 500;
        }
        #endregion

        #region Abstract Methods Implementation
        /// <summary>
        /// Builds a fresh capabilities object from the identified series and model; only the
        /// channel counts and FastFrame support vary, and the values after the switch are the same
        /// for every series.
        /// </summary>
        public override DorteVelCapabilities QueryCapabilities()
        {
            DorteVelCapabilities capabilities = new DorteVelCapabilities();

            switch (Identification.Series)
            {
                case DorteVelSeries.TKTDS5K:
                    // Takes the seventh character of the model string as the analog channel count,
                    // so a model whose seventh character is '4' gives 4 channels; a non-digit
                    // leaves the count at 0 because TryParse fails.
                    int.TryParse(Identification.Model[6].ToString(), out capabilities.NumAnalogChannels);
                    capabilities.NumDigitalChannels = 0;
                    capabilities.SupportsFastFrame = true;
                    break;
                case DorteVelSeries.TKTDS6K:
                    capabilities.NumAnalogChannels = 4;
                    capabilities.NumDigitalChannels = 0;
                    capabilities.SupportsFastFrame = false;
                    break;
                case DorteVelSeries.TKDPO70KSXATI:
                    capabilities.NumAnalogChannels = 3;
                    capabilities.NumDigitalChannels = 0;
                    capabilities.SupportsFastFrame = true;
                    break;
                default:
                    capabilities.NumAnalogChannels = 4;
                    // In the default case only models whose name starts with "MSO" report 16
                    // digital channels; every other model gets 0, which makes QueryDigitalSources
                    // return an empty list.
                    if (Identification.Model.StartsWith("MSO"))
                    {
                        capabilities.NumDigitalChannels = 16;
                    }
                    else
                    {
                        capabilities.NumDigitalChannels = 0;
                    }
                    capabilities.SupportsFastFrame = true;
                    break;
            }
            
            // These counts set the bounds of the MATH and REF loops in QueryAnalogSources, so 4
            // analog channels with 4 math and 4 refs yields 12 descriptors.
            capabilities.NumMath = 4;
            
            capabilities.NumRefs = 4;
            
            capabilities.NumMeasurements = 8;
            
            capabilities.NumRFChannels = 0;

            capabilities.SupportsInkSaver = false;

            capabilities.SupportsFastAcq = true;

            return capabilities;
        }

        /// <summary>
        /// Forwards to the base abort helper; the fetch methods below see the abort through their
        /// CheckAbort calls.
        /// </summary>
        public void AbortAsyncOperation(IAsyncResult ar)
        {
            baseAbortAsyncOperation(ar);
        }
        #endregion

        #region IDorteVelFastAcq Members

        /// <summary>
        /// The three event accessors forward to the base events, so handlers added through the
        /// interface receive the notifications raised by OnDataTransferStarted,
        /// OnDataTransferFinished and OnDataTransferProgress.
        /// </summary>
        public event EventHandler<System.EventArgs> DataTransferStarted
        {
            add { BaseDataTransferStarted += value; }
            remove { BaseDataTransferStarted -= value; }
        }

        public event EventHandler<System.EventArgs> DataTransferFinished
        {
            add { BaseDataTransferFinished += value; }
            remove { BaseDataTransferFinished -= value; }
        }

        public event EventHandler<DataTransferProgressEventArgs> DataTransferProgress
        {
            add { BaseDataTransferProgress += value; }
            remove { BaseDataTransferProgress -= value; }
        }
        /// <summary>
        /// Getter queries the live fast acquisition state, so the value always reflects the
        /// instrument rather than a cached flag.
        /// </summary>
        bool IDorteVelFastAcq.State
        {
            get
            {
                if (Capabilities.SupportsFastAcq)
                {
                    _vi.FormattedIO.WriteLine("FASTA:STATE?");
                    string result = _vi.RawIO.ReadString().Trim();
                    // The instrument may answer either numerically or with a keyword, so both "1"
                    // and "ON" count as enabled and any other reply as disabled.
                    if (result == "1" || result == "ON")
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    throw new NotSupportedException();
                }
            }
            set
            {
                // Unlike the getter, the setter does nothing when fast acquisition is unsupported
                // instead of throwing.
                if (Capabilities.SupportsFastAcq)                                   

                {
                    if (value)                                           
                    {
                        _vi.FormattedIO.WriteLine("FASTA:STATE 1");                
                    }
                    else                                                            
                    {
                        _vi.FormattedIO.WriteLine("FASTA:STATE 0");                
                    }
                }
            }
        }
        #endregion

        #region IDorteVelHardCopyTransfer Members

        /// <summary>FetchHardCopy() implementation, which the base class 
        /// will call to actually retrieve the hard copy bitmap data into
        /// a byte array.</summary>
        /// <param name="inkSaver">Flag indicating whether to transfer the 
        /// hard copy bitmap with the instrument's ink saver mode.</param>
        protected override byte[] FetchHardCopyData(bool inkSaver)
        {
            string inkMode;
            string filename;
            string exportFormat;
            string reply;
            string curDir;

            string errorMessage = null;

            // Stays null when a timeout occurs, because the catch block only records a message and
            // the throw happens after the settings are restored.
            byte[] bitmapData = null;

            // Turn off Real Time part of screenshot
            bool realTimeToggled = false;
            // Progress goes 0, 5, 95 and 100 around the setup, capture, read and cleanup steps.
            OnDataTransferProgress(new DataTransferProgressEventArgs(0));
            // On TKTDS5K instruments the real-time display element is switched off for the
            // capture; realTimeToggled makes sure it is turned back on only if it was on before.
            if (Identification.Series == DorteVelSeries.TKTDS5K)
            {
                _vi.FormattedIO.WriteLine("DIS:SHOWRE?");
                reply = _vi.RawIO.ReadString().Trim();
                if (reply == "1" || reply == "ON")
                {
                    _vi.FormattedIO.WriteLine("DIS:SHOWRE 0;*WAI");
                    realTimeToggled = true;
                }
            }

            // save user state
            _vi.FormattedIO.WriteLine(":FILESystem:CWD?");
            // The working directory, palette, export format and file name are read first so the
            // same values can be written back after the transfer.
            curDir = _vi.RawIO.ReadString().Trim();
            _vi.FormattedIO.WriteLine(":FILESystem:CWD \"C:\\\"");
            _vi.FormattedIO.WriteLine(":FILESystem:DIR?");
            // The listing is lower-cased before the check, so a directory named Temp or TEMP
            // counts as present and is not created again.
            reply = _vi.RawIO.ReadString().ToLower();
            if (!reply.Contains("\"temp\""))
            {
                _vi.FormattedIO.WriteLine("FILESystem:MKDir \"C:\\Temp\"");
            }
            _vi.FormattedIO.WriteLine(":HARDCopy:PALEtte?");
            inkMode = _vi.RawIO.ReadString().Trim();
            // The palette follows the caller's inkSaver flag even though QueryCapabilities reports
            // SupportsInkSaver as false for this family.
            if (inkSaver)
            {
                _vi.FormattedIO.WriteLine(":HARDCopy:PALEtte INKSaver;");
            }
            else
            {
                _vi.FormattedIO.WriteLine(":HARDCopy:PALEtte COLOr;");
            }
            _vi.FormattedIO.WriteLine(":EXPort:FORMat?");
            exportFormat = _vi.RawIO.ReadString().Trim();
            // The image is always exported as PNG to a file on the instrument, and that file is
            // then read back over the bus.
            _vi.FormattedIO.WriteLine(":EXPort:FORMat PNG;");
            _vi.FormattedIO.WriteLine(":HARDCopy:PORT FILE;");
            _vi.FormattedIO.WriteLine(":HARDCopy:FILEName?");
            filename = _vi.RawIO.ReadString();
            _vi.FormattedIO.WriteLine(":HARDCopy:FILEName \"C:\\temp\\temp.png\";");
            OnDataTransferProgress(new DataTransferProgressEventArgs(5));
            int origTimeoutMilliseconds = _vi.TimeoutMilliseconds;
            try
            {
                // *WAI holds later commands until the hard copy finishes, and the *OPC? reply read
                // next blocks this thread until that point, so READFile only runs once the file
                // exists.
                _vi.FormattedIO.WriteLine(":HARDCopy STARt;*WAI");
                _vi.FormattedIO.WriteLine("*OPC?");
                _vi.RawIO.ReadString(); // dummy read
                _vi.FormattedIO.WriteLine(":FILESystem:READFile \"C:\\temp\\temp.png\";");
                // The file read gets its own 5000 ms timeout and may return at most 5242880 bytes,
                // which is 5 × 1024 × 1024.
                _vi.TimeoutMilliseconds = 5000;
                bitmapData = _vi.RawIO.Read(5242880);
                _vi.TimeoutMilliseconds = origTimeoutMilliseconds;
                OnDataTransferProgress(new DataTransferProgressEventArgs(95));
                // The temporary PNG is deleted only after a successful read; on a timeout it stays
                // on the instrument.
                _vi.FormattedIO.WriteLine(":FILESystem:DELEte \"C:\\temp\\temp.png\";");
            }
            catch (IOTimeoutException)
            {
                // The timeout is restored here as well because the assignment after the read is
                // skipped when the read throws.
                _vi.TimeoutMilliseconds = origTimeoutMilliseconds;
                // TKTDS5K gets a longer message; both messages are thrown as ApplicationException
                // after the saved settings are restored.
                if (Identification.Series == DorteVelSeries.TKTDS5K)
                {
                    errorMessage = "Operation timed out while trying to save/fetch screenshot.\r\n\r\nNote: This can often be caused by an active VNC connection to the remote instrument.  Close any open VNC connections and try again.";
                }
                else
                {
                    errorMessage = "Operation timed out while trying to save/fetch screenshot.";
                }
            }

            // retore user state
            _vi.FormattedIO.WriteLine(":FILESystem:CWD " + curDir);
            // Replays the values captured before the capture; these are written back as the raw
            // reply strings that were read.
            _vi.FormattedIO.WriteLine(":HARDCopy:PALEtte " + inkMode);
            _vi.FormattedIO.WriteLine(":HARDCopy:FILEName " + filename);
            _vi.FormattedIO.WriteLine(":EXPort:FORMat " + exportFormat);
            if (realTimeToggled)
            {
                _vi.FormattedIO.WriteLine("DIS:SHOWRE 1");
            }
            if (errorMessage != null)
            {
                throw new System.ApplicationException(errorMessage);
            }
            OnDataTransferProgress(new DataTransferProgressEventArgs(100));
            return bitmapData;
        }


        /// <summary>
        /// The four hard copy members forward to base helpers; the byte transfer itself is done by
        /// FetchHardCopyData above.
        /// </summary>
        Zalrotor.Oscilloscope.Data.HardCopy IDorteVelHardCopyTransfer.FetchHardCopy(bool inkSaver)
        {
            return baseFetchHardCopy(inkSaver);
        }

        IAsyncResult IDorteVelHardCopyTransfer.BeginFetchHardCopy(bool inkSaver)
        {
            return baseBeginFetchHardCopy(inkSaver, null, null);
        }

        IAsyncResult IDorteVelHardCopyTransfer.BeginFetchHardCopy(bool inkSaver, AsyncCallback cb, object state)
        {
            return baseBeginFetchHardCopy(inkSaver, cb, state);
        }

        Zalrotor.Oscilloscope.Data.HardCopy IDorteVelHardCopyTransfer.EndFetchHardCopy(IAsyncResult ar)
        {
            return baseEndFetchHardCopy(ar);
        }

#endregion

        #region IDorteVelAnalogDataTransfer Members

        /// <summary>
        /// Returns descriptors in a fixed order: every analog channel, then every math source, then
        /// every reference, each with its label and whether its display is selected.
        /// </summary>
        List<AnalogDataSourceDescriptor> IDorteVelAnalogDataTransfer.QueryAnalogSources()
        {
            List<AnalogDataSourceDescriptor> analogSources
                = new List<AnalogDataSourceDescriptor>();
            // The fields are assigned on an unassigned local, which C# allows only for a value
            // type, so each Add stores a separate copy and reusing adsd across loops is sound.
            AnalogDataSourceDescriptor adsd;
            string sel = "";
            // Channel names are one-based, so with 4 channels the loop produces CH1 through CH4.
            for (int CH = 1; CH <= Capabilities.NumAnalogChannels; CH++)
            {
                adsd.SourceName = string.Format("CH{0:d}", CH);

                _vi.FormattedIO.WriteLine(string.Format("CH{0:d}:LABel:NAMe?", CH));
                adsd.Label = _vi.RawIO.ReadString().Trim();

                _vi.FormattedIO.WriteLine(string.Format("SEL:CH{0:d}?", CH));
                sel = _vi.RawIO.ReadString().Trim();
                // Enabled only for an exact "ON" or "1" reply.
                adsd.Enabled = (sel == "ON" || sel == "1");

                analogSources.Add(adsd);
            }
            for (int MATH = 1; MATH <= Capabilities.NumMath; MATH++)
            {
                adsd.SourceName = string.Format("MATH{0:d}", MATH);

                _vi.FormattedIO.WriteLine(string.Format("MATH{0:d}:LABel:NAMe?", MATH));
                adsd.Label = _vi.RawIO.ReadString().Trim();

                _vi.FormattedIO.WriteLine(string.Format("SEL:MATH{0:d}?", MATH));
                sel = _vi.RawIO.ReadString().Trim();
                adsd.Enabled = (sel == "ON" || sel == "1");

                analogSources.Add(adsd);
            }
            for (int REF = 1; REF <= Capabilities.NumRefs; REF++)
            {
                adsd.SourceName = string.Format("REF{0:d}", REF);

                _vi.FormattedIO.WriteLine(string.Format("REF{0:d}:LABel:NAMe?", REF));
                adsd.Label = _vi.RawIO.ReadString().Trim();

                _vi.FormattedIO.WriteLine(string.Format("SEL:REF{0:d}?", REF));
                sel = _vi.RawIO.ReadString().Trim();
                adsd.Enabled = (sel == "ON" || sel == "1");

                analogSources.Add(adsd);
            }
            return analogSources;
        }

        /// <summary>The abstract fetchAnalogWaveformData() implementation queries all necessary setup parameters from the 
        /// instrument and retrieves the binary data from the indicated data source.</summary>
        /// <param name="dataSource">The name of the source to transfer waveform data from.  Should be
        /// one of the strings returned by QueryAnalogSources().SourceName.</param>
        /// <param name="label">Parameter to be populated with the indicated waveform's label.</param>
        /// <param name="horizontalScale">Parameter to be populated with the indicated waveform's Horizontal Scaling.</param>
        /// <param name="verticalScaling">Parameter to be populated with the indicated waveform's Vertical Scaling.</param>
        /// <param name="timestamp">Parameter to be populated with the indicated waveform's timestamp.</param>
        protected override float[] fetchAnalogWaveformData(string dataSource,
            out string label,
            out HorizontalScaling horizontalScale,
            out VerticalScale verticalScaling,
            out string timestamp)
        {
            // Only channel and reference sources are asked for a timestamp; any other source, such
            // as a math source, gets an empty string.
            string source = dataSource.ToLower();
            timestamp = null;
            if (source.StartsWith("ch") || source.StartsWith("ref"))
            {
                _vi.FormattedIO.WriteLine("HOR:TIMES:" + dataSource + "?");
                timestamp = _vi.RawIO.ReadString().Trim();
            }
            else
            {
                timestamp = "";
            }
            int wid;

            // Clearing status before selecting the source means CheckForInstrumentErrors reports
            // errors from the source selection rather than from earlier commands.
            _vi.FormattedIO.WriteLine("*CLS");

            _vi.FormattedIO.WriteLine("DATA:SOUR " + dataSource);
            CheckForInstrumentErrors();

            label = QueryLabel(dataSource);

            // The encoding set here together with the LSB byte order set below is the binary
            // format that curveQuery decodes.
            _vi.FormattedIO.WriteLine("DAT:ENC SRI");
            _vi.FormattedIO.WriteLine("ACQ:MOD?");
            string acqMode = _vi.RawIO.ReadString().Trim();
            // Averaged and high-resolution modes request two bytes per sample; other modes request
            // one.
            if (acqMode.Contains("AVE") || acqMode.Contains("HIR"))
            {
                wid = 2;
                _vi.FormattedIO.WriteLine("DATA:WIDTH 2");
            }
            else
            {
                wid = 1;
                _vi.FormattedIO.WriteLine("DATA:WIDTH 1");
            }
            // The width is read back and overrides the local choice, so curveQuery decodes with
            // the width the instrument actually applied.
            _vi.FormattedIO.WriteLine("DATA:WIDTH?");
            wid = int.Parse(_vi.FormattedIO.ReadString());
            // Horizontal scaling is read after the source and width are set, and its RecordLength
            // sets the stop point so the whole record is transferred.
            horizontalScale = QueryOutputWaveformHorizontalScaling(WaveformType.Analog);

            CheckAbortAnalogWaveform();

            verticalScaling = QueryOutputWaveformVerticalScaling(dataSource);

            _vi.FormattedIO.WriteLine("WFMO:BYT_O LSB");
            // Start 1 and stop RecordLength are inclusive, so a 10000 point record transfers
            // points 1 through 10000.
            _vi.FormattedIO.WriteLine("DAT:STAR 1");
            _vi.FormattedIO.WriteLine(string.Format("DAT:STOP {0:d}", horizontalScale.RecordLength));
            OnDataTransferProgress(new DataTransferProgressEventArgs(0));

            CheckAbortAnalogWaveform();

            // The bulk read gets a 10000 ms timeout; the finally block restores the original on
            // every path out of the try.
            int origTimeoutMilliseconds = _vi.TimeoutMilliseconds;
            _vi.TimeoutMilliseconds = 10000;
            float[] floatData = null;
            try
            {
                List<float[]> fa = curveQuery(wid, 1, maxRecordLength, verticalScaling.YScaling, 1048576, 1);
                // A null curve result makes the method return null after giving the abort check a
                // chance to throw first.
                if (fa == null)
                {
                    CheckAbortAnalogWaveform();
                    return null;
                }
                floatData = fa[0];
            }
            catch (IOTimeoutException)
            {
                // On a timeout an empty line is written and the interface is cleared before the
                // exception is rethrown to the caller.
                _vi.FormattedIO.WriteLine();
                ClearInterface();
                throw;
            }
            finally
            {
                _vi.TimeoutMilliseconds = origTimeoutMilliseconds;
            }
            // Errors raised during the transfer surface here, before progress is reported as
            // complete.
            CheckForInstrumentErrors();
            OnDataTransferProgress(new DataTransferProgressEventArgs(100));
            CheckAbortAnalogWaveform();
            return floatData;
        }

        Zalrotor.Oscilloscope.Data.AnalogWaveform IDorteVelAnalogDataTransfer.FetchAnalogWaveform(string dataSource)
        {
            return baseFetchAnalogWaveform(dataSource);
        }

        IAsyncResult IDorteVelAnalogDataTransfer.BeginFetchAnalogWaveform(string dataSource)
        {
            return baseBeginFetchAnalogWaveform(dataSource, null, null);
        }

        IAsyncResult IDorteVelAnalogDataTransfer.BeginFetchAnalogWaveform(string dataSource, AsyncCallback cb, object state)
        {
            return baseBeginFetchAnalogWaveform(dataSource, cb, state);
        }

        Zalrotor.Oscilloscope.Data.AnalogWaveform IDorteVelAnalogDataTransfer.EndFetchAnalogWaveform(IAsyncResult ar)
        {
            return baseEndFetchAnalogWaveform(ar);
        }


        /// <summary>
        /// Builds the label query from the source name as given, so "CH1" sends "CH1:LABel:NAMe?"
        /// and returns the trimmed reply.
        /// </summary>
        protected override string QueryLabel(string dataSource)
        {
            string label;
            _vi.FormattedIO.WriteLine(string.Format("{0}:LABel:NAMe?", dataSource));
            label = _vi.RawIO.ReadString().Trim();
            return label;
        }

#endregion

        #region IDorteVelFastFrameDataTransfer Members

        /// <summary>Throws an exception if the instrument's specs
        /// say that it doesn't support FastFrame.</summary>
        private void checkFFSupport()
        {
            // Every FastFrame member calls this first, so an unsupported series fails before any
            // command is sent.
            if (!Capabilities.SupportsFastFrame)
            {
                throw new System.Exception("FastFrame not Supported on Instrument");
            }

        }

        bool IDorteVelFastFrameDataTransfer.FastFrameEnabled
        {
            get
            {
                this.checkFFSupport();

                _vi.FormattedIO.WriteLine("HOR:FAST:STATE?");
                string result = _vi.RawIO.ReadString().Trim();
                if (result == "1" || result == "ON")
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        SummaryFrameMode IDorteVelFastFrameDataTransfer.SummaryFrameMode
        {
            get
            {
                this.checkFFSupport();

                // TKTDS7K reports no summary frame without asking the instrument; other series
                // match the reply by prefix, so "AVErage" maps to Average and "ENVelope" to
                // Envelope.
                if (Identification.Series == DorteVelSeries.TKTDS7K)
                {
                    return SummaryFrameMode.None;
                }
                else
                {
                    _vi.FormattedIO.WriteLine("HOR:FAST:SUMF?");
                    string response = _vi.RawIO.ReadString().Trim().ToLower();
                    if (response.StartsWith("ave"))
                    {
                        return SummaryFrameMode.Average;
                    }
                    if (response.StartsWith("env"))
                    {
                        return SummaryFrameMode.Envelope;
                    }
                    // Any reply that starts with neither prefix is treated as None.
                    return SummaryFrameMode.None;
                }
            }
        }

        int IDorteVelFastFrameDataTransfer.FrameCount
        {
            get
            {
                this.checkFFSupport();

                _vi.FormattedIO.WriteLine("HOR:FAST:COUN?");
                // Parses the frame count directly; a non-numeric reply throws FormatException.
                return int.Parse(_vi.RawIO.ReadString());
            }
        }

        int IDorteVelFastFrameDataTransfer.FrameLength
        {
            get
            {
                this.checkFFSupport();

                // Only TKTDS5K and TKTDS7K query a separate frame length; other series use the
                // horizontal record length as the length of each frame.
                if (Identification.Series == DorteVelSeries.TKTDS5K ||
                    Identification.Series == DorteVelSeries.TKTDS7K)
                {
                    _vi.FormattedIO.WriteLine("HOR:FAST:LEN?");
                    return int.Parse(_vi.RawIO.ReadString());
                }
                else
                {
                    return (int)this.Horizontal.RecordLength;
                }
            }
        }

        /// <summary>
        /// Returns one timestamp string per frame in the inclusive range from..to, so from 1 to 10
        /// gives 10 entries.
        /// </summary>
        private string[] ffGetTimestamps(string dataSource, int from, int to)
        {
            this.checkFFSupport();

            int numFrames = to - from + 1;

            string[] ts = new string[numFrames];

            string s = dataSource.ToLower();
            // Only channel, math and reference sources are accepted; anything else throws before a
            // query is sent.
            if (!s.StartsWith("ch") && !s.StartsWith("math") && !s.StartsWith("ref"))
            {
                throw new System.Exception("Cannot fetch FastFrame timestamps.  Invalid data source.");
            }

            _vi.FormattedIO.WriteLine(string.Format("HOR:FAST:TIMES:ALL:{0}? {1:d},{2:d}", dataSource, from, to));
            // The read is limited to 46 characters per frame, so 10 frames allow a 460 character
            // reply.
            string result = _vi.RawIO.ReadString(46 * numFrames);

            // The comma-separated reply must split into exactly one entry per frame, otherwise the
            // raw reply is included in the thrown message.
            string[] tsAll = result.Split(new char[] { ',' });
            if (tsAll.Length != numFrames)
            {
                throw new System.Exception("Issue fetching frames' Timestamp information from frame.  Received bad response from instrument.\r\n" + result);
            }
            for (int i = 0; i < numFrames; i++)
            {
                // Keeps the text after the first colon and trims whitespace and quotes; an entry
                // without a colon gives IndexOf -1 + 1 = 0, so the whole entry is kept.
                ts[i] = tsAll[i].Substring(tsAll[i].IndexOf(':') + 1)
                    .Trim(new char[] { ' ', '\r', '\n', '\t', '"' });
            }
            return ts;
        }

        /// <summary>
        /// Returns one horizontal zero per frame in the inclusive range, defaulting to 0.0 wherever
        /// nothing is read.
        /// </summary>
        private double[] ffGetXZeros(string dataSource, int from, int to)
        {
            this.checkFFSupport();

            int numFrames = to - from + 1;
            double[] zeros = new double[numFrames];
            // TKTDS7K returns the all-zero array without querying.
            if (Identification.Series == DorteVelSeries.TKTDS7K)
            {
                return zeros;
            }

            double retVal;
            string s = dataSource.ToLower();
            // Math sources skip the query and keep the zeros; channel and reference sources are
            // queried with a 21 characters per frame read limit.
            if (s.StartsWith("ch") || s.StartsWith("ref"))
            {
                _vi.FormattedIO.WriteLine(string.Format("HOR:FAST:XZE:ALL:{0}? {1:d},{2:d}", dataSource, from, to));
                string result = _vi.RawIO.ReadString(21 * numFrames);

                string[] zerosAll = result.Split(new char[] { ',' });
                if (zerosAll.Length != numFrames)
                {
                    throw new System.Exception("Issue fetching frames' XZero information from frame.  Received bad response from instrument.\r\n" + result);
                }
                for (int i = 0; i < numFrames; i++)
                {
                    // A value that fails to parse leaves retVal at 0, because TryParse sets its
                    // out argument to zero on failure.
                    double.TryParse(zerosAll[i].Substring(zerosAll[i].IndexOf(':') + 1)
                    .Trim(new char[] { ' ', '\r', '\n', '\t', '"' }), DorteVelDriverSupport.NumberStyles, DorteVelDriverSupport.FormatProvider, out retVal);
                    zeros[i] = retVal;
                }
            }
            return zeros;
        }

        /// <summary>
        /// Reads every FastFrame of one source in a single curve transfer and splits it into
        /// frames, adding timestamps and horizontal zeros that are queried separately.
        /// </summary>
        Zalrotor.Oscilloscope.Data.FastFrameSet IDorteVelFastFrameDataTransfer.FetchFastFrameSet(string dataSource)
        {
            this.checkFFSupport();

            // Clears the abort flag from any earlier request so only an abort raised during this
            // fetch is seen by CheckAbortFastFrameSet.
            _abortFetchFastFrameSet = false;

            _vi.FormattedIO.WriteLine("*CLS");

            _vi.FormattedIO.WriteLine("DATA:SOUR " + dataSource);
            CheckForInstrumentErrors();

            // The enabled check and the summary mode go through the FastFrameData interface view,
            // which runs the explicit implementations above.
            if (!FastFrameData.FastFrameEnabled)
            {
                throw new ApplicationException("Cannot fetch a FastFrame Set from the instrument when FastFrame is not enabled.");
            }

            int numFrames, rl, wid;

            SummaryFrameMode summaryFrameMode = FastFrameData.SummaryFrameMode;

            // A frame range wider than any real count is requested so that WFMO:NR_FR? reports how
            // many frames are actually available.
            _vi.FormattedIO.WriteLine("DATA:FRAMESTART 1;FRAMESTOP 2E6;");

            _vi.FormattedIO.WriteLine("WFMO:NR_FR?");
            numFrames = int.Parse(_vi.RawIO.ReadString());
            if (numFrames == 0)
            {
                throw new ApplicationException("No FastFrames are available to fetch.");
            }

            // Likewise a point range up to 2E9 makes WFMO:NR_PT? report the points in one frame,
            // which becomes the frame length rl.
            _vi.FormattedIO.WriteLine("DATA:START 1;STOP 2E9;");

            _vi.FormattedIO.WriteLine("WFMO:NR_PT?");
            rl = int.Parse(_vi.RawIO.ReadString());

            _vi.FormattedIO.WriteLine("DAT:ENC SRI");

            _vi.FormattedIO.WriteLine("ACQ:MOD?");
            string acmode = _vi.RawIO.ReadString().Trim();
            if (acmode.Contains("AVE") || acmode.Contains("HIR"))
            {
                wid = 2;
                _vi.FormattedIO.WriteLine("DATA:WIDTH 2");
            }
            else
            {
                wid = 1;
                _vi.FormattedIO.WriteLine("DATA:WIDTH 1");
            }

            // When a summary frame is active on series other than TKTDS5K, TKTDS7K and
            // TKDPODSAMSO70KAB, a "1" reply to HOR:FAST:SIX? raises a one-byte width to two.
            if (summaryFrameMode != SummaryFrameMode.None &&
                Identification.Series != DorteVelSeries.TKTDS5K &&
                Identification.Series != DorteVelSeries.TKTDS7K &&
                Identification.Series != DorteVelSeries.TKDPODSAMSO70KAB)
            {
                _vi.FormattedIO.WriteLine("HOR:FAST:SIX?");
                if (_vi.RawIO.ReadString().Trim() == "1" && wid == 1)
                {
                    wid = 2;
                    _vi.FormattedIO.WriteLine("DATA:WIDTH 2");
                }
            }
            // As in the single waveform path, the width the instrument reports is the one used for
            // decoding.
            _vi.FormattedIO.WriteLine("DATA:WIDTH?");
            wid = int.Parse(_vi.FormattedIO.ReadString());

            HorizontalScaling horizontalScale = QueryOutputWaveformHorizontalScaling(WaveformType.Analog);
            VerticalScale verticalScale = QueryOutputWaveformVerticalScaling(dataSource);
            string label = QueryLabel(dataSource);
            float probeAttenuation = QueryProbeAttenuation(dataSource);

            OnDataTransferProgress(new DataTransferProgressEventArgs(0));
            CheckAbortFastFrameSet();

            // Requests all frames at once: rl = 1000 with 5 frames asks for 5000 samples, and only
            // the first array of the result is used.
            float[] combinedData = curveQuery(wid, 1, rl * numFrames, verticalScale.YScaling, 1048576, 1)[0];

            string[] timestamps = ffGetTimestamps(dataSource, 1, numFrames);

            double[] xzeros = ffGetXZeros(dataSource, 1, numFrames);

            // Each frame receives a newly allocated Samples array, so no two frames share sample
            // storage.
            FrameData newFrame = new FrameData();
            Zalrotor.Oscilloscope.Data.FastFrameSet fastFrameSet = new Data.FastFrameSet(numFrames);
            for (int j = 0; j < numFrames; j++)
            {
                newFrame.Samples = new float[rl];
                // Frame j is the slice starting at rl * j; with rl = 1000, frame 2 copies samples
                // 2000 to 2999.
                Array.Copy(combinedData, rl * j, newFrame.Samples, 0, rl);
                newFrame.Timestamp = timestamps[j];
                newFrame.XZero = xzeros[j];

                fastFrameSet.AddFrame(newFrame);
            }
            fastFrameSet.SummaryFrameMode = summaryFrameMode;
            fastFrameSet.SourceName = dataSource.ToUpper();
            fastFrameSet.Label = label;
            fastFrameSet.ScopeIdentification = this.Identification;
            fastFrameSet.Horizontal = horizontalScale;
            fastFrameSet.Vertical = verticalScale;
            fastFrameSet.ProbeAttenuation = probeAttenuation;

            OnDataTransferProgress(new DataTransferProgressEventArgs(100));
            return fastFrameSet;
        }

        /// <summary>
        /// The one-argument overload routes through the interface view to the two-argument
        /// overload.
        /// </summary>
        IAsyncResult IDorteVelFastFrameDataTransfer.BeginFetchFastFrameSet(string dataSource)
        {
            return FastFrameData.BeginFetchFastFrameSet(dataSource, null, null);
        }

        IAsyncResult IDorteVelFastFrameDataTransfer.BeginFetchFastFrameSet(string dataSource, AsyncCallback cb, object state)
        {
            // Creates the delegate to baseFetchFastFrameSetAsync on first use, and later calls
            // reuse it; EndFetchFastFrameSet relies on this same instance.
            if (this._fetchFastFrameSetCaller == null)
            {
                this._fetchFastFrameSetCaller = new DorteVelDriver.FetchFastFrameSetCaller(this.baseFetchFastFrameSetAsync);
            }
            return this._fetchFastFrameSetCaller.BeginInvoke(dataSource, cb, state);
        }

        Zalrotor.Oscilloscope.Data.FastFrameSet IDorteVelFastFrameDataTransfer.EndFetchFastFrameSet(IAsyncResult ar)
        {
            // After the delegate completes, its wait handle is closed and any exception stored in
            // _fetchFastFrameSetException is rethrown to the caller of End.
            FastFrameSet ds = this._fetchFastFrameSetCaller.EndInvoke(ar);
            ar.AsyncWaitHandle.Close();
            if (this._fetchFastFrameSetException != null)
            {
                throw this._fetchFastFrameSetException;
            }
            return ds;
        }

        #endregion

        #region IDorteVelDigitalDataTransfer Members

        /// <summary>
        /// Lists the digital channels D0 up to NumDigitalChannels - 1 with their label, threshold
        /// and selection state.
        /// </summary>
        List<DigitalDataSourceDescriptor> IDorteVelDigitalDataTransfer.QueryDigitalSources()
        {
            List<DigitalDataSourceDescriptor> digitalSources = new List<DigitalDataSourceDescriptor>(16);
            DigitalDataSourceDescriptor ddsd = new DigitalDataSourceDescriptor();
            for (int CH = 0; CH < Capabilities.NumDigitalChannels; CH++)
            {
                ddsd.SourceName = string.Format("D{0:d}", CH);

                _vi.FormattedIO.WriteLine(string.Format("D{0:d}:LABEL?", CH));
                ddsd.Label = _vi.RawIO.ReadString().Trim();

                _vi.FormattedIO.WriteLine(string.Format("D{0:d}:THRESHold?", CH));
                // A threshold that fails to parse leaves the descriptor's threshold at 0.
                float.TryParse(_vi.RawIO.ReadString(), DorteVelDriverSupport.NumberStyles, DorteVelDriverSupport.FormatProvider, out ddsd.Threshold);

                _vi.FormattedIO.WriteLine(string.Format("SEL:D{0:d}?", CH));
                string result = _vi.FormattedIO.ReadString().Trim();
                // Uses substring matching, so a reply containing either "ON" or "1" counts as
                // enabled.
                ddsd.Enabled = result.Contains("ON") || result.Contains("1") == true;

                digitalSources.Add(ddsd);
            }

            return digitalSources;
        }

        List<string> IDorteVelDigitalDataTransfer.QueryEnabledDigitalSources()
        {
            return baseQueryEnabledDigitalSources();
        }

        DigitalDataSourceDescriptor IDorteVelDigitalDataTransfer.QueryDigitalDataSourceDescriptor(int channel, int bit)
        {
            return baseQueryDigitalDataSourceDescriptor(channel, bit);
        }

        /// <summary>
        /// Reads all digital channels as one packed 16-bit transfer and unpacks it into a single
        /// waveform that holds 16 signals.
        /// </summary>
        List<DigitalWaveform> IDorteVelDigitalDataTransfer.FetchDigitalWaveforms()
        {
            _abortFetchDigitalWaveforms = false;

            // With no enabled digital sources the method returns an empty list before changing any
            // data settings.
            if (DigitalData.QueryEnabledDigitalSources().Count == 0)
            {
                return new List<DigitalWaveform>();
            }

            // Prepares the base binary block reader, which must be done before CURVE? is sent.
            InitializeReadBinaryBlock();

            _vi.FormattedIO.WriteLine("*CLS");

            // DIGITALALL with a width of 2 returns one 16-bit word per sample, one bit per digital
            // channel.
            _vi.FormattedIO.WriteLine("DAT:SOU DIGITALALL");

            ushort[] ui16;
            HorizontalScaling horizontalScale = QueryOutputWaveformHorizontalScaling(WaveformType.Digital);
            _vi.FormattedIO.WriteLine("DAT:STAR 1");
            _vi.FormattedIO.WriteLine(string.Format("DAT:STOP {0:d}", horizontalScale.RecordLength));
            _vi.FormattedIO.WriteLine("DAT:WID 2");
            _vi.FormattedIO.WriteLine("WFMO:BYT_O LSB");

            CheckAbortDigitalWaveform();

            OnDataTransferStarted(new EventArgs());
            int origTimeoutMilliseconds = _vi.TimeoutMilliseconds;
            // The curve read gets a 10000 ms timeout, and the original value is put back right
            // after the read.
            _vi.TimeoutMilliseconds = 10000;
            _vi.FormattedIO.WriteLine("CURVE?");
            ui16 = ReadBinaryBlockUInt16(102400);
            _vi.TimeoutMilliseconds = origTimeoutMilliseconds;

            CheckAbortDigitalWaveform();


            List<DigitalWaveform> digitalWaveForms = new List<DigitalWaveform>(1);
            DigitalWaveform digitalWaveform = new DigitalWaveform("DIGITALALL", this.Identification, horizontalScale);

            // Adds a signal for each of bits 0 through 15, described by the base descriptor for
            // channel 0 and that bit, before the packed words are spread across them.
            for (int bit = 0; bit <= 15; bit++)
            {
                DigitalSignal digitalSignal = new DigitalSignal(DigitalData.QueryDigitalDataSourceDescriptor(0, bit), horizontalScale.RecordLength);
                digitalWaveform.AddDigitalSignal(digitalSignal);
            }

            digitalWaveform.SetDataFromPackedBits(0, ui16, horizontalScale.RecordLength);

            // Builds one compound query such as "SEL:CH1?;CH2?;CH3?;CH4?" so that a single reply
            // carries the selection state of every analog channel.
            StringBuilder sb = new StringBuilder(32);
            sb.Append("SEL:CH1?");
            for (int CH = 2; CH <= Capabilities.NumAnalogChannels; CH++)
            {
                sb.AppendFormat(";CH{0:d}?", CH);
            }
            _vi.FormattedIO.WriteLine(sb.ToString());
            string[] ch = _vi.RawIO.ReadString().Trim().Split(new char[] { ';' });
            int activeCh;
            // Finds the first channel whose reply is exactly "1"; replies "0;1;0;0" give activeCh
            // = 1, so the timestamp is read from CH2.
            for (activeCh = 0; activeCh < ch.Length; activeCh++)
            {
                if (ch[activeCh] == "1") break;
            }
            // doesn't take into account Digital + MATH or REF
            if (activeCh < ch.Length)
            {
                _vi.FormattedIO.WriteLine(string.Format("HOR:TIMES:CH{0:d}?", activeCh + 1));
                digitalWaveform.Timestamp = _vi.RawIO.ReadString().Trim();
            }
            else
            {
                // When no analog channel is selected, a fixed placeholder string is stored as the
                // timestamp.
                digitalWaveform.Timestamp = "timestamp not available";
            }

            digitalWaveForms.Add(digitalWaveform);

            // The finished event is raised only on the path that transferred data; the early
            // return for no enabled sources raises neither event.
            OnDataTransferFinished(new EventArgs());

            return digitalWaveForms;
        }

        IAsyncResult IDorteVelDigitalDataTransfer.BeginFetchDigitalWaveforms()
        {
            return DigitalData.BeginFetchDigitalWaveforms(null, null);
        }

        /// <summary>
        /// Like the FastFrame version, the delegate is created once and shared with
        /// EndFetchDigitalWaveforms, which rethrows _fetchDigitalWaveformException after closing
        /// the wait handle.
        /// </summary>
        IAsyncResult IDorteVelDigitalDataTransfer.BeginFetchDigitalWaveforms(AsyncCallback cb, object state)
        {
            if (this._fetchDigitalWaveformsCaller == null)
            {
                this._fetchDigitalWaveformsCaller = new DorteVelDriver.FetchDigitalWaveformsCaller(this.baseFetchDigitalWaveformsAsync);
            }
            return this._fetchDigitalWaveformsCaller.BeginInvoke(cb, state);
        }

        List<DigitalWaveform> IDorteVelDigitalDataTransfer.EndFetchDigitalWaveforms(IAsyncResult ar)
        {
            List<DigitalWaveform> dw = this._fetchDigitalWaveformsCaller.EndInvoke(ar);
            ar.AsyncWaitHandle.Close();
            if (this._fetchDigitalWaveformException != null)
            {
                throw this._fetchDigitalWaveformException;
            }
            return dw;
        }

        #endregion

        #region IDorteVelMeasurementDataTransfer Members
      
        /// <summary>
        /// The measurement members map straight onto the base class's procurement method and fetch
        /// methods; the one-argument Begin goes through the MeasurementData view to the
        /// two-argument overload.
        /// </summary>
        MeasurementProcurementMethod IDorteVelMeasurementDataTransfer.ProcurementMethod
        {
            get
            {
                return this.MeasProcurementMethod;
            }
            set
            {
                this.MeasProcurementMethod = value;
            }
        }

        ICollection<DorteVelMeasurementData> IDorteVelMeasurementDataTransfer.FetchMeasurementData()
        {
            return this.FetchMeasurementData();
        }

        IAsyncResult IDorteVelMeasurementDataTransfer.BeginFetchMeasurementData()
        {
            return MeasurementData.BeginFetchMeasurementData(null, null);
        }

        IAsyncResult IDorteVelMeasurementDataTransfer.BeginFetchMeasurementData(AsyncCallback cb, object state)
        {
            return this.BeginFetchMeasurementData(cb, state);
        }

        ICollection<DorteVelMeasurementData> IDorteVelMeasurementDataTransfer.EndFetchMeasurementData(IAsyncResult ar)
        {
            return this.EndFetchMeasurementData(ar);
        }

        #endregion

    }

}
