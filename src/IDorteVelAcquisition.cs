/*
 * Reads and sets the acquisition mode, the run state and when acquisition stops.
 */
namespace Zalrotor.Oscilloscope
{
    public interface IDorteVelAcquisition
	{
		DorteVelAcquisitionMode Mode { get; set; }

		DorteVelAcquisitioneState State { get; set; }
		DorteVelAcquisitionStopAfter StopAfter { get; set; }
	}
}
