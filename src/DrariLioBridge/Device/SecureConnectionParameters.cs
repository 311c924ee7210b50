/*
 * Plain data holder grouping an authentication mode, a key selector, raw key bytes and a
 * communication mode; each enum sets explicit small values, so every member fits in one byte.
 */
using VeldaNix.LibCs;

namespace DrariLioBridge.Device
{
    public class SecureConnectionParameters
    {
        public enum AuthenticationMode
        {
            None = 0x00,
            Aes128 = 0x01,
        };

        public enum AuthenticationKeyIndex
        {
            None = 0x00,
            User = 0x01,
            Admin = 0x02,
        };

        public enum CommunicationMode
        {
            Plain = 0x00,
            MACed = 0x01,
            Secure = 0x02,
        };

        public AuthenticationMode AuthMode;
        public AuthenticationKeyIndex KeyIndex;
        public byte[] KeyValue;
        public CommunicationMode CommMode;
    };

}
