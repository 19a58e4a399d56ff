using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using Windows.Devices.Geolocation;
using Timer = System.Threading.Timer;

namespace EdgeOS.App;

/* ============================================================================
 * Weather, served by the program, on a leash.
 *
 * ~/api/weather draws on MET Norway's open Locationforecast 2.0 (https://api.met.no) and the place
 * name on OpenStreetMap's Nominatim (https://nominatim.openstreetmap.org). Both services only
 * encourage honest API use, and the leash is the reason that is kind rather than loose: one
 * forecast per area, carried to every viewer, and refetched no sooner than the cache says it is
 * stale, and only while somebody is actually looking. A clock on the host looks every minute,
 * so a viewer that is away still comes back to a screen that is not hours old, and the current
 * location is looked up again about every 30 minutes. Both stop when nothing has asked for
 * weather for a while.
 *
 * "Where am I" comes from the host's location service (the same one the Settings app uses) and
 * stays on this machine; there is no IP lookup behind it. Metric or imperial follows the
 * system region.
 *
 * One request at a time for Nominatim: its usage policy wants at most one request per second.
 * ========================================================================== */

sealed class WeatherService
{
    public static readonly string UserAgent = "EdgeOS/" + Engine.Version
        + " (+https://vendor.example/products/edgeos)";

    static HttpClient MakeHttp()
    {
        // Turns on gzip and deflate. One client is shared by both services and carries the
        // identifying User-Agent on every request.
        var h = new HttpClient(new HttpClientHandler { AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate });
        h.Timeout = TimeSpan.FromSeconds(20);
        h.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", UserAgent);
        return h;
    }

    static readonly HttpClient Http = MakeHttp();

    static readonly string CachePath = Path.Combine(Log.DataDir, "weather-cache.json");
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static readonly TimeSpan Lease = TimeSpan.FromMinutes(15);

    public static bool Metric
    {
        // If the region cannot be read, units fall back to metric.
        get { try { return RegionInfo.CurrentRegion.IsMetric; } catch { return true; } }
    }

    // One place's timeline: the per-hour steps metno returned, when it changed, and when it may
    // be asked again. Plain records keep the wire format and the cache file in one shape.
    sealed class Step
    {
        public long T;
        public double Temp, Wind, Dir, Hum;
        public double? Pr1, Pr6;
        public string S1, S6, S12;
    }

    sealed class Entry
    {
        public double Lat, Lon;
        public List<Step> Steps = new();
        public DateTimeOffset? LastModified;
        public DateTimeOffset Next;
        public DateTimeOffset FetchedAt;   // when met.no answered (fresh or 304), for staleness
        public DateTimeOffset Updated;
        public DateTimeOffset Wanted;      // newest ask; the clock fetches nothing without one
        public int Fails;
        public bool Busy, NeedsName;
        public string Error = "";
    }

    public event Action<JsonObject> Send;   // broadcast one place to every viewer

    readonly object _gate = new();
    readonly Dictionary<string, Entry> _entries = new();
    readonly Dictionary<string, (string Name, string Country)> _places = new();
    readonly Dictionary<string, DateTimeOffset> _placeTried = new();
    readonly Dictionary<string, JsonArray> _searches = new(StringComparer.OrdinalIgnoreCase);
    string _autoStatus = "idle", _autoKey = "";   // idle | ok | denied | off | unavailable
    DateTimeOffset _locateTried = DateTimeOffset.MinValue;
    DateTimeOffset _autoWanted = DateTimeOffset.MinValue;
    double _autoLat, _autoLon;
    DateTimeOffset _located;
    bool _locating;

    readonly SemaphoreSlim _osm = new(1, 1);      // Nominatim: one request in the air, ever
    DateTimeOffset _osmLast = DateTimeOffset.MinValue;

    Timer _loop, _saveTimer;

    public void Start()
    {
        Load();
        _loop = new Timer(_ => Loop(), null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(60));
    }

    public void Stop() { _loop?.Dispose(); SaveNow(); }

    /* Answer a viewer. With coordinates, forecast that place; without, the place the host found.
     * A forecast is never fetched inline: the viewer's frame does not wait on the network. */
    public JsonObject Get(JsonObject msg)
    {
        bool retry = msg["retry"]?.GetValue<bool>() ?? false;
        var now = DateTimeOffset.UtcNow;

        if (TryCoord(msg["lat"], 90, out var lat) && TryCoord(msg["lon"], 180, out var lon))
        {
            string key = Key(lat, lon);
            // Only a viewer that did not send a name starts a reverse lookup. A named ask never
            // reaches Nominatim.
            bool named = (msg["name"]?.ToString() ?? "").Trim().Length > 0;
            Entry e;
            lock (_gate)
            {
                e = Ensure(key, lat, lon);
                e.Wanted = now;
                if (!named) e.NeedsName = true;
                // A manual retry ends the backoff only for a place that is failing. It never lets
                // a healthy entry be fetched before its cache time.
                if (retry && e.Fails > 0) e.Next = now;   // the viewer asked again by hand
            }
            Kick(key, e);
            if (!named) NameFor(key, e);
            return new JsonObject { ["key"] = key, ["weather"] = View(key) };
        }

        lock (_gate)
        {
            _autoWanted = now;
            // A manual retry while the location is not ok clears the last attempt time, so
            // KickAuto below looks again at once instead of waiting out the 2-minute gap.
            if (retry && _autoStatus != "ok") _locateTried = DateTimeOffset.MinValue;
        }
        KickAuto();
        return new JsonObject { ["key"] = "auto", ["weather"] = View("auto") };
    }

