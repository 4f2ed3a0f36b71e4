using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Ivi.Visa;
using Zalrotor.Oscilloscope.Data;


namespace Zalrotor.Oscilloscope
{
    /// <summary>
    /// SCPI Driver class for the TDS3000/TDS3000B.
    /// </summary>
    /// <remarks>
    /// Language syntax is based on TDS3000/3000B Programmer Manual 077-0105-04.
    /// </remarks>
    internal class TkTds3kDriver : DorteVelDriver, IDorteVel, IDorteVelHardCopyTransfer, IDorteVelAnalogDataTransfer, IDorteVelMeasurementDataTransfer
    {

        #region Overrides of DorteVelDriver

        /// <summary>
        /// TkTds3kDriver Constructor
        /// </summary>
        public TkTds3kDriver()
        {
            _acqTofetchDelayMilliseconds = 1000;  // The TDS3K can present this "1 - 2.5 mS delay" between consecutive acquisitions, Pg 250
        }

        /// <summary>
        /// Gets the scope horizontal scaling for the output waveform source.
        /// </summary>
        /// <param name="waveformType">The type of waveform being aquired.</param>
        /// <returns>A HorizontalScaling structure describing the horizontal scaling.</returns>
        protected override HorizontalScaling QueryOutputWaveformHorizontalScaling(WaveformType waveformType)
        {
            double xIncrement, xZero, pos, delayTime;
            string xUnits;
            long recordLen, pt_off;

            // Get some horizontal scaling parameters.
            _vi.FormattedIO.WriteLine("WFMP:NR_P?");  // Get number of points to aquire
            // A reply that fails to parse leaves the value at 0, and no error is raised. The same
            // applies to every TryParse in these scaling queries.
            long.TryParse(_vi.FormattedIO.ReadString(), out recordLen);

            _vi.FormattedIO.WriteLine("HOR:DEL:TIM?");  // delay
            double.TryParse(_vi.FormattedIO.ReadString(), DorteVelDriverSupport.NumberStyles, DorteVelDriverSupport.FormatProvider, out delayTime);

            _vi.FormattedIO.WriteLine("HOR:TRIG:POS?");  // position
            double.TryParse(_vi.FormattedIO.ReadString(), DorteVelDriverSupport.NumberStyles, DorteVelDriverSupport.FormatProvider, out pos);

            _vi.FormattedIO.WriteLine("WFMP:XIN?");
            double.TryParse(_vi.FormattedIO.ReadString(), DorteVelDriverSupport.NumberStyles, DorteVelDriverSupport.FormatProvider, out xIncrement);

            _vi.FormattedIO.WriteLine("WFMP:XZE?");
            double.TryParse(_vi.FormattedIO.ReadString(), DorteVelDriverSupport.NumberStyles, DorteVelDriverSupport.FormatProvider, out xZero);

            _vi.FormattedIO.WriteLine("WFMP:XUN?");
            xUnits = _vi.FormattedIO.ReadString();

            _vi.FormattedIO.WriteLine("WFMP:PT_OFF?");
            long.TryParse(_vi.FormattedIO.ReadString(), out pt_off);

            return new HorizontalScaling(xIncrement, xZero, xUnits, pt_off, pos, delayTime, recordLen);
        }

