using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace EdgeOS.App;

/// <summary>
/// EdgeOS licensing.
///
/// A key is a token of the form
///
///     EDGEOS-&lt;base64url(payload-json)&gt;.&lt;base64url(signature)&gt;
///
/// The payload is a JSON object (issuer, email, tier, expiry). The signature is an
/// ECDSA P-256 / SHA-256 signature over the payload bytes. Verification uses only
/// the public key below, so the product can check a key offline.
///
/// Premium also needs an activation token for this PC, signed with the same key
/// and issued by the license server.
/// </summary>
static class Licensing
{
    // The PUBLIC verification key. Safe to publish; it can only verify, not sign.
    public const string PublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEUhb/0Lt2u2eEzgkWS76DN6WZOL3Nx1KwPwpEiPnSb8UQHwH" +
        "3YBPojqDx/MciycmqwyqA8nZxWKQdJiLW65dS/g==";

    private const string Issuer = "ZalmeDor";

    /// <summary>The free tier, with an optional message that says why.</summary>
    public static LicenseInfo Free(string message = "") =>
        new(false, Tier.Free, "", null, message, null);

    /// <summary>
    /// Verify a key. Offline, always. A bad, edited, expired or foreign key comes
    /// back Invalid with a message a person can act on, and we keep working on the
    /// free tier.
    /// </summary>
    public static LicenseInfo Verify(string? key)
    {
        // A missing or blank key is the plain free tier, with an empty message rather than an
        // error.
        if (string.IsNullOrWhiteSpace(key))
            return Free();

        // Trimming first lets a key pasted with stray spaces or a newline still match; the prefix
        // test ignores case.
        key = key.Trim();
        // Activation tokens are turned away here, so a token pasted into the key box never reaches
        // the signature check.
        if (!key.StartsWith("EDGEOS-", StringComparison.OrdinalIgnoreCase) ||
            key.StartsWith("EDGEOSACT-", StringComparison.OrdinalIgnoreCase))
        {
            // EDGEOSACT- is not a key either; it is the token EdgeOS earns by calling the server.
            return Free("That is not an EdgeOS key.");
        }

        // 7 is the length of "EDGEOS-".
        var body = key[7..];
        // Base64url never contains '.', so a well-formed key splits into exactly two parts.
        var parts = body.Split('.');
        if (parts.Length != 2)
            return Free("The key is incomplete.");

        try
        {
            // The signature is checked before any field is read, so an unsigned or edited payload
            // is never trusted.
            var json = Signed(parts[0], parts[1], out var payloadBytes);
            if (json is null)
                return Free("The key's signature does not check out.");

            if (json["iss"]?.GetValue<string>() != Issuer)
                return Free("Unknown issuer.");
            // Any "typ" field, such as an activation token's "activation", means this is not a
            // key, so a signed token cannot be reused as a licence.
            if (json["typ"] is not null)
                return Free("That is not an EdgeOS key.");

            // A missing or zero "exp" means the key never expires and Expires stays null.
            var exp = json["exp"]?.GetValue<long>() ?? 0;
            var expires = exp > 0 ? DateTimeOffset.FromUnixTimeSeconds(exp) : (DateTimeOffset?)null;
            if (expires is { } e && e < DateTimeOffset.UtcNow)
                return Free($"The key expired on {e:yyyy-MM-dd}.");

            // Any tier other than "pro" gives Free, yet the key is still reported Valid.
            var tier = string.Equals(json["tier"]?.GetValue<string>(), "pro", StringComparison.OrdinalIgnoreCase)
                ? Tier.Pro
                : Tier.Free;

            return new LicenseInfo(
                true,
                tier,
                json["sub"]?.GetValue<string>() ?? "",
                expires,
                "EdgeOS Premium is active.",
                null);
        }
        catch (Exception ex)
        {
            // Bad base64, unreadable JSON or a field of the wrong JSON type all end here, with the
            // exception text shown to the user.
            return Free("The key could not be read: " + ex.Message);
        }
    }

