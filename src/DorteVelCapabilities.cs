/*
 * Counts and feature flags that describe what one instrument supports, as returned by
 * QueryCapabilities.
 */
namespace Zalrotor.Oscilloscope
{
    public struct DorteVelCapabilities
    {
        public int NumAnalogChannels;
        public int NumMath;
        public int NumRefs;
        public int NumMeasurements;
        public int NumDigitalChannels;
        public int NumRFChannels;
        public bool SupportsInkSaver;
        public bool SupportsFastFrame;
        public bool SupportsFastAcq;
    }
}
