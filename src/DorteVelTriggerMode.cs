namespace Zalrotor.Oscilloscope
{
    /// <summary>
    /// Auto is zero, the value of a default-initialized trigger mode field.
    /// </summary>
    public enum DorteVelTriggerMode
	{
		Auto,
		Normal
	}
}
