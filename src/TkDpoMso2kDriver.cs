/*
 * Adapts the shared DorteVelDriver base to one oscilloscope family. It exposes hard-copy, analog,
 * digital and measurement transfer through explicit interface members that mostly forward to base
 * helpers. The model-specific work lives in the overrides and in the digital fetch. Each of these
 * writes text commands through _vi.FormattedIO and reads the replies through _vi.RawIO or
 * FormattedIO. Each fetch first sets the instrument's data source, encoding, width and start/stop
 * range, then sends CURVE? and decodes the binary block. Abort flags and progress/transfer events
 * are state shared with the base, and the fetch methods check the flags between steps.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Remoting.Messaging;

namespace Zalrotor.Oscilloscope
{
    /// <summary>
    /// Every interface named here is backed by the base class's async callers, abort flags and
    /// events; this class supplies the command sequences.
    /// </summary>
    internal class TkDpoMso2kDriver : DorteVelDriver, /* implicit DorteVel */
                                     IDorteVelHardCopyTransfer,
                                     IDorteVelAnalogDataTransfer,
                                     IDorteVelDigitalDataTransfer,
                                     IDorteVelMeasurementDataTransfer
    {
        public TkDpoMso2kDriver() : base()
        {
            // Sets the inherited _acqTofetchDelayMilliseconds to 2000 for this family; the base
            // constructor runs first, so this value replaces any default it set.
            _acqTofetchDelayMilliseconds = 2000;
        }

        // ================== DorteVel Implementation =====================

        public override DorteVelCapabilities QueryCapabilities()
        {
            DorteVelCapabilities capabilities = new DorteVelCapabilities();

            // The seventh character of the model string is parsed as the analog channel count,
            // e.g. a model of "DPO2024" gives '4' and so 4 channels; if that character is not a
            // digit, TryParse leaves the count at 0, and a model shorter than seven characters
            // throws.
            Int32.TryParse(Identification.Model[6].ToString(), out capabilities.NumAnalogChannels);
            capabilities.NumMath = 1;
            capabilities.NumRefs = 2;
            capabilities.NumMeasurements = 4;
            // Digital channels are reported only for models whose name begins with "MSO"; other
            // prefixes get none, so QueryDigitalSources returns an empty list for them.
            if (Identification.Model.StartsWith("MSO"))
            {
                capabilities.NumDigitalChannels = 16;
            }
            else
            {
                capabilities.NumDigitalChannels = 0;
            }
            capabilities.NumRFChannels = 0;
            // InkSaver is declared unsupported, so FetchHardCopyData skips the INKSaver set and
            // restore commands.
            capabilities.SupportsInkSaver = false;
            capabilities.SupportsFastFrame = false;
            capabilities.SupportsFastAcq = false;

            return capabilities;
        }

        // The base class hands analog waveforms over to this override; the 2000 family
        // answers the query for them as it does for digital waveforms.
        protected override HorizontalScaling QueryOutputWaveformHorizontalScaling(WaveformType wfmType)
        {
            // The wfmType argument is ignored, so every caller gets the digital query regardless
            // of the type it passes.
            return base.QueryOutputWaveformHorizontalScaling(WaveformType.Digital);
        }

        public void AbortAsyncOperation(IAsyncResult ar)
        {
            // The cast assumes ar came from a delegate BeginInvoke, whose result is a
            // System.Runtime.Remoting.Messaging.AsyncResult; any other IAsyncResult makes the cast
            // throw InvalidCastException.
            AsyncResult asyncResult = (AsyncResult)ar;

            // The delegate type of the pending call tells which operation to abort; only the flag
            // is set here, and the running fetch notices it at its next CheckAbort call.
            if (asyncResult.AsyncDelegate is DorteVelDriver.FetchAnalogWaveformCaller)
            {
                _abortFetchAnalogWaveform = true;
            }
            else if (asyncResult.AsyncDelegate is DorteVelDriver.FetchDigitalWaveformsCaller)
            {
                _abortFetchDigitalWaveforms = true;
            }
            else
            {
                // Any other operation, such as hard copy or measurements, is aborted by the base.
                baseAbortAsyncOperation(ar);
            }
        }

        public event EventHandler<EventArgs> DataTransferStarted
        {
            // The three public events only route subscriptions to the base events, so handlers
            // fire whenever the base raises them.
            add { BaseDataTransferStarted += value; }
            remove { BaseDataTransferStarted -= value; }
        }

        public event EventHandler<EventArgs> DataTransferFinished
        {
            add { BaseDataTransferFinished += value; }
            remove { BaseDataTransferFinished -= value; }
        }

        public event EventHandler<DataTransferProgressEventArgs> DataTransferProgress
        {
            add { BaseDataTransferProgress += value; }
            remove { BaseDataTransferProgress -= value; }
        }

        // -------------------- IDorteVelHardCopyTransfer ------------------
        protected override byte[] FetchHardCopyData(bool inkSaver)
        {
            OnDataTransferProgress(new DataTransferProgressEventArgs(0));

            // The current INKSaver state and image format are read before anything is changed so
            // both can be written back after the image is captured.
            _vi.FormattedIO.WriteLine("HARDCopy:INKSaver?");
            string savedStateInkSaver = _vi.RawIO.ReadString().Trim();
           
            if (Capabilities.SupportsInkSaver)
            {
                if (inkSaver)
                {
                    _vi.FormattedIO.WriteLine("HARDCopy:INKSaver ON;");
                }
                else
                {
                    _vi.FormattedIO.WriteLine("HARDCopy:INKSaver OFF;");
                }
            }

            _vi.FormattedIO.WriteLine("SAVe:IMAGe:FILEFormat?");
            string savedFileFormat = _vi.RawIO.ReadString().Trim();
            // PNG is forced for the capture, and the saved format is restored at the end.
            _vi.FormattedIO.WriteLine(":SAVe:IMAGe:FILEFormat PNG;");

            OnDataTransferProgress(new DataTransferProgressEventArgs(5));
            _vi.FormattedIO.WriteLine("hardcopy start");
            // The 5200 will take longer than the default 2 seconds to respond making
            // us timeout.  So increase the timeout here just for this read and then
            // set it back to what it was after.
            int savedTimeout = _vi.TimeoutMilliseconds;
            _vi.TimeoutMilliseconds = 5000;
            // Up to 5 MiB are read as the image reply; the raw bytes are returned without parsing.
            byte[] hardCopyImageBytes = _vi.RawIO.Read(5 * 1024 * 1024);
            // The previous timeout is restored only if the read returns; an exception from Read
            // leaves the 5000 ms timeout in place.
            _vi.TimeoutMilliseconds = savedTimeout;

            // Progress reports are skipped once an abort was requested, but the instrument
            // settings are still restored before returning.
            if (!_abortHardCopy)
            {
                OnDataTransferProgress(new DataTransferProgressEventArgs(95));
            }

            if (Capabilities.SupportsInkSaver)
            {
                _vi.FormattedIO.WriteLine("HARDCopy:INKSaver " + savedStateInkSaver);
            }

            _vi.FormattedIO.WriteLine("SAVe:IMAGe:FILEFormat " + savedFileFormat);

            if (!_abortHardCopy)
            {
                OnDataTransferProgress(new DataTransferProgressEventArgs(100));
            }

            if (_abortHardCopy)
            {
                // An aborted hard copy yields null instead of the image bytes, even though the
                // transfer finished.
                return null;
            }
            
            return hardCopyImageBytes;
        }
        // IDorteVelHardCopyTransfer.FetchHardCopy
        Zalrotor.Oscilloscope.Data.HardCopy IDorteVelHardCopyTransfer.FetchHardCopy(bool inkSaver)
        {
            // The base turns the bytes from FetchHardCopyData into the HardCopy result.
            return base.baseFetchHardCopy(inkSaver);
        }

        // IDorteVelHardCopyTransfer.BeginFetchHardCopy
        IAsyncResult IDorteVelHardCopyTransfer.BeginFetchHardCopy(bool inkSaver)
        {
            // Without a callback or state the base gets nulls, so the caller must poll or wait on
            // the returned IAsyncResult and then call EndFetchHardCopy.
            return base.baseBeginFetchHardCopy(inkSaver, null, null);
        }
        IAsyncResult IDorteVelHardCopyTransfer.BeginFetchHardCopy(bool inkSaver, AsyncCallback cb, object state)
        {
            return base.baseBeginFetchHardCopy(inkSaver, cb, state);
        }

        // IDorteVelHardCopyTransfer.EndFetchHardCopy
        Zalrotor.Oscilloscope.Data.HardCopy IDorteVelHardCopyTransfer.EndFetchHardCopy(IAsyncResult ar)
        {
            return base.baseEndFetchHardCopy(ar);
        }

        // -------------------- IDorteVelAnalogDataTransfer ------------------
        List<AnalogDataSourceDescriptor> IDorteVelAnalogDataTransfer.QueryAnalogSources()
        {
            // Entries are appended in a fixed order: CH1..CHn, then MATH, then REF1..REFn, with
            // one label query and one selection query per source.
            List<AnalogDataSourceDescriptor> sourceList = new List<AnalogDataSourceDescriptor>();
            AnalogDataSourceDescriptor sourceDesc = new AnalogDataSourceDescriptor();
            string tempString = "";

            for (int i = 1; i <= Capabilities.NumAnalogChannels; i++)
            {
                sourceDesc.SourceName = String.Format("CH{0:d}", i);
                _vi.FormattedIO.WriteLine(String.Format("CH{0:d}:LABEL?", i));
                sourceDesc.Label = _vi.RawIO.ReadString().Trim();
                _vi.FormattedIO.WriteLine(String.Format("SEL:CH{0:d}?", i));
                tempString = _vi.RawIO.ReadString().Trim();
                // A source counts as enabled when the reply is exactly "ON" or "1"; any other
                // reply, including "OFF" or "0", is disabled.
                sourceDesc.Enabled = ((tempString == "ON") || (tempString == "1")) ? true : false;

                sourceList.Add(sourceDesc);
            }

            sourceDesc.SourceName = "MATH";
            _vi.FormattedIO.WriteLine("MATH:LABel?");
            sourceDesc.Label = _vi.RawIO.ReadString().Trim();
            _vi.FormattedIO.WriteLine("SEL:MATH?");
            tempString = _vi.RawIO.ReadString().Trim();
            sourceDesc.Enabled = ((tempString == "ON") || (tempString == "1")) ? true : false;
            sourceList.Add(sourceDesc);

            // Capabilities.NumRefs is 2, so REF1 and REF2 are queried.
            for (int i = 1; i <= Capabilities.NumRefs; i++)
            {
                sourceDesc.SourceName = String.Format("REF{0:d}", i);
                _vi.FormattedIO.WriteLine(String.Format("REF{0:d}:LABEL?", i));
                sourceDesc.Label = _vi.RawIO.ReadString().Trim();
                _vi.FormattedIO.WriteLine(String.Format("SEL:REF{0:d}?", i));
                tempString = _vi.RawIO.ReadString().Trim();
                sourceDesc.Enabled = ((tempString == "ON") || (tempString == "1")) ? true : false;

                sourceList.Add(sourceDesc);
            }
            
            return sourceList;
        }

        /*
         * Fetch analog waveform for specified source
         */
        protected override float[] fetchAnalogWaveformData(string dataSource, out string label, out HorizontalScaling horizontalScale,
                                      out VerticalScale verticalScaling, out string timestamp)
        {
            // This family supplies no acquisition time, so a fixed text goes in its place.
            timestamp = "timestamp not available";

            // Errors are cleared before the source is set so CheckForInstrumentErrors reports only
            // problems caused by the DATA:SOUR command.
            _vi.FormattedIO.WriteLine("*CLS");                                                                                                               
            _vi.FormattedIO.WriteLine(":DATA:SOUR " + dataSource);
            CheckForInstrumentErrors();
            
            label = QueryLabel(dataSource);

            _vi.FormattedIO.WriteLine(":DATA:ENC SRI");
            _vi.FormattedIO.WriteLine(":DATA:COMPOSITION:AVAILABLE?");
            string tempString = _vi.FormattedIO.ReadString().Trim();
            // SINGULAR_YT is chosen when the instrument lists it as available; otherwise
            // COMPOSITE_YT is requested.
            if (tempString.Contains("SINGULAR_YT"))
            {
                _vi.FormattedIO.WriteLine(":WMFOutpre:COMPosition SINGULAR_YT");
            }
            else
            {
                _vi.FormattedIO.WriteLine(":WMFOutpre:COMPosition COMPOSITE_YT");
            }
            _vi.FormattedIO.WriteLine(":DATA:RESO FULL"); 
            
            // The horizontal scaling gives the record length used for DAT:STOP below, so it must
            // be queried after the source and resolution are set.
            horizontalScale = QueryOutputWaveformHorizontalScaling(DorteVelDriver.WaveformType.Analog);
            CheckAbortAnalogWaveform();

            sbyte[] sbyteData;
            short[] int16Data;
            float[] waveformData = null;
            int width;

            // Check if we are in Average's acquisition mode
            _vi.FormattedIO.WriteLine("ACQ:MOD?");
            // Average mode produces values that need more than 8 bits, so 2-byte samples are
            // requested there; every other mode uses 1-byte samples.
            if (_vi.RawIO.ReadString().Trim().Contains("AVE"))
            {
                width = 2;
                _vi.FormattedIO.WriteLine("DATA:WIDTH 2");
            }
            else
            {
                width = 1;
                _vi.FormattedIO.WriteLine("DATA:WIDTH 1");
            }

            // The vertical scale is read after DATA:WIDTH is set, since the y offset and
            // multiplier it returns are used for samples of that width.
            verticalScaling = QueryOutputWaveformVerticalScaling(dataSource);

            _vi.FormattedIO.WriteLine("DAT:STAR 1");
            // DAT:STAR 1 through the record length requests the whole record, e.g. 1 to 100000 for
            // a 100000-point record.
            _vi.FormattedIO.WriteLine(String.Format("DAT:STOP {0:d}", horizontalScale.RecordLength));

            OnDataTransferProgress(new DataTransferProgressEventArgs(0));
            CheckAbortAnalogWaveform();
            _vi.FormattedIO.WriteLine("CURVE?");

            if (width == 2)
            {
                int16Data = ReadBinaryBlockInt16();
                if (int16Data != null)
                {
                    waveformData = new float[int16Data.Length];

                    for (int i = 0; i < int16Data.Length; i++)
                    {
                        // Each raw count becomes a value as (raw - yoff) * ymult + yzero, e.g. raw
                        // 20, yoff 10, ymult 0.01, yzero 0 gives 0.1.
                        waveformData[i] = (int16Data[i] - verticalScaling.YScaling.yoff) * verticalScaling.YScaling.ymult + verticalScaling.YScaling.yzero;
                    }
                }
            }
            else
            {
                sbyteData = ReadBinaryBlockSByte();
                if (sbyteData != null)
                {
                    waveformData = new float[sbyteData.Length];

                    for (int i = 0; i < sbyteData.Length; i++)
                    {
                        waveformData[i] = (sbyteData[i] - verticalScaling.YScaling.yoff) * verticalScaling.YScaling.ymult + verticalScaling.YScaling.yzero;
                    }
                }
            }            

            // If the block reader returns null, no completion progress is raised and null is
            // returned after the final abort check.
            if (waveformData != null)
            {
                OnDataTransferProgress(new DataTransferProgressEventArgs(100));
            }

            // A final abort check lets an abort requested during the block read take effect before
            // the data is returned.
            CheckAbortAnalogWaveform();

            return waveformData;
        }

        // IDorteVelAnalogDataTransfer.FetchAnalogWaveform
        Zalrotor.Oscilloscope.Data.AnalogWaveform IDorteVelAnalogDataTransfer.FetchAnalogWaveform(string dataSource)
        {
            // The base wraps the float samples and the out values from fetchAnalogWaveformData
            // into the AnalogWaveform result.
            return base.baseFetchAnalogWaveform(dataSource);
        }

        // IDorteVelAnalogDataTransfer.BeginFetchAnalogWaveform
        IAsyncResult IDorteVelAnalogDataTransfer.BeginFetchAnalogWaveform(string dataSource)
        {
            return base.baseBeginFetchAnalogWaveform(dataSource, null, null);
        }

        IAsyncResult IDorteVelAnalogDataTransfer.BeginFetchAnalogWaveform(string dataSource, AsyncCallback cb, object state)
        {
            return base.baseBeginFetchAnalogWaveform(dataSource, cb, state);
        }

        // IDorteVelAnalogDataTransfer.EndFetchAnalogWaveform
        Zalrotor.Oscilloscope.Data.AnalogWaveform IDorteVelAnalogDataTransfer.EndFetchAnalogWaveform(IAsyncResult ar)
        {
            return base.baseEndFetchAnalogWaveform(ar);
        }

        // -------------------- IDorteVelDigitalDataTransfer ------------------
        List<DigitalDataSourceDescriptor> IDorteVelDigitalDataTransfer.QueryDigitalSources()
        {
            // Entries are named D0 upward, starting at zero, unlike the analog CH1 numbering.
            List<DigitalDataSourceDescriptor> digitalSources = new List<DigitalDataSourceDescriptor>(16);
            DigitalDataSourceDescriptor digitalSourceDescriptor = new DigitalDataSourceDescriptor();

            for (int i = 0; i < Capabilities.NumDigitalChannels; ++i)
            {
                digitalSourceDescriptor.SourceName = String.Format("D{0:d}", i);

                _vi.FormattedIO.WriteLine(String.Format("D{0:d}:LABel?", i));
                digitalSourceDescriptor.Label = _vi.RawIO.ReadString().Trim();
                _vi.FormattedIO.WriteLine(String.Format("D{0:d}:THReshold?", i));
                // If the threshold reply does not parse, TryParse leaves Threshold at 0 and no
                // error is raised.
                float.TryParse(_vi.RawIO.ReadString(), DorteVelDriverSupport.NumberStyles, DorteVelDriverSupport.FormatProvider, out digitalSourceDescriptor.Threshold);
                _vi.FormattedIO.WriteLine(String.Format("SEL:D{0:d}?", i));
                string status = _vi.FormattedIO.ReadString().Trim();
                // Unlike the analog sources, this uses Contains, so any reply holding "ON" or "1"
                // counts as enabled.
                digitalSourceDescriptor.Enabled = (status.Contains("ON") || status.Contains("1")) ? true : false;
                
                digitalSources.Add(digitalSourceDescriptor);
            }

            return digitalSources;
        }

        // IDorteVelDigitalDataTransfer.QueryEnabledDigitalSources
        List<string> IDorteVelDigitalDataTransfer.QueryEnabledDigitalSources()
        {
            return base.baseQueryEnabledDigitalSources();
        }

        // IDorteVelDigitalDataTransfer.QueryDigitalDataSourceDescriptor
        DigitalDataSourceDescriptor IDorteVelDigitalDataTransfer.QueryDigitalDataSourceDescriptor
            (int channel, int bit)
        {
            return base.baseQueryDigitalDataSourceDescriptor(channel, bit);
        }

        // IDorteVelDigitalDataTransfer.FetchDigitalWaveforms
        List<Zalrotor.Oscilloscope.Data.DigitalWaveform> IDorteVelDigitalDataTransfer.FetchDigitalWaveforms()
        {
            // With no digital source enabled, no instrument command is sent and an empty list is
            // returned.
            if (base.DigitalData.QueryEnabledDigitalSources().Count == 0)
            {
                return new List<Zalrotor.Oscilloscope.Data.DigitalWaveform>();
            }

            base.InitializeReadBinaryBlock();

            _vi.FormattedIO.WriteLine("*CLS");
            // Set the data resolution to Full
            _vi.FormattedIO.WriteLine("DATA:RESO FULL");
            // The source must be DIG
            _vi.FormattedIO.WriteLine("DAT:SOU DIG");
            // The data must come back as a single block with all the digital channels interleved.
            _vi.FormattedIO.WriteLine("DATA:COMP SINGULAR_YT");

            HorizontalScaling hScale = QueryOutputWaveformHorizontalScaling(WaveformType.Digital);

            _vi.FormattedIO.WriteLine("DAT:STAR 1");
            _vi.FormattedIO.WriteLine(String.Format("DAT:STOP {0:d}", hScale.RecordLength));

            // Force the width to 4 bytes because we want all the digital bits.
            _vi.FormattedIO.WriteLine("DAT:WID 4");
            _vi.FormattedIO.WriteLine("WFMO:BYT_O LSB");

            CheckAbortDigitalWaveform();
            OnDataTransferStarted(new EventArgs());

            // Get the current timeout in case we change it in this function
            int oldTimeout = _vi.TimeoutMilliseconds;
            // The 5k series takes a lot longer than 2.5 seconds to respond, so we need to edit the timeout
            _vi.TimeoutMilliseconds = 10000; // 10 seconds

            UInt32[] values;
            // The finally block restores the previous timeout even when the read throws, so later
            // commands use the normal timeout.
            try
            {
                _vi.FormattedIO.WriteLine("CURVE?");
                values = ReadBinaryBlockUInt32();
            }
            finally
            {
                // Set the timeout back to what it was previously
                _vi.TimeoutMilliseconds = oldTimeout;
            }

            CheckAbortDigitalWaveform();

            List<Zalrotor.Oscilloscope.Data.DigitalWaveform> digitalWaveforms = 
                    new List<Zalrotor.Oscilloscope.Data.DigitalWaveform>(1);

            Zalrotor.Oscilloscope.Data.DigitalWaveform digitalWaveform
                = new Zalrotor.Oscilloscope.Data.DigitalWaveform("DIGITAL", Identification, hScale);
            Zalrotor.Oscilloscope.Data.DigitalSignal digitalSignal;
            // Sixteen signals, D0 through D15, are always added in bit order before the packed
            // data is applied, because the unpacking relies on that order.
            for (int chan = 0; chan <= 15; ++chan)
            {
                // Create the new digital channel then add it to the waveform
                digitalSignal = new Zalrotor.Oscilloscope.Data.DigitalSignal
                    (DigitalData.QueryDigitalDataSourceDescriptor(0, chan), hScale.RecordLength);
                digitalWaveform.AddDigitalSignal(digitalSignal);
            }
            // Bits from each UInt32 sample are spread across the 16 signals, and
            // hScale.RecordLength sets how many samples are used.
            digitalWaveform.SetDataFromPackedBits(0, values, hScale.RecordLength);
            digitalWaveform.Timestamp = "timestamp not available";

            digitalWaveforms.Add(digitalWaveform);

            OnDataTransferFinished(new EventArgs());

            return digitalWaveforms;
        }

        // IDorteVelDigitalDataTransfer.BeginFetchDigitalWaveforms
        IAsyncResult IDorteVelDigitalDataTransfer.BeginFetchDigitalWaveforms()
        {
            // Routes through the DigitalData interface view so it reaches the two-argument
            // overload with no callback or state.
            return DigitalData.BeginFetchDigitalWaveforms(null, null);
        }

        IAsyncResult IDorteVelDigitalDataTransfer.BeginFetchDigitalWaveforms(AsyncCallback cb, object state)
        {
            if (_fetchDigitalWaveformsCaller == null)
            {
                // The caller delegate is created on first use and reused, and AbortAsyncOperation
                // and EndFetchDigitalWaveforms both depend on this same instance.
                _fetchDigitalWaveformsCaller = new FetchDigitalWaveformsCaller(baseFetchDigitalWaveformsAsync);
            }

            return _fetchDigitalWaveformsCaller.BeginInvoke(cb, state);
        }

        // IDorteVelDigitalDataTransfer.EndFetchDigitalWaveforms
        List<Zalrotor.Oscilloscope.Data.DigitalWaveform> IDorteVelDigitalDataTransfer.EndFetchDigitalWaveforms(IAsyncResult ar)
        {
            // EndInvoke blocks until the fetch completes; after that, the wait handle is closed,
            // so ar must not be waited on again.
            List<Zalrotor.Oscilloscope.Data.DigitalWaveform> result = _fetchDigitalWaveformsCaller.EndInvoke(ar);
            ar.AsyncWaitHandle.Close();

            // An exception stored by the async body is rethrown here on the caller's thread
            // instead of being lost on the worker thread.
            if (_fetchDigitalWaveformException != null)
            {
                throw _fetchDigitalWaveformException;
            }

            return result;
        }

        // -------------------- IDorteVelMeasurementDataTransfer ------------------
        #region IDorteVelMeasurementDataTransfer Members

        MeasurementProcurementMethod IDorteVelMeasurementDataTransfer.ProcurementMethod
        {
            // The procurement method is held by the base, so setting it through this interface
            // changes what the base fetch uses.
            get { return MeasProcurementMethod; }
            set { MeasProcurementMethod = value; }
        }

        ICollection<DorteVelMeasurementData> IDorteVelMeasurementDataTransfer.FetchMeasurementData()
        {
            return FetchMeasurementData();
        }

        IAsyncResult IDorteVelMeasurementDataTransfer.BeginFetchMeasurementData()
        {
            // Goes through the MeasurementData interface view, so it ends up in the two-argument
            // overload below with no callback or state.
            return MeasurementData.BeginFetchMeasurementData(null, null);
        }

        IAsyncResult IDorteVelMeasurementDataTransfer.BeginFetchMeasurementData(AsyncCallback cb, object state)
        {
            // Each measurement member forwards to a base method of the same name.
            return BeginFetchMeasurementData(cb, state);
        }

        ICollection<DorteVelMeasurementData> IDorteVelMeasurementDataTransfer.EndFetchMeasurementData(IAsyncResult ar)
        {
            return EndFetchMeasurementData(ar);
        }
        #endregion
    }
}
