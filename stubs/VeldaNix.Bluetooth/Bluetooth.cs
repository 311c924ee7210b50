// Stand-in for the maker's Bluetooth library (namespace VeldaNix.Bluetooth): the address and UUID
// types the bridge uses.
using System;
using System.Globalization;

namespace VeldaNix.Bluetooth
{
    /// <summary>
    /// A Bluetooth device address: six bytes, written "AA:BB:CC:DD:EE:01".
    /// </summary>
    public class BluetoothAddress
    {
        private readonly byte[] bytes;

        public BluetoothAddress(byte[] address)
        {
            if (address == null || address.Length != 6)
                throw new ArgumentException("A Bluetooth address has 6 bytes");
            bytes = (byte[])address.Clone();
        }

        /// <summary>
        /// Accepts "AA:BB:CC:DD:EE:01" (':' or '-' between the bytes, any case).
        /// </summary>
        public BluetoothAddress(string address)
        {
            string[] parts = address.Trim().Split(':', '-');
            if (parts.Length != 6)
                throw new FormatException(String.Format("Invalid Bluetooth address {0}", address));
            bytes = new byte[6];
            for (int i = 0; i < 6; i++)
                bytes[i] = Byte.Parse(parts[i], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        }

        public static explicit operator byte[](BluetoothAddress address)
        {
            return (byte[])address.bytes.Clone();
        }

        public override string ToString()
        {
            return BitConverter.ToString(bytes).Replace('-', ':');
        }
    }

    /// <summary>
    /// A GATT service or characteristic UUID, written upper-case "F91C914F-367C-4108-AC3E-3D30CFDD0A1A".
    /// </summary>
    public class BluetoothUuid
    {
        private readonly Guid uuid;

        public BluetoothUuid(string uuid)
        {
            this.uuid = new Guid(uuid);
        }

        public override string ToString()
        {
            return uuid.ToString("D").ToUpperInvariant();
        }
    }
}