    /* Hand a page the host's own settings page for location: the page is EdgeOS's own interface
     * to its machine, and the switch belongs to Windows, not to the site. */
    public void OpenLocationSettings()
    {
        try { Process.Start(new ProcessStartInfo("ms-settings:privacy-location") { UseShellExecute = true }); }
        catch (Exception e) { Log.Write("weather: location settings: " + e.Message); }
    }

    /* Place search, Nominatim's search/geocoding: a named place becomes the watched place, a
     * place remembered for the next visit. OpenStreetMap's own usage policy asks for no more
     * than one request per second. */
    public async Task<(bool Ok, string Error, JsonObject Result)> Search(string query)
    {
        query = (query ?? "").Trim();
        if (query.Length < 2) return (false, "Type the name of a city.", null);
        // Queries are cut to 120 characters before they are memoized or sent, so two long queries
        // that share the first 120 characters get the same answer.
        if (query.Length > 120) query = query[..120];

        // Place names do not move; a city said again within this run never touches the service.
        lock (_gate)
            if (_searches.TryGetValue(query, out var hit))
                return (true, "", new JsonObject { ["items"] = hit.DeepClone() });

        if (await Nominatim("search?format=jsonv2&addressdetails=1&limit=8&q="
            + Uri.EscapeDataString(query)) is not JsonArray a)
            return (false, "Place search is not available right now. Try again in a moment.", null);

        var list = new JsonArray();
        var seen = new HashSet<string>();
        foreach (var n in a)
        {
            if (n is not JsonObject o) continue;
            if (!TryCoord(o["lat"], 90, out var la) || !TryCoord(o["lon"], 180, out var lo)) continue;
            var ad = o["address"] as JsonObject;
            string name = Str(o["name"]);
            if (name.Length == 0) name = PlaceName(ad);
            if (name.Length == 0) continue;
            string region = Str(ad?["state"]); if (region.Length == 0) region = Str(ad?["county"]);
            string detail = string.Join(", ", new[] { region == name ? "" : region, Str(ad?["country"]) }
                .Where(s => s.Length > 0));
            // Results are de-duplicated by name plus region and country, not by coordinates.
            if (!seen.Add(name + "|" + detail)) continue;   // the same place named twice helps nobody
            list.Add(new JsonObject
            {
                ["name"] = name, ["detail"] = detail,
                ["lat"] = Math.Round(la, 4), ["lon"] = Math.Round(lo, 4),
                ["country"] = Str(ad?["country_code"]).ToUpperInvariant(),
            });
        }
        lock (_gate)
        {
            // The search memo is emptied completely once it holds more than 50 queries. The cached
            // list is cloned because a JsonNode can belong to only one parent.
            if (_searches.Count > 50) _searches.Clear();
            _searches[query] = (JsonArray)list.DeepClone();
        }
        return (true, "", new JsonObject { ["items"] = list });
    }

    /* ---- the leash ---- */

    void Loop()
    {
        try
        {
            var now = DateTimeOffset.UtcNow;
            List<(string, Entry)> due;
            bool auto;
            lock (_gate)
            {
                // A place is refetched only if someone asked for it within the Lease (15 minutes),
                // no fetch is running, and its wait has passed. Once viewers stop asking, the
                // clock stops fetching for them.
                due = _entries.Where(kv => now - kv.Value.Wanted < Lease && !kv.Value.Busy && now >= kv.Value.Next)
                              .Select(kv => (kv.Key, kv.Value)).ToList();
                // The host's own location is refreshed on the same terms: only while an "auto" ask
                // is younger than the Lease.
                auto = now - _autoWanted < Lease;
            }
            foreach (var (key, e) in due) Kick(key, e);
            if (auto) KickAuto();
        }
        catch (Exception e) { Log.Write("weather loop: " + e.Message); }
    }

    Entry Ensure(string key, double lat, double lon)
    {
        if (!_entries.TryGetValue(key, out var e))
            _entries[key] = e = new Entry { Lat = Math.Round(lat, 3), Lon = Math.Round(lon, 3) };
        return e;
    }

