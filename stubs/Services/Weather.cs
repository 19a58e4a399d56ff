// Stand-ins for MET Norway's Locationforecast 2.0 (compact) and OpenStreetMap's Nominatim.
// The forecast is computed from the coordinates and the clock: a mean temperature by latitude and
// season, a day's swing peaking mid-afternoon in the place's solar time, wind, humidity, cloud and
// showers that drift with the hours; hourly steps for two days, then six-hourly steps to nine days.
// It carries Expires and Last-Modified and answers 304 to a matching If-Modified-Since. Nominatim
// searches and reverses over a small list of real places.
using System.Globalization;
using System.Text.Json.Nodes;

namespace EdgeOS.Services;

/// <summary>
/// Answers from formulas over a fixed list instead of a forecast model and a world map, so every
/// call for the same place and hour gives the same numbers. It does not check for the identifying
/// User-Agent that MET Norway requires of its callers.
/// </summary>
internal static class Weather
{
    private sealed record Place(string Name, double Lat, double Lon, string State, string Country, string Code);

    private static readonly Place[] Places =
    {
        new("Oslo", 59.9133, 10.7389, "Oslo", "Norway", "no"),
        new("Bergen", 60.3943, 5.3259, "Vestland", "Norway", "no"),
        new("Trondheim", 63.4305, 10.3951, "Trøndelag", "Norway", "no"),
        new("Tromsø", 69.6496, 18.9560, "Troms", "Norway", "no"),
        new("Stockholm", 59.3251, 18.0711, "Stockholm County", "Sweden", "se"),
        new("Copenhagen", 55.6867, 12.5701, "Capital Region of Denmark", "Denmark", "dk"),
        new("Berlin", 52.5170, 13.3889, "Berlin", "Germany", "de"),
        new("London", 51.5074, -0.1278, "England", "United Kingdom", "gb"),
        new("Paris", 48.8589, 2.3200, "Ile-de-France", "France", "fr"),
        new("New York", 40.7127, -74.0060, "New York", "United States", "us"),
        new("Tokyo", 35.6769, 139.7639, "Tokyo", "Japan", "jp"),
        new("Sydney", -33.8698, 151.2083, "New South Wales", "Australia", "au"),
    };

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static void Map(WebApplication app)
    {
        app.MapGet("/weather/compact", (HttpRequest req, HttpResponse res, double lat, double lon) =>
        {
            var now = DateTimeOffset.UtcNow;
            // The model runs every hour; its answer holds until half past.
            var run = new DateTimeOffset(now.Year, now.Month, now.Day, now.Hour, 0, 0, TimeSpan.Zero);
            res.Headers.LastModified = run.ToString("R");
            res.Headers.Expires = run.AddMinutes(now.Minute < 30 ? 30 : 90).ToString("R");
            if (req.Headers.IfModifiedSince.Count > 0
                && DateTimeOffset.TryParse(req.Headers.IfModifiedSince.ToString(), Inv, DateTimeStyles.AssumeUniversal, out var since)
                && since >= run)
                return Results.StatusCode(304);
            return Results.Text(Forecast(lat, lon, run).ToJsonString(), "application/json");
        });
        app.MapGet("/nominatim/search", (string q) =>
        {
            // Real Nominatim searches free text over its whole map. Here a query matches only when
            // it is the start of one of the twelve city names, so "ber" finds Bergen and Berlin,
            // while "Norway" finds nothing and gives an empty array.
            var hits = Places.Where(p => p.Name.StartsWith(q.Trim(), StringComparison.OrdinalIgnoreCase));
            return Results.Text(new JsonArray(hits.Select(p => (JsonNode)Answer(p)).ToArray()).ToJsonString(), "application/json");
        });
        app.MapGet("/nominatim/reverse", (double lat, double lon) =>
            Results.Text(Answer(Places.MinBy(p => Distance(p, lat, lon))!).ToJsonString(), "application/json"));
    }

    private static JsonObject Answer(Place p) => new()
    {
        ["lat"] = p.Lat.ToString(Inv), ["lon"] = p.Lon.ToString(Inv), ["name"] = p.Name,
        ["address"] = new JsonObject { ["city"] = p.Name, ["state"] = p.State, ["country"] = p.Country, ["country_code"] = p.Code },
    };

    private static double Distance(Place p, double lat, double lon)
    {
        double R(double d) => d * Math.PI / 180;
        var a = Math.Pow(Math.Sin(R(p.Lat - lat) / 2), 2) + Math.Cos(R(lat)) * Math.Cos(R(p.Lat)) * Math.Pow(Math.Sin(R(p.Lon - lon) / 2), 2);
        return 2 * Math.Asin(Math.Sqrt(a));
    }

