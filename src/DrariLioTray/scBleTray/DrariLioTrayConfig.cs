using System.Runtime.Remoting.Metadata.W3cXsd2001;
using DrariLioBridge.Config;

namespace scBleTray
{
    /// <summary>
    /// The tray's settings: the inherited install folder and logging settings, plus what the tray
    /// shows. With Global set, everything is read from and written to the local machine only;
    /// otherwise the machine-wide values win over the user's for the tray settings, the user's
    /// win for logging, and writes go to the current user.
    /// </summary>
    public class DrariLioTrayConfig : BridgeConfig
    {
        public const string ShowExitKey = "ShowExit";
        public const string ShowSplashScreenKey = "ShowSplashScreen";
        public const string ConfirmExitKey = "ConfirmExit";
        public const string AuthenticationKeyKey = "AuthenticationKey";

        public DrariLioTrayConfig(bool Global)
        {
            if (Global)
            {
                baseReadConfigMode = ReadConfigMode.GlobalOnly;
                logReadConfigMode = ReadConfigMode.GlobalOnly;
                writeBranch = RegistryBranch.AppGlobal;
            }
            else
            {
                baseReadConfigMode = ReadConfigMode.GlobalThenUser;
                logReadConfigMode = ReadConfigMode.UserThenGlobal;
                writeBranch = RegistryBranch.AppUser;
            }
        }

        /// <summary>
        /// Whether the Exit entry of the menu is enabled; true when unset.
        /// </summary>
        public bool ShowExit
        {
            get
            {
                return ReadConfigBoolean(baseReadConfigMode, ShowExitKey, true);
            }
        }

        /// <summary>
        /// Whether the splash window is shown at start; true when unset.
        /// </summary>
        public bool ShowSplashScreen
        {
            get
            {
                return ReadConfigBoolean(baseReadConfigMode, ShowSplashScreenKey, true);
            }
        }

        /// <summary>
        /// Whether Exit asks for a confirmation; true when unset.
        /// </summary>
        public bool ConfirmExit
        {
            get
            {
                return ReadConfigBoolean(baseReadConfigMode, ConfirmExitKey, true);
            }
        }

        /// <summary>
        /// The 128-bit key the reader is authenticated with, stored as 32 hex digits; sixteen zero
        /// bytes when unset.
        /// </summary>
        public byte[] AuthenticationKey
        {
            get
            {
                return SoapHexBinary.Parse(ReadConfigString(baseReadConfigMode, AuthenticationKeyKey, "00000000000000000000000000000000")).Value;
            }
        }
    }
}
