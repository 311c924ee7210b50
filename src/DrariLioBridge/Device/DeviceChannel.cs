/*
 * Defines a device channel with a callback interface and a disposable server base class whose
 * device operations return fixed defaults unless a subclass overrides them. The base class also
 * supplies frame checks: a scan finds the first byte from a fixed set of header values, a
 * four-byte little-endian length is read after it, and the buffer length is compared with header
 * offset plus ten plus that length. The result tells the caller whether one whole frame, a frame
 * followed by more bytes, or too few bytes have arrived. force_answer rewrites a response in place
 * according to its type byte at index 1. State shared across calls is the callback stored by
 * setChannelCallback and the AutoResetEvent that AbortExchange signals and Dispose releases.
 */
using System;
using System.Net.NetworkInformation;
using System.Threading;

using VeldaNix.LibCs;
using VeldaNix.PCSC.ZeroDriver;

using System.Security.Principal;

namespace DrariLioBridge.Device
{
    public class DeviceChannel
    {
        public interface IAsyncCallbacks
        {
            void OnAsyncChannelDisconnect(DevicePcscServer pipe);
            void OnAsyncChannelMessage(byte endpoint, byte[] buffer);
            void OnAsyncChannelMessage(byte[] buffer);
        }


        public class DevicePcscServer : IDisposable
        {
            public Thread receiverThread;
            /// <summary>
            /// Created unsignaled; AbortExchange signals it and Dispose sets it to null, so
            /// AbortExchange must not be called after Dispose.
            /// </summary>
            public AutoResetEvent syncEventWriteRead = new AutoResetEvent(false);
            public IAsyncCallbacks m_callback;
            public byte[] recv_pcsc_buffer;
            DateTime _LastTimeDriverTransmit = DateTime.UtcNow;
            bool disposed = false;

            static void TraceDevicePcscServer(string message)
            {
            }

            public DevicePcscServer()
            {
            }

