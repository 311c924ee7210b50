/*
 * Collects bytes that a derived class has placed in Buffer, checks on each WriteBuffer call
 * whether they form one complete frame, and raises DataReceived with a copy of that frame. A
 * derived class fills Buffer from index 0 and then calls WriteBuffer with the byte count. The
 * length is reset to zero after each notification, so every call is judged on its own. A frame
 * equal to the last one raised is dropped.
 */
using System;
using System.Linq;
using VeldaNix.LibCs;

namespace DrariLioBridge.Common
{
	internal abstract class AsyncOperation : IDisposable
	{
		private int m_Lenght;
		private bool disposedValue;
		/// <summary>
		/// This is static, so it is shared by all instances: a frame equal to the last one raised
		/// by any instance is suppressed.
		/// </summary>
		private static byte[] previous_cmde;
		private byte[] m_Buffer = new byte[65564];

		public event EventHandler DataReceived;

		protected AsyncOperation()
		{
		}

		protected virtual void Dispose(bool disposing)
		{
			if (!this.disposedValue)
			{
				this.disposedValue = true;
			}
		}

		public void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected bool IsDisposed
		{
			get
			{
				return this.m_Buffer == null;
			}
		}

		protected byte[] Buffer
		{
			get
			{
				return this.m_Buffer;
			}
		}

		protected int Lenght
		{
			get
			{
				return this.m_Lenght;
			}
		}

		/// <summary>
		/// The copied frame is passed as the sender, with empty EventArgs. Nothing is read or
		/// raised when there are no subscribers.
		/// </summary>
		public void OnDataReceived()
		{
			byte[] data = null;
			if (this.DataReceived != null)
			{
				bool notify = true;
				lock (this.m_Buffer)
				{
					if (this.m_Buffer.Length == 0)
					{
						notify = false;
					}
					if (this.filter_read_data(ref data) == 0)
					{
						notify = false;
					}
				}
				if (notify)
				{
					if (previous_cmde == null)
					{
						previous_cmde = new byte[data.Length];
						Array.Copy(data, 0, previous_cmde, 0, data.Length);
						this.DataReceived(data, new EventArgs());
						return;
					}
					// An identical repeat is dropped. A different frame replaces the stored copy
					// before the event is raised.
					if (previous_cmde.SequenceEqual(data))
					{
						return;
					}
					Array.Clear(previous_cmde, 0, previous_cmde.Length);
					previous_cmde = new byte[data.Length];
					Array.Copy(data, 0, previous_cmde, 0, data.Length);
					this.DataReceived(data, new EventArgs());
				}
			}
		}

		private static void TraceOperation(string message)
		{
		}

		/// <summary>
		/// Copies the first Lenght bytes into cmde and finds the first byte from the accepted set.
		/// If no such byte exists it returns 1. It returns 0 when the data is too short for the
		/// header or the declared body, 1 when the length is exact, and 2 when there are extra
		/// bytes. Only 0 stops the event.
		/// </summary>
		protected int filter_read_data(ref byte[] cmde)
		{
			int start = 0;
			cmde = new byte[this.m_Lenght];
			Array.Copy(this.m_Buffer, 0, cmde, 0, this.m_Lenght);
			for (start = 0; start < cmde.Length; start++)
			{
				if (cmde[start] == 107 || cmde[start] == 101 || cmde[start] == 99 || cmde[start] == 98 || cmde[start] == 111 || cmde[start] == 9 || cmde[start] == 6)
				{
					break;
				}
			}
			if (start >= cmde.Length)
			{
				TraceOperation(string.Format("[ALERT] Garbage {0} ", BinConvert.ToHex(cmde, 10)));
				return 1;
			}
			if (cmde.Length > 4 + start)
			{
				// The body length is read little-endian from the four bytes after the marker, with
				// the top byte masked. A frame is the marker, nine more bytes, then the body.
				// Example: marker at 0 and bytes 1..4 = 3,0,0,0 give length 3, so exactly 13 bytes
				// returns 1, 12 returns 0 and 14 returns 2.
				int length = cmde[4 + start] & 79;
				length *= 256;
				length += cmde[3 + start];
				length *= 256;
				length += cmde[2 + start];
				length *= 256;
				length += cmde[1 + start];
				if (cmde.Length - start < 10 + length)
				{
					TraceOperation(string.Format("[ALERT] Under {0} ", BinConvert.ToHex(cmde, 10)));
					return 0;
				}
				if (cmde.Length - start != 10 + length)
				{
					TraceOperation(string.Format("[ALERT] Over {0} ", BinConvert.ToHex(cmde, 10)));
					return 2;
				}
				return 1;
			}
			return 0;
		}

		/// <summary>
		/// count may not exceed the buffer size. The event is raised synchronously before the
		/// length is cleared.
		/// </summary>
		protected void WriteBuffer(int count)
		{
			if (this.IsDisposed)
			{
				throw new ObjectDisposedException("WriteBuffer");
			}
			if (count > this.m_Buffer.Length)
			{
				throw new ArgumentOutOfRangeException("count", "Adding more data than can be written");
			}
			lock (this.m_Buffer)
			{
				this.m_Lenght += count;
			}
			this.OnDataReceived();
			this.m_Lenght = 0;
		}
	}
}