    void Kick(string key, Entry e)
    {
        // The reservation is taken under the same lock the Loop tests under, so one place is
        // never fetched twice at once even when a viewer's ask and the clock land together.
        lock (_gate)
        {
            // Next is checked here as well as in Loop, so a viewer's ask inside the wait does
            // nothing. The only early re-ask comes from Get, which moves Next to now on a manual
            // retry after a failure.
            if (e.Busy || DateTimeOffset.UtcNow < e.Next) return;
            e.Busy = true;
        }
        _ = Fetch(key, e);
    }

    // One place, against Locationforecast 2.0 compact.
    //
    // The cache is MET's to grade: Expires says when this data may be asked for again, and the
    // next ask waits for it, no sooner than a minute and no later than two hours. Without an
    // Expires the wait is 30 minutes. The re-ask is conditional (If-Modified-Since), so a 304
    // only moves the clock.
    async Task Fetch(string key, Entry e)
    {
        var now = DateTimeOffset.UtcNow;
        try
        {
            string url = string.Format(Inv,
                ForecastUrl + "?lat={0:0.###}&lon={1:0.###}",
                e.Lat, e.Lon);

            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            DateTimeOffset? ims;
            bool have;
            lock (_gate) { ims = e.LastModified; have = e.Steps.Count > 0; }
            // A conditional request is sent only when there are steps to keep. An empty entry
            // always asks for the full forecast.
            if (have && ims is { } d) req.Headers.IfModifiedSince = d;   // 304 when nothing moved

            using var res = await Http.SendAsync(req);
            // Any backoff or TTL set after this point is counted from when the answer came back,
            // not from when the request left.
            now = DateTimeOffset.UtcNow;   // the wait above must not count against the next gap

            var ttl = TimeSpan.FromMinutes(30);   // when the answer carries no Expires
            if (res.Content.Headers.Expires is { } ex)
                ttl = ex - (res.Headers.Date ?? now);
            if (ttl < TimeSpan.FromMinutes(1)) ttl = TimeSpan.FromMinutes(1);
            if (ttl > TimeSpan.FromHours(2)) ttl = TimeSpan.FromHours(2);
            // With the clamps above and this jitter, the next ask always lands between 1 minute 5
            // seconds and 2 hours 90 seconds after the answer.
            ttl += TimeSpan.FromSeconds(Random.Shared.Next(5, 90));  // a shared host should not all land together

            int code = (int)res.StatusCode;
            if (res.StatusCode == HttpStatusCode.NotModified)
            {
                lock (_gate) { e.FetchedAt = now; e.Next = now + ttl; e.Fails = 0; e.Error = ""; }
                return;                  // MET saw our copy and saved the work
            }

            if (res.IsSuccessStatusCode)
            {
                // 203 marks a Locationforecast version that MET Norway has deprecated.
                if (code == 203) Log.Write("weather: MET Norway says this Locationforecast version is deprecated (203).");
                var (steps, updated) = Parse(await res.Content.ReadAsStringAsync());
                // A successful answer with no usable step is handled as a failure, and the data
                // already held is kept.
                if (steps.Count == 0) throw new InvalidDataException("empty forecast");
                lock (_gate)
                {
                    e.Steps = steps; e.Updated = updated; e.LastModified = res.Content.Headers.LastModified;
                    e.FetchedAt = now; e.Next = now + ttl; e.Fails = 0; e.Error = "";
                }
                return;
            }

            // 429: too many requests for this area. Back off hard; never hammered.
            if (code == 429)
            {
                Log.Write("weather: MET Norway asked us to slow down (429)");
                // A 429 or 403 skips the normal backoff and sets a fixed wait of 1 or 6 hours.
                lock (_gate) { e.Fails++; e.Next = now + TimeSpan.FromHours(1); e.Error = "MET Norway is busy. EdgeOS will try again later."; }
                return;
            }
            // 403: refused outright; wait longer still.
            if (code == 403)
            {
                Log.Write("weather: MET Norway refused the request (403)");
                lock (_gate) { e.Fails++; e.Next = now + TimeSpan.FromHours(6); e.Error = "MET Norway refused the forecast request."; }
                return;
            }

            Fail(e, $"MET Norway answered {code}.", now);
        }
        catch (Exception x)
        {
            // Only the first failure in a run is logged, so an outage that lasts hours does not
            // fill the log with one line per retry.
            if (e.Fails == 0) Log.Write("weather: " + x.Message);
            Fail(e, "EdgeOS cannot reach MET Norway. Check the internet connection.", now);
        }
        finally
        {
            // Busy is cleared before Emit, so a viewer that reacts to this broadcast by asking
            // again can start a new fetch. It is cleared on every path, including 304, errors and
            // throws, so an entry is never left reserved.
            lock (_gate) e.Busy = false;
            SaveSoon();
            Emit(key);
        }
    }

