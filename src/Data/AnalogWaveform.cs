using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalrotor.Oscilloscope.Data
{
    /// <summary>
    /// A structure containing waveform information from the Zalrotor FlexVu
    /// </summary>
    public class AnalogWaveform
    {
        /// <summary>
        /// Null after the parameterless constructor, so the indexer, YValues and
        /// GetDownSampledWaveform throw NullReferenceException on such an instance.
        /// </summary>
        private float[] data;

        /// <summary>
        /// The source the waveform was aquired from
        /// </summary>
        public string SourceName { get; }


        /// <summary>
        /// The name applied to the curve
        /// </summary>
        public string Label { get; set; }


        /// <summary>
        /// The Scope series that this waveform was aquired from
        /// </summary>
        public DorteVelIdentification ScopeIdentification { get; protected set; }


        /// <summary>
        /// The horizontal scaling of the Waveform
        /// </summary>
        public HorizontalScaling Horizontal { get; protected set; }


        /// <summary>
        /// The vertical scaling of the Waveform
        /// </summary>
        public VerticalScale Vertical { get; protected set; }


        /// <summary>
        /// The attenuation factor of the probe attached to the Signal source
        /// </summary>
        public float ProbeAttenuation { get; internal set; }


        /// <summary>
        /// Gets a value indicating if this waveform acquired when Fast Frame was enabled.
        /// </summary>
        /// <value>True if this data was aquired during a Fast Frame mode; otherwise false.</value>
        public bool IsFastFrame { get; internal set; }


        /// <summary>
        /// Gets a value indicating the number of frames aquired.
        /// </summary>
        /// <value>An integer indicating the number of frames aquired.</value>
        public int FrameCount { get; internal set; }


        /// <summary>
        /// Gets a value indicating the current frame number in the sequence of frames.
        /// </summary>
        /// <value>An integer indicating the current frame number in the sequence of frames, starting with 1.</value>
        public int FrameNumber { get; internal set; }


        /// <summary>
        /// Gets a value indicating whether this instance is a summary frame.
        /// </summary>
        /// <value><c>true</c> if this instance is Summary Frame; otherwise, <c>false</c>.</value>
        public bool IsSummaryFrame { get; internal set; }


        /// <summary>
        /// Gets the summary frame mode.
        /// </summary>
        /// <value>A value from the SummaryFrameMode enumeration indicating what summary frames are included in the acquisition.</value>
        public SummaryFrameMode SummaryFrameMode { get; internal set; }


        /// <summary>
        /// Gets the timestamp associated with the analog waveform.
        /// </summary>
        /// <value>A RFC2822-compliant string representing the date and time that the waveform data was acquired.</value>
        public string Timestamp { get; internal set; } = "timestamp not available";


        /// <summary>
        /// Builds a placeholder with zero scaling and no sample data. Frame fields default to a
        /// single frame numbered 1.
        /// </summary>
        internal AnalogWaveform()
        {
            SourceName = "";
            Label = "";
            ScopeIdentification = new DorteVelIdentification
            {
                Manufacturer = "Zalrotor",
                Model = "DorteVel",
                FirmwareRevision = "1.0",
                SoftwareRevision = "1.0",
                Series = DorteVelSeries.NONE
            };
            Horizontal = new HorizontalScaling(0.0, 0.0, "", 0, 0, 0, 0);
            Vertical = new VerticalScale("Y", 0, 0, 0, "", 0, 0, 0);
            // NaN marks the attenuation as not known. Every comparison with NaN is false, so test
            // it with float.IsNaN.
            ProbeAttenuation = float.NaN;
            this.data = null;
            this.IsFastFrame = false;
            this.FrameCount = 1;
            this.FrameNumber = 1;
        }


        /// <summary>
        /// The data array is kept by reference, not copied, so later writes by the caller show
        /// through this waveform. Probe attenuation, Fast Frame, frame and timestamp fields always
        /// start at their defaults here, whatever the source acquisition was.
        /// </summary>
        internal AnalogWaveform(string sourceName, string label, DorteVelIdentification id, HorizontalScaling horizontalScale, VerticalScale verticalScaling, float[] data)
        {
            SourceName = sourceName;
            Label = label;
            this.ScopeIdentification = id;
            Horizontal = horizontalScale;
            Vertical = verticalScaling;
            ProbeAttenuation = float.NaN;
            this.data = data;

            // This check runs after the fields are assigned, but the throw means no instance is
            // returned. A null data array fails here with NullReferenceException.
            if (horizontalScale.RecordLength != data.Length)
                throw new ApplicationException("The number of points of data does not match the horizontal record length.\r\n\r\nIs the oscilloscope in PreVu?  Please re-aquire the signal and try again.");

            this.IsFastFrame = false;
            this.FrameCount = 1;
            this.FrameNumber = 1;
        }


        /// <summary>
        /// Gets the value at the specified point.
        /// </summary>
        /// <param name="index">The index of the point to retrieve the value for.</param>
        /// <returns></returns>
        public float this[long index] => data[index];

        /// <summary>
        /// Gets the x-axis scaled value at the specified point.  Used for
        /// plotting.
        /// </summary>
        /// <param name="index">The index of the point of interest.</param>
        public double XValues(long index)
        {
            return Horizontal[index];
        }

        /// <summary>
        /// Gets the y-axis scaled value at the specified point.  Used for
        /// plotting.
        /// </summary>
        /// <param name="index">The index of the point of interest.</param>
        public float YValues(long index)
        {
            return data[index];
        }


        /// <summary>
        /// Gets waveform oriented data.  Typically only used after performing FFT to support
        /// a non-uniform horizontal scale and for indexing purposes when desiredRecordLength is
        /// less than RecordLength
        /// </summary>
        /// <param name="desiredRecordLength"></param>
        /// <returns></returns>
        public AnalogWaveform GetDownSampledWaveform(int desiredRecordLength)
        {
            // A request at or above the current length returns a full copy rather than this
            // instance, so the result never shares its sample array with the original.
            if (desiredRecordLength >= data.Length)
            {
                float[] data = new float[this.data.Length];
                this.data.CopyTo(data, 0);
                return new AnalogWaveform(SourceName, Label, ScopeIdentification, Horizontal, Vertical, data);
            }

            // Rounding up keeps the result no longer than requested: 10000 points asked down to
            // 3000 gives a factor of ceil(3.33) = 4. A desired length of zero makes the quotient
            // infinite, and Convert.ToInt32 throws OverflowException.
            int decFactor = System.Convert.ToInt32(Math.Ceiling((double)data.Length / desiredRecordLength));
            // Integer division drops trailing samples that do not fill a whole step. For example,
            // 10001 points with a factor of 4 yield 2500 points, and the last sample is lost.
            int dsWfmRecordLength = data.Length / decFactor;
            // Widening the interval by the same factor keeps the time span of the record.
            double dsWfmSampleInterval = Horizontal.XScaling.xinc * decFactor;
            float[] dsData = new float[dsWfmRecordLength];
            int origIndex = 0;

            // This is plain decimation: every decFactor-th sample is kept with no averaging, so
            // short peaks between kept samples can disappear. The largest index read is (length -
            // 1) * decFactor, which stays inside the source array.
            for (int i = 0; i < dsData.Length; i++)
            {
                dsData[i] = data[origIndex];
                origIndex += decFactor;
            }

            // Non-Zero offset time - offset is relative to center of the acquisition time.
            HorizontalScaling dsHoriz = new HorizontalScaling(
                dsWfmSampleInterval,
                Horizontal.XScaling.xzero,
                String.Copy(Horizontal.XUnits), 
                Horizontal.XScaling.pt_off / decFactor,
                Horizontal.Position, 
                Horizontal.DelayTime, 
                dsWfmRecordLength);

            // As with the copy above, probe attenuation, Fast Frame, frame numbering and timestamp
            // are not carried over. The new waveform gets the constructor defaults.
            return new AnalogWaveform(SourceName, Label, ScopeIdentification, dsHoriz, Vertical, dsData);
        }


        /// <summary>
        /// Returns this instance as a string.
        /// </summary>
        /// <returns>System.String.</returns>
        public override string ToString()
        {
            // The d format specifier requires RecordLength to be an integral type.
            return string.Format(
                "Analog, {0}, {1}, Length: {2:d}",
                ScopeIdentification.Model,
                SourceName,
                Horizontal.RecordLength);
        }
    }
}
