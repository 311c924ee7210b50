// Replacement for the maker's VeldaNix.PCSC.ZeroDriver.CCID.RDR_to_PC_Block: parses a CCID RDR_to_PC answer.
using System;

namespace VeldaNix.PCSC.ZeroDriver.CCID
{
    /// <summary>
    /// Header: bMessageType, dwLength (LE), bSlot, bSeq, bStatus, bError, bChainParameter/specific;
    /// Data: the dwLength bytes that follow (as many as the frame holds).
    /// </summary>
    public class RDR_to_PC_Block
    {
        public byte Message { get; private set; }
        public uint Length { get; private set; }
        public byte Slot { get; private set; }
        public byte Sequence { get; private set; }
        public byte Status { get; private set; }
        public byte Error { get; private set; }
        public byte Chain { get; private set; }
        public byte[] Data { get; private set; }

        public RDR_to_PC_Block(byte[] frame)
        {
            if (frame == null || frame.Length < 10)
                throw new ArgumentException("A RDR_to_PC block has a 10-byte header");
            Message = frame[0];
            Length = (uint)(frame[1] | (frame[2] << 8) | (frame[3] << 16) | (frame[4] << 24));
            Slot = frame[5];
            Sequence = frame[6];
            Status = frame[7];
            Error = frame[8];
            Chain = frame[9];
            Data = new byte[Math.Min(Length, (uint)(frame.Length - 10))];
            Array.Copy(frame, 10, Data, 0, Data.Length);
        }
    }
}
