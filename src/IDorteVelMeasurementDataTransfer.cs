/*
 * Fetches measurement data as a collection, either synchronously or through Begin/End calls, and
 * raises transfer events.
 */
using System;
using System.Collections.Generic;

namespace Zalrotor.Oscilloscope
{
    public interface IDorteVelMeasurementDataTransfer
	{
		/// <summary>
		/// Settable, and chooses OnScreenValues or ImmediateValues for how the measurements are
		/// obtained.
		/// </summary>
		MeasurementProcurementMethod ProcurementMethod { get; set; }

		System.Collections.Generic.ICollection<DorteVelMeasurementData> FetchMeasurementData();

		/// <summary>
		/// The IAsyncResult returned here is passed to EndFetchMeasurementData or to
		/// AbortAsyncOperation.
		/// </summary>
		IAsyncResult BeginFetchMeasurementData();

		IAsyncResult BeginFetchMeasurementData(AsyncCallback cb, object state);

		System.Collections.Generic.ICollection<DorteVelMeasurementData> EndFetchMeasurementData(IAsyncResult ar);

		void AbortAsyncOperation(IAsyncResult ar);

        event EventHandler<EventArgs> DataTransferStarted;

        event EventHandler<EventArgs> DataTransferFinished;


		event EventHandler<DataTransferProgressEventArgs> DataTransferProgress;
    }
}
