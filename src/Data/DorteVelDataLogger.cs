using System;
using System.IO;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;
using System.Drawing.Imaging;
using System.Timers;
using System.Linq;

namespace Zalrotor.Oscilloscope.Data
{
    /// <summary>
    /// Used to log scope data to CSV files
    /// </summary>
    public class DorteVelDataLogger : IDisposable
    {
        // Private properties typically have a _ prepended to the property name.
        private bool _SaveOnTrigger;

        /// <summary>
        /// Whether data is saved each time the scope triggers.
        /// </summary>
        public bool SaveOnTrigger
        {
            get { return _SaveOnTrigger; }
            set
            {
                checkSettable();
                _SaveOnTrigger = value;
            }
        }

        private bool _SaveOnTimer;

        /// <summary>
        /// Whether data is saved each time the interval timer elapses.
        /// </summary>
        public bool SaveOnTimer
        {
            get { return _SaveOnTimer; }
            set
            {
                checkSettable();
                _SaveOnTimer = value;
            }
        }

        /// <summary>
        /// The amount of time between timer based saves.
        /// </summary>
        public double TimerIntervalSeconds
        {
            get { return _TimerIntervalSeconds; }
            set
            {
                checkSettable();
                _TimerIntervalSeconds = value;
            }
        }
        /// <summary>
        /// Read only at StartDataLogging, where it is converted to the timer interval in
        /// milliseconds.
        /// </summary>
        private double _TimerIntervalSeconds = 30.0;
        /// <summary>
        /// Applied only when saving on the timer without save-on-trigger. Save-on-trigger always
        /// uses Normal.
        /// </summary>
        private DorteVelTriggerMode _TriggerMode;

        /// <summary>
        /// The trigger mode used when saving on the timer only.
        /// </summary>
        public DorteVelTriggerMode TriggerMode
        {
            get { return _TriggerMode; }
            set
            {
                checkSettable();
                _TriggerMode = value;
            }
        }

        private bool _SaveHardCopy;

        /// <summary>
        /// Whether a hardcopy of the screen is saved on each event.
        /// </summary>
        public bool SaveHardCopy
        {
            get { return _SaveHardCopy; }
            set
            {
                checkSettable();
                _SaveHardCopy = value;
            }
        }

        private HardCopy.SaveFormat _HardCopyFormat = HardCopy.SaveFormat.PNG;

        /// <summary>
        /// The image format used to save hardcopies.
        /// </summary>
        public HardCopy.SaveFormat HardCopyFormat
        {
            get { return _HardCopyFormat; }
            set
            {
                checkSettable();
                _HardCopyFormat = value;
            }
        }

        private bool _InkSaver;

        /// <summary>
        /// Whether hardcopies are fetched with ink saver enabled.
        /// </summary>
        public bool InkSaver
        {
            get { return _InkSaver; }
            set
            {
                checkSettable();
                _InkSaver = value;
            }
        }

        private bool _SaveAnalogWaveforms;

        /// <summary>
        /// Whether the analog waveforms are saved on each event.
        /// </summary>
        public bool SaveAnalogWaveforms
        {
            get { return _SaveAnalogWaveforms; }
            set
            {
                checkSettable();
                _SaveAnalogWaveforms = value;
            }
        }

        /// <summary>
        /// The list of analog sources that will be saved.  This is only used during acquisition logging.
        /// </summary>
        public ICollection<string> AnalogDataSources
        {
            get { return _AnalogDataSources; }
            private set
            {
                checkSettable();
                _AnalogDataSources = value;
            }
        }
        private ICollection<string> _AnalogDataSources;
        private bool _SaveDigitalWaveforms;

        /// <summary>
        /// Whether the digital waveforms are saved on each event.
        /// </summary>
        public bool SaveDigitalWaveforms
        {
            get { return _SaveDigitalWaveforms; }
            set
            {
                checkSettable();
                _SaveDigitalWaveforms = value;
            }
        }

        private bool _SaveMeasurementData;

        /// <summary>
        /// Whether the measurement values are saved on each event.
        /// </summary>
        public bool SaveMeasurementData
        {
            get { return _SaveMeasurementData; }
            set
            {
                checkSettable();
                _SaveMeasurementData = value;
            }
        }

        private bool _MeasurementTimestampsIncludeSubseconds = true;

        /// <summary>
        /// Whether the timestamps in the measurement CSV files include fractions of a second.
        /// </summary>
        public bool MeasurementTimestampsIncludeSubseconds
        {
            get { return _MeasurementTimestampsIncludeSubseconds; }
            set 
            {
                checkSettable();
                _MeasurementTimestampsIncludeSubseconds = value;
            }
        }
        private bool _AutoFetchDelay = true;

