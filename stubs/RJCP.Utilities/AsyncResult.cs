// Stand-in for RJCP.Utilities' AsyncResult: the IAsyncResult that DrariLioBridge.Common's AsyncReader/AsyncWriter
// hand to Overlapped, carrying the reader or writer as AsyncState. Nobody waits on it.
using System;
using System.Threading;

namespace RJCP.Utilities
{
    public class AsyncResult : IAsyncResult
    {
        public AsyncResult(object state)
        {
            AsyncState = state;
        }

        public object AsyncState { get; private set; }

        public WaitHandle AsyncWaitHandle
        {
            get { return null; }
        }

        public bool CompletedSynchronously
        {
            get { return false; }
        }

        public bool IsCompleted
        {
            get { return false; }
        }
    }
}
