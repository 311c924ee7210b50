/*
 * Reads a file or pipe handle without stopping, using overlapped I/O. The constructor binds the
 * handle to the thread pool and starts the first read. Each successful completion that brings
 * bytes passes them to WriteBuffer and starts the next read into the same Buffer. A zero-byte
 * success or any error ends the loop, and the broken-pipe, invalid-handle and aborted errors also
 * close the handle. Dispose cancels a pending read before closing the handle.
 */
using Microsoft.Win32.SafeHandles;
using RJCP.Utilities;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;

namespace DrariLioBridge.Common
{
	internal class AsyncReader : AsyncOperation
	{
		#region Properties

		private SafeFileHandle m_StreamHandle;

		private string m_Name;
		public AsyncReader(SafeFileHandle streamHandle, string name)
		{
			m_Name = name;
			this.m_StreamHandle = streamHandle;

			// Binds a thread-pool to Native OverLapped, to get IO Completion Port.
			ThreadPool.BindHandle(this.m_StreamHandle);

			// The AsyncResult carries this reader as AsyncState, and DoReadOperation and the
			// callback get the instance back from it.
			AsyncResult asyncResult = new AsyncResult(this);
			this.DoReadOperation(asyncResult);
		}

		public string Name
		{
			get { return this.m_Name; }
		}

		static void TraceReader(string message)
		{
		}

		private void DoReadOperation(AsyncResult ar)
		{
			AsyncReader sref = (AsyncReader)ar.AsyncState;
			unsafe
			{
				// Pack pins Buffer until Overlapped.Free runs in the callback, so the buffer stays
				// fixed while the kernel fills it after this method returns.
				NativeOverlapped* overlapped = new Overlapped(0, 0, IntPtr.Zero, ar).Pack(ReadCompletionCallback, sref.Buffer);
				bool result;
				fixed (byte* bufp = sref.Buffer)
				{
					result = UnsafeNativeMethods.ReadFile(sref.m_StreamHandle, bufp, (uint)sref.Buffer.Length, IntPtr.Zero, overlapped);
				}
				// A synchronous failure other than pending goes through the callback with zero
				// bytes, so the overlapped is still freed and no further read is started.
				if (!result)
				{
					int errorCode = Marshal.GetLastWin32Error();

					// Operation will complete asynchronously as expected
					// when ERROR_IO_PENDING (Overlapped I/O in progress)
					if (errorCode != UnsafeNativeMethods.ERROR_IO_PENDING)
						ReadCompletionCallback((uint)errorCode, 0, overlapped);
				}
			}
		}

		unsafe private void ReadCompletionCallback(uint errorCode, uint numBytes, NativeOverlapped* nativeOverlapped)
		{
			AsyncResult result;
			try
			{
				// retrieve original AsyncResult from NativeOverlapped
				result = (AsyncResult)Overlapped.Unpack(nativeOverlapped).AsyncResult;

				//retrieve user information
				AsyncReader sref = (AsyncReader)result.AsyncState;

				if (errorCode == 0) // The operation was successful
				{
					if (numBytes > 0)
					{
						sref.WriteBuffer((int)numBytes);
					}
				}
				else if (errorCode == UnsafeNativeMethods.ERROR_BROKEN_PIPE) // The pipe was closed (DATA CORRUPTION !)
				{
					sref.m_StreamHandle.Close();
					TraceReader(string.Format("ReadCompletionCallback close {0} {1}", sref.m_Name, errorCode));
				}
				else if (errorCode == UnsafeNativeMethods.ERROR_INVALID_HANDLE) // The handle was already closed on the other side (QUITTING THE APPLICATION)
				{
					sref.m_StreamHandle.Close();
					TraceReader(string.Format("ReadCompletionCallback close {0} {1}", sref.m_Name, errorCode));
				}
				else if (errorCode == UnsafeNativeMethods.ERROR_OPERATION_ABORTED) // The operation was aborted (QUITTING THE APPLICATION )
				{
					sref.m_StreamHandle.Close();
					TraceReader(string.Format("ReadCompletionCallback close {0} {1}", sref.m_Name, errorCode));
				}
				else
				{
					TraceReader(string.Format("ReadCompletionCallback error {0} {1}", sref.m_Name, errorCode));
				}
			}
			finally
			{
				Overlapped.Free(nativeOverlapped);
			}

			// Only a success with data starts another read; for example, a 0-byte read at end of
			// stream leaves no read pending.
			if (errorCode == 0)
			{
				if (numBytes > 0)
					this.DoReadOperation(result);
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				try
				{
					// A pending read then completes with ERROR_OPERATION_ABORTED, and that
					// callback branch also closes the handle; any exception here is ignored so the
					// close below still runs.
					UnsafeNativeMethods.CancelIoEx(this.m_StreamHandle, IntPtr.Zero);
				}
				catch
				{ }
				this.m_StreamHandle.Close();
			}
			base.Dispose(disposing);
		}
		#endregion
	}
}