        /// <summary>
        /// Gets the scaling parameters for the output waveform source.
        /// </summary>
        /// <param name="dataSource">The source to query</param>
        /// <returns>A VerticalScale structure describing the vertical scaling.</returns>
        protected override VerticalScale QueryOutputWaveformVerticalScaling(string dataSource)
        {
            string yUnits;
            float yMult, yZero, yOff;
            float yScale, yPos, yOffset;

            // Get some vertical scaling parameters.
            _vi.FormattedIO.WriteLine("WFMP:PT_F?");  // Get preamble format
            string pt_format = _vi.FormattedIO.ReadString().Trim();

            _vi.FormattedIO.WriteLine("WFMP:YMU?");
            float.TryParse(_vi.FormattedIO.ReadString(), DorteVelDriverSupport.NumberStyles, DorteVelDriverSupport.FormatProvider, out yMult);

            _vi.FormattedIO.WriteLine("WFMP:YZE?");
            float.TryParse(_vi.FormattedIO.ReadString(), DorteVelDriverSupport.NumberStyles, DorteVelDriverSupport.FormatProvider, out yZero);

            _vi.FormattedIO.WriteLine("WFMP:YOF?");
            float.TryParse(_vi.FormattedIO.ReadString(), DorteVelDriverSupport.NumberStyles, DorteVelDriverSupport.FormatProvider, out yOff);

            _vi.FormattedIO.WriteLine("WFMP:YUN?");
            yUnits = _vi.FormattedIO.ReadString();

            // The check is case-insensitive. MATH and REF sources are queried through their VERT
            // subtree and have no offset, so yOffset is fixed at 0. Every other source uses the
            // channel POS, SCA and OFFS queries.
            if (dataSource.ToLower().Contains("math") || dataSource.ToLower().Contains("ref"))
            {
                _vi.FormattedIO.WriteLine(dataSource + ":VERT:POS?");
                float.TryParse(_vi.FormattedIO.ReadString(), DorteVelDriverSupport.NumberStyles, DorteVelDriverSupport.FormatProvider, out yPos);

                _vi.FormattedIO.WriteLine(dataSource + ":VERT:SCA?");
                float.TryParse(_vi.FormattedIO.ReadString(), DorteVelDriverSupport.NumberStyles, DorteVelDriverSupport.FormatProvider, out yScale);

                yOffset = 0.0f;
            }
            else
            {
                _vi.FormattedIO.WriteLine(dataSource + ":POS?");
                float.TryParse(_vi.FormattedIO.ReadString(), DorteVelDriverSupport.NumberStyles, DorteVelDriverSupport.FormatProvider, out yPos);

                _vi.FormattedIO.WriteLine(dataSource + ":SCA?");
                float.TryParse(_vi.FormattedIO.ReadString(), DorteVelDriverSupport.NumberStyles, DorteVelDriverSupport.FormatProvider, out yScale);

                _vi.FormattedIO.WriteLine(dataSource + ":OFFS?");
                float.TryParse(_vi.FormattedIO.ReadString(), DorteVelDriverSupport.NumberStyles, DorteVelDriverSupport.FormatProvider, out yOffset);
            }
            return new VerticalScale(pt_format, yMult, yZero, yOff, yUnits, yScale, yPos, yOffset);
        }

        #endregion

        #region Overrides of DorteVelDriver



        /// <summary>
        /// Gets the capabilities of the instrument.
        /// </summary>
        /// <returns>DorteVelCapabilities structure.</returns>
        public override DorteVelCapabilities QueryCapabilities()
        {
            DorteVelCapabilities caps = new DorteVelCapabilities();
            // Bandwidth - TDS30**
            {
                // TDS3012xx,TDS3032xxx
                char c1 = Identification.Model[7];
                // The character at index 7 of the model string is taken as the analog channel
                // count. If it is not a digit, the count stays 0 and no CH sources are listed. A
                // model string shorter than 8 characters throws here.
                int.TryParse(c1.ToString(), out caps.NumAnalogChannels);
            }

            caps.NumMath = 1;
            caps.NumRefs = 4;
            caps.NumMeasurements = 4;
            caps.NumDigitalChannels = 0;
            caps.NumRFChannels = 0;
            caps.SupportsInkSaver = true;
            caps.SupportsFastFrame = false;
            caps.SupportsFastAcq = false;
            return caps;
        }


        /// <summary>
        /// Aborts a pending asynchronous operation.
        /// </summary>
        /// <param name="ar">The reference to the pending asynchronous operation.</param>
        public void AbortAsyncOperation(IAsyncResult ar)
        {
            baseAbortAsyncOperation(ar);
        }


        #endregion
    
        #region Implementation of IDorteVelHardCopyTransfer


        #region Overrides of DorteVelDriver

        /// <summary>
        /// Occurs when a data transfer operation is started.
        /// </summary>
        public event EventHandler<EventArgs> DataTransferStarted
        {
            // These events forward to the base class events, so handlers added here receive the
            // notifications that the base class raises.
            add { BaseDataTransferStarted += value; }
            remove { BaseDataTransferStarted -= value; }
        }

        /// <summary>
        /// Occurs when a data transfer operation is finished.
        /// </summary>
        public event EventHandler<EventArgs> DataTransferFinished
        {
            add { BaseDataTransferFinished += value; }
            remove { BaseDataTransferFinished -= value; }
        }


        /// <summary>
        /// Occurs when a data transfer operation is progressing.
        /// </summary>
        public event EventHandler<DataTransferProgressEventArgs> DataTransferProgress
        {
            add { BaseDataTransferProgress += value; }
            remove { BaseDataTransferProgress -= value; }
        }


