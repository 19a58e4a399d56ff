/*
 * Checks what is playing and the weather, through surfaces and by building MediaWatcher and
 * WeatherService directly. Media and weather arrive as pushed messages, so the tests wait with
 * Next for the first message that matches a predicate. The expected feels-like value and day bands
 * are worked out again from the raw forecast at EngineHost.Services. EDGEOS_MEDIA and
 * EDGEOS_LOCATION are set only around the object that reads them.
 */
using EdgeOS.App;

namespace EdgeOS.Tests;

/// <summary>What is playing and the weather, on the stand-ins for Windows' media session and location
/// and for MET Norway and Nominatim.</summary>
[Collection("engine")]
public class MediaWeatherTests
{
    /// <summary>
    /// Skips STATE messages without a media object, or whose media fails the match, and returns the
    /// media part.
    /// </summary>
    private static JsonObject Media(Surface s, Func<JsonObject, bool> match) =>
        (JsonObject)s.Next(m => (string?)m["type"] == "STATE" && m["media"] is JsonObject o && match(o))["media"]!;

    [Fact]
    public void WhatIsPlayingIsShownAndControlled()
    {
        using var desk = Surface.Connect("desktop");
        var thumb = desk.Next(m => (string?)m["type"] == "MEDIA_THUMB", keepEarlier: true);
        Assert.StartsWith("data:image/png;base64,", (string?)thumb["dataUri"]);
        // Waits for a non-empty title before noting it, so the change after "next" can be seen.
        var now = Media(desk, m => (string?)m["title"] is { Length: > 0 });
        var title = (string?)now["title"];

        desk.Command("media.next");
        Assert.NotEqual(title, (string?)Media(desk, m => (string?)m["title"] != title)["title"]);
        desk.Command("media.seek", new JsonObject { ["position"] = 30 });
        // After seeking to 30, a position from 30 up to but not including 33 allows for the
        // seconds of playback since the seek.
        Media(desk, m => (double)m["position"]! is >= 30 and < 33);
        desk.Command("media.toggle");
        var paused = Media(desk, m => (string?)m["status"] == "paused");
        // Once paused, the next STATE reports the same position, so the clock has stopped.
        Assert.Equal((double)paused["position"]!, (double)Media(desk, _ => true)["position"]!);
        // Toggled back so playback is running again after the test.
        desk.Command("media.toggle");

        var file = Environment.GetEnvironmentVariable("EDGEOS_MEDIA");
        // With EDGEOS_MEDIA empty, a new MediaWatcher's command returns false; the variable is put
        // back in finally.
        Environment.SetEnvironmentVariable("EDGEOS_MEDIA", "");
        try { Assert.False(new MediaWatcher().Command("next").Result); }     // as an engine started without one
        finally { Environment.SetEnvironmentVariable("EDGEOS_MEDIA", file); }
    }

    [Fact]
    public void APlaceIsForecastAndNamedWithItsDaysAndFeelsLike()
    {
        using var app = Surface.Connect("app");
        var ask = app.Request("WEATHER_GET", new JsonObject { ["lat"] = 69.65, ["lon"] = 18.96 });
        // The reply carries a key that the pushed WEATHER messages repeat; the first "ok" message
        // may still lack a place, so the wait asks for both.
        var key = (string?)ask["key"];
        var w = app.Next(m => (string?)m["type"] == "WEATHER" && (string?)m["key"] == key
                              && (string?)m["weather"]!["status"] == "ok" && m["weather"]!["place"] != null)["weather"]!;
        Assert.Equal("Tromsø", (string?)w["place"]);
        Assert.Equal(25, w["hours"]!.AsArray().Count);

        // The same answer, as the stand-in gives it.
        var steps = Steps("lat=69.65&lon=18.96");
        // Step times are in seconds and "now.t" is in milliseconds, hence the × 1000.
        var now = steps.Single(s => s.t * 1000 == (long)w["now"]!["t"]!).d;
        // Wind comes in m/s; × 3.6 gives km/h.
        double temp = (double)now["air_temperature"]!, kmh = (double)now["wind_speed"]! * 3.6, rh = (double)now["relative_humidity"]!;
        // Worked: at 0 °C and 5 m/s, so 18 km/h, 18^0.16 ≈ 1.588 and 13.12 − 11.37 × 1.588 ≈ −4.9;
        // outside the wind-chill range the air temperature stands.
        var feels = temp <= 10 && kmh > 4.8 ? 13.12 + 0.6215 * temp - 11.37 * Math.Pow(kmh, 0.16) + 0.3965 * temp * Math.Pow(kmh, 0.16)
            : temp >= 27 && rh >= 40 ? double.NaN : temp;
        Assert.Equal(Math.Round(feels, 1), (double)w["now"]!["feels"]!, 1);

        // A whole day's band is that local day's highest and lowest step (this host keeps UTC).
        AssertDayBand(steps, w["days"]![1]!);
    }

