using System.IO.Compression;
using K4os.Compression.LZ4;

namespace EdgeOS.App;

/// <summary>The Stream Deck app's key pictures: LZ4-compressed BGRA pixels, turned into PNG data URIs.</summary>
internal static class ImageCodec
{
    /// <summary>One LZ4 block of exactly <paramref name="size"/> bytes; a short or corrupt block throws.</summary>
    public static byte[] Lz4Decompress(byte[] src, int size)
    {
        var dst = new byte[size];
        var n = LZ4Codec.Decode(src, 0, src.Length, dst, 0, size);
        if (n != size) throw new InvalidDataException($"LZ4 block gave {n} of {size} bytes.");
        return dst;
    }

    /// <summary>Swaps blue and red in place.</summary>
    public static void BgraToRgba(byte[] pixels)
    {
        for (var i = 0; i + 3 < pixels.Length; i += 4)
            (pixels[i], pixels[i + 2]) = (pixels[i + 2], pixels[i]);
    }

    /// <summary>An 8-bit RGBA PNG of the pixels, as a data URI.</summary>
    public static string PngDataUri(byte[] rgba, int w, int h)
    {
        using var png = new MemoryStream();
        png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
        var ihdr = new byte[13];
        BigEndian(ihdr, 0, (uint)w);
        BigEndian(ihdr, 4, (uint)h);
        ihdr[8] = 8;    // bit depth
        ihdr[9] = 6;    // colour type: RGBA
        Chunk(png, "IHDR", ihdr);

        // Each scanline is filter byte 0 (none) and the row; the lot deflated in one zlib stream.
        var raw = new byte[h * (w * 4 + 1)];
        for (var y = 0; y < h; y++) Buffer.BlockCopy(rgba, y * w * 4, raw, y * (w * 4 + 1) + 1, w * 4);
        using var z = new MemoryStream();
        z.WriteByte(0x78); z.WriteByte(0x9C);
        using (var d = new DeflateStream(z, CompressionLevel.Optimal, leaveOpen: true)) d.Write(raw, 0, raw.Length);
        var adler = new byte[4];
        BigEndian(adler, 0, Adler32(raw));
        z.Write(adler, 0, 4);
        Chunk(png, "IDAT", z.ToArray());
        Chunk(png, "IEND", Array.Empty<byte>());
        return "data:image/png;base64," + Convert.ToBase64String(png.ToArray());
    }

    private static void Chunk(Stream s, string type, byte[] data)
    {
        var head = new byte[8];
        BigEndian(head, 0, (uint)data.Length);
        for (var i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
        s.Write(head, 0, 8);
        s.Write(data, 0, data.Length);
        var crc = new byte[4];
        BigEndian(crc, 0, Crc32(head.Skip(4).Concat(data)));
        s.Write(crc, 0, 4);
    }

    private static void BigEndian(byte[] b, int at, uint v)
    {
        b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v;
    }

    private static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(n =>
    {
        var c = (uint)n;
        for (var k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
        return c;
    }).ToArray();

    private static uint Crc32(IEnumerable<byte> data)
    {
        var c = 0xFFFFFFFF;
        foreach (var b in data) c = CrcTable[(c ^ b) & 0xFF] ^ (c >> 8);
        return c ^ 0xFFFFFFFF;
    }

    private static uint Adler32(byte[] data)
    {
        uint a = 1, b = 0;
        foreach (var x in data) { a = (a + x) % 65521; b = (b + a) % 65521; }
        return (b << 16) | a;
    }
}
