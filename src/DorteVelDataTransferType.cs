namespace Zalrotor.Oscilloscope
{
    /// <summary>
    /// Unknown is zero, so an unassigned transfer type reads as Unknown.
    /// </summary>
    public enum DorteVelDataTransferType
    {
        Unknown,
        HardCopy,
        AnalogWaveform,
        DigitalWaveform,
        MesurementData
    }

}
