using System.Security.Cryptography;
using RainDriver.App.Tools;

namespace RainDriver.App.Tests;

// These run on the wintrust.dll stand-in (stubs/wintrust) built beside the tests.
public class SignatureCheckTests
{
    // An empty net10.0 class library signed with `osslsigncode sign -h sha256` and a throwaway self-signed certificate.
    private static readonly string Signed = Path.Combine(AppContext.BaseDirectory, "data", "signed.dll");
    private static readonly string Unsigned = typeof(SignatureCheck).Assembly.Location;

    [Fact]
    public void CheckFindsTheEmbeddedSignature()
    {
        Assert.Equal("Embedded", SignatureCheck.Check(Signed).Status);
        // The digest `osslsigncode verify` prints as the current message digest.
        Assert.Equal("fa1915f1243b588d2c2dcad6ae5e2d1e067dd0041f9706b99d455e177df5313d", AuthentiHash.Sha256(Signed));
    }

    [Fact]
    public void CheckFallsBackToTheCatalogThenToUnsigned()
    {
        var pe = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".sys");
        var bytes = File.ReadAllBytes(Unsigned);
        bytes[^1] ^= 0xFF; // a hash of its own, which no other test's catalog holds
        File.WriteAllBytes(pe, bytes);
        var catRoot = Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "CatRoot")).FullName;
        var cat = Path.Combine(catRoot, Guid.NewGuid() + ".cat");
        try
        {
            Assert.Equal(("Unsigned", ""), SignatureCheck.Check(pe));
            File.WriteAllBytes(cat, [.. "catalog"u8, .. Convert.FromHexString(AuthentiHash.Sha256(pe)!)]);
            Assert.Equal(("Catalog", "Windows catalog"), SignatureCheck.Check(pe));
        }
        finally { File.Delete(cat); File.Delete(pe); }
        Assert.Equal(("Unknown", ""), SignatureCheck.Check(pe));
    }

    [Fact]
    public void WindowsSha256IsTheAuthenticodeHashOfAPeAndThePlainHashOfOtherFiles()
    {
        Assert.Equal(AuthentiHash.Sha256(Unsigned), SignatureCheck.WindowsSha256(Unsigned));
        var txt = Path.GetTempFileName();
        File.WriteAllText(txt, "[Version]\n");
        try { Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(txt))), SignatureCheck.WindowsSha256(txt)); }
        finally { File.Delete(txt); }
    }
}
