using System;
using System.Collections.Generic;
using Zalrotor.Oscilloscope.Data;

namespace Zalrotor.Oscilloscope
{
    class TkTbs2kDriver : DorteVelDriver,
                           IDorteVel,
                           IDorteVelHardCopyTransfer,
                           IDorteVelAnalogDataTransfer,
                           IDorteVelMeasurementDataTransfer
    {
        public TkTbs2kDriver()
        {
            _acqTofetchDelayMilliseconds = 1000; // Default acquisition delay is 1 seconds
        }

        public override DorteVelCapabilities QueryCapabilities()
        {
            DorteVelCapabilities capabilities = new DorteVelCapabilities();

            // The seventh character of the model string is parsed as the analog channel count. A
            // model shorter than seven characters throws, and a non-digit leaves NumAnalogChannels
            // at 0, so no CH sources are listed.
            int.TryParse(this.Identification.Model[6].ToString(), out capabilities.NumAnalogChannels);
            capabilities.NumMath = 1;               // There is only one math channel for the TBS2000 series, called "MATH".
            capabilities.NumRefs = 2;
            capabilities.NumMeasurements = 6;       // There are 6 Measurements
            capabilities.NumDigitalChannels = 0;    // The TBS2000 series does not support digital channels    
            capabilities.NumRFChannels = 0;         // The TBS2000 series does not support RF channels    
            capabilities.SupportsInkSaver = true;
            capabilities.SupportsFastFrame = false; // The TBS2000 series does not support Fast Frame.
            capabilities.SupportsFastAcq = false;   // The TBS2000 series does not support FastAcq

            return capabilities;
        }

        public void AbortAsyncOperation(IAsyncResult ar)
        {
            // ar must be a delegate-based AsyncResult or the cast throws. A waveform fetch is
            // stopped only by setting a flag that CheckAbortAnalogWaveform polls between steps, so
            // an abort takes effect at the next checkpoint rather than mid-read.
            if (((System.Runtime.Remoting.Messaging.AsyncResult)ar).AsyncDelegate is FetchAnalogWaveformCaller)
            {
                _abortFetchAnalogWaveform = true;
            }
            else
            {
                baseAbortAsyncOperation(ar);
            }
        }

        #region IDorteVelHardCopyTransfer
        // These events are only for BeginHardCopy operations.  These events won't be
        // fired off if the user calles HardCopy().
        public event EventHandler<EventArgs> DataTransferStarted
        {
            // These events forward to the base events, so handlers attached here fire for the base
            // async hard-copy operations.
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

        /// Returns a complete HardCopy structure.  This function will block
        /// until all data has been received.  To abort a synchronous method
        /// use the BeginHardCopy/AbortAsyncOperation/EndHardCopy pattern.
        protected override byte[] FetchHardCopyData(bool inkSaver)
        {
            // The lock is taken outside the try, so if locking fails nothing has been changed and
            // UnlockResource is not called.
            _vi.LockResource(2000, "DorteVelUtility");
            // Save timeout
            int oldTimeout = _vi.TimeoutMilliseconds;
            // These start as null so the finally block restores only the settings that were
            // actually read before any failure.
            string oldInkSaver = null, oldFileFormat = null;
            byte[] hardCopy;
            try
            {
                // Progress steps are 0 before setup, 5 before the copy starts, 95 after the read
                // and 100 after cleanup.
                OnDataTransferProgress(new DataTransferProgressEventArgs(0));

                _vi.FormattedIO.WriteLine("SAVe:IMAGe:INKSaver?");
                // The current ink saver setting is read before it is changed so that it can be
                // restored afterwards.
                oldInkSaver = _vi.RawIO.ReadString().Trim();
                if (inkSaver == true)
                {
                    _vi.FormattedIO.WriteLine("SAVe:IMAGe:INKSaver ON;");
                }
                else
                {
                    _vi.FormattedIO.WriteLine("SAVe:IMAGe:INKSaver OFF;");
                }

                _vi.FormattedIO.WriteLine("SAVe:IMAGe:FILEFormat?");
                // The current file format is saved for restoring, then PNG is forced for the
                // transfer.
                oldFileFormat = _vi.RawIO.ReadString().Trim();
                _vi.FormattedIO.WriteLine(":SAVe:IMAGe:FILEFormat PNG;");

                OnDataTransferProgress(new DataTransferProgressEventArgs(5));

                _vi.FormattedIO.WriteLine("HARDCopy STARt");

                // Set timeout
                _vi.TimeoutMilliseconds = 5000;
                // Reads at most 5242880 bytes (5 × 1024 × 1024) under the 5000 ms timeout set just
                // above.
                hardCopy = _vi.RawIO.Read(5242880);

                OnDataTransferProgress(new DataTransferProgressEventArgs(95));
            }
            finally
            {
                // Reset timeout
                _vi.TimeoutMilliseconds = oldTimeout;

                // Restore the old value for ink saver, and the file format, once they have been read.
                if (oldInkSaver != null)
                    _vi.FormattedIO.WriteLine("SAVe:IMAGe:INKSaver " + oldInkSaver);
                if (oldFileFormat != null)
                    _vi.FormattedIO.WriteLine("SAVe:IMAGe:FILEFormat " + oldFileFormat);

                // The unlock comes after the restore commands so they are still sent under the
                // lock.
                _vi.UnlockResource();
            }
            // 100 is reported only after the finally block, so a failed transfer never reports
            // completion.
            OnDataTransferProgress(new DataTransferProgressEventArgs(100));
            return hardCopy;
        }

        HardCopy IDorteVelHardCopyTransfer.FetchHardCopy(bool inkSaver)
        {
            return baseFetchHardCopy(inkSaver);
        }

        IAsyncResult IDorteVelHardCopyTransfer.BeginFetchHardCopy(bool inkSaver)
        {
            return baseBeginFetchHardCopy(inkSaver, null, null);
        }

        IAsyncResult IDorteVelHardCopyTransfer.BeginFetchHardCopy(bool inkSaver, AsyncCallback cb, Object state)
        {
            return baseBeginFetchHardCopy(inkSaver, cb, state);
        }

        HardCopy IDorteVelHardCopyTransfer.EndFetchHardCopy(IAsyncResult ar)
        {
            return baseEndFetchHardCopy(ar);
        }
        #endregion // IDorteVelHardCopyTransfer

        #region IDorteVelAnalogDataTransfer

        // This function is not needed, but included so that tools requiring the interface
        // have a way to retrieve a list of sources.  This function will quickly return all
        // channels supported by the specific scope.  All channels supported are listed, but
        // it may not be possible to turn on all channesl simultaneously.
        List<AnalogDataSourceDescriptor> IDorteVelAnalogDataTransfer.QueryAnalogSources()
        {
            List<AnalogDataSourceDescriptor> availableSources = new List<AnalogDataSourceDescriptor>();
            // source is a struct, so each Add stores a copy. Reusing the local across the loops
            // does not alias earlier entries, and every field is overwritten before each Add.
            AnalogDataSourceDescriptor source;
            string sel = "";
            for (int i = 1; i <= Capabilities.NumAnalogChannels; ++i)
            {
                source.SourceName = string.Format("CH{0:d}", i);
                _vi.FormattedIO.WriteLine(string.Format("CH{0:d}:LABEL?", i));
                source.Label = _vi.RawIO.ReadString().Trim();
                _vi.FormattedIO.WriteLine(string.Format("SEL:CH{0:d}?", i));
                sel = _vi.RawIO.ReadString().Trim();
                // The scope may answer either "ON" or "1", so both count as enabled.
                source.Enabled = ((sel == "ON") || (sel == "1"));
                availableSources.Add(source);
            }

            // Exactly one MATH entry is listed, whatever NumMath says.
            source.SourceName = "MATH";
            _vi.FormattedIO.WriteLine("MATH:LABel?");
            source.Label = _vi.RawIO.ReadString().Trim();
            _vi.FormattedIO.WriteLine("SEL:MATH?");
            sel = _vi.RawIO.ReadString().Trim();
            source.Enabled = ((sel == "ON") || (sel == "1"));
            availableSources.Add(source);

            for (int i = 1; i <= Capabilities.NumRefs; ++i)
            {
                source.SourceName = string.Format("REF{0:d}", i);
                _vi.FormattedIO.WriteLine(string.Format("REF{0:d}:LABEL?", i));
                source.Label = _vi.RawIO.ReadString().Trim();
                _vi.FormattedIO.WriteLine(string.Format("SEL:REF{0:d}?", i));
                sel = _vi.RawIO.ReadString().Trim();
                source.Enabled = ((sel == "ON") || (sel == "1"));
                availableSources.Add(source);
            }

            return availableSources;
        }

        protected override float[] fetchAnalogWaveformData(string dataSource, out string label, out HorizontalScaling horizontalScale, out VerticalScale verticalScaling, out string timestamp)
        {
            timestamp = "timestamp not available";

            // Clearing status first means CheckForInstrumentErrors reports only errors from
            // selecting this source.
            _vi.FormattedIO.WriteLine("*CLS");

            _vi.FormattedIO.WriteLine("DATA:SOUR " + dataSource);
            CheckForInstrumentErrors();
            label = QueryLabel(dataSource);

            // Signed encoding with LSB-first byte order matches the sbyte and short block readers
            // used below.
            _vi.FormattedIO.WriteLine("DATA:ENC SRI");
            _vi.FormattedIO.WriteLine("WFMO:BYT_O LSB");
            horizontalScale = QueryOutputWaveformHorizontalScaling(WaveformType.Analog);
            // The 2000 series does not support horizontal extents.  In the specification
            // waveform horizontal extents are mandatory; therefore, always return 
            // 16 divisions.  The client will need to request both horizontal scale
            // and record length to get the full set of metadata.
            horizontalScale.Divisions = 16;

            CheckAbortAnalogWaveform();

            _vi.FormattedIO.WriteLine("ACQ:MOD?");
            string mode = _vi.RawIO.ReadString().Trim();
            int numBytesPerPoint;
            // AVE and HIR modes get 2 bytes per point, all others get 1. numBytesPerPoint must
            // agree with DATA:WIDTH because it picks which block reader parses the reply.
            if (mode.Contains("AVE") || mode.Contains("HIR"))
            {
                numBytesPerPoint = 2;
                _vi.FormattedIO.WriteLine("DATA:WIDTH 2");
            }
            else
            {
                numBytesPerPoint = 1;
                _vi.FormattedIO.WriteLine("DATA:WIDTH 1");
            }

            verticalScaling = QueryOutputWaveformVerticalScaling(dataSource);

            // Start at point 1 and stop at RecordLength so the whole record is transferred.
            _vi.FormattedIO.WriteLine("DAT:STAR 1");
            _vi.FormattedIO.WriteLine(string.Format("DAT:STOP {0:d}",
                                                           horizontalScale.RecordLength));

            OnDataTransferProgress(new DataTransferProgressEventArgs(0));

            CheckAbortAnalogWaveform();

            _vi.FormattedIO.WriteLine("CURVE?");
            float[] waveform = null;
            if (numBytesPerPoint == 2)
            {
                // At most 131072 points are read per block.
                short[] w = ReadBinaryBlockInt16(131072);
                if (null != w)
                {
                    waveform = new float[w.Length];
                    for (int i = 0; i < w.Length; ++i)
                    {
                        // Converts raw counts to vertical units. For example, raw 100 with yoff 0,
                        // ymult 0.04 and yzero 0 gives 4.0.
                        waveform[i] = ((w[i] - verticalScaling.YScaling.yoff) * verticalScaling.YScaling.ymult)
                                      + verticalScaling.YScaling.yzero;
                    }
                }
            }
            else
            {
                sbyte[] w = ReadBinaryBlockSByte(131072);
                if (null != w)
                {
                    waveform = new float[w.Length];
                    for (int i = 0; i < w.Length; ++i)
                    {
                        waveform[i] = ((w[i] - verticalScaling.YScaling.yoff) * verticalScaling.YScaling.ymult)
                                      + verticalScaling.YScaling.yzero;
                    }
                }
            }
            // A null read returns null without reporting 100.
            if (null != waveform)
            {
                OnDataTransferProgress(new DataTransferProgressEventArgs(100));
            }
            // A final check so an abort requested during the read is still seen before the data is
            // returned.
            CheckAbortAnalogWaveform();
            return waveform;
        }

        /// Returns a complete AnalogWaveform structure.  This function will block
        /// until all data has been received.  To abort a synchronous method
        /// use the BeginFetchAnalogWaveform/AbortAsyncOperation/EndFetchAnalogWaveform 
        /// pattern.
        AnalogWaveform IDorteVelAnalogDataTransfer.FetchAnalogWaveform(string dataSource)
        {
            return baseFetchAnalogWaveform(dataSource);
        }

        IAsyncResult IDorteVelAnalogDataTransfer.BeginFetchAnalogWaveform(string dataSource)
        {
            return baseBeginFetchAnalogWaveform(dataSource, null, null);
        }

        IAsyncResult IDorteVelAnalogDataTransfer.BeginFetchAnalogWaveform(string dataSource, AsyncCallback cb, Object state)
        {
            return baseBeginFetchAnalogWaveform(dataSource, cb, state);
        }

        AnalogWaveform IDorteVelAnalogDataTransfer.EndFetchAnalogWaveform(IAsyncResult ar)
        {
            return baseEndFetchAnalogWaveform(ar);
        }

        protected override string QueryLabel(string dataSource)
        {
            string sourceLabel = "";
            string source = dataSource.ToLower();

            // The match is case-insensitive and on a substring. Sources matching neither "ch" nor
            // "math", such as REF, return an empty label.
            if ((source.Contains("ch")))
            {
                _vi.FormattedIO.WriteLine(string.Format("{0}:LAB?", dataSource));
                sourceLabel = _vi.RawIO.ReadString().Trim();
            }
            else if ((source.Contains("math")))
            {
                _vi.FormattedIO.WriteLine(string.Format("MATH:LAB?", dataSource));
                sourceLabel = _vi.RawIO.ReadString().Trim();
            }

            return sourceLabel;
        }

        #endregion // IDorteVelAnalogDataTransfer

        #region IDorteVelMeasurementDataTransfer
        /// Required for IDorteVelMeasurementDataTransfer, allows the client to specify the method 
        /// used to obtain measured values, such as value or max, from the scope.
        MeasurementProcurementMethod IDorteVelMeasurementDataTransfer.ProcurementMethod
        {
            set { MeasProcurementMethod = value; }
            get { return MeasProcurementMethod; }
        }

        /// Returns a list of measurement data.  Only measurements that are displayed are returned.
        /// FetchMeasurementData will retrieve the data in a synchronous fashion (blocking).  If you wish
        /// to perform a non-blocking read use the BeginFetchMeasurementData. Events will be fired off
        /// while fetching the data to support the use of a progress bar as the data is fetched.
        ICollection<DorteVelMeasurementData> IDorteVelMeasurementDataTransfer.FetchMeasurementData()
        {
            OnDataTransferStarted(new EventArgs());

            string tempString;
            // Keep track of which measurements are displayed
            List<int> displayedMeasurements = new List<int>(Capabilities.NumMeasurements);
            for (int i = 1; i <= Capabilities.NumMeasurements; ++i)
            {
                _vi.FormattedIO.WriteLine(string.Format("MEASU:MEAS{0:d}:STATE?", i));
                tempString = _vi.RawIO.ReadString().Trim();
                // This is a substring match, so any reply containing "ON" or "1" counts as
                // displayed.
                if (tempString.Contains("ON") || tempString.Contains("1"))
                    displayedMeasurements.Add(i);
            }

            // If there are no displayed measurements return null.
            if (displayedMeasurements.Count == 0)
            {
                OnDataTransferFinished(new EventArgs());
                return null;
            }
            var provider = DorteVelDriverSupport.FormatProvider;
            var numberStyles = DorteVelDriverSupport.NumberStyles;
            List<DorteVelMeasurementData> measurements = new List<DorteVelMeasurementData>(displayedMeasurements.Count);
            DorteVelMeasurementData meas;

            _vi.FormattedIO.WriteLine("VERBOSE 1");

            if (MeasProcurementMethod == MeasurementProcurementMethod.OnScreenValues)
            {
                int progress = 1;
                foreach(int item in displayedMeasurements)
                {
                    // progress starts at 1, so the first report is already one step in. With 4
                    // measurements the reports are 25, 50, 75 and 100.
                    OnDataTransferProgress(new DataTransferProgressEventArgs((progress*100)/displayedMeasurements.Count));

                    _vi.FormattedIO.WriteLine(string.Format("MEASU:MEAS{0:d}:VALUE?;UNITS?;TYPE?;SOUR1?;SOUR2?", item));
                    tempString = _vi.RawIO.ReadString().Trim();
                    // One compound query returns value, units, type, source1 and source2 separated
                    // by ';'. A reply with fewer than five fields makes the indexing below throw.
                    string[] values = tempString.Split(';');
                    meas.Num = item;
                    double v;
                    // An unparseable value becomes NaN instead of failing the whole fetch.
                    if (double.TryParse(values[0], numberStyles, provider, out v))
                    {
                        meas.Value = v;
                    }
                    else
                    {
                        meas.Value = double.NaN;
                    }
                    
                    // On-screen values carry no statistics, so these fields are NaN and Count is
                    // 1.
                    meas.Mean = double.NaN;
                    meas.Min = double.NaN;
                    meas.Max = double.NaN;
                    meas.StdDev = double.NaN;
                    meas.Count = 1;
                    meas.Units = (string)values[1].Clone();
                    meas.Type = (string)values[2].Clone();
                    meas.Source1 = (string)values[3].Clone();
                    meas.Source2 = (string)values[4].Clone();
                    meas.ProcurementMethod = MeasurementProcurementMethod.OnScreenValues;

                    // There are no statistics available, only "current" values.
                    // Only show a reference level for certain measurements
                    if (!meas.Type.ToLower().StartsWith("del")
                        && !meas.Type.ToLower().StartsWith("pha"))
                    {
                        meas.Source2 = "";
                    }
                    measurements.Add(meas);
                    ++progress;
                }
            }
            else
                throw new NotImplementedException("Immediate measurements not implmented.");

            _vi.FormattedIO.WriteLine("VERBOSE 0");
            OnDataTransferFinished(new EventArgs());
            return measurements;
        }

        /// This starts a non-blocking read for measurement data.  See FetchMeasurementData.
        IAsyncResult IDorteVelMeasurementDataTransfer.BeginFetchMeasurementData()
        {
            return MeasurementData.BeginFetchMeasurementData(null, null);
        }

        IAsyncResult IDorteVelMeasurementDataTransfer.BeginFetchMeasurementData(AsyncCallback cb, object state)
        {
            return BeginFetchMeasurementData(cb, state);
        }

        ICollection<DorteVelMeasurementData> IDorteVelMeasurementDataTransfer.EndFetchMeasurementData(IAsyncResult ar)
        {
            return EndFetchMeasurementData(ar);
        }
        #endregion // IDorteVelMeasurementDataTransfer
    }
}
