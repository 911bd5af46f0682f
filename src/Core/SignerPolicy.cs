using System;

namespace BrileVel.Core
{
    /// <summary>
    /// Whether a newly authenticode-signed file may replace an already-installed one: the new signer
    /// must equal the one already on disk. A different valid signer is refused.
    /// </summary>
    public static class SignerPolicy
    {
        /// <summary>
        /// First install (nothing signed yet) accepts any valid signature; otherwise the new signer
        /// must equal what disk already holds — the same publisher, never a different valid one.
        /// </summary>
        public static bool MayReplace(string currentThumbprint, string newThumbprint)
        {
            // An empty or null current thumbprint is treated as a first install, so any new
            // thumbprint, even an empty one, is accepted.
            if (string.IsNullOrEmpty(currentThumbprint)) return true;   // first install: any valid signature
            // A missing new thumbprint is refused once something is installed. The comparison
            // ignores case, so "AB12" and "ab12" count as the same signer.
            return !string.IsNullOrEmpty(newThumbprint)
                   && string.Equals(currentThumbprint, newThumbprint, StringComparison.OrdinalIgnoreCase);
        }
    }
}
