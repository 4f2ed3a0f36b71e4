/*
 * Acquisition modes that can be read from or set on the instrument's acquisition subsystem.
 */
namespace Zalrotor.Oscilloscope
{
    public enum DorteVelAcquisitionMode
    {
        Sample,
        PeakDetect,
        HiRes,
        Average,
        Envelope,
        WfmDB,
    }
}
