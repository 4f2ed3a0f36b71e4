/*
 * Whether measurements are taken from on-screen values or immediate values.
 */
namespace Zalrotor.Oscilloscope
{
    public enum MeasurementProcurementMethod
    {
        OnScreenValues,
        ImmediateValues
    }
}
