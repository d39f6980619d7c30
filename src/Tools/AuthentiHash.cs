/*
 * Computes a PE image hash as a lowercase hex string. The path overload limits the file size,
 * reads the whole file and returns null on any exception. The byte overload checks the DOS and PE
 * headers, then hashes the header bytes up to SizeOfHeaders around the skipped fields. It then
 * hashes each section's raw data in file-offset order, then any bytes past the sections that are
 * not counted as certificate data. When a header check fails it returns null.
 */
using System.IO;
using System.Security.Cryptography;

namespace RainDriver.App.Tools;

/// <summary>SHA-256 of a PE image with the 4-byte checksum, the certificate
/// directory entry and the trailing certificate table left out.</summary>
public static class AuthentiHash
{
    public static string? Sha256(string path)
    {
        try
        {
            var fi = new FileInfo(path);
            // Files under 512 bytes or over 96 MiB return null without being read.
            if (!fi.Exists || fi.Length < 512 || fi.Length > 96L * 1024 * 1024) return null;
            return Sha256(File.ReadAllBytes(path));
        }
        catch { return null; }
    }

    public static string? Sha256(byte[] b)
    {
        // With e + 256 checked below, every header field read before the section table lies inside
        // the buffer.
        if (b.Length < 256 || b[0] != (byte)'M' || b[1] != (byte)'Z') return null;
        var e = BitConverter.ToInt32(b, 0x3C);
        if (e < 0 || e + 256 > b.Length) return null;
        // The full four-byte signature "PE\0\0" is required.
        if (b[e] != (byte)'P' || b[e + 1] != (byte)'E' || b[e + 2] != 0 || b[e + 3] != 0) return null;
        var numSec = BitConverter.ToUInt16(b, e + 6);
        // The optional header starts after the 4-byte signature and the 20-byte COFF header.
        var coff = e + 24;
        var magic = BitConverter.ToUInt16(b, coff);
        bool pe32 = magic == 0x10b, pe32p = magic == 0x20b;
        if (!pe32 && !pe32p) return null;
        var csOff = coff + 64;                     // CheckSum (4 bytes)
        // The data directories begin at optional-header offset 96 (PE32) or 112 (PE32+), and each
        // entry is 8 bytes. For PE32+ with e = 0x80, coff = 0x98 and dirOff = 0x98 + 112 + 32 =
        // 0x128.
        var dirOff = coff + (pe32p ? 112 : 96) + 32; // data directory #4
        // SizeOfOptionalHeader at e + 20 places the section table right after the optional header.
        var secTblOff = coff + BitConverter.ToUInt16(b, e + 20);
        // Second half of the entry: the size of the certificate data.
        var certSize = BitConverter.ToUInt32(b, dirOff + 4);
        long signedLen = BitConverter.ToUInt32(b, coff + 60); // SizeOfHeaders
        // SizeOfHeaders must reach past the directory entry, where the third header part starts,
        // and must fit in the buffer.
        if (signedLen <= dirOff + 8 || signedLen > b.Length) return null;
        using var h = SHA256.Create();
        // Empty or inverted ranges hash nothing.
        void Part(long from, long to) { if (to > from) h.TransformBlock(b, (int)from, (int)(to - from), null, 0); }
        Part(0, csOff);                            // everything before the checksum
        Part(csOff + 4, dirOff);                   // between checksum and cert dir entry
        Part(dirOff + 8, signedLen);               // after the dir entry, up to SizeOfHeaders
        var ranges = new List<(long Off, long Len)>();
        var soff = secTblOff;
        // Section headers are 40 bytes, with SizeOfRawData at +16 and PointerToRawData at +20.
        for (int i = 0; i < numSec; i++, soff += 40)
        {
            if (soff + 40 > b.Length) return null;
            long rawSize = BitConverter.ToUInt32(b, soff + 16), rawPtr = BitConverter.ToUInt32(b, soff + 20);
            if (rawSize > 0) ranges.Add((rawPtr, rawSize));
        }
        long done = signedLen;
        // Sorting by offset makes the hash independent of section-table order.
        foreach (var (off, len) in ranges.OrderBy(s => s.Off))
        {
            if (off + len > b.Length) return null;
            Part(off, off + len);
            // done is SizeOfHeaders plus the summed raw sizes; with 0x400 of headers and sections
            // of 0x200 and 0x600 bytes, done = 0x1000.
            done += len;
        }
        // With a 0x1200-byte file, done = 0x1000 and certSize = 0x100, tail = 0x100, so bytes
        // 0x1000..0x10FF are hashed.
        long tail = b.Length - done - (certSize > 0 ? certSize : 0); // inter-section gap
        if (tail > 0) Part(done, done + tail);
        h.TransformFinalBlock([], 0, 0);
        return Convert.ToHexString(h.Hash!).ToLowerInvariant();
    }
}
