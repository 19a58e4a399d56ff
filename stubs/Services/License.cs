// Stand-in for the EdgeOS licence service: there is no key it accepts. Activating, renewing and
// deactivating all answer 403 with the error "invalid", as the service answers a key it does not know.
using System.Text.Json.Nodes;

namespace EdgeOS.Services;

internal static class License
{
    public static void Map(WebApplication app) =>
        app.MapPost("/license", async (HttpRequest req) =>
        {
            var body = await JsonNode.ParseAsync(req.Body);
            var action = body?["action"]?.GetValue<string>() ?? "";
            Console.WriteLine($"license: {action} refused");
            return Results.Json(new JsonObject
            {
                ["error"] = "invalid",
                ["message"] = action == "deactivate"
                    ? "This key is not active on this PC."
                    : "This key is not valid. Check it against the email that came with your purchase.",
            }, statusCode: 403);
        });
}
