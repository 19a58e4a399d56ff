using System.Drawing;
using EdgeOS.App;
using K4os.Compression.LZ4;
using static EdgeOS.Tests.PanelTests;

namespace EdgeOS.Tests;

/// <summary>The Virtual Stream Deck against the Stream Deck app's stand-in, and the crypto and
/// pictures it rests on.</summary>
[Collection("engine")]
public class DeckTests(EngineHost host)
{
    private static Bitmap Png(string dataUri) =>
        new(new MemoryStream(Convert.FromBase64String(dataUri.Substring("data:image/png;base64,".Length))));

    [Fact]
    public void BehindTheLicenceADeckIsMadeShownPressedAndPaged()
    {
        var decks = new VirtualDeckManager();
        var icons = new Dictionary<int, string>();
        decks.IconReady += (_, i, uri) => { lock (icons) icons[i] = uri; };
        decks.SetEnabled(true);
        try
        {
            decks.Use("", "EdgeOS", 5, 3);
            const string target = "new:EdgeOS";
            JsonObject Deck() => decks.Snapshot(target)!;
            Wait(() => (bool)Deck()["connected"]! && Deck()["keys"]!.AsArray().Count == 8, 20000);
            Assert.Equal(2, (int)Deck()["pages"]!);
            Assert.Equal("Scene: Live", (string?)Deck()["keys"]![2]!["title"]);

            Wait(() => { lock (icons) return icons.Count(i => i.Value.Length > 0) == 8; });
            string uri; lock (icons) uri = icons[2];
            using (var png = Png(uri))
            {
                Assert.Equal(new Size(120, 120), png.Size);
                Assert.Equal(Color.FromArgb(255, 240, 240, 240), png.GetPixel(94, 60));     // the drawn ring
            }

            decks.Press(target, 2);
            Wait(() => (string?)Deck()["keys"]![2]!["title"] == "Scene: Live ×1");
            Wait(() => { lock (EngineHost.ServicesSaid) return EngineHost.ServicesSaid.ToString().Contains("EdgeOS page 0 key 2 pressed"); });
            decks.NextPage(target);
            Wait(() => (int)Deck()["page"]! == 1);
            Assert.Equal(new[] { "Music", "Volume Up", "Volume Down", "Discord" }, Deck()["keys"]!.AsArray().Select(k => (string?)k!["title"]));

            // Stream Deck going away leaves the deck on; it pairs again with the new server and
            // shows that server's first page by itself, even when that server is slow to list its devices.
            Environment.SetEnvironmentVariable("EDGEOS_DECK_LIST_DELAY", "4000");
            try { host.StartServices(); }
            finally { Environment.SetEnvironmentVariable("EDGEOS_DECK_LIST_DELAY", null); }
            Assert.True((bool)Deck()["enabled"]!);
            Wait(() => (bool)Deck()["connected"]! && (int)Deck()["page"]! == 0 && Deck()["keys"]!.AsArray().Count == 8, 30000);
        }
        finally { decks.SetEnabled(false); }
    }

    [Fact]
    public void TheBoxMatchesNaclsPublishedVectorAndRefusesATamperedFrame()
    {
        Assert.True(NaclBox.SelfTest());
        var a = NaclBox.NewSecretKey();
        var b = NaclBox.NewSecretKey();
        var key = NaclBox.Beforenm(NaclBox.PublicKey(b), a);
        Assert.Equal(key, NaclBox.Beforenm(NaclBox.PublicKey(a), b));     // both ends reach the same key
        var frame = NaclBox.Seal(new byte[] { 1, 2, 3 }, key);
        Assert.Equal(new byte[] { 1, 2, 3 }, NaclBox.Open(frame, key));
        frame[30] ^= 0x40;
        Assert.Null(NaclBox.Open(frame, key));
        Assert.Null(NaclBox.Open(new byte[39], key));
    }

    [Fact]
    public void KeyPicturesBecomePngsWithTheirOwnColours()
    {
        // The deck test's grey ring would not show red and blue swapped, nor a lost alpha.
        var bgra = new byte[] { 255, 0, 0, 255, 0, 0, 255, 128 };   // blue, half red
        var packed = new byte[LZ4Codec.MaximumOutputSize(bgra.Length)];
        var block = packed.Take(LZ4Codec.Encode(bgra, packed)).ToArray();
        var rgba = ImageCodec.Lz4Decompress(block, 8);
        ImageCodec.BgraToRgba(rgba);
        using var png = Png(ImageCodec.PngDataUri(rgba, 2, 1));
        Assert.Equal(Color.FromArgb(255, 0, 0, 255), png.GetPixel(0, 0));
        Assert.Equal(Color.FromArgb(128, 255, 0, 0), png.GetPixel(1, 0));
        Assert.Throws<InvalidDataException>(() => ImageCodec.Lz4Decompress(block, 64));
    }
}