    void Fail(Entry e, string why, DateTimeOffset now)
    {
        lock (_gate)
        {
            e.Fails++;
            // Backoff doubles from 4 minutes and stops growing at 30: Fails 1 gives 2<<1 = 4,
            // Fails 2 gives 8, Fails 3 gives 16, and from Fails 4 on 2<<4 = 32 is held to 30. The
            // inner Min keeps the shift small however many times it fails.
            e.Next = now + TimeSpan.FromMinutes(Math.Min(30, 2 << Math.Min(e.Fails, 4)));   // 4, 8, 16, 30
            e.Error = why;
        }
    }

    /* ---- parse ---- */

    static (List<Step>, DateTimeOffset) Parse(string json)
    {
        var steps = new List<Step>();
        var root = JsonNode.Parse(json)?["properties"];
        var updated = DateTimeOffset.TryParse(root?["meta"]?["updated_at"]?.ToString(), Inv,
            DateTimeStyles.AssumeUniversal, out var u) ? u : DateTimeOffset.UtcNow;
        if (root?["timeseries"] is not JsonArray arr) return (steps, updated);
        foreach (var n in arr)
        {
            if (!DateTimeOffset.TryParse(n?["time"]?.ToString(), Inv, DateTimeStyles.AssumeUniversal, out var t)) continue;
            var data = n?["data"];
            var inst = data?["instant"]?["details"];
            if (inst?["air_temperature"] is null) continue;   // every viewer draws a temperature; a step without one is no step
            steps.Add(new Step
            {
                T = t.ToUnixTimeSeconds(),
                Temp = Dbl(inst["air_temperature"]) ?? 0,
                Wind = Dbl(inst["wind_speed"]) ?? 0,            // metres per second, whatever is asked
                Dir = Dbl(inst["wind_from_direction"]) ?? 0,
                Hum = Dbl(inst["relative_humidity"]) ?? 0,
                Pr1 = Dbl(data?["next_1_hours"]?["details"]?["precipitation_amount"]),
                Pr6 = Dbl(data?["next_6_hours"]?["details"]?["precipitation_amount"]),
                S1 = data?["next_1_hours"]?["summary"]?["symbol_code"]?.ToString(),
                S6 = data?["next_6_hours"]?["summary"]?["symbol_code"]?.ToString(),
                S12 = data?["next_12_hours"]?["summary"]?["symbol_code"]?.ToString(),
            });
        }
        return (steps, updated);
    }

    /* ---- host auto-location ---- */

    void KickAuto()
    {
        string key; Entry e = null;
        lock (_gate)
        {
            var now = DateTimeOffset.UtcNow;
            key = _autoKey;
            if (key.Length > 0 && _entries.TryGetValue(key, out e)) e.Wanted = now;
            // After a good fix the location is looked up again every 30 minutes. After denied, off
            // or unavailable it is tried every 2 minutes, so turning location on is noticed soon.
            var wait = _autoStatus == "ok" ? TimeSpan.FromMinutes(30) : TimeSpan.FromMinutes(2);
            // _locating guards against a second Locate starting while one is still running. It is
            // set under the lock and cleared only at the end of Locate.
            if (!_locating && now - _locateTried >= wait)
            {
                _locating = true;
                _locateTried = now;
                _ = Locate();
            }
        }
        // The fetch for the last known place is kicked outside the lock. Kick takes the lock
        // itself.
        if (e is not null) Kick(key, e);
    }

    async Task Locate()
    {
        string status;
        double la = 0, lo = 0;
        try
        {
            var access = await Geolocator.RequestAccessAsync();
            if (access != GeolocationAccessStatus.Allowed)
                status = access == GeolocationAccessStatus.Denied ? "denied" : "unavailable";
            else
            {
                var g = new Geolocator { DesiredAccuracyInMeters = 3000 };   // coarse: only the place is asked for
                // LocationStatus is this machine's answer and never asks the user anything; it may
                // be turned off even where location is allowed for applications.
                if (g.LocationStatus == PositionStatus.Disabled) status = "off";
                else
                {
                    // A cached answer is welcome and a fresh resolve takes seconds; a viewer never
                    // waits on either, and the page is re-read when this host's clock looks again.
                    var pos = await g.GetGeopositionAsync(TimeSpan.FromMinutes(20), TimeSpan.FromSeconds(20));
                    la = pos.Coordinate.Point.Position.Latitude; lo = pos.Coordinate.Point.Position.Longitude;
                    status = !double.IsNaN(la) && !double.IsInfinity(la) && !double.IsNaN(lo) && !double.IsInfinity(lo) ? "ok" : "unavailable";
                }
            }
        }
        catch (UnauthorizedAccessException) { status = "denied"; }
        catch (Exception x)
        {
            // An aborted lookup is reported to viewers as "off", not as a fault. Only the
            // "unavailable" case is logged.
            status = x.HResult == unchecked((int)0x80004004) ? "off" : "unavailable";  // E_ABORT: the lookup was aborted
            if (status == "unavailable") Log.Write("weather: location: " + x.Message);
        }

        var ask = "";
        Entry e = null;
        lock (_gate)
        {
            _locating = false;
            var prev = _autoStatus;
            _autoStatus = status;
            if (status == "ok")
            {
                // The fix is rounded to 3 decimals, the same grid that Key and Ensure use, so the
                // auto place and a typed place at the same spot share one entry and one fetch.
                _autoLat = Math.Round(la, 3); _autoLon = Math.Round(lo, 3);
                _located = DateTimeOffset.UtcNow;
                ask = _autoKey = Key(_autoLat, _autoLon);
                e = Ensure(ask, _autoLat, _autoLon);
                e.Wanted = DateTimeOffset.UtcNow;
            }
            if (prev != status) Log.Write("weather: location " + status);
        }
        if (e is not null)
        {
            SaveSoon();
            Kick(ask, e);
            // Awaited last, so the name lookup, which can wait on Nominatim's pacing, never holds
            // up the forecast kick above.
            await NameFor(ask, e);   // the place's own name, off the thread that answered the host
        }
        Emit("auto");            // viewers hear the location's status either way
    }