        /// <summary>
        /// Queries the Oscilloscope for a hard copy (bitmap image) of the display.
        /// </summary>
        /// <returns>A byte array containing the bit image, or null if not supported.</returns>
        protected override byte[] FetchHardCopyData(bool inkSaver)
        {
            byte[] hardData = null;

            string hardCopyFormat = "PNG";
            int bufsize = 256;

            // Progress milestones are 0 before setup, 5 once setup is done, 5 to 95 during a
            // chunked read, 95 when reading ends, and 100 only on a transfer that was not aborted.
            OnDataTransferProgress(new DataTransferProgressEventArgs(0));

            // Store some instrument settings that will be modified
            _vi.FormattedIO.WriteLine("HARDCopy:INKSaver?");
            // Each setting is queried before it is changed, and the trimmed reply is stored so it
            // can be written back at the end of the method.
            string existingInkSaver = _vi.RawIO.ReadString().Trim();

            // Set instrument-specific printer setup parameters
            if (inkSaver)
            {
                _vi.FormattedIO.WriteLine("HARDCopy:INKSaver 1;");  // Ink saver seems to be hard-wired off for most/all? TDS3000
            }
            else
            {
                _vi.FormattedIO.WriteLine("HARDCopy:INKSaver 0;");  // Ink saver seems to be hard-wired off for most/all? TDS3000
            }

            _vi.FormattedIO.WriteLine("HARDCopy:PORT?");
            string existingHardcopyPort = _vi.RawIO.ReadString().Trim();

            switch (_vi.HardwareInterfaceType)
            {
                case HardwareInterfaceType.Gpib:
                    _vi.FormattedIO.WriteLine("HARDCopy:PORT GPIb");
                    break;

                case HardwareInterfaceType.Tcp:
                    _vi.FormattedIO.WriteLine("HARDCopy:PORT GPIb");
                    break;

                case HardwareInterfaceType.Serial:
                    _vi.FormattedIO.WriteLine("HARDCopy:PORT RS232");
                    hardCopyFormat = "BMP";
                    break;
            }

            // A model name ending in "B" overrides the port-based format. Choosing BMPColor also
            // sends the transfer through the header-driven chunked read below, even over GPIB or
            // TCP, in 256 KiB chunks.
            if (this.Identification.Model.EndsWith("B"))
            {
                hardCopyFormat = "BMPColor";
            }
            
            _vi.FormattedIO.WriteLine("HARDCopy:FORMat?");
            string existingHardcopyFormat = _vi.RawIO.ReadString().Trim();
            _vi.FormattedIO.WriteLine("HARDCopy:FORMat " + hardCopyFormat + ";");

            _vi.FormattedIO.WriteLine("HARDCopy:LAYout?");
            string existingHardcopyLayout = _vi.RawIO.ReadString().Trim();
            _vi.FormattedIO.WriteLine("HARDCopy:LAYout PORTRait;");

            OnDataTransferProgress(new DataTransferProgressEventArgs(5));

            // Aquire the display bitmap as binary block data
            _vi.FormattedIO.WriteLine("HARDCOPY START");
            // The pause after HARDCOPY START gives the instrument time to begin producing the
            // image before the first read is issued.
            System.Threading.Thread.Sleep(500);

            // Store setting
            int existingTimeout = _vi.TimeoutMilliseconds;

            // The image transfer can outlast the session's normal timeout. The previous value is
            // saved just above and put back once reading ends, whether or not the transfer was
            // aborted.
            _vi.TimeoutMilliseconds = 6000;

            if (_vi.HardwareInterfaceType == HardwareInterfaceType.Serial || hardCopyFormat == "BMPColor")   // Serial or USB interfaces.  TDS scopes do not implement USBTMC USB interface (only serial).
            {
                // Directly read the bitmap instead of binary block, because of the limited
                // number of characters readable from an RS232 buffer at a time.
                // NOTE:  This should not be necessary on scopes with larger RS232 buffers.
                if (_vi.HardwareInterfaceType == HardwareInterfaceType.Serial)
                {
                    // Binary image bytes can equal the termination character, so termination is
                    // turned off here. Otherwise a read would stop partway through the image. Both
                    // settings are switched back on after the transfer.
                    _vi.TerminationCharacterEnabled = false;
                    ((ISerialSession)_vi).ReadTermination = SerialTerminationMethod.None;
                    // Set reasonable RawIO buffer sizes for fast transfer if the interface is VXI or Serial
                    bufsize = 256;    // If we don't do this, we need to remember to set it back!
                }
                else
                {
                    // Raw Buffer 256K
                    bufsize = (256 * 1024);
                }

                byte[] hdrData;
                int bytesLeft, currBytesToRead;

                hdrData = _vi.RawIO.Read(14);

                // The first 14 bytes are the BMP file header. The little-endian Int32 at offset 2
                // is the whole file size, header included, so 14 is subtracted to get what is
                // still to come.
                int totalBytes = System.BitConverter.ToInt32(hdrData, 2);
                bytesLeft = totalBytes - 14;
                // Each read asks for no more than bufsize bytes. For example, a 38462-byte file
                // over serial leaves 38448 bytes, which are read as 150 chunks of 256 bytes and
                // then one of 48.
                currBytesToRead = (bytesLeft > bufsize) ? bufsize : bytesLeft;

                MemoryStream ms = new MemoryStream(totalBytes);
                // The header bytes go into the stream first, so the returned array is a complete
                // BMP file rather than just the pixel data.
                ms.Write(hdrData, 0, hdrData.Length);

                while (bytesLeft > 0)
                {
                    hdrData = _vi.RawIO.Read(currBytesToRead);
                    ms.Write(hdrData, 0, hdrData.Length);
                    bytesLeft = bytesLeft - currBytesToRead;
                    currBytesToRead = (bytesLeft > bufsize) ? bufsize : bytesLeft;
                    // Progress runs from 5 to 95 across the body. With 50000 of 100000 bytes
                    // stored, it reports 50000*90/100000+5 = 50.
                    OnDataTransferProgress(new DataTransferProgressEventArgs((int)ms.Length * 90 / totalBytes + 5));
                    // An abort leaves the loop early. hardData then stays null, and the rest of
                    // the method still restores every hardcopy setting before returning null.
                    if (_abortHardCopy)
                        break;
                }

                if (!_abortHardCopy)
                    hardData = ms.ToArray();
            }
            else
            {
                // Everything else arrives in a single read of up to 5 MiB, so the image has to fit
                // within that size.
                hardData = _vi.RawIO.Read(5 * 1024 * 1024);
            }

            if (!_abortHardCopy)
                OnDataTransferProgress(new DataTransferProgressEventArgs(95));

            // Restore timeout
            _vi.TimeoutMilliseconds = existingTimeout;

            // Set the serial instrument back the way it was
            if (_vi.HardwareInterfaceType == HardwareInterfaceType.Serial)
            {
                ((ISerialSession)_vi).ReadTermination = SerialTerminationMethod.TerminationCharacter;  // restore, because transfer was made with raw bytes above
                _vi.TerminationCharacterEnabled = true;
            }

            if (_abortHardCopy)
            {
                // After an abort the scope may still be sending image bytes. The abort command,
                // the pause and the interface clear come before the restore commands below, so
                // those commands are not mixed into the leftover data.
                _vi.FormattedIO.WriteLine("HARDC ABO");  // Fire off the abort command.
                System.Threading.Thread.Sleep(250);
                this.ClearInterface();
            }

            // The saved responses are written back exactly as the instrument returned them. This
            // runs on both the success path and the abort path, so the scope's hardcopy setup is
            // left as it was found.
            _vi.FormattedIO.WriteLine("HARDCopy:INKSaver " + existingInkSaver); // existing setups might have been invalidated during the transfer-- scope will use defaults
            _vi.FormattedIO.WriteLine("HARDCopy:PORT " + existingHardcopyPort);
            _vi.FormattedIO.WriteLine("HARDCopy:FORMat " + existingHardcopyFormat);
            _vi.FormattedIO.WriteLine("HARDCopy:LAYout " + existingHardcopyLayout);

            if (_abortHardCopy)
                return null;

            OnDataTransferProgress(new DataTransferProgressEventArgs(100));

            return hardData;
        }


