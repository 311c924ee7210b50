/*
 * Frames and logs reader-protocol messages exchanged over a device channel, and defines the
 * callback interface through which a channel reports disconnects and received buffers.
 * DevicePcscServer keeps a registered IAsyncCallbacks instance and an AutoResetEvent that
 * AbortExchange signals. Its open, close, refresh, send and bulk-out methods are virtual defaults
 * that do nothing and return fixed results until overridden. Buffers are checked for completeness
 * by scanning for the first byte from a fixed set of header values and reading a little-endian
 * length from the four bytes after it, with 10 header bytes assumed. Messages are labeled for
 * logging by their first two bytes, and force_answer turns a request buffer in place into a reply
 * before logging it.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using VeldaNix.LibCs;

namespace daldaVan.Device
{
    //! - summary: 設備管道
    //! - summary: Device Channel
    public class DeviceChannel
    {
        //! - summary: 設備異步回調接口: 設備管道連接的回調接口
        //! - summary: Device Async Callbacks Interface: Device Channel Connected Callback Interface
        public interface IAsyncCallbacks
        {
            //! - summary: 異步頻道斷開連接
            //! - param name="pipe": 設備管道
            //! - summary: Async channel disconnect
            //! - param name="pipe": Device Pipe
            void OnAsyncChannelDisconnect(DevicePcscServer pipe);

            //! - summary: 異步頻道信息
            //! - param name="buffer": 接收到的信息緩衝區
            //! - summary: Async channel messages
            //! - param name="buffer": received message buffer
            void OnAsyncChannelMessage(byte endpoint, byte[] buffer);

            //! - summary: 異步頻道信息
            //! - param name="buffer": 接收到的信息緩衝區
            //! - summary: Async channel messages
            //! - param name="buffer": received message buffer
            void OnAsyncChannelMessage(byte[] buffer);
        }

        //! - summary: 設備管道連接管理
        //! - summary: Device Pipe Manager
        public class DevicePcscServer : IDisposable
        {

            public Thread receiverThread;

            /// <summary>
            /// Starts out null, so no notifications can be delivered until setChannelCallback
            /// registers a receiver.
            /// </summary>
            public IAsyncCallbacks m_callback = null;

            /// <summary>
            /// Created unsignaled; as an AutoResetEvent, each Set releases a single waiter and then
            /// resets itself. Dispose(true) disposes it and sets the field to null.
            /// </summary>
            public AutoResetEvent syncEventWriteRead = new AutoResetEvent(false);

            public byte[] recv_pcsc_buffer;

            /// <summary>
            /// Picks the log level from tags inside the text: anything containing "[BUG]" goes to
            /// Error, "[ALERT]" to Warning, everything else to Trace. "[BUG]" is tested first, so a
            /// message carrying both tags is logged as an error.
            /// </summary>
            private static void TraceDevicePcscServer(string message)
            {
                if (message.Contains("[BUG]"))
                    Logger.Error("[PCSC SERVER]: {0} ...", message);
                else if (message.Contains("[ALERT]"))
                    Logger.Warning("[PCSC SERVER]: {0} ...", message);
                else
                    Logger.Trace("[PCSC SERVER]: {0} ...", message);
            }

            private DateTime _LastTimeDriverTransmit = DateTime.UtcNow;

            // Flag: Has Dispose already been called?
            private bool disposed = false;

            public DevicePcscServer()
           {
            }

            #region Implementation of IDisposable

            /// <summary>
            /// Runs the managed cleanup through Dispose(true), then tells the garbage collector the
            /// finalizer need not run because cleanup is already done.
            /// </summary>
            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            /// <summary>
            /// The disposed flag makes every call after the first do nothing. The event is released
            /// only when disposing is true; the finalizer passes false and so touches no other
            /// managed object.
            /// </summary>
            protected virtual void Dispose(bool disposing)
            {
                if (disposed)
                    return;
                if (disposing)
                {
                    if (syncEventWriteRead != null)
                    {
                        syncEventWriteRead.Dispose();
                        syncEventWriteRead = null;
                    }
                }
                disposed = true;
            }

            //! - summary: The destructor.
            ~DevicePcscServer()
            {
                // Passes false because other managed objects may already have been finalized when
                // this runs.
                Dispose(false);
            }

            #endregion

            /// <summary>
            /// Replaces any earlier callback; passing null clears it.
            /// </summary>
            public void setChannelCallback(IAsyncCallbacks callback)
            {
                m_callback = callback;
            }

            /// <summary>
            /// The base implementation reports success without opening anything.
            /// </summary>
            public virtual bool OpenPcscDevice() 
            {
                return true;
            }

            public virtual void ClosePcscDevice(bool bKillTask)
            {
                
            }

            /// <summary>
            /// The base implementation refreshes nothing and returns 0.
            /// </summary>
            public virtual int RefreshPcscDevice()
            {
                return 0;
            }

            /// <summary>
            /// The base implementation sends nothing and returns -1.
            /// </summary>
            public virtual int SendPcscDevice(byte[] t)
            {
                return -1;
            }

            /// <summary>
            /// The base implementation reports success without sending or waiting.
            /// </summary>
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
            /// Wakes one thread waiting on syncEventWriteRead, or leaves the event signaled for the
            /// next waiter if none is waiting; the result is always true.
            /// </summary>
            public bool AbortExchange()
            {
                syncEventWriteRead.Set();

                return true;
            }

            /// <summary>
            /// Reports whether buffer holds a complete incoming message. It returns false when no
            /// header byte is found or too few bytes have arrived. It returns true in three cases
            /// told apart by deal: 0 when buffer_lenght is exactly one message, the size of the
            /// first message when more bytes follow it, and -1 when the decoded length falls
            /// outside 0 to 65536.
            /// </summary>
            private static bool IsInBufferComplete(byte[] buffer, int buffer_lenght, out int deal)
            {
                int header_offset = 0;
                bool isfound = false;
                deal = 0;
                if (null == buffer)
                {
                    TraceDevicePcscServer("IsInBufferComplete: buffer null");
                    return false;
                }
                // The scan covers the whole array, not only the first buffer_lenght bytes, and
                // stops at the first matching byte; header_offset is that position.
                for (header_offset = 0; header_offset < buffer.Length; header_offset++)
                {
                    if (buffer[header_offset] == 0x81 || buffer[header_offset] == 0x80 || buffer[header_offset] == 0x80 || buffer[header_offset] == 0x83 || buffer[header_offset] == 0x50 || buffer[header_offset] == 0x81)
                    {
                        isfound = true;
                        break;
                    }
                }

                if (!isfound)
                {
                    TraceDevicePcscServer("IsInBufferComplete: No header ");
                    return false;
                }

                // Ten bytes from the header onward must have arrived before the length bytes at
                // header_offset+1 through +4 can be read.
                if (buffer_lenght < header_offset + 10)
                {
                    TraceDevicePcscServer("IsInBufferComplete: IsBufferComplete Lack Error buffer.Length: " + buffer.Length);
                    return false;
                }

                // Builds the length little-endian from the four bytes after the header, with the
                // most significant byte masked by 79. Example: header at 0 and bytes 1 to 4 of 05
                // 00 00 00 give dataLength 5, so one message is 15 bytes.
                var dataLength = buffer[4 + header_offset] & (79);
                dataLength = dataLength * 256;
                dataLength = dataLength + buffer[3 + header_offset];
                dataLength = dataLength * 256;
                dataLength = dataLength + buffer[2 + header_offset];
                dataLength = dataLength * 256;
                dataLength = dataLength + buffer[1 + header_offset];

                if (dataLength < 0 || dataLength > 65536)
                {
                    deal = -1;
                    TraceDevicePcscServer("IsInBufferComplete: IsBufferComplete Error buffer.Length: " + buffer_lenght + " dataLength: " + dataLength);
                    return true;
                }

                // With the example length 5 at offset 0, a buffer_lenght of 15 is exactly one
                // message and deal stays 0.
                if (buffer_lenght == 10 + header_offset + dataLength)
                {
                    return true;
                }

                // With the same example and buffer_lenght 20, deal becomes 15, the end of the
                // first message, so the caller can split off the 5 bytes after it. With 12 the
                // method falls through and returns false so more data can be awaited.
                if (buffer_lenght > 10 + header_offset + dataLength)
                {
                    TraceDevicePcscServer("IsInBufferComplete: + IsBufferComplete buffer.Length: " + buffer_lenght + " dataLength: " + dataLength);
                    deal = 10 + header_offset + dataLength;
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Outgoing counterpart of IsInBufferComplete, with its own set of header values. It
            /// also returns the header position through offset, and its diagnostics carry "[ALERT]"
            /// so they are logged as warnings. Results follow the same rules: false for no header
            /// or too few bytes, otherwise true with deal 0, the first message's size, or -1.
            /// </summary>
            private static bool IsOutBufferComplete(byte[] buffer, int buffer_lenght, out int offset, out int deal)
            {
                bool isfound = false;
                offset = 0;
                deal = 0;
                if (null == buffer)
                {
                    TraceDevicePcscServer("IsOutBufferComplete: buffer null");
                    return false;
                }
                // Offset is left at the first match; if nothing matches it ends at buffer.Length
                // and false is returned.
                for (offset = 0; offset < buffer.Length; offset++)
                {
                    if (buffer[offset] == 0x00 || buffer[offset] == 0x06 || buffer[offset] == 0x6F || buffer[offset] == 0x6B || buffer[offset] == 0x63 || buffer[offset] == 0x62 || buffer[offset] == 0x09 || buffer[offset] == 0x65)
                    {
                        isfound = true;
                        break;
                    }
                }

                if (!isfound)
                {
                    TraceDevicePcscServer("[ALERT]: No header ");
                    return false;
                }

                // The header needs 10 received bytes from its offset before the length bytes can
                // be read.
                if (buffer_lenght < offset + 10)
                {
                    TraceDevicePcscServer("[ALERT] Lack buffer.Length: " + buffer.Length);
                    return false;
                }

                var dataLength = buffer[4 + offset] & (79);
                dataLength = dataLength * 256;
                dataLength = dataLength + buffer[3 + offset];
                dataLength = dataLength * 256;
                dataLength = dataLength + buffer[2 + offset];
                dataLength = dataLength * 256;
                dataLength = dataLength + buffer[1 + offset];
                if (dataLength<0 || dataLength>65536)
                {
                    deal = -1;
                    TraceDevicePcscServer("[ALERT] dataLength buffer.Length: " + buffer_lenght + " dataLength: " + dataLength);
                    return true;
                }
                if (buffer_lenght == 10 + offset + dataLength)
                {
                    return true;
                }

                if (buffer_lenght > 10 + offset + dataLength)
                {
                    TraceDevicePcscServer("[ALERT] concatenated buffer.Length: " + buffer_lenght + " dataLength: " + dataLength);
                    deal = 10 + offset + dataLength;
                    // Dumps the received bytes in hex so the extra data can be inspected.
                    TraceDevicePcscServer(BinConvert.ToHex(buffer, buffer_lenght));
                    return true;
                }
                else
                {
                    TraceDevicePcscServer("[ALERT]  ?????? buffer.Length: " + buffer_lenght + " dataLength: " + dataLength);
                    // Dumps the partial buffer in hex before reporting it incomplete.
                    TraceDevicePcscServer(BinConvert.ToHex(buffer, buffer_lenght));
                    return false;
                }
            }

            /// <summary>
            /// Passes IsOutBufferComplete's result through unchanged. Both inner branches return
            /// true, so a -1 in deal_done is not turned into false and the caller must test it.
            /// </summary>
            protected bool CheckOutCcidLength(byte[] buffer, int buffer_lenght, out int offset_header, out int deal_done)
            {
                deal_done = 0;
                if (IsOutBufferComplete(buffer, buffer_lenght, out offset_header, out deal_done))
                {
                    if (deal_done == -1)
                    {
                        return true;
                    }
                    return true;
                }
                return false;
            }
            /// <summary>
            /// Same pass-through for incoming buffers via IsInBufferComplete, with -1 in deal_done
            /// again left for the caller.
            /// </summary>
            protected bool CheckInCcidLength(byte[] buffer, int buffer_lenght, out int deal_done)
            {
                deal_done = 0;
                if (IsInBufferComplete(buffer, buffer_lenght, out deal_done))
                {
                    if (deal_done == -1)
                    {
                        return true;
                    }
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Logs an outgoing buffer with the first 10 bytes in hex, under a label chosen from
            /// its first two bytes. The three tests on both bytes come first; the later tests look
            /// only at t[1], whatever t[0] holds. Anything unmatched is logged as unknown. t must
            /// hold at least two bytes.
            /// </summary>
            public void verbose_send(byte[] t)
            {
                if (t[0] == 0x00 && t[1] == 0x00)
                {
                    TraceDevicePcscServer("[PC_to_RDR_GetStatus]" + BinConvert.ToHex(t, 10));
                }
                else if (t[0] == 0x00 && t[1] == 0x06)
                {
                    TraceDevicePcscServer("[PC_to_RDR_GetDescriptor]" + BinConvert.ToHex(t, 10));
                }
                else if (t[0] == 0x00 && t[1] == 0x09)
                {
                    TraceDevicePcscServer("[PC_to_RDR_SetConfiguration]" + BinConvert.ToHex(t, 10));
                }
                else if (t[1] == 0x6B)
                {
                    TraceDevicePcscServer("[PC_to_RDR_Escape]" + BinConvert.ToHex(t, 10));
                }
                else if (t[1] == 0x65)
                {
                    TraceDevicePcscServer("[PC_to_RDR_GetSlotStatus]" + BinConvert.ToHex(t, 10));
                }
                else if (t[1] == 0x63)
                {
                    TraceDevicePcscServer("[PC_toRDR_IccPowerOff]" + BinConvert.ToHex(t, 10));
                }
                else if (t[1] == 0x62)
                {
                    TraceDevicePcscServer("[PC_to_RDR_IccPowerOn]" + BinConvert.ToHex(t, 10));
                }
                else if (t[1] == 0x6F)
                {
                    TraceDevicePcscServer("[PC_to_RDR_XfrBlock]" + BinConvert.ToHex(t, 10));
                }
                else
                {
                    TraceDevicePcscServer("[PC_to_RDR_Unknow]" + BinConvert.ToHex(t, 10));
                }
            }

            /// <summary>
            /// Labels an incoming buffer the same way. The pairs 80 00, 80 06 and 80 09 are tested
            /// first, then 0x80, 0x81 and 0x83 in r[1] alone, so the NotifySlotChange label is
            /// reached only for 83 50. Example: 81 80 is logged as DataBlock and 81 83 as Escape.
            /// </summary>
            public void verbose_recv(byte[] r)
            {
                if (r[0] == 0x80 && r[1] == 0x00)
                {
                    TraceDevicePcscServer("[RDR_to_PC_GetStatus]" + BinConvert.ToHex(r, 10));
                }
                else if (r[0] == 0x80 && r[1] == 0x06)
                {
                    TraceDevicePcscServer("[RDR_to_PC_GetDescriptor]" + BinConvert.ToHex(r, 10));
                }
                else if (r[0] == 0x80 && r[1] == 0x09)
                {
                    TraceDevicePcscServer("[RDR_to_PC_SetConfiguration]" + BinConvert.ToHex(r, 10));
                }
                else if (r[1] == 0x80)
                {
                    TraceDevicePcscServer("[RDR_to_PC_DataBlock]" + BinConvert.ToHex(r, 10));
                }
                else if (r[1] == 0x81)
                {
                    TraceDevicePcscServer("[RDR_to_PC_SlotStatus]" + BinConvert.ToHex(r, 10));
                }
                else if (r[1] == 0x83)
                {
                    TraceDevicePcscServer("[RDR_to_PC_Escape]" + BinConvert.ToHex(r, 10));
                }
                else if (r[0] == 0x83 && r[1] == 0x50)
                {
                    TraceDevicePcscServer("[RDR_to_PC_NotifySlotChange]" + BinConvert.ToHex(r, 10));
                }
                else
                {
                    TraceDevicePcscServer("[RDR_to_PC_Unknow]" + BinConvert.ToHex(r, 10));
                }
            }

            /// <summary>
            /// Rewrites a request in place into a reply chosen by t[1], then logs the result. Each
            /// rewrite sets t[0] to 0x81, t[1] to the reply type and bytes 8 and 9 to 02 00; bytes
            /// not assigned keep the request's values. A buffer shorter than its branch needs is
            /// logged and left unchanged. A t[1] matching no branch is only logged.
            /// </summary>
            public void force_answer(ref byte[] t)
            {
                TraceDevicePcscServer("[force_answer]" + BinConvert.ToHex(t, t.Length));
                if (t[1] == 0x6B)
                {
                    if (t.Length >= 13)
                    {
                        // Writes 81 83, then 02 00 00 00 into bytes 2 to 5 and 6F 00 into bytes 11
                        // and 12, which is why 13 bytes are required; verbose_recv then logs it as
                        // Escape.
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
                {
                    if (t.Length >= 10)
                    {
                        // Becomes 81 81, logged as SlotStatus; bytes 2 to 5 keep the request's
                        // values.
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
                {
                    if (t.Length >= 10)
                    {
                        // Same rewrite as the GetSlotStatus branch, so it is also logged as
                        // SlotStatus.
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
                {
                    if (t.Length >= 10)
                    {
                        // Becomes 81 80 with bytes 2 to 5 zeroed, logged as DataBlock.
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
                {
                    if (t.Length >= 13)
                    {
                        // Like the Escape branch but with reply type 0x80, so it is logged as
                        // DataBlock.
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
                // Runs for every input, rewritten or not, so the final bytes are logged in each
                // case.
                verbose_recv(t);
            }
        }
    }
}
