/*
 * Reasons a data logging run reports for having stopped, including errors.
 */
namespace Zalrotor.Oscilloscope.Data
{
	public enum DataLoggerStoppedReason
	{
		Error,
		Manual,
		DateTimePassed,
		TimeDurationPassed,
		AcquisitionLimit
	}
}