    /// <summary>The forecast's steps, as the stand-in gives them.</summary>
    private static List<(long t, JsonNode d)> Steps(string query)
    {
        using var http = new HttpClient();
        // Reads properties.timeseries and turns each step into Unix seconds paired with its
        // instant details.
        return JsonNode.Parse(http.GetStringAsync(EngineHost.Services + "weather/compact?" + query).Result)!["properties"]!["timeseries"]!.AsArray()
            .Select(s => (t: DateTimeOffset.Parse((string)s!["time"]!).ToUnixTimeSeconds(), d: s["data"]!["instant"]!["details"]!)).ToList();
    }

    private static void AssertDayBand(List<(long t, JsonNode d)> steps, JsonNode day)
    {
        // FromUnixTimeSeconds gives offset zero, so each step is grouped by its UTC date and
        // compared with the day's "d".
        var of = steps.Where(s => DateTimeOffset.FromUnixTimeSeconds(s.t).ToString("yyyy-MM-dd") == (string?)day["d"])
            .Select(s => (double)s.d["air_temperature"]!).ToList();
        // "hi" and "lo" must equal that date's highest and lowest air temperature, to one decimal.
        Assert.Equal(of.Max(), (double)day["hi"]!, 1);
        Assert.Equal(of.Min(), (double)day["lo"]!, 1);
    }

    [Fact]
    public void PlacesAreFoundByNameAndTheSettingsOpenThroughTheShell()
    {
        using var app = Surface.Connect("app");
        var found = app.Request("WEATHER_SEARCH", new JsonObject { ["query"] = "Bergen" })["items"]!.AsArray();
        // Searching "Bergen" gives exactly one place; a one-letter query is refused with a message
        // instead.
        Assert.Equal("Vestland, Norway", (string?)Assert.Single(found)!["detail"]);
        Assert.Equal("Type the name of a city.", (string?)app.Request("WEATHER_SEARCH", new JsonObject { ["query"] = "B" })["message"]);
        Assert.True((bool)app.Request("WEATHER_LOCATION_SETTINGS")["ok"]!);
    }

    [Fact]
    public void AutoFollowsThePcsLocationUnlessItIsDenied()
    {
        // Two cases: a coordinate pair that names Tokyo, and "denied", which gives status "denied"
        // and no place.
        foreach (var (location, status, place) in new[] { ("35.68,139.76", "ok", "Tokyo"), ("denied", "denied", null) })
        {
            Environment.SetEnvironmentVariable("EDGEOS_LOCATION", location);
            var weather = new WeatherService();
            var got = new TaskCompletionSource<JsonNode>();
            weather.Send += m =>
            {
                // Only the "auto" key counts; the interim "locating" and "loading" statuses are
                // skipped, as is an "ok" that has no place yet.
                if ((string?)m["key"] == "auto" && (string?)m["weather"]!["status"] is { } s && s != "locating" && s != "loading"
                    && (s != "ok" || m["weather"]!["place"] != null)) got.TrySetResult(m["weather"]!);
            };
            // An empty request follows the PC's location, read here from EDGEOS_LOCATION.
            weather.Get(new JsonObject());
            Assert.True(got.Task.Wait(20000), "No answer came for " + location);
            Assert.Equal(status, (string?)got.Task.Result["status"]);
            Assert.Equal(place, (string?)got.Task.Result["place"]);
            // The PC's own place has its days in the PC's zone, however far its longitude is from it.
            if (place != null) AssertDayBand(Steps("lat=35.68&lon=139.76"), got.Task.Result["days"]![1]!);
        }
        // Cleared, so WeatherService objects made later don't read it.
        Environment.SetEnvironmentVariable("EDGEOS_LOCATION", null);
    }
}