        /// <summary>
        /// Whether the scope will wait the minimum time before a fetch.
        /// </summary>
        /// <value><c>true</c> if [automatic fetch delay]; otherwise, <c>false</c>.</value>
        public bool AutoFetchDelay
        {
            get { return _AutoFetchDelay; }
            set 
            { 
                checkSettable();
                _AutoFetchDelay = value;
            }
        }

        private int _fetchDelayMs = 300;

        /// <summary>
        /// If not using auto fetch delay, the amount of time in ms between when the acq stopped and when the data is fetched.
        /// </summary>
        public int FetchDelayMs
        {
            get { return _fetchDelayMs; }
            set 
            { 
                checkSettable();
                _fetchDelayMs = value;
            }
        }
       
        private DataLoggerStopCondition _StopCondition;
        /// <summary>
        /// Which property is used to determine when the data logger should stop.  The manual stop will always work.
        /// </summary>
        /// <value>The stop condition.</value>
        public DataLoggerStopCondition StopCondition
        {
            get { return _StopCondition; }
            set
            {
                checkSettable();
                _StopCondition = value;
            }
        }

        private TimeSpan _StopAfterDuration = TimeSpan.FromMinutes(10);

        /// <summary>
        /// If StopCondition is TimeElapsed, then once this amount of time has passed DataLogger stops.
        /// </summary>
        public TimeSpan StopAfterTimeElapsed
        { 
            get { return _StopAfterDuration; }
            set
            {
                checkSettable();
                _StopAfterDuration = value;
            }
        }

        /// <summary>
        /// Defaults to the construction time, so choosing the DateTime stop condition without
        /// setting this stops on the first check.
        /// </summary>
        private DateTime _StopAfterDateTime = DateTime.Now;

        /// <summary>
        /// If StopCondition is DateTime, then once this DateTime is reached DataLogger stops.
        /// </summary>
        public DateTime StopAfterDateTime
        {
            get { return _StopAfterDateTime; }
            set
            {
                checkSettable();
                _StopAfterDateTime = value;
            }
        }

        /// <summary>
        /// If true, then the data logger will stop once the number of saved acquisitions reaches the AcqLimit property.
        /// </summary>
        /// <value><c>true</c> if [automatic acq limit]; otherwise, <c>false</c>.</value>
        public bool StopAfterAcqLimit
        {
            get { return _StopAfterAcqLimit; }
            set 
            {
                checkSettable();
                _StopAfterAcqLimit = value;
            }
        }
        private bool _StopAfterAcqLimit;

        /// <summary>
        /// Used only when StopAfterAcqLimit is true. It is compared against the count of completed
        /// saves.
        /// </summary>
        private ulong _AcqLimit = 10;

        /// <summary>
        /// If StopAfterAcqLimit is true, this is the number of acquisitions that must occur before the data logger stops.
        /// </summary>
        /// <value>The acq limit.</value>
        public ulong AcqLimit
        {
            get { return _AcqLimit; }
            set
            {
                checkSettable();
                _AcqLimit = value;
            }
        }
        private string _SaveDirectory;

        /// <summary>
        /// The location where the acquisition data will be saved.
        /// </summary>
        public string SaveLocation
        {
          get {return _SaveDirectory;}
          set 
          {
              checkSettable();
              _SaveDirectory = value;
          }
        }

        private string _SaveBaseFilename = "";

        /// <summary>
        /// The name used to create filenames for each of the data types, including the log itself.
        /// </summary>
        /// <value>The name of the save file.</value>
        public string SaveBaseFilename
        {
            get { return _SaveBaseFilename; }
            set 
            {
                checkSettable();
                _SaveBaseFilename = value;
            }
        }

        private bool _SaveIncludeDateTimeInFilename = true;

        /// <summary>
        /// Should the date and time when the data logging is started be inserted in all filenames
        /// </summary>
        public bool SaveIncludeDateTimeInFilename
        {
            get { return _SaveIncludeDateTimeInFilename; }
            set 
            { 
                checkSettable();
                _SaveIncludeDateTimeInFilename = value;
            }
        }

        private bool _dataLogRunning;
        private bool _signalStopLogging;
        /// <summary>
        /// True if data logger is currently running.
        /// </summary>
        public bool IsRunning
        {
            get { return _dataLogRunning; }
        }

        /// <summary>
        /// The scope to which data logging is attached.
        /// </summary>
        private DorteVelDriver _scope;
        private System.Timers.Timer _intervalTimer;
        private bool _timerElapsed;
        
