/*
 * Lists the digital sources, both all of them and only the enabled ones, and fetches the digital
 * waveforms either at once or through Begin/End calls.
 */
using Zalrotor.Oscilloscope.Data;
using System;
using System.Collections.Generic;

namespace Zalrotor.Oscilloscope
{
    public interface IDorteVelDigitalDataTransfer
    {

        List<DigitalDataSourceDescriptor> QueryDigitalSources();

        List<string> QueryEnabledDigitalSources();

        /// <summary>
        /// Looks up a single source by channel and bit number instead of by name.
        /// </summary>
        DigitalDataSourceDescriptor QueryDigitalDataSourceDescriptor(int channel, int bit);

        /// <summary>
        /// Takes no source argument and returns a list, unlike the analog fetch, which takes one
        /// source.
        /// </summary>
        List<DigitalWaveform> FetchDigitalWaveforms();

        IAsyncResult BeginFetchDigitalWaveforms();

        IAsyncResult BeginFetchDigitalWaveforms(AsyncCallback cb, object state);

        List<DigitalWaveform> EndFetchDigitalWaveforms(IAsyncResult ar);

        void AbortAsyncOperation(IAsyncResult ar);

        event EventHandler<EventArgs> DataTransferStarted;

        event EventHandler<EventArgs> DataTransferFinished;

        event EventHandler<DataTransferProgressEventArgs> DataTransferProgress;

    }
}
