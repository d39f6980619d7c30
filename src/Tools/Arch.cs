/*
 * Maps PE machine fields and INF Manufacturer platform decorations to the short names "x86",
 * "x64", "arm64" and "arm", and reports the OS and process architectures using the same names. Os
 * tries IsWow64Process2, then RuntimeInformation, then the 64-bit flag, stopping at the first
 * answer. PeMachine reads the machine field from a file's PE header, and InfApplicable matches an
 * INF's decorations against one of these names. Failures come back as "unknown" or Tri.Unknown.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace RainDriver.App.Tools;

/// <summary>IMAGE_FILE_MACHINE → arch name mapping used by the Universal filter.</summary>
public static class Arch
{
    /// <summary>
    /// If the OS lacks this export, the call throws, and the Os getter catches that and moves on to
    /// the next source.
    /// </summary>
    [DllImport("kernel32.dll")]
    private static extern bool IsWow64Process2(IntPtr process, out ushort processMachine, out ushort nativeMachine);

    public static string FromMachine(ushort m) => m switch { 0x014C => "x86", 0x8664 => "x64", 0xAA64 => "arm64", 0x01C0 => "arm", _ => "unknown" };

    /// <summary>Native OS architecture. IsWow64Process2 gives the true native machine
    /// even from a 32-bit process; fall back to process-based.</summary>
    public static string Os
    {
        get
        {
            // A native machine of zero is taken as no answer, so the next source is tried.
            try { if (IsWow64Process2(System.Diagnostics.Process.GetCurrentProcess().Handle, out _, out var nm) && nm != 0) return FromMachine(nm); } catch { }
            try { return RuntimeInformation.OSArchitecture switch { Architecture.Arm64 => "arm64", Architecture.X64 => "x64", Architecture.X86 => "x86", _ => "unknown" }; } catch { }
            // This last fallback can only say "x64" or "x86", never "arm64".
            return Environment.Is64BitOperatingSystem ? "x64" : "x86";
        }
    }

    public static string Process
    {
        get
        {
            try { return RuntimeInformation.ProcessArchitecture switch { Architecture.Arm64 => "arm64", Architecture.X64 => "x64", Architecture.X86 => "x86", _ => "unknown" }; } catch { }
            return Environment.Is64BitProcess ? "x64" : "x86";
        }
    }

    public static bool IsArm64Os => Os == "arm64";

    public static string PeMachine(string path)
    {
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var buf = new byte[1024];
            var n = fs.Read(buf, 0, buf.Length);
            // Only the first 1024 bytes are read, and Read may return fewer, so a header past that
            // point gives "unknown".
            return PeMachine(buf.AsSpan(0, n).ToArray());
        }
        catch { return "unknown"; }
    }

    public static string PeMachine(byte[] b)
    {
        // 64 bytes cover the DOS header, including the 4-byte e_lfanew at 0x3C..0x3F.
        if (b.Length < 64 || b[0] != (byte)'M' || b[1] != (byte)'Z') return "unknown";
        var e = BitConverter.ToInt32(b, 0x3C);
        // Only "PE" is checked here; e + 6 keeps the two-byte machine field at e + 4 inside the
        // buffer.
        if (e < 0 || e + 6 > b.Length || b[e] != (byte)'P' || b[e + 1] != (byte)'E') return "unknown";
        return FromMachine(BitConverter.ToUInt16(b, e + 4));
    }

    // ===== INF Manufacturer TargetOSVersion =====

    public static Tri InfApplicable(string infText, string osArch)
    {
        // Only these three names have an INF decoration here; "arm" and "unknown" give
        // Tri.Unknown.
        var want = osArch switch { "arm64" => "ntarm64", "x64" => "ntamd64", "x86" => "ntx86", _ => "" };
        if (want.Length == 0) return Tri.Unknown;

        var targets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var inMfg = false;
        foreach (var raw in infText.Split('\n'))
        {
            // Text after ';' is an INF comment; Trim also drops the '\r' that splitting CRLF text
            // on '\n' leaves behind.
            var line = raw.Split(';')[0].Trim();
            // Any section header ends the Manufacturer section, so only its own lines are scanned.
            if (line.StartsWith("[")) { inMfg = line.StartsWith("[Manufacturer]", StringComparison.OrdinalIgnoreCase); continue; }
            if (!inMfg || line.Length == 0) continue;
            var eq = line.IndexOf('=');
            if (eq < 0) continue;
            var rhs = line.Substring(eq + 1);
            // The first comma field is the models section name; later fields are decorations, e.g.
            // "%Mfg%=Models,NTamd64.10.0,NTarm64" adds "ntamd64" and "ntarm64".
            foreach (var seg in rhs.Split(',').Skip(1))
            {
                // The token must be followed by '.' or the end, so "NTamd64.10.0" matches; arm64
                // is tried before arm, so "NTarm64" is not cut to "NTarm".
                var m = Regex.Match(seg.Trim(), @"^(NT(?:amd64|arm64|arm|x86|ia64))(?:\.|$)", RegexOptions.IgnoreCase);
                if (m.Success) targets.Add(m.Groups[1].Value.ToLowerInvariant());
            }
        }
        // An INF with no decorated entries is reported as Unknown, not as inapplicable.
        if (targets.Count == 0) return Tri.Unknown;
        return targets.Contains(want) ? Tri.Yes : Tri.No;
    }

    public static Tri InfApplicableFile(string inf, string osArch)
    {
        // Read failures such as a missing file give Unknown.
        try { return InfApplicable(File.ReadAllText(inf), osArch); } catch { return Tri.Unknown; }
    }
}
