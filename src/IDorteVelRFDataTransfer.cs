/*
 * Lists the RF sources and starts an RF waveform fetch for one source.
 */
using Zalrotor.Oscilloscope.Data;
using System.Collections.Generic;

namespace Zalrotor.Oscilloscope
{
    public interface IDorteVelRFDataTransfer
    {
        List<AnalogDataSourceDescriptor> QueryRFSources();

        /// <summary>
        /// Returns nothing, so any data it fetches is not handed back through this call.
        /// </summary>
        void FetchRFWaveformData(string source);
    }
}