    /* ---- place names, OpenStreetMap ---- */

    async Task NameFor(string key, Entry e)
    {
        // Names are keyed to 2 decimals, about a kilometre, a coarser grid than forecasts use.
        // Nearby forecast keys share one name and one reverse lookup.
        string pk = PlaceKey(e.Lat, e.Lon);
        lock (_gate)
        {
            if (_places.ContainsKey(pk)) return;
            // A lookup that gave no name is not tried again for 30 minutes, so a place Nominatim
            // cannot name does not use up the shared one-per-second budget.
            if (_placeTried.TryGetValue(pk, out var t) && DateTimeOffset.UtcNow - t < TimeSpan.FromMinutes(30))
                return;
            _placeTried[pk] = DateTimeOffset.UtcNow;
        }
        if (await Nominatim(string.Format(Inv,
            "reverse?format=jsonv2&zoom=10&lat={0:0.##}&lon={1:0.##}", e.Lat, e.Lon)) is not JsonObject a
            || a["error"] is not null) return;
        var addr = a["address"] as JsonObject;
        string name = PlaceName(addr);
        if (name.Length == 0) name = Str(a["name"]);
        if (name.Length == 0) return;
        lock (_gate) _places[pk] = (name, Str(addr?["country_code"]).ToUpperInvariant());
        SaveSoon();
        Emit(key);
    }

    static string PlaceName(JsonObject a)
    {
        if (a is null) return "";
        foreach (var k in new[] { "city", "town", "village", "municipality", "hamlet", "suburb", "city_district", "county", "state", "country" })
        {
            string v = Str(a[k]);
            if (v.Length > 0) return v;
        }
        return "";
    }

    // The environment variables point these at other servers; read again on every call.
    static string ForecastUrl =>
        Environment.GetEnvironmentVariable("EDGEOS_WEATHER") is { Length: > 0 } s
            ? s
            : "https://api.met.no/weatherapi/locationforecast/2.0/compact";

    static string NominatimUrl =>
        Environment.GetEnvironmentVariable("EDGEOS_NOMINATIM") is { Length: > 0 } s
            ? s
            : "https://nominatim.openstreetmap.org/";

    async Task<JsonNode> Nominatim(string pathAndQuery)
    {
        await _osm.WaitAsync();
        try
        {
            // Requests to Nominatim are spaced at least 1.1 seconds apart, measured from when the
            // last one finished. Because the semaphore allows one request at a time, the gap holds
            // for search and reverse lookups together.
            var wait = _osmLast + TimeSpan.FromMilliseconds(1100) - DateTimeOffset.UtcNow;
            if (wait > TimeSpan.Zero) await Task.Delay(wait);
            using var req = new HttpRequestMessage(HttpMethod.Get,
                NominatimUrl + pathAndQuery);
            try { req.Headers.AcceptLanguage.ParseAdd(CultureInfo.CurrentUICulture.Name.Length > 0
                ? CultureInfo.CurrentUICulture.Name : "en"); }
            catch { }
            using var res = await Http.SendAsync(req);
            if (!res.IsSuccessStatusCode) { Log.Write($"weather: Nominatim answered {(int)res.StatusCode}"); return null; }
            return JsonNode.Parse(await res.Content.ReadAsStringAsync());
        }
        catch (Exception e) { Log.Write("weather: Nominatim: " + e.Message); return null; }
        finally { _osmLast = DateTimeOffset.UtcNow; _osm.Release(); }
    }

    /* ---- viewers ---- */

    void Emit(string key)
    {
        try
        {
            Send?.Invoke(new JsonObject { ["type"] = "WEATHER", ["key"] = key, ["weather"] = View(key) });
            // The host's own place is also "auto": both keys stay in step.
            bool followsAuto;
            // A place that is also the host's place is broadcast twice, once under its own key and
            // once as "auto", so pages watching either one update together.
            lock (_gate) followsAuto = key != "auto" && key == _autoKey;
            if (followsAuto) Send?.Invoke(new JsonObject { ["type"] = "WEATHER", ["key"] = "auto", ["weather"] = View("auto") });
        }
        catch (Exception e) { Log.Write("weather send: " + e.Message); }
    }

