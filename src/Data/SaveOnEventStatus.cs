/*
 * States of a save-on-event wait: waiting, triggered or timer elapsed.
 */
namespace Zalrotor.Oscilloscope.Data
{
	public enum SaveOnEventStatus
	{
		Waiting,
		Triggered,
		TimerElapsed
	}
}
