using Microsoft.Win32.SafeHandles;
using RJCP.Utilities;
using VeldaNix.LibCs;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace DrariLioBridge.Common
{
	/// <summary>
	/// Sends one pending frame from a fixed buffer, using WriteFile or DeviceIoControl depending on
	/// useDeviceIoControl.
	/// </summary>
	internal class AsyncWriter : IDisposable
	{
		#region Properties

		private SafeFileHandle m_StreamHandle;
		private string m_Name;
		private bool m_DeviceIOControl;
		private int m_Length;
		/// <summary>
		/// Signaled while no write holds the buffer: it starts signaled so that the first frame is
		/// written at once, a write resets it and its completion sets it again.
		/// </summary>
		private ManualResetEvent m_Flushed = new ManualResetEvent(true);
		private byte[] m_Buffer = new byte[65564];
		public AsyncWriter(SafeFileHandle streamHandle, string name, bool useDeviceIoControl)
		{
			m_Name = name;
			this.m_StreamHandle = streamHandle;
			// Only the DeviceIoControl mode binds the handle to the thread pool. In WriteFile mode
			// the handle is used as given.
			if(useDeviceIoControl)
				// Binds a thread-pool to Native OverLapped, to get IO Completion Port.
				ThreadPool.BindHandle(this.m_StreamHandle);

			this.m_DeviceIOControl = useDeviceIoControl;
		}

		protected byte[] Buffer
		{
			get { return this.m_Buffer; }
		}

		protected int Length
		{
			get { return this.m_Length; }
			set { this.m_Length = value; }
		}

		static void TraceWriter(string message)
		{
		}

		public void OnDataToWrite(byte[] buffer, int offset, int count)
		{
			if (!m_StreamHandle.IsClosed)
			{
				AsyncResult ar = new AsyncResult(this);

				// Buffer and m_Buffer are the same array, so this lock matches the one in
				// DoWriteOperation.
				lock (this.Buffer)
				{
					// The buffer is pinned and read until the previous write completes, so the frame
					// waits for m_Flushed before it is copied.
					this.m_Flushed.WaitOne();
					// offset plus count must fit in the 65564-byte buffer, or Array.Copy throws.
					Array.Copy(buffer, offset, this.m_Buffer, offset, count);
					this.Length = count;
					this.DoWriteOperation(ar);
				}
			}
			else
				this.Length = 0;
		}

		unsafe public void DoWriteOperation(AsyncResult ar)
		{
			AsyncWriter sref = (AsyncWriter)ar.AsyncState;

			bool result;
			NativeOverlapped* overlapped;
			lock (this.m_Buffer)
			{
				// A Length of 0 means there is nothing pending, or the handle was found closed.
				if (this.Length == 0)
					return;
				// The write holds the buffer until it completes.
				this.m_Flushed.Reset();

				// Pack pins m_Buffer and the AsyncResult until the chosen callback calls
				// Overlapped.Free.
				if (m_DeviceIOControl)
					overlapped = new Overlapped(0, 0, IntPtr.Zero, ar).Pack(DeviceIoCompletionCallback, this.m_Buffer);
				else
					overlapped = new Overlapped(0, 0, IntPtr.Zero, ar).Pack(WriteCompletionCallback, this.m_Buffer);
				fixed (byte* bufp = this.m_Buffer)
				{
					if (m_DeviceIOControl)
					{
						result = UnsafeNativeMethods.DeviceIoControl(sref.m_StreamHandle, (uint)UnsafeNativeMethods.Code(3499), bufp, (uint)this.Length, null, 0, (IntPtr)0, overlapped);
					}
					else
					{
						result = UnsafeNativeMethods.WriteFile(sref.m_StreamHandle, bufp, (uint)this.Length, IntPtr.Zero, overlapped);
					}
				}
			}
			if (!result)
			{
				int errorCode = Marshal.GetLastWin32Error();

				// Operation will complete asynchronously as expected
				// when ERROR_IO_PENDING (Overlapped I/O in progress)
				if (errorCode != UnsafeNativeMethods.ERROR_IO_PENDING)
				{
					// A synchronous failure goes to the same callback that Pack was given, so the
					// overlapped is still freed exactly once.
					if (m_DeviceIOControl)
						DeviceIoCompletionCallback((uint)errorCode, 0, overlapped);
					else
						WriteCompletionCallback((uint)errorCode, 0, overlapped);
				}
			}
			else
			{
				// Written at once: the buffer is free again.
				this.m_Flushed.Set();
			}
		}

		/// <summary>
		/// Clears Length after a write that sent data. The buffer contents are only traced.
		/// </summary>
		unsafe static private void WriteCompletionCallback(uint errorCode, uint numBytes, NativeOverlapped* nativeOverlapped)
		{
			try
			{
				//retrieve user information
				AsyncWriter sref = (AsyncWriter)((AsyncResult)Overlapped.Unpack(nativeOverlapped).AsyncResult).AsyncState;

				if (errorCode == 0)
				{ // The operation was successful
					if (numBytes > 0)
					{
						byte[] buffer = new byte[numBytes];
						Array.Copy(sref.Buffer, 0, buffer, 0, numBytes);
						TraceWriter("[SRV to DRV A]  " + BinConvert.ToHex(buffer, numBytes));

						sref.Length = 0;
					}
					sref.m_Flushed.Set();
				}
				else if (errorCode == UnsafeNativeMethods.ERROR_BROKEN_PIPE) // The pipe was closed (DATA CORRUPTION !)
				{
					sref.m_StreamHandle.Close();
					sref.Length = 0;
					sref.m_Flushed.Set();
					Trace.WriteLine(@"WriteCompletionCallback: close " + errorCode.ToString() + @" for ");
				}
				else if (errorCode == UnsafeNativeMethods.ERROR_INVALID_HANDLE) // The handle was already closed on the other side (QUITTING THE APPLICATION)
				{
					sref.m_StreamHandle.Close();
					sref.Length = 0;
					sref.m_Flushed.Set();
					Trace.WriteLine(@"WriteCompletionCallback: close " + errorCode.ToString() + @" for ");
				}
				else if (errorCode == UnsafeNativeMethods.ERROR_OPERATION_ABORTED) // The operation was aborted (QUITTING THE APPLICATION )
				{
					sref.m_StreamHandle.Close();
					sref.Length = 0;
					sref.m_Flushed.Set();
					Trace.WriteLine(@"WriteCompletionCallback: close " + errorCode.ToString() + @" for ");
				}
				else
				{
					Trace.WriteLine(@"WriteCompletionCallback: error " + errorCode.ToString() + @" for ");
					sref.m_Flushed.Set();
				}
			}
			finally
			{
				Overlapped.Free(nativeOverlapped);
			}
		}

		/// <summary>
		/// Checks the frame that was sent. Byte 9 gives a length and the frame must hold at least
		/// that plus 18 bytes. For example, byte 9 = 5 gives nSize 23, so at least 23 bytes are
		/// needed. Frames of 10 bytes or fewer keep nSize 0 and always pass the length check.
		/// </summary>
		unsafe static private void DeviceIoCompletionCallback(uint errorCode, uint numBytes, NativeOverlapped* nativeOverlapped)
		{
			try
			{
				//retrieve user information
				AsyncWriter sref = (AsyncWriter)((AsyncResult)Overlapped.Unpack(nativeOverlapped).AsyncResult).AsyncState;

				if (errorCode == 0)
				{ // The operation was successful
					if (numBytes > 0)
					{
						byte[] buffer = new byte[numBytes];
						int nSize = 0;
						Array.Copy(sref.Buffer, 0, buffer, 0, numBytes);
						if (numBytes > 10)
						{
							nSize = buffer[9];
							nSize = nSize + 18;
						}
						if (numBytes >= nSize)
						{
							TraceWriter("[IO to DRV]  " + BinConvert.ToHex(buffer, numBytes));

							Int64 value = BitConverter.ToInt64(buffer, 0);
							// Length is cleared only when the first eight bytes match. On a
							// mismatch, or when the length check fails, the frame keeps its
							// Length.
							if (value == 2147451728L)
							{
								// Reading at offset 8 needs at least 16 bytes in the frame.
								value = BitConverter.ToInt64(buffer, 8);
								if (value == 592L || value == 336L)
								{
									sref.Length = 0;
									if (numBytes > nSize)
									{
										TraceWriter(string.Format("[IO to DRV]  error numbytes over {0} {1}", nSize, numBytes));
									}
								}
								else
								{
									sref.Length = 0;
									TraceWriter("[IO to DRV] error header " + BinConvert.ToHex(buffer, 8, 8));
								}
							}
							else
								TraceWriter("[IO to DRV] error code " + BinConvert.ToHex(buffer, 8));
						}
						else
							TraceWriter("[IO to DRV] error numbytes less " + BinConvert.ToHex(buffer));
					}
					// The event is set after any completion, whatever the checks found, so the
					// next frame can be written.
					sref.m_Flushed.Set();
				}
				else if (errorCode == UnsafeNativeMethods.ERROR_BROKEN_PIPE) // The pipe was closed (DATA CORRUPTION !)
				{
					sref.m_StreamHandle.Close();
					sref.Length = 0;
					sref.m_Flushed.Set();
				}
				else if (errorCode == UnsafeNativeMethods.ERROR_INVALID_HANDLE) // The handle was already closed on the other side (QUITTING THE APPLICATION)
				{
					sref.m_StreamHandle.Close();
					sref.Length = 0;
					sref.m_Flushed.Set();
				}
				else if (errorCode == UnsafeNativeMethods.ERROR_OPERATION_ABORTED) // The operation was aborted (QUITTING THE APPLICATION )
				{
					sref.m_StreamHandle.Close();
					sref.Length = 0;
					sref.m_Flushed.Set();
				}
				else
				{
					TraceWriter(string.Format("WriteCompletionCallback: error {0}", errorCode));
					sref.m_Flushed.Set();
				}
			}
			finally
			{
				Overlapped.Free(nativeOverlapped);
			}
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				try
				{
					UnsafeNativeMethods.CancelIoEx(m_StreamHandle, IntPtr.Zero);
				}
				catch { }
				this.m_Flushed.Dispose();
				this.m_StreamHandle.Close();
			}
		}

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected bool IsDisposed { get { return this.m_Buffer == null; } }
		#endregion
	}
}