    JsonObject View(string key)
    {
        lock (_gate)
        {
            var v = new JsonObject { ["metric"] = Metric, ["auto"] = key == "auto" };
            if (key == "auto")
            {
                // Denied or off is shown even while a place from an earlier fix is cached.
                if (_autoStatus is "denied" or "off")
                { v["status"] = _autoStatus; return v; }
                if (_autoKey.Length == 0)
                { v["status"] = _autoStatus == "unavailable" ? "unavailable" : "locating"; return v; }
                key = _autoKey;
            }
            if (!_entries.TryGetValue(key, out var e)) { v["status"] = "loading"; return v; }
            if (_places.TryGetValue(PlaceKey(e.Lat, e.Lon), out var pl))
            { v["place"] = pl.Name; v["country"] = pl.Country; }
            v["message"] = e.Error;                       // the last trouble, empty after a good answer
            if (e.Steps.Count == 0) { v["status"] = e.Error.Length > 0 ? "error" : "loading"; return v; }

            // What the client needs, done once: the current hour, the hourly line, and each
            // place's own day bands.
            v["fetchedAt"] = e.FetchedAt.ToUnixTimeMilliseconds();
            v["updatedAt"] = e.Updated.ToUnixTimeMilliseconds();
            Fill(v, e, (bool)v["auto"]!);   // key is the place's own by now
            return v;
        }
    }