            public void Dispose()
            {
                // SuppressFinalize after a full dispose keeps the finalizer from running a second,
                // redundant cleanup.
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            protected virtual void Dispose(bool disposing)
            {
                // The flag makes repeated Dispose calls no-ops.
                if (disposed) return;

                // The event is released only on an explicit Dispose; from the finalizer (disposing
                // false) managed objects are left alone because they may already have been
                // finalized.
                if(disposing)
                {
                    if(syncEventWriteRead!=null)
                    {
                        syncEventWriteRead.Dispose();

                        syncEventWriteRead = null;
                    }
                }
                disposed = true;
            }

            ~DevicePcscServer()
            {
                Dispose(false);
            }


            /// <summary>
            /// Replaces any earlier callback; the value is stored as given, including null.
            /// </summary>
            public void setChannelCallback(IAsyncCallbacks callback)
            {
                m_callback = callback;
            }

            /// <summary>
            /// The base device operations do no I/O: open reports success, the two-argument send
            /// reports success, the int send returns -1 and refresh returns 0.
            /// </summary>
            public virtual bool OpenPcscDevice()
            {
                return true;
            }


            public virtual void ClosePcscDevice(bool bKillTask)
            {
            }

            public virtual int RefreshPcscDevice()
            {
                return 0;
            }

            public virtual int SendPcscDevice(byte[] t)
            {
                return -1;
            }

            public virtual bool SendPcscDevice(byte[] t, int timeout, bool bFromDriver)
            {
                return true;
            }

            public virtual void SendPcscFake(byte[] t)
            {
            }

            public virtual void DoBulkOut(byte slotIndex, byte[] bulkData, int bytes)
            {
            }

            /// <summary>
            /// Setting the AutoResetEvent releases one thread waiting on it, after which the event
            /// resets by itself.
            /// </summary>
            public bool AbortExchange()
            {
                syncEventWriteRead.Set();
                return true;
            }

            #region Buffer
           

            /// <summary>
            /// Returns false when the buffer is null, holds no header byte, or has fewer bytes than
            /// the frame needs; returns true with deal 0 for an exact frame, deal -1 for an
            /// out-of-range length, or deal set to the end of the first frame when more bytes
            /// follow it.
            /// </summary>
            static bool IsInBufferComplete(byte[] buffer, int buffer_lenght, out int deal)        // Check a buffer read from the device
            {
                int inspect_offset = 0;                  // start of the CCID response
                bool offsetFound = false; // to know if am offset have been find

                /* examine this buffer candidate for dispatching */
                deal = 0;

                if (buffer == null)
                {
                    TraceDevicePcscServer("IsInBufferComplete: buffer null");
                    return false;
                }

                // The first byte matching any listed value is taken as the frame start, so bytes
                // before it are skipped.
                for (inspect_offset = 0; inspect_offset < buffer.Length; inspect_offset++)
                {
                    if (buffer[inspect_offset] == 0x81 ||
                        buffer[inspect_offset] == 0x80 ||
                        buffer[inspect_offset] == 0x80 ||
                        buffer[inspect_offset] == 0x83 ||
                        buffer[inspect_offset] == 0x50 ||
                        buffer[inspect_offset] == 0x81 ||
                        buffer[inspect_offset] == 0x06 ||
                        buffer[inspect_offset] == 0x09)        // If it's a respons
                    {
                        offsetFound = true;
                        break;
                    }
                }

                if (!offsetFound)
                {
                    TraceDevicePcscServer("IsInBufferComplete: No header ");
                    return false;
                }


                // At least ten bytes from the header onward are needed before the length bytes can
                // be read.
                if (buffer_lenght < inspect_offset + 10)
                {
                    TraceDevicePcscServer("IsInBufferComplete: IsBufferComplete Lack Error buffer.Length: " + buffer.Length);
                    return false;
                }
                // Bytes at offsets 1 to 4 form a little-endian length, the top byte masked with
                // 0x4F first; for example 0x10, 0x01, 0x00, 0x00 gives ((0*256+0)*256+1)*256+0x10
                // = 272.
                int dataLength = buffer[4 + inspect_offset] & 0x4F;
                dataLength *= 256; dataLength += buffer[3 + inspect_offset];
                dataLength *= 256; dataLength += buffer[2 + inspect_offset];
                dataLength *= 256; dataLength += buffer[1 + inspect_offset];
                // A length above 65536 still returns true but with deal -1, so the caller learns
                // the frame is unusable rather than waiting for more bytes.
                if (dataLength < 0 || dataLength > 65536)
                {
                    deal = -1;
                    TraceDevicePcscServer("IsInBufferComplete: IsBufferComplete Error buffer.Length: " + buffer_lenght + " dataLength: " + dataLength);
                    return true;
                }
                // Example: header at 0 and length 5 make a frame of 15 bytes, so buffer_lenght 15
                // is exact.
                if (buffer_lenght == inspect_offset + 10 + dataLength)
                {
                    return true;
                }
                // With the same header and length but 20 bytes, deal is 15, the index where the
                // next frame would begin.
                if (buffer_lenght > inspect_offset + 10 + dataLength)
                {
                    TraceDevicePcscServer("IsInBufferComplete: + IsBufferComplete buffer.Length: " + buffer_lenght + " dataLength: " + dataLength);
                    deal = inspect_offset + 10 + dataLength;
                    return true;
                }

                // Fewer bytes than the frame needs: the caller must read more before checking
                // again.
                return false;
            }

            /// <summary>
            /// Same length rules as IsInBufferComplete but with a different set of header values,
            /// and it also reports the header position through offset.
            /// </summary>
            static bool IsOutBufferComplete(byte[] buffer, int buffer_lenght, out int offset, out int deal)
            {
                bool offsetFound = false; // to know if am offset have been find
                int ccid_offset = 0;               /* frame offset of the PC to RDR base request*/

                offset = 0;

                deal = 0;

                if (buffer == null)
                {
                    TraceDevicePcscServer("IsOutBufferComplete: buffer null");
                    return false;
                }

                for (ccid_offset = 0; ccid_offset < buffer.Length; ccid_offset++)
                {
                    if (buffer[ccid_offset] == 0x00 ||
                        buffer[ccid_offset] == 0x06 ||
                        buffer[ccid_offset] == 0x6F ||
                        buffer[ccid_offset] == 0x6B ||
                        buffer[ccid_offset] == 0x63 ||
                        buffer[ccid_offset] == 0x62 ||
                        buffer[ccid_offset] == 0x09 ||
                        buffer[ccid_offset] == 0x65)
                    {
                        offsetFound = true;
                        break;
                    }
                }

                // Assigned before the header check, so when no header is found offset equals
                // buffer.Length.
                offset = ccid_offset;

                if (!offsetFound)
                {
                    TraceDevicePcscServer("[ALERT]: No header ");
                    return false;
                }


                if (buffer_lenght < ccid_offset + 10)
                {
                    TraceDevicePcscServer("[ALERT] Lack buffer.Length: " + buffer.Length);
                    return false;
                }
                int dataLength = buffer[4 + ccid_offset] & 0x4F;
                dataLength *= 256; dataLength += buffer[3 + ccid_offset];
                dataLength *= 256; dataLength += buffer[2 + ccid_offset];
                dataLength *= 256; dataLength += buffer[1 + ccid_offset];
                if (dataLength < 0 || dataLength > 65536)
                {
                    deal = -1;
                    TraceDevicePcscServer("[ALERT] dataLength buffer.Length: " + buffer_lenght + " dataLength: " + dataLength);
                    return true;
                }
                if (buffer_lenght == ccid_offset + 10 + dataLength)
                {
                    return true;
                }
                if (buffer_lenght > ccid_offset + 10 + dataLength)
                {
                    TraceDevicePcscServer("[ALERT] concatenated buffer.Length: " + buffer_lenght + " dataLength: " + dataLength);
                    deal = ccid_offset + 10 + dataLength;

                    TraceDevicePcscServer(BinConvert.ToHex(buffer, buffer_lenght));

                    return true;
                }
                // The buffer is shorter than the frame its header announces.
                TraceDevicePcscServer("[ALERT]  ?????? buffer.Length: " + buffer_lenght + " dataLength: " + dataLength);
                TraceDevicePcscServer(BinConvert.ToHex(buffer, buffer_lenght));
                return false;
            }


            /// <summary>
            /// Passes the result, header position and deal straight through from
            /// IsOutBufferComplete.
            /// </summary>
            protected bool CheckOutCcidLength(byte[] buffer, int buffer_lenght, out int offset_header,out int deal_done)
            {
                deal_done = 0;

                if (IsOutBufferComplete(buffer, buffer_lenght, out offset_header, out deal_done))
                {
                    return true;
                }

                return false;
            }

            protected bool CheckInCcidLength(byte[] buffer, int buffer_lenght, out int deal_done)
            {
                deal_done = 0;

                if (IsInBufferComplete(buffer, buffer_lenght,out deal_done))
                {
                    return true;
                }

                return false;
            }


            #endregion

            public void verbose_send(byte[] t)
            {
            }
            public void verbose_recv(byte[] r)
            {
            }






            /// <summary>
            /// Modifies the array in place; t must hold at least two bytes, since t[1] is read
            /// before any length check, and a type byte matching no branch leaves the array
            /// unchanged.
            /// </summary>
            public void force_answer(ref byte[] t)
            {
                TraceDevicePcscServer("[force_answer]" + BinConvert.ToHex(t, t.Length));

                if (t[1] == 0x6B)
                { // RDR_to_PC_Escape
                    // Index 12 is the highest byte written, hence the 13-byte minimum; bytes 6, 7
                    // and 10 keep their values.
                    if (t.Length >= 13)
                    {
                        t[0] = 0x81;
                        t[1] = 0x83;
                        t[2] = 0x02;
                        t[3] = 0x00;
                        t[4] = 0x00;
                        t[5] = 0x00;
                        t[8] = 0x02;
                        t[9] = 0x00;
                        t[11] = 0x6F;
                        t[12] = 0x00;
                    }
                    else
                    {
                        TraceDevicePcscServer("[RDR_to_PC_Escape] Error");
                    }
                }
                else if (t[1] == 0x65)
                { // RDR_to_PC_GetSlotStatus
                    // Only bytes up to index 9 are written here, so ten bytes suffice.
                    if (t.Length >= 10)
                    {
                        t[0] = 0x81;
                        t[1] = 0x81;
                        t[8] = 0x02;
                        t[9] = 0x00;
                    }
                    else
                    {
                        TraceDevicePcscServer("[RDR_to_PC_GetSlotStatus] Error");
                    }
                }
                else if (t[1] == 0x63)
                { // RDR_to_PC_PowerOff
                    if (t.Length >= 10)
                    {
                        t[0] = 0x81;
                        t[1] = 0x81;
                        t[8] = 0x02;
                        t[9] = 0x00;
                    }
                    else
                    {
                        TraceDevicePcscServer("[RDR_to_PC_PowerOff] Error");
                    }
                }
                else if (t[1] == 0x62)
                { // RDR_to_PC_PowerOn
                    // Unlike the other short cases, this one also clears the four bytes at indices
                    // 2 to 5.
                    if (t.Length >= 10)
                    {
                        t[0] = 0x81;
                        t[1] = 0x80;
                        t[2] = 0x00;
                        t[3] = 0x00;
                        t[4] = 0x00;
                        t[5] = 0x00;
                        t[8] = 0x02;
                        t[9] = 0x00;
                    }
                    else
                    {
                        TraceDevicePcscServer("[RDR_to_PC_PowerOn] Error");
                    }
                }
                else if (t[1] == 0x6F)
                { // RDR_to_PC_XfrBlock
                    if (t.Length >= 13)
                    {
                        t[0] = 0x81;
                        t[1] = 0x80;
                        t[2] = 0x02;
                        t[3] = 0x00;
                        t[4] = 0x00;
                        t[5] = 0x00;
                        t[8] = 0x02;
                        t[9] = 0x00;
                        t[11] = 0x6F;
                        t[12] = 0x00;
                    }
                    else
                    {
                        TraceDevicePcscServer("[RDR_to_PC_XfrBlock] Error");
                    }
                }
                // Called for every type byte, including ones left unchanged.
                verbose_recv(t);
            }

        }
    }
}