        /// <summary>
        /// Event that happens when the datalogger starts
        /// </summary>
        public event EventHandler<EventArgs> DataLoggerStarted;
        /// <summary>
        /// Event that happens when the datalogger stops
        /// </summary>
        public event EventHandler<DataLoggerStoppedEventArgs> DataLoggerStopped;
        /// <summary>
        /// Event that happens when the datalog starts waiting for the save on event to occur.
        /// </summary>
        public event EventHandler<EventArgs> DataLoggerArmed;
        /// <summary>
        /// Event that happens when the save on event occurs.
        /// </summary>
        public event EventHandler<DataLoggerTriggeredEventArgs> DataLoggerTriggered;
        /// <summary>
        /// Event that happens when the hardcopy transfer starts.
        /// </summary>
        /// <remarks>
        /// At time of implemntation, the DS04000 series scopes cannot transfer a hardcopy while waveforms are not acquiring.  The only way to transfer the hardcopy is to first re-enable acquistions.  
        /// If your logging periodically, if the logging is stopped while the scope is re-acquiring, and timing is optimized, it is possible to get a false hardcopy transfer start.  Sorry.  
        /// Use an event with a 10 second timeout, if the event occurs, then the above condition ocured.  If it does not occur, something may have happened to prevent the DataLogger from transferring the 
        /// waveform, and the captured image is your best indication.   
        /// </remarks>
        public event EventHandler<EventArgs> HardCopyTransferStarted;
        /// <summary>
        /// Event that happens when the analog wavform transfer starts.
        /// </summary>
        public event EventHandler<EventArgs> AnalogWaveformTransferStarted;
        /// <summary>
        /// Event that happens after the last analog waveform transfer completes.
        /// </summary>
        public event EventHandler<EventArgs> DigitalWaveformTransferStarted;
        /// <summary>
        /// Event that happens after the last digital waveform transfer completes.
        /// </summary>
        public event EventHandler<EventArgs> MeasurementDataTransferStarted;

        Thread _dataLoggingThread;

        StreamWriter _logFile;
        /// <summary>
        /// Constructs a DorteVelDataLogger object that is ready to log.  
        /// </summary>
        /// <param name="scope">The scope to be aquired and from which waveforms will be acquired and saved.</param>
        public DorteVelDataLogger(DorteVelDriver scope)
        {
            if (scope == null)
            {
                throw new ArgumentNullException("scope cannot be null");
            }
            _scope = scope;
            // The capacity comes from the channel count, but the list starts empty. Because the
            // setter is private, callers add sources through the collection returned by the
            // getter.
            _AnalogDataSources = new List<string>(_scope.Capabilities.NumAnalogChannels);
            // Initial setup of transfers
            _intervalTimer = new System.Timers.Timer(60.0);
            _intervalTimer.Elapsed += new ElapsedEventHandler(_intervalTimer_Elapsed);
            // The timer fires once per Start. The logging loop re-arms it after each save.
            _intervalTimer.AutoReset = false;
        }

        ~DorteVelDataLogger()
        {
            if (_intervalTimer != null)
            {
                _intervalTimer.Dispose();
            }
        }

