using System.Collections.Generic;
using System.Linq;

namespace Zalrotor.Oscilloscope.Data
{
    /// <summary>
    /// Holds the frames of one FastFrame acquisition from a single source. All frames share the
    /// set's horizontal and vertical settings. When SummaryFrameMode is not None, the last frame
    /// added is the summary frame.
    /// </summary>
    public class FastFrameSet
    {
        /// <summary>
        /// List of all FastFrames acquired
        /// </summary>
        private List<FrameData> ffData;

        /// <summary>
        /// Number of frames in the set
        /// </summary>
        public int FrameCount { get { return ffData.Count; } }

        /// <summary>
        /// Summary frame mode applied to this fast frame set.
        /// </summary>
        public SummaryFrameMode SummaryFrameMode { get; internal set; }

        /// <summary>
        /// Source of the waveform.
        /// </summary>
        public string SourceName { get; internal set; }

        /// <summary>
        /// Frame set label
        /// </summary>
        public string Label { get; internal set; }

        /// <summary>
        /// Scope identification
        /// </summary>
        public DorteVelIdentification ScopeIdentification { get; internal set; }

        /// <summary>
        /// Horizontal scale settings applied to this fast frame set
        /// </summary>
        public HorizontalScaling Horizontal { get; internal set; }

        /// <summary>
        /// Vertical scale settings applied to this fast frame set
        /// </summary>
        public VerticalScale Vertical { get; internal set; }

        /// <summary>
        /// Attenuation factor of the probe as defined by the scope settings at the time of acquisition.
        /// </summary>
        public float ProbeAttenuation { get; internal set; }

        /// <summary>
        /// Number of data samples contained in each frame in the frame set.
        /// </summary>
        public long FrameSize
        {
            get
            {
                // Frames are taken to be equal in length, so only the first frame is measured. An
                // empty set reports 0.
                if (ffData.Count > 0)
                    return ffData[0].Samples.Length;

                return 0;
            }
        }

        /// <summary>
        /// Summary frame data, if acquired. Otherwise a NULL reference.
        /// </summary>
        public AnalogWaveform SummaryFrame 
        {
            get
            {
                // The summary frame is the last entry and is counted in FrameCount. For example,
                // 11 entries with a summary mode hold 10 ordinary frames plus the summary at index
                // 10.
                if (SummaryFrameMode != SummaryFrameMode.None && ffData.Count > 0)
                    return analogWaveformFromFrame(ffData.Count-1);

                return null;
            }
        }

        /// <summary>
        /// Create and populate a waveform for the specified frame within the set
        /// </summary>
        /// 
        /// <param name="frameNum">
        /// Zero-based index into the frameset.  
        /// </param>
        /// <returns>
        /// An AnalogWaveform object containing the data for the requested frame 
        /// </returns>
        public AnalogWaveform this[int frameNum]
        {
            get 
            {
                // A new waveform is built on every access. An index outside 0..FrameCount-1 throws
                // from the underlying list.
                return analogWaveformFromFrame(frameNum);
            }
        }

        public FrameData GetFrameData(int frameNum)
        {
            return this.ffData[frameNum];
        }

        /// <summary>
        /// Constructor
        /// </summary>
        internal FastFrameSet()
        {
            ffData = new List<FrameData>();
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="frameCount">
        /// Anticipated number of frames in this fastframe set.
        /// </param>
        internal FastFrameSet(int frameCount)
        {
            // This only reserves capacity. FrameCount stays 0 until frames are added with
            // AddFrame.
            ffData = new List<FrameData>(frameCount);
        }

        /// <summary>
        /// Add a frame to the fast frame set.
        /// </summary>
        /// 
        /// <param name="frame">
        /// A frame to be added to the fastframe set.
        /// </param>
        internal void AddFrame(FrameData frame)
        {
            ffData.Add(frame);
        }

        /// <summary>
        /// Creates a waveform object from the data for a single frame within the frame set.
        /// </summary>
        /// 
        /// <param name="frameIndex">
        /// Zero-based index of the frame to produce.  Must be within the number of frames produced by FrameCount.
        /// </param>
        /// 
        /// <returns>
        /// A Waveform object populated with data from the selected frame.
        /// </returns>
        private AnalogWaveform analogWaveformFromFrame(int frameIndex)
        {
            // Each frame keeps its own XZero. Sample interval, units, point offset, position,
            // delay and record length all come from the set.
            HorizontalScaling horzScaling = new HorizontalScaling(Horizontal.XScaling.xinc, ffData[frameIndex].XZero,
                Horizontal.XUnits, Horizontal.XScaling.pt_off, Horizontal.Position, Horizontal.DelayTime, Horizontal.RecordLength);

            // FrameNumber is one-based, so index 0 is reported as frame 1. FrameCount includes the
            // summary frame when there is one.
            AnalogWaveform rtnWaveform = new AnalogWaveform(SourceName, Label, ScopeIdentification, horzScaling, Vertical, ffData[frameIndex].Samples) 
                                        {   Timestamp = ffData[frameIndex].Timestamp,
                                            ProbeAttenuation = this.ProbeAttenuation,
                                            IsFastFrame = true,
                                            FrameCount = this.FrameCount,
                                            FrameNumber = frameIndex+1
                                        };

            // Only the last frame can be flagged as the summary, and only when the set has a
            // summary mode. Every other frame reports mode None.
            rtnWaveform.IsSummaryFrame = SummaryFrameMode != SummaryFrameMode.None && frameIndex == this.FrameCount - 1;
            rtnWaveform.SummaryFrameMode = rtnWaveform.IsSummaryFrame ? SummaryFrameMode : SummaryFrameMode.None;
            return rtnWaveform;
        }

    }
}
