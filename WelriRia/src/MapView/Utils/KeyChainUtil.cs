using System;

namespace MapView.Utils
{
    /// <summary>
    /// Values that stay on the device (unique id, extended trial installed, restored, key source),
    /// kept in the files of GuidePath.
    /// </summary>
    public static class KeyChainUtil
    {
        public const int DEFAULT_SOURCE_CODE = 1;  // Activation.KEY_SOURCE_APP_STORE
        public const int EXTENDED_SOURCE_CODE = 3; // set once the extended trial has started
        const string HAS_RESTORED = "HasRestored";

        public static string GetUniqueId()
        {
            return GuidePath.ReadUniqueID();
        }

        public static void SetUniqueId()
        {
            // Writes a new Guid on each call; it does not keep an id already stored.
            GuidePath.WriteUniqueID(Guid.NewGuid().ToString());
        }

        /// <summary>
        /// True once an extended trial key has been installed on this device.
        /// </summary>
        public static bool GetHasBeenInstalledFlag()
        {
            return GuidePath.ReadExtendedKeys().Count > 0;
        }

        public static void SetHasBeenInstalledFlag(string qrCode)
        {
            // Each key is written followed by a newline.
            GuidePath.WriteExtendedTrialKey(qrCode + System.Environment.NewLine);
        }

        public static bool GetHasRestored()
        {
            // Any stored text that contains the marker counts as restored.
            return GuidePath.ReadHasRestored().Contains(HAS_RESTORED);
        }

        public static void SetHasRestoredFlag()
        {
            GuidePath.WriteHasRestored();
        }

        public static int GetCurrentSourceCode()
        {
            int sourceCode;
            // A missing or non-numeric stored value falls back to DEFAULT_SOURCE_CODE.
            if (int.TryParse(GuidePath.ReadKeySource(), out sourceCode))
            {
                return sourceCode;
            }
            return DEFAULT_SOURCE_CODE;
        }

        public static void SetExtendedSourceCode()
        {
            GuidePath.WriteKeySource(EXTENDED_SOURCE_CODE.ToString());
        }

        public static bool IsExtendedSourceCode()
        {
            return GetCurrentSourceCode() == EXTENDED_SOURCE_CODE;
        }
    }
}
