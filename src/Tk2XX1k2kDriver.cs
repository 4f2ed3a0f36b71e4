/*
 * Drives a family of two- and four-channel oscilloscopes over a VISA session, turning instrument
 * queries into scaling records, capability sets, screen images, waveform samples and measurement
 * lists. The base driver owns the session, the progress and start/finish events, and the
 * synchronous and asynchronous fetch plumbing. The interface members here mostly forward to it,
 * while the overridden protected methods carry the instrument-specific command sequences. A
 * waveform fetch selects a source, reads the horizontal and vertical preambles, then pulls a
 * signed binary block and scales each sample. Hardcopy and waveform reads temporarily change the
 * timeout and, on serial links, termination handling, and put them back afterwards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.IO;
using System.Threading;

using Ivi.Visa;
using Zalrotor.Oscilloscope.Data;

namespace Zalrotor.Oscilloscope
{
    /// <summary>
    /// Implements the trigger, hardcopy, analog-waveform and measurement interfaces on top of the
    /// shared base driver, with capabilities derived from the model string in Identification.
    /// </summary>
    internal class Tk2XX1k2kDriver : DorteVelDriver, IDorteVel, IDorteVelTrigger, IDorteVelHardCopyTransfer,
        IDorteVelAnalogDataTransfer, IDorteVelMeasurementDataTransfer
    {
        public Tk2XX1k2kDriver() 
            : base() {
            // Sets the base driver's acquisition-to-fetch delay to two seconds for these
            // instruments.
            _acqTofetchDelayMilliseconds = 2000;
        }

        #region DorteVelDriver optimized Abstract functions

        /// <summary>
        /// Builds the horizontal scaling from up to seven queries, each written and then read in
        /// turn on the same session, so no other command may come between a write and its read. A
        /// reply that fails to parse leaves its value at zero.
        /// </summary>
        protected override HorizontalScaling
            QueryOutputWaveformHorizontalScaling(DorteVelDriver.WaveformType waveformType) {
            double xinc, xzero, hdelay, hpos;
            long ptOffset;
            long recordLength;
            string xunits = "";

            this._vi.FormattedIO.WriteLine("WFMP:NR_P?");
            // The record length read here later sets DAT:STOP in the waveform fetch, so the whole
            // record is transferred.
            long.TryParse(this._vi.FormattedIO.ReadString(), out recordLength);

            #region EDU models: no delay

            // Models whose name contains "-EDU" are not asked for a horizontal delay, and their
            // delay is reported as zero.
            if (!this.Identification.Model.Contains("-EDU")) {
                this._vi.FormattedIO.WriteLine("HOR:DEL?");
                double.TryParse(this._vi.FormattedIO.ReadString(), DorteVelDriverSupport.NumberStyles, DorteVelDriverSupport.FormatProvider, out hdelay);
            }
            else {
                hdelay = 0;
            }

            #endregion

            this._vi.FormattedIO.WriteLine("HOR:POS?");
            double.TryParse(this._vi.FormattedIO.ReadString(), DorteVelDriverSupport.NumberStyles, DorteVelDriverSupport.FormatProvider, out hpos);

            this._vi.FormattedIO.WriteLine("WFMP:XIN?");
            double.TryParse(this._vi.FormattedIO.ReadString(), DorteVelDriverSupport.NumberStyles, DorteVelDriverSupport.FormatProvider, out xinc);

            this._vi.FormattedIO.WriteLine("WFMP:XZE?");
            double.TryParse(this._vi.FormattedIO.ReadString(), DorteVelDriverSupport.NumberStyles, DorteVelDriverSupport.FormatProvider, out xzero);

            this._vi.FormattedIO.WriteLine("WFMP:XUN?");
            xunits = this._vi.FormattedIO.ReadString();

            this._vi.FormattedIO.WriteLine("WFMP:PT_OFF?");
            long.TryParse(this._vi.FormattedIO.ReadString(), out ptOffset);

            return new HorizontalScaling(xinc, xzero, xunits, ptOffset, hpos, hdelay, recordLength);
        }

        /// <summary>
        /// Reads the preamble's format, multiplier, zero and offset, then picks position and scale
        /// by source type, matched case-insensitively. Names containing "math" query the math
        /// vertical settings, names containing "ref" reuse the preamble values, and everything else
        /// is treated as a channel with its own position and scale. Unparsed numbers stay zero.
        /// </summary>
        protected override VerticalScale QueryOutputWaveformVerticalScaling(string dataSource) {
            string yunits = null;

            float ymult, yzero, yoff, ypos, vscale;

            this._vi.FormattedIO.WriteLine("WFMP:PT_F?");
            string format = this._vi.FormattedIO.ReadString().Trim();

            this._vi.FormattedIO.WriteLine("WFMP:YMU?");
            float.TryParse(this._vi.FormattedIO.ReadString(), DorteVelDriverSupport.NumberStyles, DorteVelDriverSupport.FormatProvider, out ymult);

            this._vi.FormattedIO.WriteLine("WFMP:YZE?");
            float.TryParse(this._vi.FormattedIO.ReadString(), DorteVelDriverSupport.NumberStyles, DorteVelDriverSupport.FormatProvider, out yzero);

            this._vi.FormattedIO.WriteLine("WFMP:YOF?");
            float.TryParse(this._vi.FormattedIO.ReadString(), DorteVelDriverSupport.NumberStyles, DorteVelDriverSupport.FormatProvider, out yoff);

            this._vi.FormattedIO.WriteLine("WFMP:YUN?");
            yunits = this._vi.FormattedIO.ReadString();

            // "math" is tested before "ref", so a name containing both takes the math branch.
            if (dataSource.ToLower().Contains("math")) {
                this._vi.FormattedIO.WriteLine(dataSource + ":VERT:POS?");
                float.TryParse(this._vi.FormattedIO.ReadString(), DorteVelDriverSupport.NumberStyles, DorteVelDriverSupport.FormatProvider, out ypos);

                this._vi.FormattedIO.WriteLine(dataSource + ":VERT:SCA?");
                float.TryParse(this._vi.FormattedIO.ReadString(), DorteVelDriverSupport.NumberStyles, DorteVelDriverSupport.FormatProvider, out vscale);
            }
            else if (dataSource.ToLower().Contains("ref")) {
                // Reference waveforms get no separate query; the preamble offset and multiplier
                // stand in for position and scale.
                ypos = yoff;
                vscale = ymult;
            }
            else {
                this._vi.FormattedIO.WriteLine(dataSource + ":POS?");
                float.TryParse(this._vi.FormattedIO.ReadString(), DorteVelDriverSupport.NumberStyles, DorteVelDriverSupport.FormatProvider, out ypos);

                this._vi.FormattedIO.WriteLine(dataSource + ":SCA?");
                float.TryParse(this._vi.FormattedIO.ReadString(), DorteVelDriverSupport.NumberStyles, DorteVelDriverSupport.FormatProvider, out vscale);
            }

            // The last argument is always zero for this instrument family.
            return new VerticalScale(format, ymult, yzero, yoff, yunits, vscale, ypos, 0F);
        }

        /// <summary>
        /// Derives every capability from the model string alone, without querying the instrument.
        /// </summary>
        public override DorteVelCapabilities QueryCapabilities() {
            DorteVelCapabilities caps = new DorteVelCapabilities();

            // The listed models get fixed channel counts and no ink saver. Any other model takes
            // its channel count from the eighth character of the model string and reports ink
            // saver support.
            switch (this.Identification.Model) {
                case "TDS 210":
                case "TDS 220":
                    caps.NumAnalogChannels = 2;
                    caps.SupportsInkSaver = false;
                    break;

                case "TDS 224":
                case "TDS 420":
                case "TDS 460":
                case "TDS 520":
                case "TDS 540":
                case "TDS 620":
                case "TDS 640":
                    caps.NumAnalogChannels = 4;
                    caps.SupportsInkSaver = false;
                    break;

                default:
                    // A model string whose eighth character is '4' yields four channels. A
                    // non-digit there leaves the count at zero, because TryParse fails.
                    int.TryParse(this.Identification.Model[7].ToString(), out caps.NumAnalogChannels);
                    caps.SupportsInkSaver = true;
                    break;
            }

            caps.NumMath = 1;
            // There is one reference slot per analog channel, and QueryAnalogSources uses this
            // count when it lists REFA onward.
            caps.NumRefs = caps.NumAnalogChannels;

            // The slot count bounds the MEASn loop in FetchMeasurementData. The three listed
            // models get four slots, models matching "TBS 1" plus three digits and "B" get six,
            // and all others get five. The pattern is unanchored, so it matches anywhere in the
            // string.
            if (this.Identification.Model == "TDS 210" ||
                this.Identification.Model == "TDS 220" ||
                this.Identification.Model == "TDS 224") {
                caps.NumMeasurements = 4;
            }
            else if (Regex.IsMatch(this.Identification.Model, @"TBS 1\d{3}B")) {
                caps.NumMeasurements = 6;
            }
            else {
                caps.NumMeasurements = 5;
            }

            caps.NumDigitalChannels = 0;
            caps.NumRFChannels = 0;
            caps.SupportsFastFrame = false;
            caps.SupportsFastAcq = false;

            return caps;
        }

        /// <summary>
        /// Raises the session timeout to ten seconds around the base setup query, then restores the
        /// previous value.
        /// </summary>
        public override String QuerySetup() {
            int oldTimeout = this._vi.TimeoutMilliseconds;
            this._vi.TimeoutMilliseconds = 10000;

            string setupString = base.QuerySetup();

            this._vi.TimeoutMilliseconds = oldTimeout;

            return setupString;
        }

        #endregion

        #region Optimized 2xxx Operations

        #region Asynchronous Fetch Hardcopy
        /// <summary>
        /// Hands the abort of a pending asynchronous fetch to the base driver.
        /// </summary>
        public void AbortAsyncOperation(IAsyncResult ar) {
            this.baseAbortAsyncOperation(ar);
        }

        /// <summary>
        /// The three transfer events are thin wrappers: subscribers attach to the base driver's
        /// events, which the On... helpers called throughout this class raise.
        /// </summary>
        public event EventHandler<EventArgs> DataTransferStarted {
            add {
                BaseDataTransferStarted += value;
            }
            remove {
                BaseDataTransferStarted -= value;
            }
        }

        public event EventHandler<EventArgs> DataTransferFinished {
            add {
                BaseDataTransferFinished += value;
            }
            remove {
                BaseDataTransferFinished -= value;
            }
        }

        public event EventHandler<DataTransferProgressEventArgs> DataTransferProgress {
            add {
                BaseDataTransferProgress += value;
            }
            remove {
                base.BaseDataTransferProgress -= value;
            }
        }

        #endregion

        #region Trigger Functions

        /// <summary>
        /// The getter reads the reply raw, trims and lowercases it, and maps a reply containing
        /// "norm" to Normal and one containing "auto" to Auto. Anything else throws
        /// ApplicationException.
        /// </summary>
        DorteVelTriggerMode IDorteVelTrigger.Mode {
            get {
                this._vi.FormattedIO.WriteLine("TRIGger:MAIn:MODe?");
                string mode = this._vi.RawIO.ReadString().Trim().ToLower();
                if (mode.Contains("norm")) {
                    return DorteVelTriggerMode.Normal;
                }
                else if (mode.Contains("auto")) {
                    return DorteVelTriggerMode.Auto;
                }
                throw new ApplicationException("Invalid repsponse from instrument.");
            }
            set {
                // Any mode other than Normal is sent as AUTO.
                if (value == DorteVelTriggerMode.Normal) {
                    this._vi.FormattedIO.WriteLine("TRIGger:MAIn:MODe NORMal");
                }
                else {
                    this._vi.FormattedIO.WriteLine("TRIGger:MAIn:MODe AUTO");
                }
            }
        }

        #endregion

        #region HardCopy Functions

        /// <summary>
        /// Both overloads start the base asynchronous hardcopy fetch; this one passes no callback
        /// or state.
        /// </summary>
        System.IAsyncResult IDorteVelHardCopyTransfer.BeginFetchHardCopy(bool inkSaver) {
            return this.baseBeginFetchHardCopy(inkSaver, null, null);
        }
        System.IAsyncResult IDorteVelHardCopyTransfer.BeginFetchHardCopy(bool inkSaver, AsyncCallback cb, object state) {
            return this.baseBeginFetchHardCopy(inkSaver, cb, state);
        }

        HardCopy IDorteVelHardCopyTransfer.EndFetchHardCopy(IAsyncResult ar) {
            return this.baseEndFetchHardCopy(ar);
        }
        HardCopy IDorteVelHardCopyTransfer.FetchHardCopy(bool inkSaver) {
            return baseFetchHardCopy(inkSaver);
        }        

        /// <summary>
        /// Saves the instrument's hardcopy settings, points the hardcopy at the current VISA
        /// interface in BMP format, starts printing, reads the bitmap in chunks, then restores the
        /// saved settings. Progress goes 0 at the start, 5 once printing starts, and 5 to 100
        /// during the read. Returns null when an abort is flagged, otherwise the complete BMP
        /// bytes.
        /// </summary>
        protected override Byte[] FetchHardCopyData(Boolean inkSaver) {
            string strInkSaverState = "0", strPortState, strFormatState;
            // 54 is the BMP file header (14 bytes) plus the info header (40 bytes).
            int nHeadLength = 54;
            Byte[] buf, bufBmp;
            Boolean headerlessBmp = false;

            this.OnDataTransferProgress(new DataTransferProgressEventArgs(0));

            // Models matching "TDS 2" plus exactly two digits at the end take their image length
            // from a fixed value instead of the header, and that length is written back into the
            // header at the end. They also skip the ink saver query and restore.
            Regex tds2xx = new Regex("TDS 2\\d{2}$");
            if (tds2xx.IsMatch(this.Identification.Model))
                headerlessBmp = true;

            if (!headerlessBmp) {
                // The current ink saver state is read first so it can be written back after the
                // transfer.
                this._vi.FormattedIO.WriteLine("HARDCopy:INKSaver?");
                strInkSaverState = this._vi.RawIO.ReadString().Trim();

                if (inkSaver)
                    this._vi.FormattedIO.WriteLine("HARDCopy:INKSaver ON;");
                else
                    this._vi.FormattedIO.WriteLine("HARDCopy:INKSaver OFF;");
            }

            //store instrument setup
            this._vi.FormattedIO.WriteLine("HARDCopy:PORT?");
            // The saved port is restored at the end. Interface types other than GPIB, USB and
            // serial leave the port setting unchanged.
            strPortState = this._vi.RawIO.ReadString().Trim();
            switch (this._vi.HardwareInterfaceType) {
                case HardwareInterfaceType.Gpib:
                    this._vi.FormattedIO.WriteLine("HARDCopy:PORT GPIb");
                    break;

                case HardwareInterfaceType.Usb:
                    this._vi.FormattedIO.WriteLine("HARDCopy:PORT USB");
                    break;

                case HardwareInterfaceType.Asrl:
                    this._vi.FormattedIO.WriteLine("HARDCopy:PORT RS232");
                    break;
            }

            this._vi.FormattedIO.WriteLine("HARDCopy:FORMat?");
            strFormatState = this._vi.RawIO.ReadString().Trim();
            // BMP format is needed because the header parsing below assumes the BMP layout.
            this._vi.FormattedIO.WriteLine("HARDCopy:FORMat BMP");

            this._vi.FormattedIO.WriteLine("HARDC STAR");
            this.OnDataTransferProgress(new DataTransferProgressEventArgs(5));

            int oldTimeout = this._vi.TimeoutMilliseconds;
            // Eight seconds applies to each raw read of image data; the previous timeout is
            // restored after the loop.
            this._vi.TimeoutMilliseconds = 8000;

            int readBufferLength = 2048;

            // On serial links, termination handling is turned off so a binary byte equal to the
            // terminator does not end a read early. Chunks also shrink to 256 bytes, and both
            // settings are put back after the loop.
            if (this._vi.HardwareInterfaceType == HardwareInterfaceType.Asrl) {
                ISerialSession serial = this._vi as ISerialSession;
                serial.TerminationCharacterEnabled = false;
                serial.ReadTermination = SerialTerminationMethod.None;
                readBufferLength = 256;
            }

            // Reads the 14-byte file header first so the file size at offset 2 can be taken from
            // it.
            buf = this._vi.RawIO.Read(nHeadLength - 40);

            // BitConverter uses the machine's byte order, and BMP stores this field little-endian.
            int nImageLength = System.BitConverter.ToInt32(buf, 2);

            // The 40-byte info header is read before the length override, so both header parts go
            // into the stream unchanged.
            Byte[] tmpBuf = this._vi.RawIO.Read(40);
            if (headerlessBmp) {
                nImageLength = 38462;
            }

            // The stream capacity is the expected file size, and the header bytes go in first so
            // the output is a complete BMP file.
            MemoryStream ms = new MemoryStream(nImageLength);
            //add header
            ms.Write(buf, 0, buf.Length);
            ms.Write(tmpBuf, 0, tmpBuf.Length);


            // For example, a 5000-byte image with 2048-byte chunks leaves 4946 bytes after the
            // header, read as 2048, 2048 and 850.
            int nRemain = nImageLength - nHeadLength;
            int nRead = (nRemain > readBufferLength) ? readBufferLength : nRemain;
            while (nRemain > 0) {
                bufBmp = this._vi.RawIO.Read(nRead);
                ms.Write(bufBmp, 0, bufBmp.Length);
                nRemain -= nRead;
                nRead = (nRemain > readBufferLength) ? readBufferLength : nRemain;
                // Maps the bytes held onto 5 to 100. With nImageLength 10000 and 5054 bytes in the
                // stream, 5054*95/10000 = 48, plus 5 gives 53.
                this.OnDataTransferProgress(
                    new DataTransferProgressEventArgs((((int)ms.Length) * 95 / nImageLength) + 5));

                // An abort is only noticed between chunks, so the chunk being read when the flag
                // is set still completes.
                if (this._abortHardCopy) {
                    break;
                }
            }

            if (!this._abortHardCopy)
                this.OnDataTransferProgress(new DataTransferProgressEventArgs(100));
            this._vi.TimeoutMilliseconds = oldTimeout;

            if (this._vi.HardwareInterfaceType == HardwareInterfaceType.Asrl) {
                ISerialSession serial = this._vi as ISerialSession;
                serial.ReadTermination = SerialTerminationMethod.TerminationCharacter;
                serial.TerminationCharacterEnabled = true;
            }

            // On abort, printing is stopped, the instrument gets a quarter second, and the
            // interface is cleared so leftover image bytes are not taken as replies to the restore
            // commands below.
            if (this._abortHardCopy) {
                this._vi.FormattedIO.WriteLine("HARDC ABO");
                Thread.Sleep(250);
                ClearInterface();
            }

            //Restore instrumentm setup            
            if (!headerlessBmp)
                this._vi.FormattedIO.WriteLine("HARDCopy:INKSaver " + strInkSaverState);

            // The port and format saved earlier are restored on both the normal and the abort
            // path.
            this._vi.FormattedIO.WriteLine("HARDCopy:PORT " + strPortState);
            this._vi.FormattedIO.WriteLine("HARDCopy:FORMat " + strFormatState);

            // Null tells the caller the hardcopy was aborted, and the partial image is discarded.
            if (this._abortHardCopy)
                return null;

            // Overwrites the BMP file size field (bytes 2 to 5) with the fixed length.
            // BinaryWriter writes it little-endian, and ToArray returns the whole buffer whatever
            // the write position.
            if (headerlessBmp) {
                BinaryWriter bw = new BinaryWriter(ms);
                bw.Seek(2, SeekOrigin.Begin);
                bw.Write(nImageLength);
            }
            return ms.ToArray();
        }

        #endregion

        #region AnalogWaveform Data Functions

        #region Query Sources

        /// <summary>
        /// Lists sources in a fixed order: CH1 to CHn, then MATH, then NumRefs entries from REFA
        /// onward. A source is marked enabled when its SEL query answers "ON" or "1". analogSrc is
        /// a value type filled field by field, so each Add stores a separate copy.
        /// </summary>
        System.Collections.Generic.List<AnalogDataSourceDescriptor> IDorteVelAnalogDataTransfer.QueryAnalogSources() {
            AnalogDataSourceDescriptor analogSrc;
            List<AnalogDataSourceDescriptor> sourceList = new List<AnalogDataSourceDescriptor>();

            string sel = "";

            for (int i = 1; i <= this.Capabilities.NumAnalogChannels; i++) {
                analogSrc.SourceName = string.Format("CH{0:d}", i);
                analogSrc.Label = "";
                this._vi.FormattedIO.WriteLine(string.Format("SEL:CH{0:d}?", i));
                sel = this._vi.RawIO.ReadString().Trim();
                analogSrc.Enabled = (sel == "ON" || sel == "1");
                sourceList.Add(analogSrc);
            }

            analogSrc.SourceName = "MATH";
            analogSrc.Label = "";
            this._vi.FormattedIO.WriteLine("SEL:MATH?");
            sel = this._vi.RawIO.ReadString().Trim();
            analogSrc.Enabled = (sel == "ON" || sel == "1");
            sourceList.Add(analogSrc);

            // Reference names are indexed up to NumRefs, which QueryCapabilities sets equal to the
            // analog channel count.
            string[] sources = new string[] { "REFA", "REFB", "REFC", "REFD" };
            for (int i = 0; i < this.Capabilities.NumRefs; i++) {
                analogSrc.SourceName = sources[i];
                analogSrc.Label = "";
                this._vi.FormattedIO.WriteLine(string.Format("SEL:{0}?", sources[i]));
                sel = this._vi.RawIO.ReadString().Trim();
                analogSrc.Enabled = (sel == "ON" || sel == "1");
                sourceList.Add(analogSrc);
            }

            return sourceList;
        }
        /// <summary>
        /// Labels are not read from these instruments, so every source gets an empty label.
        /// </summary>
        protected override string QueryLabel(String dataSource) {
            return "";
        }

        /// <summary>
        /// Only names containing "ch" (any case) are asked for probe attenuation; MATH and REF
        /// sources return NaN. A reply that fails to parse gives 0.
        /// </summary>
        protected override float QueryProbeAttenuation(String dataSource) {
            if (dataSource.ToLower().Contains("ch")) {
                this._vi.FormattedIO.WriteLine(string.Format("{0}:PRObe?", dataSource));
                float probeAttenuation;
                float.TryParse(this._vi.RawIO.ReadString(), DorteVelDriverSupport.NumberStyles, DorteVelDriverSupport.FormatProvider, out probeAttenuation);
                return probeAttenuation;
            }
            else
                return float.NaN;
        }
        #endregion

        #region Fetch AnalogWaveform
        /// <summary>
        /// These four members forward to the base driver's synchronous and asynchronous waveform
        /// fetch.
        /// </summary>
        System.IAsyncResult IDorteVelAnalogDataTransfer.BeginFetchAnalogWaveform(string dataSource) {
            return this.baseBeginFetchAnalogWaveform(dataSource, null, null);
        }
        System.IAsyncResult IDorteVelAnalogDataTransfer.BeginFetchAnalogWaveform(string dataSource, AsyncCallback cb, object state) {
            return this.baseBeginFetchAnalogWaveform(dataSource, cb, state);
        }
        AnalogWaveform IDorteVelAnalogDataTransfer.EndFetchAnalogWaveform(IAsyncResult ar) {
            return this.baseEndFetchAnalogWaveform(ar);
        }
        AnalogWaveform IDorteVelAnalogDataTransfer.FetchAnalogWaveform(string dataSource) {
            return this.baseFetchAnalogWaveform(dataSource);
        }

        /// <summary>
        /// Selects the source, reads the scaling, picks the sample width from the acquisition mode,
        /// requests the full record as signed binary and converts each sample. Returns null if the
        /// binary read yields nothing, and the timestamp is always a fixed text.
        /// </summary>
        protected override Single[] fetchAnalogWaveformData(
           string dataSource, out string label, out HorizontalScaling horizontalScale,
           out VerticalScale verticalScaling, out string timestamp) {

            timestamp = "timestamp not available";
            Single[] rv = null;

            short[] values16;
            SByte[] values8;

            // Clearing status first means CheckForInstrumentErrors after DATA:SOUR reports only
            // errors raised from this point on.
            _vi.FormattedIO.WriteLine("*CLS");

            _vi.FormattedIO.WriteLine("DATA:SOUR " + dataSource);
            CheckForInstrumentErrors();

            label = this.QueryLabel(dataSource);
            // Signed binary encoding matches the signed 8- and 16-bit reads below.
            _vi.FormattedIO.WriteLine("DATA:ENC SRI");

            // The preamble queries come after DATA:SOUR so they refer to the selected source.
            horizontalScale = QueryOutputWaveformHorizontalScaling(
                DorteVelDriver.WaveformType.Analog);
            CheckAbortAnalogWaveform();

            _vi.FormattedIO.WriteLine("ACQ:MOD?");

            int nWidth;
            // An acquisition mode reply containing "AVE" selects two-byte samples; every other
            // mode uses one byte.
            if (_vi.RawIO.ReadString().Trim().Contains("AVE")) {
                nWidth = 2;
                this._vi.FormattedIO.WriteLine("DATA:WIDTH 2");
            }
            else {
                nWidth = 1;
                this._vi.FormattedIO.WriteLine("DATA:WIDTH 1");
            }

            // Vertical scaling is read only after the data width has been set.
            verticalScaling = QueryOutputWaveformVerticalScaling(dataSource);
            this._vi.FormattedIO.WriteLine("DAT:STAR 1");
            this._vi.FormattedIO.WriteLine(string.Format("DAT:STOP {0:d}",horizontalScale.RecordLength));

            OnDataTransferProgress(new DataTransferProgressEventArgs(0));

            CheckAbortAnalogWaveform();
            this._vi.FormattedIO.WriteLine("CURVE?");

            int newReadBufferSize = 256;

            int timeout = this._vi.TimeoutMilliseconds;
            // On serial links, termination is disabled for the binary block and the timeout is
            // raised to ten seconds; all three settings are reset after conversion.
            if (this._vi.HardwareInterfaceType == HardwareInterfaceType.Asrl) {
                ((ISerialSession)this._vi).ReadTermination = SerialTerminationMethod.None;
                this._vi.TerminationCharacterEnabled = false;
                this._vi.TimeoutMilliseconds = 10000;
                newReadBufferSize = 256;
            }

            if (nWidth == 2) {
                values16 = ReadBinaryBlockInt16(newReadBufferSize);
                if (values16 != null) {
                    rv = new Single[values16.Length];
                    for (int i = 0; i < values16.Length; i++) {
                        // Each raw code becomes (code - yoff) * ymult + yzero. For code 50, yoff
                        // 25, ymult 0.04 and yzero 0, the sample is 1.0.
                        rv[i] = (values16[i] - verticalScaling.YScaling.yoff) * verticalScaling.YScaling.ymult +
                            verticalScaling.YScaling.yzero;
                    }
                }
            }
            else {
                values8 = ReadBinaryBlockSByte(newReadBufferSize);
                if (values8 != null) {
                    rv = new Single[values8.Length];
                    for (int i = 0; i < values8.Length; i++) {
                        rv[i] = (values8[i] - verticalScaling.YScaling.yoff) * verticalScaling.YScaling.ymult +
                            verticalScaling.YScaling.yzero;
                    }
                }
            }
            if (rv != null)
                OnDataTransferProgress(new DataTransferProgressEventArgs(100));

            // Restores the serial settings. The formatted I/O read buffer is set to 4096 rather
            // than to a saved value.
            if (this._vi.HardwareInterfaceType == HardwareInterfaceType.Asrl) {
                ((ISerialSession)this._vi).ReadTermination = SerialTerminationMethod.TerminationCharacter;
                this._vi.TerminationCharacterEnabled = true;
                this._vi.FormattedIO.ReadBufferSize = 4096;
                this._vi.TimeoutMilliseconds = timeout;
            }

            // A last abort check runs after the session settings are back in place.
            this.CheckAbortAnalogWaveform();
            return rv;
        }

        #endregion

        #endregion

        #region Measurement Data Functions
        /// <summary>
        /// Reads and writes the base driver's MeasProcurementMethod.
        /// </summary>
        MeasurementProcurementMethod IDorteVelMeasurementDataTransfer.ProcurementMethod {
            get {
                return this.MeasProcurementMethod;
            }
            set {
                this.MeasProcurementMethod = value;
            }
        }

        /// <summary>
        /// Finds which measurement slots are in use, then reads each one's value, units, type and
        /// source in a single combined query. Raises start and finish events around the work. When
        /// no slot is active it raises only the finish event and returns null.
        /// </summary>
        ICollection<DorteVelMeasurementData> IDorteVelMeasurementDataTransfer.FetchMeasurementData() {
            OnDataTransferStarted(EventArgs.Empty);

            List<Int32> activeIndexes = new List<Int32>(this.Capabilities.NumMeasurements);
            for (int i = 1; i <= this.Capabilities.NumMeasurements; i++) {
                this._vi.FormattedIO.WriteLine(string.Format("MEASU:MEAS{0:d}:TYPE?", i));
                // A type reply starting with "non" (any case) marks an empty slot.
                if (!(this._vi.RawIO.ReadString().Trim().ToLower().StartsWith("non"))) {
                    activeIndexes.Add(i);
                }
            }
            if (activeIndexes.Count == 0)
            {
                OnDataTransferFinished(EventArgs.Empty);
                return null;
            }


            IFormatProvider provider = DorteVelDriverSupport.FormatProvider;
            NumberStyles styles = DorteVelDriverSupport.NumberStyles;

            List<DorteVelMeasurementData> measurements =
                new List<DorteVelMeasurementData>(activeIndexes.Count);

            DorteVelMeasurementData msmtData;
            string[] response;

            // Verbose replies are on only for the reads below and are switched off again before
            // returning.
            this._vi.FormattedIO.WriteLine("VERBOSE 1");

            if (this.MeasProcurementMethod == MeasurementProcurementMethod.OnScreenValues) {

                int count = 1;
                foreach (int i in activeIndexes) {
                    // Progress is reported before each read; with three active slots it goes 33,
                    // 66, 100.
                    OnDataTransferProgress(new DataTransferProgressEventArgs((count * 100) / activeIndexes.Count));
                    
                    this._vi.FormattedIO.WriteLine(
                        string.Format("MEASU:MEAS{0:d}:VALUE?;UNITS?;TYPE?;SOUR?", i));
                    // The combined query returns one reply, split on ';' into value, units, type
                    // and source in that order.
                    response = this._vi.RawIO.ReadString().Trim().Split(';');

                    msmtData.Num = i;
                    double value;
                    // A value that fails to parse becomes NaN rather than zero. An on-screen read
                    // gives one value, so the statistics stay NaN and Count is 1.
                    msmtData.Value = double.TryParse(response[0], styles, provider, out value) ? value : double.NaN;
                    msmtData.Mean = double.NaN;
                    msmtData.Min = double.NaN;
                    msmtData.Max = double.NaN;
                    msmtData.StdDev = double.NaN;
                    msmtData.Count = 1;
                    msmtData.Units = (String)response[1].Clone();
                    msmtData.Type = (String)response[2].Clone();
                    msmtData.Source1 = (String)response[3].Clone();
                    msmtData.Source2 = String.Empty;
                    msmtData.ProcurementMethod = MeasurementProcurementMethod.OnScreenValues;

                    measurements.Add(msmtData);
                    count++;
                }
            }
            else {//Immediate measurements
                throw new NotImplementedException("Immediate measurements not implmented.");
            }

            this._vi.FormattedIO.WriteLine("VERBOSE 0");

            OnDataTransferFinished(EventArgs.Empty);
            return measurements;
        }

        #region APM
        /// <summary>
        /// The asynchronous variants hand off to begin/end fetch methods outside this class.
        /// </summary>
        System.IAsyncResult IDorteVelMeasurementDataTransfer.BeginFetchMeasurementData() {
            return MeasurementData.BeginFetchMeasurementData(null, null);
        }
        System.IAsyncResult IDorteVelMeasurementDataTransfer.BeginFetchMeasurementData(AsyncCallback cb, object state) {
            return BeginFetchMeasurementData(cb, state);
        }
        ICollection<DorteVelMeasurementData> IDorteVelMeasurementDataTransfer.EndFetchMeasurementData(IAsyncResult ar) {
            return this.EndFetchMeasurementData(ar);
        }
        #endregion

        #endregion

        #endregion
    }
}
