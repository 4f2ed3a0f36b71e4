/*
 * Writes oscilloscope measurement results as CSV, either all at once through the static method or
 * row by row through an instance that owns a StreamWriter. The first WriteMeasurementValues call
 * writes a block of header rows, with one column group per measurement, and fixes the measurement
 * count. Each later call appends one timestamped row and must pass that same count. Close or
 * Dispose releases the stream.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Zalrotor.Oscilloscope.Data
{
    public class MeasurementDataCsvWriter : IDisposable
    {
        /// <summary>
        /// Set once the header block has been written, so the header block appears only on the
        /// first call.
        /// </summary>
        private bool _headersWritten = false;

        private StreamWriter _stream;
        private StringBuilder _sb;
        /// <summary>
        /// Measurement count recorded with the headers; every later row is checked against it.
        /// </summary>
        private int _numMeas;

        /// <summary>
        /// Writes one header row and one row per measurement in invariant culture, so decimals use
        /// dots whatever the locale. File.CreateText replaces any existing file.
        /// </summary>
        public static void WriteMeasurementDataToCsv(ICollection<DorteVelMeasurementData> measData, string filename)
        {
            StreamWriter writer = File.CreateText(filename);

            writer.WriteLine("Measurement,Source 1,Source 2,Value,Mean,Min,Max,StdDev,Count,Units");
            foreach (DorteVelMeasurementData target in measData)
                writer.WriteLine(FormattableString.Invariant($"{target.Type},{target.Source1},{target.Source2},{target.Value},{target.Mean},{target.Min},{target.Max},{target.StdDev},{target.Count},{target.Units}"));

            writer.Close();
        }

        /// <summary>
        /// Nulling the field makes a second call a no-op, so Close followed by Dispose is harmless.
        /// </summary>
        private void closeStream()
        {
            if (_stream != null)
            {
                _stream.Close();
                _stream.Dispose();
                _stream = null;
            }
        }

        public bool TimestampsIncludeSubseconds { get; set; }

        public MeasurementDataCsvWriter(string filename) : this(new StreamWriter(filename)) { }
        /// <summary>
        /// The writer takes over the given stream and closes it in Close or Dispose.
        /// </summary>
        public MeasurementDataCsvWriter(StreamWriter stream)
        {
            _stream = stream;
            _sb = new StringBuilder(4192);
            _sb.Clear();
        }

        public void WriteMeasurementValues(ICollection<DorteVelMeasurementData> measData, DateTime timestamp)
        {
            if (!_headersWritten)
            {
                // The leading comma leaves the first cell empty, lining the labels up past the
                // Timestamp column of the data rows.
                _sb.Append(",");
                foreach (DorteVelMeasurementData measurement in measData)
                    _sb.Append("Type," + measurement.Type + ",,,,,,");

                // Drops the final group's trailing comma. Each group is "Label,value," followed by
                // five more commas, so every measurement spans seven columns.
                _sb.Remove(_sb.Length - 1, 1);
                _sb.AppendLine();


                _sb.Append(",");
                foreach (DorteVelMeasurementData measurement in measData)
                   _sb.Append("Source 1," + measurement.Source1 + ",,,,,,");
                
                _sb.Remove(_sb.Length - 1, 1);
                _sb.AppendLine();

                _sb.Append(",");
                foreach (DorteVelMeasurementData measurement in measData)
                   _sb.Append("Source 2," + measurement.Source2 + ",,,,,,");

                _sb.Remove(_sb.Length - 1, 1);
                _sb.AppendLine();

                _sb.Append(",");
                foreach (DorteVelMeasurementData measurement in measData)
                    _sb.Append("Units," + measurement.Units + ",,,,,,");

                _sb.Remove(_sb.Length - 1, 1);
                _sb.AppendLine();

                _sb.Append("Timestamp,");
                foreach (DorteVelMeasurementData measurement in measData)
                    _sb.Append("Value,Mean,Min,Max,StdDEv,Count,,");

               // Trims ",," so the last group ends at Count. For example, two measurements give
               // Timestamp,Value,…,Count,,Value,…,Count, with an empty column between groups.
               _sb.Remove(_sb.Length - 2, 2);
                _sb.AppendLine();

                // A blank line separates the header block from the data rows.
                _sb.AppendLine();

                _stream.Write(_sb);
                _stream.Flush();

                _numMeas = measData.Count;
                _headersWritten = true;
            }

            if (measData.Count != _numMeas) throw new ArgumentException("Measurement data contains the wrong number of measurements.", "measData");

            string timestamp_fmt = TimestampsIncludeSubseconds ? "{0:MM/dd/yyyy HH:mm:ss.fff}," : "{0:MM/dd/yyyy HH:mm:ss},";

            // The builder still holds the header text, so it must be cleared before building the
            // row.
            _sb.Clear();
            _sb.AppendFormat(timestamp_fmt, timestamp);

            foreach (DorteVelMeasurementData measurement in measData)
            {
                // NaN statistics become empty cells rather than the text "NaN".
                string mean = !double.IsNaN(measurement.Mean) ? measurement.Mean.ToString(CultureInfo.InvariantCulture) : string.Empty;
                string min = !double.IsNaN(measurement.Min) ? measurement.Min.ToString(CultureInfo.InvariantCulture) : string.Empty;
                string max = !double.IsNaN(measurement.Max) ? measurement.Max.ToString(CultureInfo.InvariantCulture) : string.Empty;
                string stdDev = !double.IsNaN(measurement.StdDev) ? measurement.StdDev.ToString(CultureInfo.InvariantCulture) : string.Empty;
                _sb.Append(FormattableString.Invariant($"{measurement.Value},{mean},{min},{max},{stdDev},{measurement.Count},,"));
            }
            // Removes the trailing ",," so the row's column layout matches the header's.
            _sb.Remove(_sb.Length-2, 2);
            _stream.WriteLine(_sb.ToString());
            _stream.Flush();

        }

        /// <summary>
        /// Finish writing and close the output stream.
        /// </summary>
        public void Close()
        {
            closeStream();
        }

        #region IDisposable Support
        /// <summary>
        /// Guards against repeated disposal; later Dispose calls do nothing.
        /// </summary>
        private bool disposedValue;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    closeStream();
                }

                disposedValue = true;
            }
        }
       
        public void Dispose()
        {
            Dispose(true);
        }
        #endregion IDisposable Support
    }
}
