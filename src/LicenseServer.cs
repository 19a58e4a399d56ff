using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;

namespace EdgeOS.App;

/// <summary>
/// Talks to the zalmedor.com/api/edgeos/license service that activates, refreshes
/// and deactivates EdgeOS Premium on the machine the user is sitting at.
/// </summary>
static class LicenseServer
{
    /// <summary>
    /// One shared client is used for every call. A 20 s timeout throws, and the outer catch reports
    /// it as offline.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>One reply from zalmedor.com.</summary>
    public sealed record Answer(bool Reached, bool Ok, string Error, string Message, string Token);

    /// <summary>Change what counts as active on this PC: "activate", "refresh" or "deactivate".</summary>
    public static async Task<Answer> Call(string action, string key)
    {
        var body = new JsonObject
        {
            ["action"] = action,
            ["key"] = key,
            ["device"] = Licensing.DeviceId,
            ["name"] = Licensing.DeviceName,
        };

        try
        {
            using var res = await Http.PostAsync(Url, new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"));
            // Only a JSON parse failure is caught here, so any other read error reaches the outer
            // catch as offline.
            JsonObject? doc = null;
            try
            {
                var text = await res.Content.ReadAsStringAsync();
                doc = JsonNode.Parse(text) as JsonObject;
            }
            catch (System.Text.Json.JsonException)
            {
                // Not JSON, so the host in the way is not our service at all.
            }

            // A non-string "error" or "message" throws, and that is reported as offline.
            var error = doc?["error"]?.GetValue<string>() ?? "";
            var message = doc?["message"]?.GetValue<string>() ?? "";

            // A server error, a missing endpoint or a reply that is not JSON means the
            // service itself was not reached, so it is reported as unavailable.
            if ((int)res.StatusCode >= 500 || res.StatusCode == HttpStatusCode.NotFound || doc is null)
            {
                // Only the status code and the action are logged, never the key.
                Log.Write($"license {action}: HTTP {(int)res.StatusCode}{(doc is null ? ", not JSON" : "")}");
                return new Answer(false, false, "unavailable",
                    message.Length > 0 ? message : "The EdgeOS activation service on zalmedor.com is unavailable right now. Try again in a few minutes.", "");
            }

            // A 2xx reply with no token still gives Ok with an empty Token. A 4xx reply counts as
            // reached but refused, carrying the server's error code.
            return res.IsSuccessStatusCode
                ? new Answer(true, true, "", "", doc["token"]?.GetValue<string>() ?? "")
                : new Answer(true, false, error, message.Length > 0 ? message : "The license server refused the key.", "");
        }
        catch (Exception ex)
        {
            // Network failures, timeouts and DNS errors all become "offline".
            Log.Write("license " + action + ": " + ex.Message);
            return new Answer(false, false, "offline", "EdgeOS could not reach zalmedor.com. Activating needs an internet connection once.", "");
        }
    }
    /// <summary>
    /// The environment variable overrides the endpoint and is read again on every call.
    /// </summary>
    private static string Url =>
        Environment.GetEnvironmentVariable("EDGEOS_LICENSE_SERVER") is { Length: > 0 } s
            ? s
            : "https://zalmedor.com/api/edgeos/license";
}