    /// <summary>
    /// Decide Premium for this PC. A licence alone is not enough. The machine also
    /// has to hold an unexpired server token for that exact licence, or Premium is off.
    /// Activating takes an internet connection once. After that Premium keeps
    /// working until the token expires.
    /// </summary>
    public static LicenseInfo Check(string? key, string? token)
    {
        // Check builds on Verify, and an invalid or non-Pro result passes through unchanged.
        var info = Verify(key);
        // This keeps the email, so the UI can show whose key it is, but turns Premium off and
        // drops the expiry.
        LicenseInfo NotHere(string why) => new(false, Tier.Free, info.Email, null, why, null);

        if (!info.Valid || info.Tier != Tier.Pro)
            return info;

        if (string.IsNullOrWhiteSpace(token))
            return NotHere("The key is not activated on this PC yet. Activating needs an internet connection once.");

        token = token.Trim();
        if (!token.StartsWith("EDGEOSACT-", StringComparison.Ordinal))
            return NotHere("The activation is not valid. Press Activate again.");

        // 10 is the length of "EDGEOSACT-". Unlike the key prefix, this one must match case
        // exactly.
        var parts = token[10..].Split('.');
        try
        {
            // Tokens are verified with the same public key as licences.
            var json = parts.Length == 2 ? Signed(parts[0], parts[1], out _) : null;
            // The token must name this exact licence and this exact PC, so it cannot be copied to
            // another key or machine.
            if (json is null
                || json["iss"]?.GetValue<string>() != Issuer
                || json["typ"]?.GetValue<string>() != "activation"
                || json["lic"]?.GetValue<string>() != LicenseId(key!)
                || json["dev"]?.GetValue<string>() != DeviceId)
            {
                return NotHere("The activation is not for this key on this PC. Press Activate again.");
            }

            // A missing "iat" or "exp" reads as the Unix epoch, so a token with no "exp" counts as
            // expired.
            var since = DateTimeOffset.FromUnixTimeSeconds(json["iat"]?.GetValue<long>() ?? 0);
            var until = DateTimeOffset.FromUnixTimeSeconds(json["exp"]?.GetValue<long>() ?? 0);
            var now = DateTimeOffset.UtcNow;

            // An "iat" up to one day ahead of the local clock is allowed, to tolerate clock skew.
            // Anything later is refused.
            if (until < now || since > now.AddDays(1))
            {
                return NotHere("EdgeOS could not reach zalmedor.com for 30 days, so Premium is paused. Connect to the internet and it comes back by itself.");
            }

            // CheckBy carries the token's expiry, so the UI can show when a refresh is due.
            return info with { Message = "EdgeOS Premium is active on this PC.", CheckBy = until };
        }
        catch
        {
            return NotHere("The activation could not be read. Press Activate again.");
        }
    }

    /// <summary>The id of a licence: the SHA-256 of its payload, in lower-case hex.</summary>
    public static string LicenseId(string key)
    {
        // Expects a key that has already passed Verify, because a key shorter than the prefix
        // throws here. The id depends only on the payload bytes, so re-signing the same payload
        // keeps the same id.
        var body = key.Trim()[7..].Split('.')[0];
        return Convert.ToHexString(SHA256.HashData(B64(body))).ToLowerInvariant();
    }

    /// <summary>A stable id for this PC, sent to the license server with every call.</summary>
    public static readonly string DeviceId = ComputeDeviceId();

    public static string DeviceName => Environment.MachineName;

    private static string ComputeDeviceId()
    {
        // Windows exposes no HWID to user space, so we take the machine's stable GUID.
        var machineGuid = "";
        try
        {
            // Registry64 makes a 32-bit process read the same value as a 64-bit one.
            using var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(
                Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
            using var sub = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            machineGuid = sub?.GetValue("MachineGuid") as string ?? "";
        }
        catch { }
        // With no MachineGuid, the id is tied to the machine and user names, so it changes if
        // either is renamed.
        if (machineGuid.Length == 0)
            machineGuid = Environment.MachineName + "|" + Environment.UserName;

        // Only the hash leaves the PC, never the raw GUID. The result is always 64 lower-case hex
        // characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("EdgeOS device|" + machineGuid)))
            .ToLowerInvariant();
    }

    /// <summary>Check an ECDSA P-256 signature over the payload. Returns null if it does not check out.</summary>
    private static JsonObject? Signed(string body, string sig, out byte[] payload)
    {
        payload = B64(body);
        // The constant is a DER SubjectPublicKeyInfo in standard base64, not base64url.
        var key = Org.BouncyCastle.Security.PublicKeyFactory.CreateKey(Convert.FromBase64String(PublicKey));
        // The signature is raw r||s (64 bytes for P-256), not DER, so signatures in DER form fail
        // here.
        var ecdsa = Org.BouncyCastle.Security.SignerUtilities.GetSigner("SHA-256withPLAIN-ECDSA");
        ecdsa.Init(false, key);
        ecdsa.BlockUpdate(payload, 0, payload.Length);
        return ecdsa.VerifySignature(B64(sig))
            ? JsonNode.Parse(payload) as JsonObject
            : null;
    }

    private static byte[] B64(string s)
    {
        // Base64url becomes base64, padded to a multiple of 4. For example, a 10-character string
        // gets "==".
        s = s.Replace('-', '+').Replace('_', '/');
        while (s.Length % 4 != 0) s += "=";
        return Convert.FromBase64String(s);
    }

    /// <summary>
    /// Dates are written as yyyy-MM-dd, or null when there is none.
    /// </summary>
    public static JsonObject ToJson(LicenseInfo l) => new()
    {
        ["valid"] = l.Valid,
        ["tier"] = l.Tier.ToString().ToLowerInvariant(),
        ["email"] = l.Email,
        ["expires"] = l.Expires?.ToString("yyyy-MM-dd"),
        ["message"] = l.Message,
        ["device"] = DeviceName,
        ["checkBy"] = l.CheckBy?.ToString("yyyy-MM-dd"),
    };
}
