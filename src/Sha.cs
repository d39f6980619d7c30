using System.IO;

namespace RainDriver.App;

// Plain SHA-256 of a stream (no WinTrust call).
internal static class Sha
{
    /// <summary>
    /// Both helpers read the stream from its current position to the end and leave it at the end.
    /// </summary>
    public static byte[] Sha256(Stream s) { using var h = System.Security.Cryptography.SHA256.Create(); return h.ComputeHash(s); }

    public static byte[] Md5(Stream s) { using var m = System.Security.Cryptography.MD5.Create(); return m.ComputeHash(s); }
}