        #endregion

        #region Implementation of IDorteVelHardCopyTransfer

        /// <summary>
        /// Queries the Oscilloscope for a hard copy (bitmap image) of the display.
        /// </summary>
        /// <param name="inkSaver">true to enable ink saver functionality, if available.</param>
        Data.HardCopy IDorteVelHardCopyTransfer.FetchHardCopy(bool inkSaver)
        {
            return baseFetchHardCopy(inkSaver);
        }


        /// <summary>
        /// Initiates the transferral of a scope display bitmap from instrument to client memory space.
        /// </summary>
        /// <param name="inkSaver">true to enable ink saver functionality, if available.</param>
        /// <returns></returns>
        IAsyncResult IDorteVelHardCopyTransfer.BeginFetchHardCopy(bool inkSaver)
        {
            return baseBeginFetchHardCopy(inkSaver, null, null);
        }

        /// <summary>
        /// Initiates the transferral of a scope display bitmap from instrument to client memory space.
        /// </summary>
        /// <param name="inkSaver">true to enable ink saver functionality, if available.</param>
        /// <param name="cb">The method to call when the transfer is completed.</param>
        /// <param name="state">Custom state data to be passed to the callback function.  Use of the variable is application-dependent.</param>
        /// <returns></returns>
        IAsyncResult IDorteVelHardCopyTransfer.BeginFetchHardCopy(bool inkSaver, AsyncCallback cb, object state)
        {
            return baseBeginFetchHardCopy(inkSaver, cb, state);
        }

