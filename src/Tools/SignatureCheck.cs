/*
 * Reports whether a file is signed and how, and computes the catalog admin API's SHA-256 for a
 * file. Check asks WinVerifyTrust about the file's own signature first. If that passes, it reads
 * the signer name from the leaf certificate. Otherwise it looks up the file's hash in the system
 * catalog database: first with a SHA-256 admin context, then with the legacy context. Admin and
 * catalog contexts are released in finally blocks, and errors become null, "Unknown" or empty
 * strings.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace RainDriver.App.Tools;

/// <summary>Signature status (embedded or catalog) and the catalog SHA-256 hash
/// of a file, via the WinTrust catalog APIs and WinVerifyTrust.</summary>
public static class SignatureCheck
{
    // ===== WinTrust signature + catalog lookup =====

    public static (string Status, string Signer) Check(string file)
    {
        // Any exception, such as the file failing to open in CatalogOf, gives ("Unknown", "").
        try
        {
            if (Verify(file)) return ("Embedded", SignerOf(file));
            // Finding any catalog that holds the hash is enough for "Catalog"; the catalog path is
            // not passed on.
            if (CatalogOf(file) is not null) return ("Catalog", "Windows catalog");
            return ("Unsigned", "");
        }
        catch { return ("Unknown", ""); }
    }

    /// <summary>SHA-256 file hash as computed by the catalog admin API,
    /// or null when it cannot be computed.</summary>
    public static string? WindowsSha256(string file)
    {
        var ctx = IntPtr.Zero;
        try
        {
            if (!CryptCATAdminAcquireContext2(out ctx, IntPtr.Zero, "SHA256", IntPtr.Zero, 0)) return null;
            using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // The raw handle stays valid only while fs is open, and the using keeps it open
            // through both hash calls.
            var fh = fs.SafeFileHandle.DangerousGetHandle();
            uint cb = 0;
            // The first call, with a null buffer, is only there to get the hash size in cb; its
            // return value is ignored.
            CryptCATAdminCalcHashFromFileHandle2(ctx, fh, ref cb, null, 0);
            // A size of zero means the size query failed; 64 bytes caps the allocation, well above
            // a 32-byte SHA-256 digest.
            if (cb == 0 || cb > 64) return null;
            var hash = new byte[cb];
            return CryptCATAdminCalcHashFromFileHandle2(ctx, fh, ref cb, hash, 0)
                ? Convert.ToHexString(hash, 0, (int)cb).ToLowerInvariant() : null;
        }
        catch { return null; }
        finally { if (ctx != IntPtr.Zero) CryptCATAdminReleaseContext(ctx, 0); }
    }

    /// <summary>
    /// Unicode with LPWStr passes the path as a UTF-16 pointer, which is what WinTrust expects.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_FILE_INFO
    {
        public uint cbStruct; [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
        public IntPtr hFile; public IntPtr pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WINTRUST_DATA
    {
        public uint cbStruct; public IntPtr pPolicyCallbackData, pSIPClientData;
        public uint dwUIChoice, fdwRevocationChecks, dwUnionChoice;
        /// <summary>
        /// The field order must match the native structure exactly; fields left at zero mean no
        /// state action and no revocation checks.
        /// </summary>
        public IntPtr pFile; public uint dwStateAction; public IntPtr hWVTStateData, pwszURLReference;
        public uint dwProvFlags, dwUIContext;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CATALOG_INFO
    {
        public uint cbStruct;
        /// <summary>
        /// The catalog path is an inline buffer of 260 UTF-16 characters, not a pointer.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string wszCatalogFile;
    }

    [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, ref WINTRUST_DATA data);

    private static readonly Guid Action = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"); // WINTRUST_ACTION_GENERIC_VERIFY_V2

    private static bool Verify(string file)
    {
        // The unmanaged block holds the file info that wd.pFile points to. The finally frees the
        // marshaled path string with DestroyStructure before freeing the block.
        var pFileInfo = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
        try
        {
            var fi = new WINTRUST_FILE_INFO { cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(), pcwszFilePath = file };
            Marshal.StructureToPtr(fi, pFileInfo, false);
            var wd = new WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                dwUIChoice = 2, // WTD_UI_NONE
                dwUnionChoice = 1, // WTD_CHOICE_FILE
                pFile = pFileInfo,
                dwProvFlags = 0x1000, // WTD_CACHE_ONLY_URL_RETRIEVAL — offline, no network
            };
            var action = Action;
            // Only a zero result counts as verified; any other code gives false.
            return WinVerifyTrust(IntPtr.Zero, ref action, ref wd) == 0;
        }
        finally { Marshal.DestroyStructure<WINTRUST_FILE_INFO>(pFileInfo); Marshal.FreeHGlobal(pFileInfo); }
    }

    private static string SignerOf(string file)
    {
        try
        {
            // Leaf certificate of the embedded signature: SimpleName when it has one,
            // else the full subject.
            using var leaf = new X509Certificate2(X509Certificate.CreateFromSignedFile(file));
            var simple = leaf.GetNameInfo(X509NameType.SimpleName, false);
            return string.IsNullOrWhiteSpace(simple) ? leaf.Subject : simple;
        }
        catch { return ""; }
    }

    /// <summary>
    /// Wraps the raw file handle so it can be passed by ref to both catalog lookups.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct FileRef
    {
        public IntPtr Handle;
    }

    // Looks up the catalog that holds the file's hash, SHA-256 first and then SHA-1,
    // returning the matched catalog path or null.
    private static string? CatalogOf(string file)
    {
        FileRef pf;
        // Sharing ReadWrite and Delete lets the file open even while other processes have it open
        // or are writing to it.
        var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        try
        {
            pf.Handle = fs.SafeFileHandle.DangerousGetHandle();
            try
            {
                // The SHA-256 catalog lookup runs first, and null falls through to SHA-1.
                // Exceptions other than a missing entry point also become null here.
                return CatalogByHash(true, ref pf) ?? CatalogByHash(false, ref pf);
            }
            catch { return null; }
        }
        finally { fs.Dispose(); }
    }

    private static string? CatalogByHash(bool sha256, ref FileRef pf)
    {
        var ctx = IntPtr.Zero;
        try
        {
            // The SHA-1 path uses the legacy context, which takes no algorithm name.
            bool ok = sha256 ? CryptCATAdminAcquireContext2(out ctx, IntPtr.Zero, "SHA256", IntPtr.Zero, 0)
                             : CryptCATAdminAcquireContext(out ctx, IntPtr.Zero, 0);
            if (!ok) return null;
            uint cb = 0;
            // The legacy hash function takes no context, only the file handle.
            if (sha256) CryptCATAdminCalcHashFromFileHandle2(ctx, pf.Handle, ref cb, null, 0);
            else CryptCATAdminCalcHashFromFileHandle(pf.Handle, ref cb, null, 0);
            if (cb == 0 || cb > 64) return null;
            var hash = new byte[cb];
            bool hashed = sha256 ? CryptCATAdminCalcHashFromFileHandle2(ctx, pf.Handle, ref cb, hash, 0)
                                 : CryptCATAdminCalcHashFromFileHandle(pf.Handle, ref cb, hash, 0);
            if (!hashed) return null;
            IntPtr prev = IntPtr.Zero;
            // A zero prev starts the enumeration, and only the first matching catalog is used.
            var cat = CryptCATAdminEnumCatalogFromHash(ctx, hash, cb, 0, ref prev);
            if (cat == IntPtr.Zero) return null;
            try
            {
                // The API requires cbStruct to be set to the structure size.
                var info = new CATALOG_INFO { cbStruct = (uint)Marshal.SizeOf<CATALOG_INFO>(), wszCatalogFile = "" };
                // If the catalog info cannot be read, "unknown" is returned rather than null, so
                // Check still reports "Catalog".
                return CryptCATCatalogInfoFromContext(cat, ref info, 0) ? info.wszCatalogFile : "unknown";
            }
            finally { CryptCATAdminReleaseCatalogContext(ctx, cat, 0); }
        }
        // On a Windows without the *2 entry points the attempt yields "no catalog" instead of faulting.
        catch (EntryPointNotFoundException) { return null; }
        finally { if (ctx != IntPtr.Zero) CryptCATAdminReleaseContext(ctx, 0); }
    }

    [DllImport("wintrust.dll", SetLastError = true)]
    private static extern bool CryptCATAdminAcquireContext(out IntPtr ctx, IntPtr subsystem, uint flags);

    [DllImport("wintrust.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptCATAdminAcquireContext2(out IntPtr ctx, IntPtr subsystem, string hashAlg, IntPtr policy, uint flags);

    [DllImport("wintrust.dll", SetLastError = true)]
    private static extern bool CryptCATAdminCalcHashFromFileHandle2(IntPtr ctx, IntPtr file, ref uint cb, byte[]? hash, uint flags);

    [DllImport("wintrust.dll", SetLastError = true)]
    private static extern bool CryptCATAdminReleaseContext(IntPtr ctx, uint flags);

    [DllImport("wintrust.dll", SetLastError = true)]
    private static extern bool CryptCATAdminCalcHashFromFileHandle(IntPtr file, ref uint cb, byte[]? hash, uint flags);

    [DllImport("wintrust.dll", SetLastError = true)]
    private static extern IntPtr CryptCATAdminEnumCatalogFromHash(IntPtr ctx, byte[] hash, uint cb, uint flags, ref IntPtr prev);

    [DllImport("wintrust.dll", SetLastError = true)]
    private static extern bool CryptCATAdminReleaseCatalogContext(IntPtr ctx, IntPtr cat, uint flags);

    [DllImport("wintrust.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptCATCatalogInfoFromContext(IntPtr cat, ref CATALOG_INFO info, uint flags);
}
