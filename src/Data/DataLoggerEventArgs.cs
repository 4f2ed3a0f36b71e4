/*
 * Event argument types for a data logger. One carries the save-on-event status, timestamp and
 * event count when the logger triggers. The other carries the reason the logger stopped.
 */
using System;

namespace Zalrotor.Oscilloscope.Data
{
    public class DataLoggerTriggeredEventArgs : EventArgs
    {
        public SaveOnEventStatus EventStatus;
        public System.DateTime EventTimestamp;
        public ulong EventCount;

        public DataLoggerTriggeredEventArgs(SaveOnEventStatus status, DateTime timestamp, ulong count)
        {
            EventStatus = status;
            EventTimestamp = timestamp;
            EventCount = count;
        }

        /// <summary>
        /// The parameterless form starts in the Waiting status, stamped with the current local time
        /// and an event count of zero.
        /// </summary>
        public DataLoggerTriggeredEventArgs() : this(SaveOnEventStatus.Waiting, DateTime.Now, 0) { }
    }

    public class DataLoggerStoppedEventArgs : EventArgs
    {
        /// <summary>
        /// Reason the data logger was stopped.
        /// </summary>
        public DataLoggerStoppedReason Reason;

        public DataLoggerStoppedEventArgs(DataLoggerStoppedReason reason)
        {
            Reason = reason;
        }
    }
}