    static void Fill(JsonObject v, Entry e, bool auto)
    {
        var s = e.Steps;
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // The last step must reach at least an hour before now. A cache that ends earlier is shown
        // as out of date rather than as a current forecast.
        if (s[^1].T < now - 3600)   // data that never reaches now is not a forecast any more
        { v["status"] = "error"; if (e.Error.Length == 0) v["message"] = "The forecast is out of date."; return; }

        int i = 0;
        // Picks the last step at or before now. If every step lies in the future, i stays 0 and
        // the first step is taken as current.
        for (int k = 0; k < s.Count && s[k].T <= now; k++) i = k;
        var c = s[i];

        v["status"] = "ok";
        v["now"] = new JsonObject
        {
            ["t"] = c.T * 1000, ["temp"] = R1(c.Temp), ["feels"] = R1(Feels(c.Temp, c.Wind, c.Hum)),
            ["wind"] = R1(c.Wind), ["dir"] = Math.Round(c.Dir), ["hum"] = Math.Round(c.Hum),
            ["sym"] = c.S1 ?? c.S6 ?? c.S12 ?? "", ["precip"] = c.Pr1 ?? ((c.Pr6 ?? 0) / 6),   // mm/h
        };

        var hours = new JsonArray();
        for (int k = i; k < s.Count && hours.Count < 25; k++)
        {
            // The hourly line stops at the first gap longer than an hour, where the data moves to
            // 6-hour steps, and it holds at most 25 points.
            if (k > i && s[k].T - s[k - 1].T > 3600) break;   // never present a silent gap as hours
            hours.Add(new JsonObject { ["t"] = s[k].T * 1000, ["temp"] = R1(s[k].Temp),
                ["sym"] = s[k].S1 ?? s[k].S6 ?? "", ["precip"] = s[k].Pr1 ?? 0 });
        }
        v["hours"] = hours;

        /* Local days: each one's own high and low, its own symbol, its own rain. The offset is
         * this host's own for the host's place and for places near its zone, and otherwise the
         * hour the place's longitude gives (a location the viewer typed has no zone of its own). */
        var off = TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow);
        double offH = off.TotalHours;
        // For example, a host at UTC+1 and a place at longitude 10 gives 10/15 ≈ 0.67, within 1.5
        // of 1, so the host's offset is used. At longitude 120 the offset is Math.Round(8) = 8
        // hours.
        double h = auto || Math.Abs(e.Lon / 15 - offH) < 1.5 ? offH : Math.Round(e.Lon / 15);
        long offS = (long)(h * 3600);
        var days = new JsonArray();
        // Days are cut in the chosen local offset by dividing shifted Unix seconds by 86400. Only
        // steps from the current one onward are counted.
        foreach (var g in s.Where(x => x.T >= s[i].T).GroupBy(x => (x.T + offS) / 86400))
        {
            var hs = g.ToList();
            // The first day is always kept even when short. Later days with fewer than 3 steps,
            // usually the tail end of the data, are dropped.
            if (days.Count > 0 && hs.Count < 3) continue;   // a day we joined halfway says nothing about high or low
            // The day's symbol: the 12-hour one given early in the morning (05-08), else the 6- or
            // 1-hour one nearest noon.
            int HourOf(Step x) => (int)((x.T + offS) % 86400 / 3600);
            bool Sunny(Step x) => HourOf(x) is >= 5 and <= 8 && x.S12 != null;
            var pick = hs.FirstOrDefault(Sunny)?.S12
                    ?? hs.OrderBy(x => Math.Abs(HourOf(x) - 12)).Select(x => x.S6 ?? x.S1 ?? x.S12).FirstOrDefault(x => x != null) ?? "";
            /* The day's rain, mm: an hourly amount counts whole; a six-hour amount counts for the
             * hours until the next step, one to six of them. */
            double precip = 0;
            for (int q = 0; q < hs.Count; q++)
            {
                if (hs[q].Pr1 is { } one) precip += one;
                else if (hs[q].Pr6 is { } six)
                    precip += six * Math.Clamp((q + 1 < hs.Count ? hs[q + 1].T - hs[q].T : 3600) / 3600.0, 1, 6) / 6;
            }

            // The key was built from shifted seconds, so this is that local day's midnight
            // expressed as a UTC value. Its date and weekday are the local ones.
            var day = DateTimeOffset.FromUnixTimeSeconds(g.Key * 86400);
            days.Add(new JsonObject
            {
                ["d"] = day.ToString("yyyy-MM-dd", Inv), ["wd"] = (int)day.DayOfWeek,
                ["hi"] = R1(hs.Max(x => x.Temp)), ["lo"] = R1(hs.Min(x => x.Temp)),
                ["sym"] = pick, ["precip"] = R1(precip),
            });
            if (days.Count >= 8) break;
        }
        v["days"] = days;
        var tod = s.Skip(i).Where(x => (x.T + offS) / 86400 == (s[i].T + offS) / 86400).ToList();
        // When fewer than 6 steps remain in the local day, as late in the evening, today's high
        // and low come from the next 24 hours instead.
        if (tod.Count < 6) tod = s.Skip(i).Where(x => x.T < s[i].T + 86400).ToList();
        v["today"] = new JsonObject { ["hi"] = R1(tod.Max(x => x.Temp)), ["lo"] = R1(tod.Min(x => x.Temp)) };
    }

    /* "Feels like": wind chill (Environment Canada's formula, wind in km/h) while the air is at
     * or below 10 C and the wind is above 4.8 km/h; the heat index while the air is at or above
     * 27 C and the humidity at or above 40 %; otherwise the air temperature itself. */
    static double Feels(double t, double windMs, double rh)
    {
        double kmh = windMs * 3.6;
        // Wind chill needs a wind above 4.8 km/h. Calm or warm air falls through to the checks
        // below.
        if (t <= 10 && kmh > 4.8)
            return Math.Round(13.12 + 0.6215 * t - 11.37 * Math.Pow(kmh, 0.16) + 0.3965 * t * Math.Pow(kmh, 0.16), 1);
        if (t >= 27 && rh >= 40)    // warm and humid: the heat index
        {
            // The heat index regression works in Fahrenheit and relative humidity in percent. The
            // result goes back to Celsius in the line below.
            double f = t * 9 / 5 + 32;
            return Math.Round((-42.379 + 2.04901523 * f + 10.14333127 * rh - 0.22475541 * f * rh
                - 0.00683783 * f * f - 0.05481717 * rh * rh + 0.00122874 * f * f * rh + 0.00085282 * f * rh * rh
                - 0.00000199 * f * f * rh * rh - 32) * 5 / 9, 1);
        }
        return Math.Round(t, 1);
    }

    /* ---- persistence: one file, written off the callers' threads ---- */

    void SaveSoon()
    {
        lock (_gate)
        {
            // Each call restarts a 2-second timer, so a burst of changes leads to a single write
            // once they stop.
            _saveTimer?.Dispose();
            _saveTimer = new Timer(_ => SaveNow(), null, 2000, Timeout.Infinite);
        }
    }

    void SaveNow()
    {
        try
        {
            string text;
            lock (_gate)
            {
                var forgotten = DateTimeOffset.UtcNow - TimeSpan.FromDays(3);
                var list = new JsonObject();
                foreach (var (k, e) in _entries)
                    if (e.Steps.Count > 0 && !(e.Wanted < forgotten && k != _autoKey))
                        list[k] = new JsonObject { ["lat"] = e.Lat, ["lon"] = e.Lon, ["lm"] = e.LastModified?.ToUnixTimeSeconds(),
                            ["next"] = e.Next.ToUnixTimeSeconds(), ["at"] = e.FetchedAt.ToUnixTimeSeconds(),
                            ["up"] = e.Updated.ToUnixTimeSeconds(), ["wanted"] = e.Wanted.ToUnixTimeSeconds(),
                            ["steps"] = new JsonArray(e.Steps.Select(x => (JsonNode)new JsonArray
                                { (JsonNode)x.T, x.Temp, x.Wind, x.Dir, x.Hum, x.Pr1, x.Pr6, x.S1, x.S6, x.S12 }).ToArray()) };
                var places = new JsonObject();
                foreach (var (k, p) in _places) places[k] = new JsonArray(p.Name, p.Country);
                text = new JsonObject { ["v"] = 1, ["entries"] = list, ["places"] = places,
                    ["auto"] = _autoKey.Length == 0 ? null : new JsonObject { ["lat"] = _autoLat, ["lon"] = _autoLon } }
                    .ToJsonString();
            }
            Directory.CreateDirectory(Log.DataDir);
            // The file is written to a temporary copy and then moved over the old one, so a crash
            // while writing never leaves a half-written cache.
            File.WriteAllText(CachePath + ".tmp", text, new UTF8Encoding(false));
            File.Move(CachePath + ".tmp", CachePath, true);
        }
        catch (Exception e) { Log.Write("weather cache: " + e.Message); }
    }

    void Load()
    {
        try
        {
            if (!File.Exists(CachePath)) return;
            if (JsonNode.Parse(File.ReadAllText(CachePath)) is not JsonObject o) return;
            lock (_gate)
            {
                if (o["entries"] is JsonObject es)
                    foreach (var (k, n) in es)
                    {
                        // Entries without usable coordinates are skipped. Missing times load as
                        // the Unix epoch, which makes the entry due at once and not wanted.
                        if (n is not JsonObject p || Dbl(p["lat"]) is not double la || Dbl(p["lon"]) is not double lo) continue;
                        var e = new Entry { Lat = la, Lon = lo,
                            LastModified = Long(p["lm"]) is { } lm ? DateTimeOffset.FromUnixTimeSeconds(lm) : null,
                            Next = DateTimeOffset.FromUnixTimeSeconds(Long(p["next"]) ?? 0),
                            FetchedAt = DateTimeOffset.FromUnixTimeSeconds(Long(p["at"]) ?? 0),
                            Updated = DateTimeOffset.FromUnixTimeSeconds(Long(p["up"]) ?? 0),
                            Wanted = DateTimeOffset.FromUnixTimeSeconds(Long(p["wanted"]) ?? 0) };
                        if (p["steps"] is JsonArray sa)
                            foreach (var x in sa.OfType<JsonArray>().Where(x => x.Count >= 10))
                                e.Steps.Add(new Step { T = Long(x[0]) ?? 0, Temp = Dbl(x[1]) ?? 0, Wind = Dbl(x[2]) ?? 0,
                                    Dir = Dbl(x[3]) ?? 0, Hum = Dbl(x[4]) ?? 0, Pr1 = Dbl(x[5]), Pr6 = Dbl(x[6]),
                                    S1 = x[7]?.ToString(), S6 = x[8]?.ToString(), S12 = x[9]?.ToString() });
                        _entries[k] = e;
                    }
                if (o["places"] is JsonObject pl)
                    foreach (var (k, n) in pl)
                        if (n is JsonArray a && a.Count >= 2) _places[k] = (a[0]?.ToString() ?? "", a[1]?.ToString() ?? "");
                if (o["auto"] is JsonObject au && Dbl(au["lat"]) is double lat && Dbl(au["lon"]) is double lon)
                { _autoLat = lat; _autoLon = lon; _autoKey = Key(lat, lon); Ensure(_autoKey, lat, lon); }
            }
        }
        catch (Exception e) { Log.Write("weather cache: " + e.Message); }
    }

    /* ---- small things ---- */

    static string Key(double lat, double lon) => string.Format(Inv, "{0:0.000},{1:0.000}", Math.Round(lat, 3), Math.Round(lon, 3));
    static string PlaceKey(double lat, double lon) => string.Format(Inv, "{0:0.00},{1:0.00}", Math.Round(lat, 2), Math.Round(lon, 2));
    static double R1(double x) => Math.Round(x, 1);

    static string Str(JsonNode n) { try { return (n?.ToString() ?? "").Trim(); } catch { return ""; } }

    static double? Dbl(JsonNode n)
    {
        if (n is null) return null;
        try { return n.GetValue<double>(); } catch { }
        return double.TryParse(n.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;
    }

    static long? Long(JsonNode n) { var d = Dbl(n); return d is null ? null : (long)d.Value; }

    static bool TryCoord(JsonNode n, double max, out double v)
    {
        v = 0;
        if (n is null) return false;
        double? d = null;
        try { d = n.GetValue<double>(); } catch { }
        if (d is null)
        {
            string s = n.ToString().Trim();
            // A comma is read as the decimal mark only when there is no dot: "59,9" becomes 59.9.
            // "1,234.5" keeps its comma and fails to parse.
            if (!s.Contains('.')) s = s.Replace(',', '.');
            if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var p)) d = p;
        }
        // NaN, infinities and values past ±max are refused. For latitude max is 90, for longitude
        // 180.
        if (d is not double x || double.IsNaN(x) || double.IsInfinity(x) || Math.Abs(x) > max) return false;
        v = x;
        return true;
    }
}
