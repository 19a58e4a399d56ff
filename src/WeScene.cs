using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.Text.Json.Nodes;

namespace EdgeOS.App;

/// <summary>
/// Stills of Wallpaper Engine scenes. Only the engine can play a scene; a still is what can be drawn
/// without it: the scene's image layers whose textures are ordinary picture files, in their order,
/// on a canvas of the scene's size. Shaders, particles and the engine's own texture format are left
/// out, so a scene made only of those gives no still and its preview stands in.
/// </summary>
internal static class WeScene
{
    private static readonly string[] PictureTypes = { ".png", ".jpg", ".jpeg", ".gif", ".bmp" };

    /// <summary>The RMS contrast of the picture's luminance, 0 for a flat picture.</summary>
    public static double Contrast(Image image)
    {
        // A small copy is plenty for a figure that only says how much is going on.
        using var small = new Bitmap(64, 64);
        using (var g = Graphics.FromImage(small)) g.DrawImage(image, 0, 0, 64, 64);
        var l = new List<double>(64 * 64);
        for (var y = 0; y < 64; y++)
            for (var x = 0; x < 64; x++)
            {
                var c = small.GetPixel(x, y);
                l.Add((0.2126 * c.R + 0.7152 * c.G + 0.0722 * c.B) / 255);
            }
        var mean = l.Average();
        return Math.Sqrt(l.Average(v => (v - mean) * (v - mean)));
    }

    /// <summary>Draws the scene to a JPEG; false when nothing in it could be drawn, or what could be
    /// drawn has less contrast than the scene's preview suggests (most of the scene is missing).</summary>
    public static bool Render(string dir, string entry, string? assets, JsonObject props, int bgWidth, double sceneMean, string outFile)
    {
        if (JsonNode.Parse(File.ReadAllText(Path.Combine(dir, entry))) is not JsonObject scene) return false;
        var ortho = scene["general"]?["orthogonalprojection"];
        int w = (int)(Num(ortho?["width"]) ?? 1920), h = (int)(Num(ortho?["height"]) ?? 1080);
        if (w <= 0 || h <= 0 || w > 8192 || h > 8192) return false;

        using var canvas = new Bitmap(w, h);
        var drawn = 0;
        using (var g = Graphics.FromImage(canvas))
        {
            var clear = Vec(scene["general"]?["clearcolor"]);
            g.Clear(clear.Length >= 3 ? Color.FromArgb(Byte(clear[0]), Byte(clear[1]), Byte(clear[2])) : Color.Black);
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            foreach (var o in scene["objects"] as JsonArray ?? new JsonArray())
            {
                if (o is not JsonObject layer || !Visible(layer["visible"], props)) continue;
                if (Str(layer["image"]) is not { } model || Picture(dir, assets, model) is not { } file) continue;
                using var img = Image.FromFile(file);
                var size = Vec(layer["size"]);
                var scale = Vec(layer["scale"]);
                var origin = Vec(layer["origin"]);
                double lw = (size.Length >= 2 ? size[0] : img.Width) * (scale.Length >= 2 ? scale[0] : 1);
                double lh = (size.Length >= 2 ? size[1] : img.Height) * (scale.Length >= 2 ? scale[1] : 1);
                double cx = origin.Length >= 2 ? origin[0] : w / 2.0, cy = origin.Length >= 2 ? origin[1] : h / 2.0;
                // A scene's y axis points up from the bottom edge; the picture's points down.
                g.DrawImage(img, new RectangleF((float)(cx - lw / 2), (float)(h - cy - lh / 2), (float)lw, (float)lh));
                drawn++;
            }
        }
        if (drawn == 0 || Contrast(canvas) < sceneMean) return false;

        // The still is shown where the preview was, so it takes the preview's width.
        var outW = bgWidth > 0 ? bgWidth : w;
        var outH = Math.Max(1, (int)Math.Round((double)h * outW / w));
        using var still = new Bitmap(outW, outH);
        using (var g = Graphics.FromImage(still))
        {
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.DrawImage(canvas, 0, 0, outW, outH);
        }
        var jpeg = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
        using var quality = new EncoderParameters(1) { Param = { [0] = new EncoderParameter(Encoder.Quality, 88L) } };
        still.Save(outFile, jpeg, quality);
        return true;
    }

    /// <summary>A layer's visibility: true, false, or bound to one of the project's settings.</summary>
    private static bool Visible(JsonNode? v, JsonObject props)
    {
        if (v is JsonObject bound)
        {
            if (Str(bound["user"]) is { } key && props[key]?["value"] is JsonValue live && live.TryGetValue(out bool on)) return on;
            return bound["value"] is not JsonValue d || !d.TryGetValue(out bool def) || def;
        }
        return v is not JsonValue b || !b.TryGetValue(out bool shown) || shown;
    }

    /// <summary>The picture behind a layer: model → material → its first texture, as an ordinary
    /// picture file in the project or in the engine's assets.</summary>
    private static string? Picture(string dir, string? assets, string model)
    {
        var roots = assets == null ? new[] { dir } : new[] { dir, assets };
        string? Find(string rel) => rel.Contains("..") ? null : roots.Select(r => Path.Combine(r, rel)).FirstOrDefault(File.Exists);
        if (PictureTypes.Contains(Path.GetExtension(model).ToLowerInvariant())) return Find(model);
        try
        {
            if (Find(model) is not { } m || Str(JsonNode.Parse(File.ReadAllText(m))?["material"]) is not { } material) return null;
            if (Find(material) is not { } mat || Str(JsonNode.Parse(File.ReadAllText(mat))?["passes"]?[0]?["textures"]?[0]) is not { } tex) return null;
            return PictureTypes.Select(ext => Find(Path.Combine("materials", tex + ext))).FirstOrDefault(f => f != null);
        }
        catch (System.Text.Json.JsonException) { return null; }
    }

    private static double[] Vec(JsonNode? n) =>
        (Str(n) ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(p => double.TryParse(p, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0).ToArray();

    private static int Byte(double unit) => (int)Math.Round(Math.Clamp(unit, 0, 1) * 255);

    private static double? Num(JsonNode? n) => n is JsonValue v && v.TryGetValue(out double d) ? d : null;

    private static string? Str(JsonNode? n) => n is JsonValue v && v.TryGetValue(out string? s) && s.Length > 0 ? s : null;
}
