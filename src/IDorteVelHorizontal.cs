/*
 * Reads and sets the record length as a long.
 */
namespace Zalrotor.Oscilloscope
{
    public interface IDorteVelHorizontal
    {
		long RecordLength { get; set; }
	}
}
