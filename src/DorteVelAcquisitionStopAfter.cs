/*
 * Whether acquisition runs continuously or stops after a single sequence.
 */
namespace Zalrotor.Oscilloscope
{
    public enum DorteVelAcquisitionStopAfter
	{
		RunStop,
		Sequence
	}
}
