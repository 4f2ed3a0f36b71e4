/*
 * Sets the trigger mode and forces a trigger.
 */
namespace Zalrotor.Oscilloscope
{
    public interface IDorteVelTrigger
	{
		DorteVelTriggerMode Mode { get; set; }
		void ForceTrigger();
	}
}
