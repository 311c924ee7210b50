namespace daldaVan.Device
{
    /// <summary>
    /// A new instance describes a plain session with no authentication: AuthMode and KeyIndex start
    /// at None, CommMode at Plain, and KeyValue stays null until set. The fields are public and
    /// nothing here checks them, so the caller must keep KeyIndex and KeyValue consistent with
    /// AuthMode.
    /// </summary>
    public class SecureConnectionParameters
    {
        /// <summary>
        /// Valid authentication algorithms
        /// </summary>
        public enum AuthenticationMode
        {
            /// <summary>
            /// No authentication
            /// </summary>
            None = 0x00,
            /// <summary>
            /// AES-128 authentication
            /// </summary>
            Aes128 = 0x01
        }

        /// <summary>
        /// Valid authentication key kind. Must be compatible with the choosen authentication mode.
        /// </summary>
        public enum AuthenticationKeyIndex
        {
            /// <summary>
            /// No authentication
            /// </summary>
            None = 0x00,
            /// <summary>
            /// Selects the user key slot to authenticate with.
            /// </summary>
            User = 0x01,
            /// <summary>
            /// Selects the admin key slot to authenticate with.
            /// </summary>
            Admin = 0x02
        }

        /// <summary>
        /// Valid communication modes
        /// </summary>
        public enum CommunicationMode
        {
            /// <summary>
            /// Plain version of the communication stream. NO security
            /// </summary>
            Plain = 0x00,
            /// <summary>
            /// MACed version of the communication stream. Integrity checking
            /// </summary>
            MACed = 0x01,
            /// <summary>
            /// Secure version of the communication stream. With confidentiality
            /// </summary>
            Secure = 0x02,
        }

        /// <summary>
        /// The authentication method choosen
        /// </summary>
        public AuthenticationMode AuthMode = AuthenticationMode.None;
        /// <summary>
        /// The key kind that will be used for key selection
        /// </summary>
        public AuthenticationKeyIndex KeyIndex = AuthenticationKeyIndex.None;
        /// <summary>
        /// Communication mode that will be used for the session
        /// </summary>
        public CommunicationMode CommMode = CommunicationMode.Plain;
        /// <summary>
        /// Key used for Authenticated channel establishment
        /// </summary>
        public byte[] KeyValue;
    }
}
