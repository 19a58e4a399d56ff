using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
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
        // System.Drawing keeps 32-bit pixels as BGRA: a copy is swapped back for it.
        var bgra = (byte[])rgba.Clone();
        BgraToRgba(bgra);
        using var bmp = new Bitmap(w, h, PixelFormat.Format32bppArgb);
        var data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        try { for (var y = 0; y < h; y++) Marshal.Copy(bgra, y * w * 4, data.Scan0 + y * data.Stride, w * 4); }
        finally { bmp.UnlockBits(data); }
        using var png = new MemoryStream();
        bmp.Save(png, ImageFormat.Png);
        return "data:image/png;base64," + Convert.ToBase64String(png.ToArray());
    }
}