        /// <summary>
        /// Waits for the pending asynchronous read to complete. (Handles errors that occur during the asynchronous operation.)
        /// </summary>
        /// <param name="ar">The reference to the pending asynchronous operation.</param>
        /// <returns>The hardcopy image </returns>
        Data.HardCopy IDorteVelHardCopyTransfer.EndFetchHardCopy(IAsyncResult ar)
        {
            return baseEndFetchHardCopy(ar);
        }

        #endregion


        #endregion

        #region Implementation of IDorteVelAnalogDataTransfer


        /// <summary>
        /// Gets a list of scope analog data sources available for query.
        /// </summary>
        /// <returns>A list of analog data source descriptors.</returns>
        List<AnalogDataSourceDescriptor> IDorteVelAnalogDataTransfer.QueryAnalogSources()
        {
            var list = new List<AnalogDataSourceDescriptor>();
            // The descriptor is reused from one source to the next, and list.Add stores a copy
            // each time. Label is therefore reset for every source so that no earlier value
            // carries over.
            AnalogDataSourceDescriptor sources;
            string resp = "";

            // Channels
            for (int i = 1; i <= Capabilities.NumAnalogChannels; i++)
            {
                sources.SourceName = string.Format("CH{0:d}", i);   // TDS and some 5/7K devices don't support LABel, so there's nothing to query.
                sources.Label = "";

                _vi.FormattedIO.WriteLine(string.Format("SEL:CH{0:d}?", i));
                resp = _vi.RawIO.ReadString().Trim();
                // The instrument may answer in keyword or numeric form, and either "ON" or "1"
                // counts as enabled.
                sources.Enabled = resp == "ON" || resp == "1";
                list.Add(sources);
            }


            // Math waveforms
            sources.SourceName = "MATH";
            sources.Label = "";
            _vi.FormattedIO.WriteLine("SEL:MATH?");
            resp = _vi.RawIO.ReadString().Trim();
            sources.Enabled = resp == "ON" || resp == "1";
            list.Add(sources);


            // Reference waveforms
            for (int i = 1; i <= Capabilities.NumRefs; i++)
            {
                sources.SourceName = string.Format("REF{0:d}", i);

                _vi.FormattedIO.WriteLine(string.Format("REF{0:d}:LABEL?", i));
                sources.Label = _vi.RawIO.ReadString().Trim();

                _vi.FormattedIO.WriteLine(string.Format("SEL:REF{0:d}?", i));
                resp = _vi.RawIO.ReadString().Trim();
                sources.Enabled = resp == "ON" || resp == "1";
                list.Add(sources);
            }

            return list;
        }


        /// <summary>
        /// Gets the label of the specified data source.
        /// </summary>
        /// <param name="dataSource">The name of the data source to be queried for a label.</param>
        /// <returns></returns>
        protected override string QueryLabel(string dataSource)
        {
            // No label query is sent, so fetchAnalogWaveform always reports an empty label.
            return "";
        }


        /// <summary>
        /// Gets the probe attenuation of the specified analog data source.
        /// </summary>
        /// <param name="dataSource">The name of the analog data source to be queried for probe attenuation information.</param>
        /// <returns></returns>
        protected override float QueryProbeAttenuation(string dataSource)
        {
            // Only channel sources have a probe. MATH and REF names do not contain "ch", so they
            // get NaN instead of a query.
            if (dataSource.ToLower().Contains("ch"))
            {
                _vi.FormattedIO.WriteLine(string.Format("{0}:PRObe?", dataSource));
                float.TryParse(_vi.RawIO.ReadString(), DorteVelDriverSupport.NumberStyles, DorteVelDriverSupport.FormatProvider, out float probeAtten);
                return probeAtten;
            }
            return float.NaN;
        }


