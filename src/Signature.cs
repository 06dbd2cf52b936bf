/*
 * Classifies a file on disk as Valid, Invalid or Unsigned by Authenticode, and reports the
 * signer's name when one can be read. Check runs the embedded-signature pass first and tries the
 * catalog pass only when that returns Unsigned, so an embedded signature that fails never reaches
 * the catalog lookup. Both passes build a WINTRUST_DATA block in unmanaged memory and call
 * WinVerifyTrust with the verify state action. They read the signer from the state handle that
 * call leaves, then call WinVerifyTrust again with the close state action before freeing the
 * memory. Neither pass checks revocation.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace WinFwView {
    // Authenticode verification (wintrust.dll P/Invoke).
    //
    // Verdict order:
    //   1. embedded Authenticode (WinVerifyTrust file-subject action);
    //   2. catalog Authenticode (file hash looked up in the OS catalog database),
    //      for system files that are signed through a catalog rather than embedded;
    //   3. Unsigned when neither finds a signature.
    // A signature that is present but does not verify is Invalid.
    public static class Signature {
        /// <summary>
        /// Unsigned means no signature was found, or the check could not run. Invalid means a
        /// signature was found but WinVerifyTrust did not return success for it.
        /// </summary>
        public enum Status { Unsigned, Valid, Invalid }

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, IntPtr pWVTData);
        [DllImport("wintrust.dll", SetLastError = true)]
        static extern IntPtr WTHelperProvDataFromStateData(IntPtr hStateData);
        [DllImport("wintrust.dll", SetLastError = true)]
        static extern IntPtr WTHelperGetProvSignerFromChain(IntPtr pProvData, uint idxSigner, bool fCounterSigner, uint idxCounterSigner);
        [DllImport("wintrust.dll", SetLastError = true)]
        static extern IntPtr WTHelperGetProvCertFromChain(IntPtr pSgnr, uint idxCert);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern IntPtr CreateFile(string name, uint access, uint share, IntPtr sa, uint disp, uint flags, IntPtr tmpl);
        [DllImport("kernel32.dll")]
        static extern bool CloseHandle(IntPtr h);

        // ---- Catalog verification (wintrust CryptCATAdmin*) ----
        [DllImport("wintrust.dll", SetLastError = true)]
        static extern bool CryptCATAdminAcquireContext(out IntPtr hCatAdmin, ref Guid sub, uint flags);
        [DllImport("wintrust.dll")]
        static extern bool CryptCATAdminReleaseContext(IntPtr h, uint flags);
        [DllImport("wintrust.dll", SetLastError = true)]
        static extern bool CryptCATAdminCalcHashFromFileHandle(IntPtr hFile, ref uint cb, byte[] hash, uint flags);
        [DllImport("wintrust.dll", SetLastError = true)]
        static extern IntPtr CryptCATAdminEnumCatalogFromHash(IntPtr hCatAdmin, byte[] hash, uint cb, uint flags, ref IntPtr prev);
        [DllImport("wintrust.dll")]
        static extern bool CryptCATAdminReleaseCatalogContext(IntPtr hCatAdmin, IntPtr hCatInfo, uint flags);
        [DllImport("wintrust.dll", SetLastError = true)]
        static extern bool CryptCATCatalogInfoFromContext(IntPtr hCatInfo, ref CATALOG_INFO ci, uint flags);

        /// <summary>
        /// Subsystem GUID passed to CryptCATAdminAcquireContext, so the catalog lookup searches the
        /// catalogs registered under that subsystem.
        /// </summary>
        static readonly Guid DRIVER_ACTION_VERIFY = new Guid(0xF750E6C3u, 0x38EE, 0x11D1, 0x85, 0xE5, 0x00, 0xC0, 0x4F, 0xC2, 0x95, 0xEE);

        /// <summary>
        /// Boolean shortcut over Check: Invalid and Unsigned both give false, and signer is
        /// whatever Check reported.
        /// </summary>
        public static bool Verify(string path, out string signer) {
            return Check(path, out signer) == Status.Valid;
        }

        /// <summary>
        /// Returns the first verdict that is not Unsigned, from the embedded pass and then the
        /// catalog pass. The signer always comes from the pass that produced the returned verdict,
        /// because each pass clears its out parameter first.
        /// </summary>
        public static Status Check(string path, out string signer) {
            signer = "";
            // A missing path short-circuits both passes and leaves the signer empty.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return Status.Unsigned;

            // 1) Embedded (file-subject) first - rich signer/expiry reporting.
            Status embedded = CheckEmbedded(path, out signer);
            // Valid or Invalid from the embedded pass is final. An Invalid embedded signature is
            // not retried against a catalog.
            if (embedded != Status.Unsigned) return embedded;

            // 2) Catalog (file-hash) trust, for system files signed through a catalog.
            try {
                // Any exception from the catalog pass is swallowed below and the file counts as
                // Unsigned.
                Status cat = CheckCatalog(path, out signer);
                if (cat != Status.Unsigned) return cat;
            } catch { }
            return Status.Unsigned;
        }

        // Embedded Authenticode only (WINTRUST_ACTION_GENERIC_VERIFY_V2, file subject).
        static Status CheckEmbedded(string path, out string signer) {
            signer = "";
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return Status.Unsigned;

            // Generic verify action GUID; the catalog pass uses the same action with a catalog
            // subject instead of a file subject.
            Guid action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
            WINTRUST_FILE_INFO fi = new WINTRUST_FILE_INFO();
            fi.cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO));
            fi.pcwszFilePath = path;
            fi.hFile = IntPtr.Zero;
            fi.pgKnownSubject = IntPtr.Zero;

            // WINTRUST_DATA.pFile must point to unmanaged memory, so the file-info struct is
            // marshalled into its own HGlobal block. That block stays alive until the finally
            // block because WinVerifyTrust reads it through the pointer.
            IntPtr pFile = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
            Marshal.StructureToPtr(fi, pFile, false);

            WINTRUST_DATA wd = new WINTRUST_DATA();
            wd.cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA));
            wd.dwUIChoice = 2;              // No UI
            wd.fdwRevocationChecks = 0;      // Don't check revocation (offline-friendly)
            wd.dwUnionChoice = 1;            // WTD_CHOICE_FILE (file subject)
            wd.pFile = pFile;
            wd.dwStateAction = 1;            // WTD_STATEACTION_VERIFY
            wd.dwProvFlags = 0x1010;        // WTD_REVOCATION_CHECK_NONE | WTD_CACHE_ONLY_URL_RETRIEVAL
            wd.dwUIContext = 0;

            IntPtr pWd = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_DATA)));
            Marshal.StructureToPtr(wd, pWd, false);

            // Stays Unsigned if WinVerifyTrust throws, so Check then falls through to the catalog
            // pass.
            Status result = Status.Unsigned;
            try {
                // The verify call writes the provider state handle back into the unmanaged copy of
                // WINTRUST_DATA, not into the managed wd struct.
                int hr = WinVerifyTrust(IntPtr.Zero, ref action, pWd);

                // Signer from the embedded signing cert: provider data -> chain 0 -> cert 0
                // (the signature's own signing certificate) -> X509Certificate2 GetNameInfo.
                try {
                    // The struct is re-read from pWd to pick up hWVTStateData. The signer is read
                    // even when hr reports failure, so an Invalid verdict can still carry a name.
                    WINTRUST_DATA after = (WINTRUST_DATA)Marshal.PtrToStructure(pWd, typeof(WINTRUST_DATA));
                    signer = GetSigner(after.hWVTStateData);
                } catch { }

                // Only the three listed codes mean no usable signature. Any other non-zero code,
                // such as an untrusted root or a bad digest, becomes Invalid.
                if (hr == 0) result = Status.Valid;
                else if (hr == unchecked((int)0x800B0100) ||  // TRUST_E_NOSIGNATURE: no embedded signature
                         hr == unchecked((int)0x800B0001) ||  // TRUST_E_PROVIDER_UNKNOWN
                         hr == unchecked((int)0x800B0003)) result = Status.Unsigned; // TRUST_E_SUBJECT_FORM_UNKNOWN
                else result = Status.Invalid;
            } catch {
                // WinVerifyTrust unavailable/failed → unsigned (caller falls back to catalog)
            } finally {
                // Release WinTrust state data BEFORE freeing pWd (the state handle lives
                // inside the struct).
                try {
                    // Re-reading from pWd keeps the state handle set by the verify call. Writing
                    // the managed wd back instead would zero hWVTStateData and the close call
                    // would release nothing.
                    WINTRUST_DATA wdc = (WINTRUST_DATA)Marshal.PtrToStructure(pWd, typeof(WINTRUST_DATA));
                    wdc.dwStateAction = 2; // WTD_STATEACTION_CLOSE
                    Marshal.StructureToPtr(wdc, pWd, false);
                    Guid act = action;
                    WinVerifyTrust(IntPtr.Zero, ref act, pWd);
                } catch { }
                // Both blocks are freed only after the close call, since that call still reads pWd
                // and, through it, pFile.
                Marshal.FreeHGlobal(pWd);
                Marshal.FreeHGlobal(pFile);
            }
            return result;
        }

        /// <summary>
        /// Walks provider data, then signer 0 (not a countersigner), then certificate 0 of that
        /// signer's chain, which is the leaf signing certificate. Each step that yields IntPtr.Zero
        /// ends the walk with an empty name, so a missing signer never throws here.
        /// </summary>
        static string GetSigner(IntPtr hStateData) {
            if (hStateData == IntPtr.Zero) return "";
            IntPtr pProv = WTHelperProvDataFromStateData(hStateData);
            if (pProv == IntPtr.Zero) return "";
            IntPtr pSigner = WTHelperGetProvSignerFromChain(pProv, 0, false, 0);
            if (pSigner == IntPtr.Zero) return "";
            IntPtr pCert = WTHelperGetProvCertFromChain(pSigner, 0);
            if (pCert == IntPtr.Zero) return "";

            // Only the first two fields are declared. The unmanaged struct is larger, but just the
            // certificate context pointer is needed.
            CRYPT_PROVIDER_CERT pc = (CRYPT_PROVIDER_CERT)Marshal.PtrToStructure(pCert, typeof(CRYPT_PROVIDER_CERT));
            if (pc.pCert == IntPtr.Zero) return "";
            try {
                // The certificate is built from the native context pointer and disposed right
                // after the name is read. The state handle is still open at this point, since the
                // close call comes later in both callers.
                using (X509Certificate2 cert = new X509Certificate2(pc.pCert)) {
                    string name = cert.GetNameInfo(X509NameType.SimpleName, false);
                    // Uses the simple name, normally the subject CN, and falls back to the full
                    // subject distinguished name when that is empty.
                    return string.IsNullOrEmpty(name) ? cert.Subject : name;
                }
            } catch {
                return "";
            }
        }

        // ---- Catalog Authenticode: hash the file, find the OS catalog that lists the
        // hash, then verify the file as a member of that catalog
        // (WINTRUST_ACTION_GENERIC_VERIFY_V2 with a WINTRUST_CATALOG_INFO subject).
        // Unsigned only when no catalog lists the file; a failed verification is Invalid.
        static Status CheckCatalog(string path, out string signer) {
            // Every handle and block starts as IntPtr.Zero, so the finally block can tell which
            // ones were acquired before an early return or exception.
            signer = "";
            IntPtr hCatAdmin = IntPtr.Zero, hFile = IntPtr.Zero, hCatInfo = IntPtr.Zero;
            IntPtr pHash = IntPtr.Zero, pCatInfo = IntPtr.Zero, pWd = IntPtr.Zero;
            try {
                Guid sub = DRIVER_ACTION_VERIFY;
                // A failed context acquire counts as no catalog, not as a bad signature.
                if (!CryptCATAdminAcquireContext(out hCatAdmin, ref sub, 0))
                    return Status.Unsigned;

                // Member file for catalog hash calculation (GENERIC_READ).
                hFile = CreateFile(path, 0x80000000u, 0x00000001u /*FILE_SHARE_READ*/, IntPtr.Zero, 3 /*OPEN_EXISTING*/, 0, IntPtr.Zero);
                // CreateFile reports failure as INVALID_HANDLE_VALUE (-1). Zero is also rejected,
                // and the finally block applies the same two tests before closing.
                if (hFile == (IntPtr)(-1) || hFile == IntPtr.Zero) return Status.Unsigned;

                // File hash for catalog lookup.
                uint hashLen = 0;
                // Size query: with a null buffer the call only fills hashLen. The second call
                // fills the array and overwrites hashLen with the bytes written.
                CryptCATAdminCalcHashFromFileHandle(hFile, ref hashLen, null, 0);
                if (hashLen == 0) return Status.Unsigned;
                byte[] fileHash = new byte[hashLen];
                if (!CryptCATAdminCalcHashFromFileHandle(hFile, ref hashLen, fileHash, 0))
                    return Status.Unsigned;
                StringBuilder tag = new StringBuilder();
                // The member tag is the hash in uppercase hex, two characters per byte. A 20-byte
                // hash gives a 40-character tag.
                foreach (byte b in fileHash) tag.Append(b.ToString("X2"));

                // Locate a catalog that lists this hash.
                IntPtr hPrev = IntPtr.Zero;
                // Only the first catalog that lists the hash is used. hPrev is not fed back to
                // enumerate further matches.
                hCatInfo = CryptCATAdminEnumCatalogFromHash(hCatAdmin, fileHash, hashLen, 0, ref hPrev);
                if (hCatInfo == IntPtr.Zero) return Status.Unsigned; // not member of any catalog -> Unsigned

                CATALOG_INFO ci = new CATALOG_INFO();
                ci.cbStruct = (uint)Marshal.SizeOf(typeof(CATALOG_INFO));
                // Supplies the catalog file path for the member subject. cbStruct must be set
                // beforehand, as done above.
                if (!CryptCATCatalogInfoFromContext(hCatInfo, ref ci, 0))
                    return Status.Unsigned;

                // Catalog member hash block handed to the provider.
                pHash = Marshal.AllocHGlobal((int)hashLen);
                // The provider takes the hash as a raw pointer, so the managed array is copied
                // into its own block, which is freed in the finally block.
                Marshal.Copy(fileHash, 0, pHash, (int)hashLen);

                // The catalog-member subject. cbStruct ends before hCatAdmin.
                WINTRUST_CATALOG_INFO wci = new WINTRUST_CATALOG_INFO();
                // The declared size stops at the offset of hCatAdmin, so that last field lies
                // outside the size the provider is told about.
                wci.cbStruct = (uint)Marshal.OffsetOf(typeof(WINTRUST_CATALOG_INFO), "hCatAdmin").ToInt32();
                wci.dwCatalogVersion = 0;
                wci.pcwszCatalogFilePath = ci.wszCatalogFile;
                wci.pcwszMemberTag = tag.ToString();
                wci.pcwszMemberFilePath = path;
                // The same open handle used for hashing is passed as the member file. That is why
                // hFile is closed only in the finally block, after both WinVerifyTrust calls.
                wci.hMemberFile = hFile;
                wci.pbCalculatedFileHash = pHash;
                wci.cbCalculatedFileHash = hashLen;
                wci.pcCatalogContext = IntPtr.Zero;
                wci.hCatAdmin = IntPtr.Zero;

                pCatInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_CATALOG_INFO)));
                Marshal.StructureToPtr(wci, pCatInfo, false);

                WINTRUST_DATA wd = new WINTRUST_DATA();
                wd.cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA));
                wd.dwUIChoice = 2;              // No UI
                wd.fdwRevocationChecks = 0;    // Don't check revocation
                wd.dwUnionChoice = 2;           // WTD_CHOICE_CATALOG
                wd.pFile = pCatInfo;
                wd.dwStateAction = 1;           // WTD_STATEACTION_VERIFY
                wd.dwProvFlags = 0x10;         // WTD_REVOCATION_CHECK_NONE

                pWd = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_DATA)));
                Marshal.StructureToPtr(wd, pWd, false);

                Guid actGuid = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
                int hr = WinVerifyTrust(IntPtr.Zero, ref actGuid, pWd);

                // The signer is read before the close call for the same reason as in the embedded
                // pass: the state handle must still be open.
                try {
                    WINTRUST_DATA after = (WINTRUST_DATA)Marshal.PtrToStructure(pWd, typeof(WINTRUST_DATA));
                    signer = GetSigner(after.hWVTStateData);
                } catch { }

                // Release provider state.
                try {
                    WINTRUST_DATA wdc = (WINTRUST_DATA)Marshal.PtrToStructure(pWd, typeof(WINTRUST_DATA));
                    wdc.dwStateAction = 2; // WTD_STATEACTION_CLOSE
                    Marshal.StructureToPtr(wdc, pWd, false);
                    WinVerifyTrust(IntPtr.Zero, ref actGuid, pWd);
                } catch { }

                // Once a catalog lists the file, any non-zero result is Invalid, with no Unsigned
                // mapping as in the embedded pass.
                return hr == 0 ? Status.Valid : Status.Invalid;
            } catch {
                // Runs for exceptions thrown anywhere after the context was acquired. The finally
                // block below still releases whatever was acquired.
                return Status.Unsigned;
            } finally {
                // Memory blocks go first, then the catalog context, which needs the still-open
                // admin context, then the file handle, and the admin context last.
                if (pWd != IntPtr.Zero) Marshal.FreeHGlobal(pWd);
                if (pCatInfo != IntPtr.Zero) Marshal.FreeHGlobal(pCatInfo);
                if (pHash != IntPtr.Zero) Marshal.FreeHGlobal(pHash);
                // Releasing a catalog context requires the admin handle it came from, so both must
                // be non-zero.
                if (hCatInfo != IntPtr.Zero && hCatAdmin != IntPtr.Zero) CryptCATAdminReleaseCatalogContext(hCatAdmin, hCatInfo, 0);
                if (hFile != IntPtr.Zero && hFile != (IntPtr)(-1)) CloseHandle(hFile);
                if (hCatAdmin != IntPtr.Zero) CryptCATAdminReleaseContext(hCatAdmin, 0);
            }
        }

        // ---- P/Invoke structs ----
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct CATALOG_INFO {
            public uint cbStruct;
            /// <summary>
            /// Fixed inline buffer of 260 UTF-16 characters, filled by
            /// CryptCATCatalogInfoFromContext with the catalog file path.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string wszCatalogFile;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct WINTRUST_CATALOG_INFO {
            /// <summary>
            /// Field order must match the unmanaged struct exactly, because the declared size is
            /// computed from the offset of hCatAdmin.
            /// </summary>
            public uint cbStruct;
            public uint dwCatalogVersion;
            [MarshalAs(UnmanagedType.LPWStr)] public string pcwszCatalogFilePath;
            [MarshalAs(UnmanagedType.LPWStr)] public string pcwszMemberTag;
            [MarshalAs(UnmanagedType.LPWStr)] public string pcwszMemberFilePath;
            public IntPtr hMemberFile;            // HANDLE
            public IntPtr pbCalculatedFileHash;   // BYTE*
            public uint cbCalculatedFileHash;
            public IntPtr pcCatalogContext;       // CTL_CONTEXT*
            public IntPtr hCatAdmin;              // HCATADMIN
        }

        // WINTRUST_FILE_INFO: matches unmanaged layout (cbStruct, pcwszFilePath,
        // hFile, pgKnownSubject).
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct WINTRUST_FILE_INFO {
            public uint cbStruct;
            [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        /// <summary>
        /// No StructLayout attribute is given, but C# structs default to sequential layout. The two
        /// fields therefore line up with the start of the unmanaged struct.
        /// </summary>
        struct CRYPT_PROVIDER_CERT {
            public uint cbStruct;
            public IntPtr pCert;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct WINTRUST_DATA {
            /// <summary>
            /// hWVTStateData is written by WinVerifyTrust during verify and read back during close.
            /// Each caller therefore round-trips this struct through unmanaged memory instead of
            /// keeping the managed copy.
            /// </summary>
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
    }
}
