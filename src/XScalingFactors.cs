/*
 * Three horizontal scaling values held together as one value type.
 */
namespace Zalrotor.Oscilloscope
{
    public struct XScalingFactors
    {
        public double xinc;
        public double xzero;
        public long pt_off;
    }
}
