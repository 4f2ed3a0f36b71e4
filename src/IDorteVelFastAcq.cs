/*
 * Turns the instrument's fast acquisition state on or off.
 */
namespace Zalrotor.Oscilloscope
{
    public interface IDorteVelFastAcq
	{
		bool State { get; set; }
	}
}
