/*
 * Event data for progress while a CSV file is written, as a percentage.
 */
using System;

namespace Zalrotor.Oscilloscope.Data
{
    public class WriteCsvProgressEventArgs : EventArgs
    {
        public int Progress;

        /// <summary>
        /// Only construction checks the range: 0 and 100 pass, while -1 or 101 throw
        /// ArgumentOutOfRangeException. The public field can still be set to any value afterwards.
        /// </summary>
        public WriteCsvProgressEventArgs(int progress)
        {
            if (progress < 0 || progress > 100)
            {
                throw new ArgumentOutOfRangeException("progress", "progress must be a value between 0 and 100.");
            }

            this.Progress = progress;
        }
    }
}
