namespace MapView.Utils
{
    /// <summary>
    /// Decryption of activation keys (scanned or typed).
    /// The activation-key cipher is not part of this source and is not guessed here:
    /// Decrypt reads no key it is given and returns null, which Activation.ValidateEncryptedKey
    /// takes as an unreadable key (KeyValidationResult.InvalidKey).
    /// </summary>
    public static class CryptographicUtils
    {
        public static string Decrypt(string encryptedKey)
        {
            // Always null whatever is passed, so callers receive no decrypted string from this
            // method.
            return null;
        }
    }
}