        /// <summary>
        /// Fetches a waveform corresponding to a signal connected to the oscilloscope.
        /// </summary>
        /// <param name="dataSource">The analog source from which to fetch the waveform from.</param>
        /// <param name="label">Receives the label assigned by the user to this source waveform, if the instrument supports this
        /// capability.</param>
        /// <param name="horizontalScale">Receives the horizontal scaling structure.</param>
        /// <param name="verticalScaling">Receives the vertical scaling structure.</param>
        /// <param name="timestamp">Receives the timestamp structure.</param>
        /// <returns></returns>
        protected override float[] fetchAnalogWaveformData(string dataSource, out string label, out HorizontalScaling horizontalScale, out VerticalScale verticalScaling, out string timestamp)
        {
            timestamp = "timestamp not available";

            sbyte[] sData = null;
            short[] iData = null;

            // Clearing the status registers first means CheckForInstrumentErrors reports only
            // errors caused by selecting this source.
            _vi.FormattedIO.WriteLine("*CLS");                            // clear the instrument status registers

            // Select the data source and Setup the waveform parameters
            _vi.FormattedIO.WriteLine("DATA:SOUR " + dataSource);
            CheckForInstrumentErrors();

            label = QueryLabel(dataSource);

            _vi.FormattedIO.WriteLine("DATA:ENC SRI");                     // Signed Binary Datapoints

            // The horizontal preamble is read after DATA:SOUR, so it describes the newly selected
            // source. Its RecordLength later sets DAT:STOP.
            horizontalScale = this.QueryOutputWaveformHorizontalScaling(WaveformType.Analog);
            this.CheckAbortAnalogWaveform();

            // If in averaging mode, the WFMP is inaccurately reporting that the point format is binary
            // we should be checking the acquisition mode.
            _vi.FormattedIO.WriteLine("ACQ:MOD?");
            // dataWidth decides whether the block is read as Int16 or SByte below. It must agree
            // with the DATA:WIDTH command sent in the same branch.
            int dataWidth;
            if (_vi.RawIO.ReadString().Trim().Contains("AVE"))
            {
                dataWidth = 2;  // Use this to determine what kind of type conversion is needed for data later
                _vi.FormattedIO.WriteLine("DATA:WIDTH 2");
            }
            else
            {
                dataWidth = 1;  // Use this to determine what kind of type conversion is needed for data later
                _vi.FormattedIO.WriteLine("DATA:WIDTH 1");
            }


            // The vertical preamble is read after DATA:WIDTH is set, so YMU, YZE and YOF describe
            // the sample width that CURVE? will actually return.
            verticalScaling = QueryOutputWaveformVerticalScaling(dataSource);

            _vi.FormattedIO.WriteLine("DAT:STAR 1");

            // Requesting points 1 to RecordLength transfers the whole record. A record length that
            // failed to parse stays 0 and is sent unchanged.
            _vi.FormattedIO.WriteLine(string.Format("DAT:STOP {0:d}", horizontalScale.RecordLength));
            OnDataTransferProgress(new DataTransferProgressEventArgs(0));
            CheckAbortAnalogWaveform();
            _vi.FormattedIO.WriteLine("CURVE?");

            // Get the waveform from the instrument
            int existingTimeout = _vi.TimeoutMilliseconds;
            // Set reasonable RawIO buffer sizes and timeouts for fast transfer if the interface is VXI or Serial
            if (_vi.HardwareInterfaceType == HardwareInterfaceType.Serial)
            {
                ((ISerialSession)_vi).ReadTermination = SerialTerminationMethod.None;
                // Only serial sessions have their termination, buffer size and timeout changed.
                // For that reason the restore block below also runs only for serial, and it sets
                // the buffer back to 4096.
                _vi.FormattedIO.ReadBufferSize = 256;    // If we don't do this, we need to remember to set it back!
                _vi.TerminationCharacterEnabled = false;
                _vi.TimeoutMilliseconds = 10000;
            }

            float[] ys = null;
            if (dataWidth == 2)
            {
                iData = ReadBinaryBlockInt16(256);

                if (iData != null)
                {
                    ys = new float[iData.Length];

                    for (int i = 0; i < iData.Length; ++i)
                    {
                        // Raw codes become physical values as (raw - yoff) * ymult + yzero. For
                        // example, raw 50 with yoff 0, ymult 0.04 and yzero 0 gives 2.0.
                        ys[i] = (iData[i] - verticalScaling.YScaling.yoff) * verticalScaling.YScaling.ymult + verticalScaling.YScaling.yzero;
                    }
                }
            }
            else
            {
                sData = ReadBinaryBlockSByte(256);

                if (sData != null)
                {
                    ys = new float[sData.Length];

                    for (int i = 0; i < sData.Length; ++i)
                    {
                        ys[i] = (sData[i] - verticalScaling.YScaling.yoff) * verticalScaling.YScaling.ymult + verticalScaling.YScaling.yzero;
                    }
                }
            }

            // Completion is reported only when samples were actually read. If the read produced
            // nothing, null is returned without reaching 100.
            if (ys != null)
                OnDataTransferProgress(new DataTransferProgressEventArgs(100));

            // Restore the original TimeOut setting
            if (_vi.HardwareInterfaceType == HardwareInterfaceType.Serial)
            {
                ((ISerialSession)_vi).ReadTermination = SerialTerminationMethod.TerminationCharacter;
                _vi.TerminationCharacterEnabled = true;
                _vi.FormattedIO.ReadBufferSize = 4096;    // If we don't do this, we need to remember to set it back!
                _vi.TimeoutMilliseconds = existingTimeout;
            }

            // This last abort check runs after the serial session has been put back into
            // terminated mode.
            CheckAbortAnalogWaveform();
            return ys;
        }


