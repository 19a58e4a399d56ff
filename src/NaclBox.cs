using System.Security.Cryptography;
using NaCl;

namespace EdgeOS.App;

/// <summary>
/// NaCl's crypto_box, as the Stream Deck app's Virtual Stream Deck speaks it: X25519 keys, a
/// shared key from HSalsa20, and frames of a random 24-byte nonce followed by the
/// XSalsa20-Poly1305 box.
/// </summary>
internal static class NaclBox
{
    private const int NonceLength = 24, TagLength = 16;

    public static byte[] NewSecretKey()
    {
        var k = new byte[32];
        using var rng = RandomNumberGenerator.Create();
        rng.GetBytes(k);
        return k;
    }

    public static byte[] PublicKey(byte[] secret) => Curve25519.ScalarMultiplicationBase(secret);

    /// <summary>crypto_box_beforenm: HSalsa20 of the X25519 shared secret with a zero nonce.</summary>
    public static byte[] Beforenm(byte[] publicKey, byte[] secret) =>
        HSalsa20(Curve25519.ScalarMultiplication(secret, publicKey), new byte[16]);

    public static byte[] Seal(byte[] plain, byte[] key)
    {
        var frame = new byte[NonceLength + TagLength + plain.Length];
        using (var rng = RandomNumberGenerator.Create())
        {
            var nonce = new byte[NonceLength];
            rng.GetBytes(nonce);
            Array.Copy(nonce, frame, NonceLength);
        }
        using var box = new XSalsa20Poly1305(key);
        box.Encrypt(frame, NonceLength, plain, 0, plain.Length, frame, 0);
        return frame;
    }

    /// <summary>The plain bytes, or null when the frame is too short or does not authenticate.</summary>
    public static byte[]? Open(byte[] frame, byte[] key)
    {
        if (frame.Length < NonceLength + TagLength) return null;
        var plain = new byte[frame.Length - NonceLength - TagLength];
        using var box = new XSalsa20Poly1305(key);
        return box.TryDecrypt(plain, 0, frame, NonceLength, frame.Length - NonceLength, frame, 0) ? plain : null;
    }

    /// <summary>Known answers: NaCl's published crypto_box vector for the shared key, and a sealed
    /// frame that opens, and no longer opens once a byte of it changes.</summary>
    public static bool SelfTest()
    {
        try
        {
            var aliceSecret = Hex("77076d0a7318a57d3c16c17251b26645df4c2f87ebc0992ab177fba51db92c2a");
            var bobPublic = Hex("de9edb7d7b7dc1b4d35b61c2ece435373f8343c85b78674dadfc7e146f882b4f");
            var want = Hex("1b27556473e985d462cd51197a9a46c76009549eac6474f206c4ee0844f68389");
            var key = Beforenm(bobPublic, aliceSecret);
            if (!key.SequenceEqual(want)) return false;
            var plain = System.Text.Encoding.UTF8.GetBytes("EdgeOS self-test");
            var frame = Seal(plain, key);
            if (Open(frame, key) is not { } back || !back.SequenceEqual(plain)) return false;
            frame[frame.Length - 1] ^= 1;
            return Open(frame, key) == null;
        }
        catch { return false; }
    }

    private static byte[] Hex(string s) =>
        Enumerable.Range(0, s.Length / 2).Select(i => Convert.ToByte(s.Substring(i * 2, 2), 16)).ToArray();

    private static uint Rotl(uint v, int c) => (v << c) | (v >> (32 - c));

    private static uint Le(byte[] b, int i) => (uint)(b[i] | b[i + 1] << 8 | b[i + 2] << 16 | b[i + 3] << 24);

    /// <summary>HSalsa20: twenty Salsa20 rounds over key, nonce and the constant, keeping the
    /// diagonal and the nonce words without the final addition.</summary>
    private static byte[] HSalsa20(byte[] k, byte[] n)
    {
        var x = new uint[16];
        x[0] = 0x61707865; x[5] = 0x3320646e; x[10] = 0x79622d32; x[15] = 0x6b206574;   // "expand 32-byte k"
        for (var i = 0; i < 4; i++)
        {
            x[1 + i] = Le(k, i * 4);
            x[11 + i] = Le(k, 16 + i * 4);
            x[6 + i] = Le(n, i * 4);
        }
        void Q(int a, int b, int c, int d)
        {
            x[b] ^= Rotl(x[a] + x[d], 7);
            x[c] ^= Rotl(x[b] + x[a], 9);
            x[d] ^= Rotl(x[c] + x[b], 13);
            x[a] ^= Rotl(x[d] + x[c], 18);
        }
        for (var r = 0; r < 20; r += 2)
        {
            Q(0, 4, 8, 12); Q(5, 9, 13, 1); Q(10, 14, 2, 6); Q(15, 3, 7, 11);
            Q(0, 1, 2, 3); Q(5, 6, 7, 4); Q(10, 11, 8, 9); Q(15, 12, 13, 14);
        }
        var outWords = new[] { x[0], x[5], x[10], x[15], x[6], x[7], x[8], x[9] };
        var o = new byte[32];
        for (var i = 0; i < 8; i++) BitConverter.GetBytes(outWords[i]).CopyTo(o, i * 4);
        return o;
    }
}
