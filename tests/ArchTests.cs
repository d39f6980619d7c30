/*
 * Tests the architecture helpers: reading the PE machine from files and byte arrays, reporting the
 * OS and process architecture, and deciding whether an .inf file's Manufacturer decorations fit an
 * architecture. Header builds a minimal 128-byte image, so each case can change a single field.
 */
using System.Runtime.InteropServices;
using RainDriver.App.Tools;

namespace RainDriver.App.Tests;

public class ArchTests
{
    // "MZ", the PE offset 0x40 at 0x3C, then "PE\0\0" and the machine field.
    private static byte[] Header(ushort machine, int peOffset = 0x40)
    {
        var b = new byte[128];
        b[0] = (byte)'M'; b[1] = (byte)'Z';
        // The little-endian int at 0x3C points at the "PE" signature. The machine field is written
        // at 0x44 whatever the offset, which is 4 bytes past the signature only for the default
        // 0x40.
        BitConverter.GetBytes(peOffset).CopyTo(b, 0x3C);
        b[0x40] = (byte)'P'; b[0x41] = (byte)'E';
        BitConverter.GetBytes(machine).CopyTo(b, 0x44);
        return b;
    }

    [Fact]
    public void PeMachineOfAnAnyCpuLibraryIsX86()
    {
        // An AnyCPU assembly's header carries the x86 machine value, so the test library serves as
        // a real PE file.
        Assert.Equal("x86", Arch.PeMachine(typeof(Arch).Assembly.Location));
    }

    [Fact]
    public void PeMachineReadsTheMachineFieldOrAnswersUnknown()
    {
        Assert.Equal("x64", Arch.PeMachine(Header(0x8664)));
        Assert.Equal("arm64", Arch.PeMachine(Header(0xAA64)));
        Assert.Equal("unknown", Arch.PeMachine(Header(0x1234)));
        var notMz = Header(0x8664); notMz[0] = (byte)'X';
        Assert.Equal("unknown", Arch.PeMachine(notMz));
        // An offset of 126 leaves no room for a signature and machine field inside 128 bytes, so
        // the expected answer is unknown.
        Assert.Equal("unknown", Arch.PeMachine(Header(0x8664, peOffset: 126)));
        // A path that doesn't exist also answers unknown rather than throwing.
        Assert.Equal("unknown", Arch.PeMachine(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".sys")));
    }

    [Fact]
    public void OsAndProcessFollowTheRuntimeWhenKernel32IsAbsent()
    {
        // The expected values are the runtime's Architecture names in lower case, so X64 becomes
        // "x64".
        Assert.Equal(RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant(), Arch.Os);
        Assert.Equal(RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant(), Arch.Process);
        Assert.Equal(RuntimeInformation.OSArchitecture == Architecture.Arm64, Arch.IsArm64Os);
    }

    [Fact]
    public void InfApplicableFileReadsTheManufacturerDecorations()
    {
        var inf = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".inf");
        // The decoration carries a version suffix after the architecture, and amd64 is expected to
        // match "x64".
        File.WriteAllText(inf, "[Version]\r\nSignature=\"$Windows NT$\"\r\n[Manufacturer]\r\n%Mfg%=Models,NTamd64.10.0\r\n");
        try
        {
            Assert.Equal(Tri.Yes, Arch.InfApplicableFile(inf, "x64"));
            Assert.Equal(Tri.No, Arch.InfApplicableFile(inf, "arm64"));
        }
        finally { File.Delete(inf); }
        // Once the file is deleted, the answer is Unknown, not No.
        Assert.Equal(Tri.Unknown, Arch.InfApplicableFile(inf, "x64"));
    }

    [Fact]
    public void InfApplicableRules()
    {
        const string mfg = "[Manufacturer]\n%Mfg%=Models,NTarm64\n";
        Assert.Equal(Tri.Yes, Arch.InfApplicable(mfg, "arm64"));
        Assert.Equal(Tri.No, Arch.InfApplicable(mfg, "x86"));
        // A non-matching architecture does not always give No: x86 does, while arm stays Unknown.
        Assert.Equal(Tri.Unknown, Arch.InfApplicable(mfg, "arm"));
        // A Manufacturer line with no decoration at all leaves the answer Unknown.
        Assert.Equal(Tri.Unknown, Arch.InfApplicable("[Manufacturer]\n%Mfg%=Models\n", "x64"));
        // A decoration after ';' or under another section doesn't count.
        Assert.Equal(Tri.Unknown, Arch.InfApplicable("[Manufacturer]\n%Mfg%=Models ; ,NTamd64\n[Models]\n%Dev%=Models,NTamd64\n", "x64"));
        // "NTamd64x" is no decoration; "NTamd64.10.0" is.
        Assert.Equal(Tri.Unknown, Arch.InfApplicable("[Manufacturer]\n%Mfg%=Models,NTamd64x\n", "x64"));
    }
}
