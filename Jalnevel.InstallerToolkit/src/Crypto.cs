using System;

namespace Jalnevel.InstallerToolkit
{
    /// <summary>
    /// Stands where the app decrypts its bundled client table and its user access lists. This
    /// build decodes nothing: Decrypt always throws, and every caller treats that as a failure, so
    /// a user is never on an access list and the client table is not loaded.
    /// </summary>
    public static class Crypto
    {
        public static string Decrypt(string cipherText, string key)
        {
            throw new NotSupportedException("Decryption is not available in this build.");
        }
    }
}