        /// <summary>
        /// Fetches a waveform corresponding to a signal connected to the oscilloscope.
        /// </summary>
        /// <param name="dataSource">The analog source from which to fetch the waveform from.</param>
        /// <returns></returns>
        Data.AnalogWaveform IDorteVelAnalogDataTransfer.FetchAnalogWaveform(string dataSource)
        {
            return baseFetchAnalogWaveform(dataSource);
        }


        /// <summary>
        /// Initiates the transfer of an analog waveform from instrument to the client.
        /// </summary>
        /// <param name="dataSource">The oscilloscope source from which to fetch the waveform.</param>
        /// <returns></returns>
        IAsyncResult IDorteVelAnalogDataTransfer.BeginFetchAnalogWaveform(string dataSource)
        {
            return baseBeginFetchAnalogWaveform(dataSource, null, null);
        }


        /// <summary>
        /// Initiates the transfer of an analog waveform from instrument to the client.
        /// </summary>
        /// <param name="dataSource">The oscilloscope source from which to fetch the waveform.</param>
        /// <param name="cb">The method to call when the transfer is completed.</param>
        /// <param name="state">Custom state data to be passed to the callback function.  Use of the variable is application-dependent.</param>
        /// <returns></returns>
        IAsyncResult IDorteVelAnalogDataTransfer.BeginFetchAnalogWaveform(string dataSource, AsyncCallback cb, object state)
        {
            return baseBeginFetchAnalogWaveform(dataSource, cb, state);
        }

        /// <summary>
        /// Waits for the pending asynchronous read to complete. (Handles errors that occur during the asynchronous operation.)
        /// </summary>
        /// <param name="ar">The reference to the pending asynchronous operation.</param>
        /// <returns>The result of the asynchronous transfer.</returns>
        Data.AnalogWaveform IDorteVelAnalogDataTransfer.EndFetchAnalogWaveform(IAsyncResult ar)
        {
            return baseEndFetchAnalogWaveform(ar);
        }

        #endregion

        #region Implementation of IDorteVelMeasurementDataTransfer

        /// <summary>
        /// Gets or sets the procurement method for on-screen measurements. Calling the measurement methods may
        /// result in longer processing time as the driver and instrument interpret and calculate the measurement
        /// values.
        /// </summary>
        /// <value>The measurement processing method.</value>
        MeasurementProcurementMethod IDorteVelMeasurementDataTransfer.ProcurementMethod
        {
            get { return this.MeasProcurementMethod; }
            set { MeasProcurementMethod = value; }
        }


