/*
 * Choices for how a data logging run is set to end.
 */
using System;

namespace Zalrotor.Oscilloscope.Data
{
	public enum DataLoggerStopCondition
	{
		Manual,
		TimeElapsed,
		DateTime
	}
}
