/*
 * Fetches a screen hard copy, with an ink saver flag, either synchronously or through Begin/End
 * calls, and raises progress events.
 */
using Zalrotor.Oscilloscope.Data;
using System;

namespace Zalrotor.Oscilloscope
{
    public interface IDorteVelHardCopyTransfer
	{
		HardCopy FetchHardCopy(bool inkSaver);

		/// <summary>
		/// The inkSaver flag is passed at the start; EndFetchHardCopy takes only the IAsyncResult.
		/// </summary>
		IAsyncResult BeginFetchHardCopy(bool inkSaver);

		IAsyncResult BeginFetchHardCopy(bool inkSaver, AsyncCallback cb, object state);

		HardCopy EndFetchHardCopy(IAsyncResult ar);

		void AbortAsyncOperation(IAsyncResult ar);

        event EventHandler<EventArgs> DataTransferStarted;

        event EventHandler<EventArgs> DataTransferFinished;

		event EventHandler<DataTransferProgressEventArgs> DataTransferProgress;
    }
}