    private static JsonObject Forecast(double lat, double lon, DateTimeOffset run)
    {
        var steps = new JsonArray();
        for (var t = run; t <= run.AddDays(9); t = t.AddHours(t < run.AddHours(48) ? 1 : 6))
        {
            var (temp, wind, dir, hum, _, _) = At(lat, lon, t);
            var data = new JsonObject
            {
                ["instant"] = new JsonObject
                {
                    ["details"] = new JsonObject
                    {
                        ["air_temperature"] = temp, ["wind_speed"] = wind, ["wind_from_direction"] = dir,
                        ["relative_humidity"] = hum,
                    },
                },
            };
            if (t < run.AddHours(48)) data["next_1_hours"] = Period(lat, lon, t, 1);
            data["next_6_hours"] = Period(lat, lon, t, 6);
            data["next_12_hours"] = new JsonObject { ["summary"] = new JsonObject { ["symbol_code"] = Symbol(lat, lon, t, 12) } };
            steps.Add(new JsonObject { ["time"] = t.ToString("yyyy-MM-ddTHH:mm:ssZ", Inv), ["data"] = data });
        }
        // The real compact answer is a GeoJSON Feature that also carries geometry and units. This
        // one holds only updated_at and the timeseries.
        return new JsonObject
        {
            ["properties"] = new JsonObject
            {
                ["meta"] = new JsonObject { ["updated_at"] = run.ToString("yyyy-MM-ddTHH:mm:ssZ", Inv) },
                ["timeseries"] = steps,
            },
        };
    }

    /// <summary>The weather at a place and time.</summary>
    private static (double temp, double wind, double dir, double hum, double cloud, double rain) At(double lat, double lon, DateTimeOffset t)
    {
        var solar = (t.UtcDateTime.TimeOfDay.TotalHours + lon / 15 + 24) % 24;
        // Winter is in January in the north and in July in the south.
        var season = Math.Cos(2 * Math.PI * (t.DayOfYear - 15) / 365.25) * Math.Sign(lat) * Math.Abs(lat) / 90;
        var hours = t.ToUnixTimeSeconds() / 3600.0;
        var drift = Math.Sin(hours / 17 + lat) + Math.Sin(hours / 41 + lon);
        var temp = 28 - 0.45 * Math.Abs(lat) - 14 * season + 4 * Math.Cos(2 * Math.PI * (solar - 15) / 24) + 2 * drift;
        var wind = 3 + 2.5 * (1 + Math.Sin(hours / 9 + lon));
        var dir = (200 + 80 * Math.Sin(hours / 23 + lat)) % 360;
        var cloud = Math.Clamp(50 + 45 * Math.Sin(hours / 13 + lat + lon), 0, 100);
        var rain = cloud > 80 ? (cloud - 80) / 8 : 0;
        var hum = Math.Clamp(55 + cloud * 0.4 - 2 * drift, 20, 100);
        return (Math.Round(temp, 1), Math.Round(wind, 1), Math.Round(dir), Math.Round(hum, 1), Math.Round(cloud, 1), Math.Round(rain, 1));
    }

    private static JsonObject Period(double lat, double lon, DateTimeOffset t, int hours)
    {
        double rain = 0;
        for (var h = 0; h < hours; h++) rain += At(lat, lon, t.AddHours(h)).rain;
        return new JsonObject
        {
            ["summary"] = new JsonObject { ["symbol_code"] = Symbol(lat, lon, t, hours) },
            ["details"] = new JsonObject { ["precipitation_amount"] = Math.Round(rain, 1) },
        };
    }

    /// <summary>The symbol for the period's middle: cloud and rain, day or night by the sun.</summary>
    private static string Symbol(double lat, double lon, DateTimeOffset t, int hours)
    {
        var mid = t.AddHours(hours / 2.0);
        var (_, _, _, _, cloud, rain) = At(lat, lon, mid);
        var solar = (mid.UtcDateTime.TimeOfDay.TotalHours + lon / 15 + 24) % 24;
        var part = solar is >= 7 and < 19 ? "_day" : "_night";
        return rain > 1.5 ? "rain" : rain > 0 ? "lightrainshowers" + part
            : cloud > 70 ? "cloudy" : cloud > 35 ? "partlycloudy" + part : cloud > 15 ? "fair" + part : "clearsky" + part;
    }
}
