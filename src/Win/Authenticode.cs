/*
 * Checks a file's Authenticode signature with WinVerifyTrust and, only when that returns zero,
 * reads the signer certificate's thumbprint. The file-info struct is marshalled into unmanaged
 * memory, the trust-data struct points at it and is marshalled too, and the finally block frees
 * both blocks on every path. A nonzero result or any exception yields null.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace BrileVel.Win {
    internal static class Authenticode {
        private const uint WTD_UI_NONE = 2u;
        private const uint WTD_REVOKE_NONE = 0u;
        private const uint WTD_CHOICE_FILE = 1u;
        private const uint WTD_STATEACTION_IGNORE = 0u;
        /// <summary>
        /// Combined with WTD_REVOKE_NONE, revocation is not checked and URLs are not fetched over
        /// the network.
        /// </summary>
        private const uint WTD_CACHE_ONLY_URL_RETRIEVAL = 0x00001000u;

        /// <summary>
        /// Not readonly because WinVerifyTrust takes the action id by ref, which needs a writable
        /// variable.
        /// </summary>
        private static Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 =
            new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_FILE_INFO {
            public uint cbStruct;
            [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        /// <summary>
        /// Field order and sizes must match the native struct, and cbStruct tells the API which
        /// layout it received.
        /// </summary>
        private struct WINTRUST_DATA {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }

        [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, IntPtr pWVTData);

        /// Returns the SHA-1 thumbprint of the valid Authenticode signer, or null if the file
        /// has no valid signature (unsigned, untrusted chain, or tampered). Does not check which
        /// organization the certificate names — that is the caller's job, against its own pin.
        public static string GetValidSignerThumbprint(string path) {
            IntPtr pFile = IntPtr.Zero;
            IntPtr pData = IntPtr.Zero;
            try {
                WINTRUST_FILE_INFO info = new WINTRUST_FILE_INFO {
                    cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)),
                    pcwszFilePath = path
                };
                pFile = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
                // The path string becomes an unmanaged copy owned by this block, and
                // DestroyStructure at cleanup frees it.
                Marshal.StructureToPtr(info, pFile, false);

                WINTRUST_DATA data = new WINTRUST_DATA {
                    cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA)),
                    dwUIChoice = WTD_UI_NONE,
                    fdwRevocationChecks = WTD_REVOKE_NONE,
                    dwUnionChoice = WTD_CHOICE_FILE,
                    pFile = pFile,
                    dwStateAction = WTD_STATEACTION_IGNORE,
                    dwProvFlags = WTD_CACHE_ONLY_URL_RETRIEVAL
                };
                // No DestroyStructure is needed for this block because the struct holds only plain
                // values and pointers.
                pData = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_DATA)));
                Marshal.StructureToPtr(data, pData, false);

                // A handle of -1 asks for verification with no interactive user. Zero means
                // trusted, and any other code (unsigned, bad chain, tampered) yields null.
                int result = WinVerifyTrust(new IntPtr(-1), ref WINTRUST_ACTION_GENERIC_VERIFY_V2, pData);
                if (result != 0) {
                    return null;
                }
                // The certificate is read separately from the signed file. A throw here lands in
                // the catch and also yields null.
                using (var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path))) {
                    return cert.Thumbprint;
                }
            } catch (Exception) {
                return null;
            } finally {
                if (pFile != IntPtr.Zero) {
                    Marshal.DestroyStructure(pFile, typeof(WINTRUST_FILE_INFO));
                    Marshal.FreeHGlobal(pFile);
                }
                if (pData != IntPtr.Zero) {
                    Marshal.FreeHGlobal(pData);
                }
            }
        }
    }
}
