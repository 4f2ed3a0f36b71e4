/*
 * Three float vertical scaling values held together as one value type.
 */
namespace Zalrotor.Oscilloscope
{
    public struct YScalingFactors
    {
        public float ymult;
        public float yzero;
        public float yoff;
    }
}
