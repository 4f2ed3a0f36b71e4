/*
 * Reports the fast frame settings as read-only values and fetches a frame set for one source.
 */
using Zalrotor.Oscilloscope.Data;
using System;

namespace Zalrotor.Oscilloscope
{
    public interface IDorteVelFastFrameDataTransfer
	{
		/// <summary>
		/// FastFrameEnabled, SummaryFrameMode, FrameCount and FrameLength have getters only, so
		/// this interface cannot change the fast frame setup.
		/// </summary>
		bool FastFrameEnabled { get; }

		SummaryFrameMode SummaryFrameMode { get; }

		int FrameCount { get; }

		int FrameLength { get; }

		FastFrameSet FetchFastFrameSet(string dataSource);

		/// <summary>
		/// Pass the returned IAsyncResult to EndFetchFastFrameSet to get the frame set, or to
		/// AbortAsyncOperation to cancel.
		/// </summary>
		IAsyncResult BeginFetchFastFrameSet(string dataSource);

		IAsyncResult BeginFetchFastFrameSet(string dataSource, AsyncCallback cb, object state);

		FastFrameSet EndFetchFastFrameSet(IAsyncResult ar);

		void AbortAsyncOperation(IAsyncResult ar);

        event EventHandler<EventArgs> DataTransferStarted;

        event EventHandler<EventArgs> DataTransferFinished;

		event EventHandler<DataTransferProgressEventArgs> DataTransferProgress;
    }
}