        /// <summary>
        /// Disposing the object also calls StopDataLogging, but StopDataLogging is recommended over Dispose for stopping.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if ((_dataLoggingThread != null) && (_dataLoggingThread.IsAlive))
                {
                    _dataLoggingThread.Abort();
                    _dataLoggingThread = null;
                }
                _intervalTimer.Dispose();
            }
        }

        /// <summary>
        /// Starts data logging in a background thread.
        /// </summary>
        public void StartDataLogging()
        {
            if (_scope == null)
            {
                throw new NullReferenceException("Cannot start DataLogger with a null resource");
            }

            // Do a test for valid inputs, this will also check to ensure things needed to save each type are in place.
            if (!_SaveOnTrigger && !_SaveOnTimer)
            {
                throw new Exception("At least one save on event must be enabled to start the data logger.");
            }

            if (_SaveDirectory == null)
            {
                throw new Exception("Save Location must not be null");
            }

            // The trimmed value is written back, so SaveLocation returns the trimmed path after a
            // start.
            _SaveDirectory = _SaveDirectory.Trim();
            if (_SaveDirectory == "")
            {
                throw new Exception("Save Location cannot be blank");
            }

            // Builds a regex character class from the escaped invalid path characters. Any single
            // such character rejects the path.
            if (Regex.IsMatch(_SaveDirectory,
                   "[" + Regex.Escape(new string(Path.GetInvalidPathChars())) + "]"))
            {
                throw new Exception("Save Location is invalid");
            }

            if (!Directory.Exists(_SaveDirectory))
            {
                throw new Exception("The selected Save Location does not exist.");
            }

            if (_SaveBaseFilename == null)
            {
                throw new Exception("Base Filename must not be null");
            }

            // The trimmed value is written back, so SaveBaseFilename returns it trimmed after a
            // start.
            _SaveBaseFilename = _SaveBaseFilename.Trim();
            if (_SaveBaseFilename == "")
            {
                throw new Exception("Base Filename cannot be blank");
            }

            if (Regex.IsMatch(_SaveBaseFilename,
                   "[" + Regex.Escape(new string(Path.GetInvalidFileNameChars())) + "]"))
            {
                throw new Exception("Base Filename contains invalid characters");
            }

            if (_SaveHardCopy)
            {
                if (_scope.HardCopy == null)
                {
                    throw new Exception("Scope does not support hard copy transfer.");
                }

                if (_InkSaver)
                {
                    if (!_scope.Capabilities.SupportsInkSaver)
                    {
                        throw new Exception("Inksaver is not supported on the selected scope.");
                    }
                }
            }

            if (_SaveAnalogWaveforms)
            {
                if (_scope.AnalogData == null)
                {
                    throw new Exception("Scope does not support analog waveform data transfer.");
                }
                else if (_AnalogDataSources.Count == 0)
                {
                    throw new Exception("Save analog waveforms enable, but no analog sources have been selected.");
                }

                ICollection<AnalogDataSourceDescriptor> sources = _scope.AnalogData.QueryAnalogSources();

                foreach (string source in _AnalogDataSources)
                {
                    // Names are compared case-insensitively, and the matching source must also be
                    // enabled on the scope.
                    if (!sources.Any(item => ((item.SourceName.ToLower() == source.ToLower()) && (item.Enabled))))
                    {
                        throw new Exception("The analog data source " + source + " is not enabled or does not exist.");
                    }
                }
            }

            if (_SaveDigitalWaveforms)
            {
                if ((_scope.DigitalData == null) || (_scope.Capabilities.NumDigitalChannels == 0))
                {
                    throw new Exception("Scope does not support digital waveform data transfer.");
                }
                else if (_scope.DigitalData.QueryEnabledDigitalSources().Count == 0)
                {
                    throw new Exception("No digital sources are enabled.");
                }

            }

            if (_SaveMeasurementData)
            {
                if (_scope.MeasurementData == null)
                {
                    throw new Exception("Scope does not support measurement data transfer.");
                }
                else if (_scope.MeasurementData.FetchMeasurementData() == null)
                {
                    throw new Exception("Scope does not have any on screen measurements turned on.");
                }
            }

            // This is set before the thread starts, so setters reject changes from this point on.
            // The thread clears the flag in its finally block.
            _dataLogRunning = true;
            _signalStopLogging = false;

            _dataLoggingThread = new Thread(DataLoggingThread);
            _dataLoggingThread.Name = "DataLogger Thread";
            _dataLoggingThread.Start();

            // TimerIntervalSeconds is converted to milliseconds, so the default 30.0 gives 30000.
            // The 60 ms value from the constructor is always replaced here. The timer runs even
            // when SaveOnTimer is false, but checkSaveOnEventOccured ignores _timerElapsed in that
            // case.
            _intervalTimer.Interval = _TimerIntervalSeconds * 1000;
            _intervalTimer.Start();

        }
        /// <summary>
        /// Asks the background thread to stop.  This can take a while depending on the type of data being transferred and how oftent th escope is triggering.
        /// </summary>
        public void StopDataLogging()
        {
            // The flag is checked only at the top of the loop, so a save in progress finishes
            // first. Join then blocks until the thread has restored the scope and closed its
            // files.
            _signalStopLogging = true;

            // Wait for thread to finish before returning.
            if ((_dataLoggingThread != null) && (_dataLoggingThread.IsAlive))
            {
                _dataLoggingThread.Join();
            }

            // Just in case the thread exited unexpectedly.
            _dataLogRunning = false;

        }

        /// <summary>
        /// Every setter calls this, so all settings are frozen while a run is in progress. The
        /// logging thread reads the fields directly and relies on them not changing.
        /// </summary>
        private void checkSettable()
        {
            if (_dataLogRunning)
            {
                throw new Exception("Property can't be set while DataLogger is running");
            }

        }

        /// <summary>
        /// In save-on-trigger mode the scope runs a single sequence (set in DataLoggingThread), so
        /// the acquisition state reading Off means a trigger was captured. The trigger is checked
        /// first, so when both a trigger and a timer elapse are pending, the event is reported as
        /// Triggered.
        /// </summary>
        private SaveOnEventStatus checkSaveOnEventOccured()
        {
            if (_SaveOnTrigger && (_scope.Acquisition.State == DorteVelAcquisitioneState.Off))
            {
                return SaveOnEventStatus.Triggered;
            }
            else if (_SaveOnTimer && _timerElapsed)
            {
                return SaveOnEventStatus.TimerElapsed;
            }

            return SaveOnEventStatus.Waiting;

        }

        void _intervalTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            _timerElapsed = true;
        }

        private void logFileOpen(string filename)
        {
            // Opened in append mode, so without the date in the filename, repeated runs add to the
            // same log.
            _logFile = new StreamWriter(filename, true);
        }

        private void logFileClose()
        {
            if (_logFile != null)
            {
                _logFile.Close();
                _logFile.Dispose();
                _logFile = null;
            }
        }

        /// <summary>
        /// There is no null check here. It is only called while the log is open inside the logging
        /// loop.
        /// </summary>
        private void logFileFlush()
        {
            _logFile.Flush();
        }

        private void logFileWriteLine(string value)
        {
            if (_logFile != null)
            {
                _logFile.WriteLine(value);
            }
        }

        private void logFileWriteLine(string value, DateTime timestamp)
        {
            // Produces a line of the form MM/dd/yyyy HH:mm:ss.fff, two spaces, then the message,
            // with a 24-hour clock and milliseconds.
            logFileWriteLine(String.Format("{0:MM/dd/yyyy HH:mm:ss.fff}  {1}", timestamp, value));
        }

        void DataLoggingThread()
        {
            bool stopAfterCountReached = false;
            bool stopListedDateTimeReached = false;
            bool stopAfterDurationReached = false;
            bool shouldStop = false;

            // Remains Error unless the loop exits through one of the recognised stop paths.
            DataLoggerStoppedReason stopReason = DataLoggerStoppedReason.Error;

            SaveOnEventStatus triggeredReason = SaveOnEventStatus.Waiting;

            DateTime logStartDateTime;
            DateTime eventTime;

            string filename = null;
            string filenameShort = null;
            string dateTimeForFilename = null;
            
            DorteVelAcquisitioneState savedAcqPropertyState;
            DorteVelAcquisitionStopAfter savedStopAfterPropertyState;
            DorteVelTriggerMode savedTriggerModePropertyState;
            
            ulong count = 0;
            HardCopy hardCopy;
            List<AnalogWaveform> wfList = new List<AnalogWaveform>(AnalogDataSources.Count);
            WaveformDataCsvWriter wfWriter = new WaveformDataCsvWriter();
            ICollection<DorteVelMeasurementData> measurements;
            MeasurementDataCsvWriter measurementWriter = null;
            
            // Need to create the log file, possible creat the csv measurement file.
            
            try
            {
                logStartDateTime = DateTime.Now;

                if (_SaveIncludeDateTimeInFilename)
                {
                    // Gives "<base>_Log_yyyyMMdd_HHmmss.txt", using the start time. The
                    // measurements file uses the same stamp, so one run's files group together.
                    filenameShort = _SaveBaseFilename + "_Log_" + logStartDateTime.ToString("yyyyMMdd_HHmmss") + ".txt";
                }
                else
                {
                    filenameShort = _SaveBaseFilename + "_Log.txt";
                }

                filename = Path.Combine(_SaveDirectory, filenameShort);
                
                logFileOpen(filename);
                logFileWriteLine("Data Logger Started", logStartDateTime);
                // Raised on the logging thread after the log file is open, so a handler's actions
                // follow the first log line.
                if (DataLoggerStarted != null)
                {
                    DataLoggerStarted(this, new EventArgs());
                }

                if (SaveMeasurementData)
                {
                    if (_SaveIncludeDateTimeInFilename)
                    {
                        filenameShort = _SaveBaseFilename + "_Measurements_" + logStartDateTime.ToString("yyyyMMdd_HHmmss") + ".csv";
                    }
                    else
                    {
                        filenameShort = _SaveBaseFilename + "_Measurements.csv";
                    }

                    filename = Path.Combine(_SaveDirectory, filenameShort);

                    // Created only when measurements are saved. That same flag guards its use in
                    // the loop and its Close in finally.
                    measurementWriter = new MeasurementDataCsvWriter(filename);
                    measurementWriter.TimestampsIncludeSubseconds = _MeasurementTimestampsIncludeSubseconds;
                }

                // These are captured before any change, so they can be restored when the loop
                // ends.
                savedAcqPropertyState = _scope.Acquisition.State;
                savedStopAfterPropertyState = _scope.Acquisition.StopAfter;
                savedTriggerModePropertyState = _scope.Trigger.Mode;

                // The acquisition is stopped before the trigger mode and stop-after are changed,
                // and restarted last. With StopAfter set to Sequence the scope stops itself after
                // one trigger, which is what checkSaveOnEventOccured detects.
                if (_SaveOnTrigger)
                {
                    _scope.Acquisition.State = DorteVelAcquisitioneState.Off;
                    _scope.Trigger.Mode = DorteVelTriggerMode.Normal;
                    _scope.Acquisition.StopAfter = DorteVelAcquisitionStopAfter.Sequence;
                    _scope.Acquisition.State = DorteVelAcquisitioneState.On;
                }
                else if ((_SaveOnTimer) && (!_SaveOnTrigger))
                {
                    _scope.Acquisition.StopAfter = DorteVelAcquisitionStopAfter.RunStop;
                    _scope.Trigger.Mode = _TriggerMode;
                }
                                
                if (_SaveOnTimer)
                {
                    _intervalTimer.Start();
                }
                                
                if (DataLoggerArmed != null)
                {
                    DataLoggerArmed(this, new EventArgs());
                }

                while (!shouldStop && !_signalStopLogging)
                {
                    triggeredReason = checkSaveOnEventOccured();
                    switch (triggeredReason)
                    {
                        case SaveOnEventStatus.Triggered:
                            // The timer is stopped so it cannot elapse during the save. It is
                            // restarted after the save, which begins a full interval again.
                            if (_SaveOnTimer)
                            {
                                _intervalTimer.Stop();
                            }
                            break;
                        case SaveOnEventStatus.TimerElapsed:
                            // With save-on-trigger also enabled, the scope is still waiting for a
                            // single sequence. Forcing a trigger completes that sequence so there
                            // is data to fetch. The wait is bounded at 10 * 1000 ms, and the event
                            // is still reported as TimerElapsed.
                            if (_SaveOnTrigger && (_scope.Acquisition.State != DorteVelAcquisitioneState.Off))
                            {
                                _scope.Trigger.ForceTrigger();
                                _scope.WaitForOperationComplete(10 * 1000);
                            }
                            break;
                        case SaveOnEventStatus.Waiting:
                            // Polls every 100 ms. The log is flushed on each poll, so the file
                            // stays current while idle.
                            Thread.Sleep(100);
                            logFileFlush();
                            // The date and time stop conditions are also reached while no save event occurs.
                            stopListedDateTimeReached = _StopCondition == DataLoggerStopCondition.DateTime && DateTime.Now >= _StopAfterDateTime;
                            stopAfterDurationReached = _StopCondition == DataLoggerStopCondition.TimeElapsed && DateTime.Now - logStartDateTime > _StopAfterDuration;
                            shouldStop = stopListedDateTimeReached || stopAfterDurationReached;
                            continue;
                        default:
                            continue;

                    }
                    
                    eventTime = DateTime.Now; // count Date/time
                    // The log shows a one-based event number, while file names use the zero-based
                    // count.
                    logFileWriteLine(String.Format("Save On Event: {0}, Event Count: {1}", triggeredReason, count + 1), eventTime);

                    dateTimeForFilename = eventTime.ToString("yyyyMMdd_HHmmss");
                                        
                    // {1:d4} zero-pads the zero-based count. With base "run", the first event
                    // (logged as Event Count: 1) uses "run_0000_". Counts of 10000 and above just
                    // print more digits.
                    filenameShort = String.Format("{0}_{1:d4}_{2}.csv", _SaveBaseFilename, count, dateTimeForFilename);
                    filename = Path.Combine(_SaveDirectory, filenameShort);

                    // Stopping the acquisition here, before any fetch, means the hardcopy,
                    // waveforms and measurements all describe the same captured record.
                    _scope.Acquisition.State = DorteVelAcquisitioneState.Off; // Temporarily stop the acquisition so the scope doesn't start acquiring while data is transfering.

                    // This happens after the scope has been stopped so that an event handler can re-enable the scope and take up the extra pulse.
                    if (DataLoggerTriggered != null)
                    {
                        DataLoggerTriggered(this, new DataLoggerTriggeredEventArgs(triggeredReason, eventTime, count + 1));
                    }

                    // In auto mode, the delay applies only when a hardcopy or measurements are
                    // saved. Waveform-only saves are fetched immediately. Otherwise the fixed
                    // FetchDelayMs (300 ms by default) is always applied.
                    if (_AutoFetchDelay)
                    {
                        // Need to add in a delay after the ACQ stop so that processing can complete
                        if (_SaveHardCopy || _SaveMeasurementData)
                        {
                            Thread.Sleep(_scope._acqTofetchDelayMilliseconds);
                        }
                    }
                    else
                    {
                        Thread.Sleep(_fetchDelayMs);
                    }
                    
                    if (_SaveHardCopy)
                    {

                        logFileWriteLine("Logging Hardcopy", DateTime.Now);
                        if (HardCopyTransferStarted != null)
                        {
                            HardCopyTransferStarted(this, new EventArgs());
                        }
                        hardCopy = _scope.HardCopy.FetchHardCopy(_InkSaver);

                        string extension;

                        switch (_HardCopyFormat)
                        {
                            case HardCopy.SaveFormat.BMP:
                                extension = "bmp"; 
                                break;
                            case HardCopy.SaveFormat.JPEG:
                                extension = "jpg"; 
                                break;
                            case HardCopy.SaveFormat.PNG:
                            // An unlisted format falls back to the png extension. SaveToFile still
                            // receives the selected format.
                            default:
                                extension = "png";
                                break;
                        }

                        if (_SaveIncludeDateTimeInFilename)
                        {
                            filenameShort = String.Format("{0}_{1:d4}_HardCopy_{2}.{3}", _SaveBaseFilename, count, dateTimeForFilename, extension);
                        }
                        else
                        {
                            filenameShort = String.Format("{0}_{1:d4}_HardCopy.{2}", _SaveBaseFilename, count, extension);
                        }
                        filename = Path.Combine(_SaveDirectory, filenameShort);

                        hardCopy.SaveToFile(filename, _HardCopyFormat);
                        
                    }

                    if (_SaveAnalogWaveforms)
                    {
                        logFileWriteLine("Logging Analog Waveforms", DateTime.Now);
                        if (AnalogWaveformTransferStarted != null)
                        {
                            AnalogWaveformTransferStarted(this, new EventArgs());
                        }
                        wfList.Clear();
                        foreach (string analogDataSource in _AnalogDataSources)
                        {
                            // Columns follow the enumeration order of AnalogDataSources. The list
                            // and the writer are reused across events and cleared each time.
                            wfList.Add(_scope.AnalogData.FetchAnalogWaveform(analogDataSource));
                        }

                        if (_SaveIncludeDateTimeInFilename)
                        {
                            filenameShort = String.Format("{0}_{1:d4}_Analog_{2}.csv", _SaveBaseFilename, count, dateTimeForFilename);
                        }
                        else
                        {
                            filenameShort = String.Format("{0}_{1:d4}_Analog.csv", _SaveBaseFilename, count);
                        }
                        filename = Path.Combine(_SaveDirectory, filenameShort);

                        // Verify that all the waveforms have the same record length and timing.
                        long recLen = (wfList[0]).Horizontal.RecordLength;
                        wfWriter.Clear();
                        foreach (AnalogWaveform wf in wfList)
                        {
                            if (wf.Horizontal.RecordLength != recLen)
                            {
                                throw new ApplicationException("Waveform incompatibilty error.  Record Lengths and timescales of analog waveforms must match.\r\n\r\nCommon Causes:\r\nMath waveform is FFT.\r\nReference waveform record length(s) differs from channel waveform(s) record length.\r\n\r\nPossible Solutions:\r\nWaveforms of differing record lengths should be transferred and saved one at a time.");
                            }
                            wfWriter.AddAnalogWaveform(wf);
                        }
                        wfWriter.WriteCsv(filename, eventTime);
                    }

                    if (_SaveDigitalWaveforms)
                    {
                        logFileWriteLine("Logging Digital Waveforms", DateTime.Now);
                        if (DigitalWaveformTransferStarted != null)
                        {
                            DigitalWaveformTransferStarted(this, new EventArgs());
                        }
                        List<DigitalWaveform> digitalWaveforms = _scope.DigitalData.FetchDigitalWaveforms();
                        
                        if (_SaveIncludeDateTimeInFilename)
                        {
                            filenameShort = String.Format("{0}_{1:d4}_Digital_{2}.csv", _SaveBaseFilename, count, dateTimeForFilename);
                        }
                        else
                        {
                            filenameShort = String.Format("{0}_{1:d4}_Digital.csv", _SaveBaseFilename, count);
                        }
                        filename = Path.Combine(_SaveDirectory, filenameShort);
                        
                        long recLen = digitalWaveforms[0].Horizontal.RecordLength;
                        wfWriter.Clear();
                        foreach (DigitalWaveform wf in digitalWaveforms)
                        {
                            wfWriter.AddDigitalWaveform(wf);
                        }
                        wfWriter.WriteCsv(filename, eventTime);
                    }

                    if (_SaveMeasurementData)
                    {
                        logFileWriteLine("Logging Measurements", DateTime.Now);
                        if (MeasurementDataTransferStarted != null)
                        {
                            MeasurementDataTransferStarted(this, new EventArgs());
                        }
                        measurements = _scope.MeasurementData.FetchMeasurementData();

                        measurementWriter.WriteMeasurementValues(measurements, eventTime);
                    }

                    logFileWriteLine(String.Format("Saving Data for Event {0} Complete", count + 1), DateTime.Now);
                    // Incremented only after every enabled data type has been saved.
                    count++;

                    // AcqLimit is checked independently of StopCondition. The count is at least 1
                    // here, so an AcqLimit of 0 stops after the first save.
                    stopAfterCountReached = _StopAfterAcqLimit && count >= _AcqLimit;
                    stopListedDateTimeReached = _StopCondition == DataLoggerStopCondition.DateTime && DateTime.Now >= _StopAfterDateTime;
                    // TimeElapsed uses a strict comparison and DateTime uses >=. With the default
                    // of 10 minutes, logging stops on the first check more than 10 minutes after
                    // start.
                    stopAfterDurationReached = _StopCondition == DataLoggerStopCondition.TimeElapsed && DateTime.Now - logStartDateTime > _StopAfterDuration;
                    
                    shouldStop = stopAfterCountReached || stopListedDateTimeReached || stopAfterDurationReached;

                    // When stopping, acquisition is left off until the saved state is restored
                    // after the loop.
                    if (!shouldStop)
                    {
                        // On Event has occured, so prepare to restart it.
                        _scope.Acquisition.State = DorteVelAcquisitioneState.On;
                        if (_SaveOnTimer)
                        {
                            _timerElapsed = false;
                            // The timer has AutoReset off, so it fires once per arming and must be
                            // restarted here. The interval runs from re-arming, so the real period
                            // is the interval plus the save time: for example, 30 s plus a 2 s
                            // save gives about 32 s between saves.
                            _intervalTimer.Start();
                        }

                        if (DataLoggerArmed != null)
                        {
                            DataLoggerArmed(this, new EventArgs());
                        }
                    }

                    // This is the end of the loop.  Flush the system buffers to ensure the file is up-to-date as far as the user is concerned.
                    logFileFlush();
                }

                // A user stop takes priority in the reported reason, even if a limit was reached
                // during the same iteration.
                if (_signalStopLogging)
                {
                    logFileWriteLine("Data Logger Stopped: Stopped by User", DateTime.Now);
                    stopReason = DataLoggerStoppedReason.Manual;
                }
                else if (stopAfterCountReached)
                {
                    logFileWriteLine("Data Logger Stopped: Acquisition Limit Reached", DateTime.Now);
                    stopReason = DataLoggerStoppedReason.AcquisitionLimit;
                }
                else if (stopListedDateTimeReached)
                {
                    logFileWriteLine("Data Logger Stopped: Date/Time Passed", DateTime.Now);
                    stopReason = DataLoggerStoppedReason.DateTimePassed;
                }
                else if (stopAfterDurationReached)
                {
                    logFileWriteLine("Data Logger Stopped: Time Duration Elapsed", DateTime.Now);
                    stopReason = DataLoggerStoppedReason.TimeDurationPassed;
                }
                else
                {
                    logFileWriteLine("Data Logger Stopped: No Good Reason", DateTime.Now);
                    stopReason = DataLoggerStoppedReason.Error;
                }
                // Trigger mode and stop-after are restored before the state, so an acquisition
                // restarted by the state restore runs with the original settings. This restore
                // only runs when the loop exits without an exception.
                _scope.Trigger.Mode = savedTriggerModePropertyState;
                _scope.Acquisition.StopAfter = savedStopAfterPropertyState;
                _scope.Acquisition.State = savedAcqPropertyState;
            }
            catch(Exception ex)
            {
                logFileWriteLine("Exception occured during data logging.\r\n" + ex.ToString());
                logFileWriteLine("Data Logger Stopped: Error", DateTime.Now);
                stopReason = DataLoggerStoppedReason.Error;

            }
            finally
            {
                if (measurementWriter != null)
                {
                    measurementWriter.Close();
                }
                logFileClose();
                _dataLogRunning = false;
                
            }
            // This is raised after the finally block has cleared _dataLogRunning, so a handler can
            // change settings. Like the other events, it is raised on the logging thread, not the
            // caller's thread.
            if (DataLoggerStopped != null)
            {
                DataLoggerStopped(this, new DataLoggerStoppedEventArgs(stopReason));
            }

        }
    }
}
