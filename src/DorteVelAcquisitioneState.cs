/*
 * Acquisition state, where each value has two names that compare equal.
 */
namespace Zalrotor.Oscilloscope
{
    public enum DorteVelAcquisitioneState
	{
		/// <summary>
		/// Off and Stop share 0, and On and Run share 1, so DorteVelAcquisitioneState.Off ==
		/// DorteVelAcquisitioneState.Stop is true.
		/// </summary>
		Off = 0,
		Stop = 0,
		On = 1,
		Run = 1
	}
}
