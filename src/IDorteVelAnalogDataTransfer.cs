/*
 * Lists the analog sources and fetches one source's waveform, either synchronously or through
 * Begin/End calls, with events that report transfer progress.
 */
using Zalrotor.Oscilloscope.Data;
using System;
using System.Collections.Generic;

namespace Zalrotor.Oscilloscope
{
    public interface IDorteVelAnalogDataTransfer
    {
		List<AnalogDataSourceDescriptor> QueryAnalogSources();

		AnalogWaveform FetchAnalogWaveform(string dataSource);

		/// <summary>
		/// The IAsyncResult returned here is passed to EndFetchAnalogWaveform to get the waveform,
		/// or to AbortAsyncOperation to cancel.
		/// </summary>
		IAsyncResult BeginFetchAnalogWaveform(string dataSource);

		IAsyncResult BeginFetchAnalogWaveform(string dataSource, AsyncCallback cb, object state);

		AnalogWaveform EndFetchAnalogWaveform(IAsyncResult ar);

		void AbortAsyncOperation(IAsyncResult ar);

        event EventHandler<EventArgs> DataTransferStarted;

        event EventHandler<EventArgs> DataTransferFinished;

		event EventHandler<DataTransferProgressEventArgs> DataTransferProgress;
    }
}
