/*
 * Whether frames get a summary frame, and whether it is an average or an envelope.
 */
namespace Zalrotor.Oscilloscope.Data
{
    public enum SummaryFrameMode
	{
		None,
		Average,
		Envelope
	}
}