        /// <summary>
        /// Fetches all on-screen measurement statistics, which display above the data window.
        /// </summary>
        /// <returns></returns>
        ICollection<DorteVelMeasurementData> IDorteVelMeasurementDataTransfer.FetchMeasurementData()
        {
            // When the software revision contains TDS3AAM, the inherited measurement path handles
            // the request. None of the queries below are sent, and no transfer events are raised
            // here.
            if (Identification.SoftwareRevision.Contains("TDS3AAM"))
            {
                return this.FetchMeasurementData();
            }

            OnDataTransferStarted(new EventArgs());


            // Find out how many measurements we have turned on
            List<int> measurementNumbers = new List<int>(Capabilities.NumMeasurements);
            string response;

            for (int i = 1; i <= Capabilities.NumMeasurements; ++i)
            {
                _vi.FormattedIO.WriteLine(string.Format("MEASU:MEAS{0:d}:STATE?", i));
                response = _vi.RawIO.ReadString().Trim();
                // A measurement counts as active on either the keyword or the numeric reply. A
                // reply of "OFF" matches neither check.
                if (response.Contains("ON") || response.Contains("1")) measurementNumbers.Add(i);
            }


            // If there are no active measurements, return null
            if (measurementNumbers.Count == 0)
            {
                OnDataTransferFinished(new EventArgs());
                // When no measurement is on, the method returns null rather than an empty
                // collection. DataTransferFinished is still raised so that it pairs with the
                // earlier Started event.
                return null;
            }


            // Measurements active, fetch them
            string[] numbers;

            var prov = DorteVelDriverSupport.FormatProvider;
            var styles = DorteVelDriverSupport.NumberStyles;

            var data = new List<DorteVelMeasurementData>(measurementNumbers.Count);
            // The same measurement value is reused on every pass. Every field is assigned before
            // data.Add stores a copy, so nothing leaks from one measurement to the next.
            DorteVelMeasurementData meas;

            // We need VERBOSE for both methods
            _vi.FormattedIO.WriteLine("VERBOSE 1");

            // If method is on-screen...
            if (MeasProcurementMethod == MeasurementProcurementMethod.OnScreenValues)
            {
                // ...do the on-screen measurement thing

                var i = 1;
                foreach (var measNum in measurementNumbers)
                {
                    // Progress is reported before each fetch. With three active measurements it
                    // reads 33, 66 and then 100.
                    OnDataTransferProgress(new DataTransferProgressEventArgs((i * 100) / measurementNumbers.Count));
                    // The compound query returns five ';'-separated fields in a fixed order:
                    // value, units, type, source 1, source 2. The indexing below needs all five
                    // fields to be present.
                    _vi.FormattedIO.WriteLine(string.Format("MEASU:MEAS{0:d}:VALUE?;UNITS?;TYPE?;SOURCE1?;SOURCE2?", measNum));
                    response = _vi.RawIO.ReadString().Trim();
                    numbers = response.Split(';');

                    meas.Num = measNum;
                    // A value that will not parse becomes NaN. The statistics fields are set to
                    // NaN or 0 because on-screen mode supplies only the current value.
                    meas.Value = double.TryParse(numbers[0], styles, prov, out double value) ? value : double.NaN;
                    meas.Mean = double.NaN;
                    meas.Min = double.NaN;
                    meas.Max = double.NaN;
                    meas.StdDev = double.NaN;
                    meas.Count = 0;
                    meas.Units = (string)numbers[1].Clone();
                    meas.Type = (string)numbers[2].Clone();
                    meas.Source1 = (string)numbers[3].Clone();
                    meas.Source2 = (string)numbers[4].Clone();
                    meas.ProcurementMethod = MeasurementProcurementMethod.OnScreenValues;

                    // Source2 is kept only for measurement types beginning with "del" or "pha",
                    // the two-source kinds. All other types report it as empty.
                    if (!meas.Type.ToLower().StartsWith("del") && !meas.Type.ToLower().StartsWith("pha")) meas.Source2 = "";

                    data.Add(meas);
                    i++;
                }
            }
            else
            {
                // Immediate measurements are not supported by this driver
                throw new NotImplementedException("Immediate measurements not implmented.");
            }

            _vi.FormattedIO.WriteLine("VERBOSE 0");
            OnDataTransferFinished(new EventArgs());

            return data;
        }


        /// <summary>
        /// Begins an asynchronous data read operation.
        /// </summary>
        /// <returns>An IAsyncResult, which is an object that represents the reference to the asynchronous operation.  It
        /// can be used for additional operations on the method until it is finished via the <see cref="EndFetchMeasurementData"/> method.
        /// </returns>
        IAsyncResult IDorteVelMeasurementDataTransfer.BeginFetchMeasurementData()
        {
            return MeasurementData.BeginFetchMeasurementData(null, null);
        }

        /// <summary>
        /// Begins an asynchronous data read operation.
        /// </summary>
        /// <param name="cb">An optional <see cref="AsyncCallback" /> to be called when the transfer is complete.</param>
        /// <param name="state">The state data to be passed to the callback.</param>
        /// <returns>An IAsyncResult, which is an object that represents the reference to the asynchronous operation.  It
        /// can be used for additional operations on the method until it is finished via the <see cref="EndFetchMeasurementData"/> method.
        /// </returns>
        IAsyncResult IDorteVelMeasurementDataTransfer.BeginFetchMeasurementData(AsyncCallback cb, object state)
        {
            return BeginFetchMeasurementData(cb, state);
        }


        /// <summary>
        /// Waits for the pending asynchronous read to complete. (Handles errors that occur during the asynchronous operation.)
        /// </summary>
        /// <param name="ar">The reference to the pending asynchronous operation.</param>
        /// <returns>A collection of measurement data, including the on-screen values, means, maximums, minimums, statndard deviaitons, and counts for selected oscilloscope measurements.</returns>
        ICollection<DorteVelMeasurementData> IDorteVelMeasurementDataTransfer.EndFetchMeasurementData(IAsyncResult ar)
        {
            return EndFetchMeasurementData(ar);
        }

        #endregion
    }
}
