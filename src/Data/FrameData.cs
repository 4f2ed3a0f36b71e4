/*
 * One captured frame: a text timestamp, an X origin and float samples.
 */
namespace Zalrotor.Oscilloscope.Data
{
    public struct FrameData
    {
        /// <summary>
        /// A struct copy still shares the same Samples array, so editing one copy's samples changes
        /// the other's.
        /// </summary>
        public string Timestamp;
        public double XZero;
        public float[] Samples;
    }
}
