/*
 * Tests the Authenticode SHA-256 helper against the test library's own PE image. The cases cover
 * the output format, which bytes are left out of the digest, and a null result for non-PE input.
 * The byte-array overload lets each case patch a copy in memory and compare digests.
 */
using RainDriver.App.Tools;

namespace RainDriver.App.Tests;

public class AuthentiHashTests
{
    private static readonly string Dll = typeof(AuthentiHash).Assembly.Location;

    [Fact]
    public void Sha256OfAPeFileIsLowerCaseHex()
    {
        Assert.Matches("^[0-9a-f]{64}$", AuthentiHash.Sha256(Dll));
    }

    [Fact]
    public void ChecksumAndCertificatesAreLeftOutButSectionsCount()
    {
        var b = File.ReadAllBytes(Dll);
        var hash = AuthentiHash.Sha256(b);
        var e = BitConverter.ToInt32(b, 0x3C);
        // The optional header starts 24 bytes past the signature, after 4 signature bytes and the
        // 20-byte COFF header. Its first ushort is 0x20b for PE32+.
        var coff = e + 24;
        var pe32p = BitConverter.ToUInt16(b, coff) == 0x20b;

        // The checksum sits 64 bytes into the optional header in both the PE32 and PE32+ layouts.
        b[coff + 64] ^= 0xFF; // checksum
        Assert.Equal(hash, AuthentiHash.Sha256(b));

        // A certificate table appended at the end, named by the certificate directory entry.
        var signedBytes = b.Concat(new byte[16] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16 }).ToArray();
        // Data directories start 96 bytes (PE32) or 112 bytes (PE32+) into the optional header.
        // The certificate entry is the fifth of them, 32 bytes in.
        var dir = coff + (pe32p ? 112 : 96) + 32;
        BitConverter.GetBytes(b.Length).CopyTo(signedBytes, dir);
        BitConverter.GetBytes(16).CopyTo(signedBytes, dir + 4);
        Assert.Equal(hash, AuthentiHash.Sha256(signedBytes));

        // The section table follows the optional header, whose size is stored at e+20. A section
        // header's raw-data pointer sits 20 bytes in, so the first byte of the first section is
        // flipped.
        var firstSection = coff + BitConverter.ToUInt16(b, e + 20);
        b[BitConverter.ToInt32(b, firstSection + 20)] ^= 0xFF;
        Assert.NotEqual(hash, AuthentiHash.Sha256(b));
    }

    [Fact]
    public void NoPeGivesNull()
    {
        Assert.Null(AuthentiHash.Sha256(new byte[1024]));
        var txt = Path.GetTempFileName();
        File.WriteAllText(txt, new string('x', 1000));
        try { Assert.Null(AuthentiHash.Sha256(txt)); }
        finally { File.Delete(txt); }
    }
}
