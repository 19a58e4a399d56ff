using System.Text.Json.Nodes;
using Windows.Media;
using Windows.Media.Control;
using Windows.Storage.Streams;

namespace EdgeOS.App;

/// <summary>Metadata, artwork and transport for whatever music app is playing right now, via the
/// Windows <c>GlobalSystemMediaTransportControls</c> API (Spotify, YouTube Music, Chrome, VLC…).
/// Polled from the agent — there is deliberately no event subscription, since those WinRT events
/// are awkward to marshal onto a plain background thread and polling can never go stale.</summary>
internal sealed class MediaWatcher
{
    /// <summary>Immutable view of the current session: identity, state, position and artwork key.</summary>
    public sealed record Snapshot(string Title, string Artist, string Album,
        string Status, string App, double Position, double Duration, string ThumbKey);

    public Snapshot Current { get; private set; } = new("", "", "", "none", "", 0, 0, "");
    /// <summary>"data:image/…;base64,…" for the current session, or "" when there is no artwork.</summary>
    public string ThumbDataUri { get; private set; } = "";
    /// <summary>Extra capability flags not carried by <see cref="Snapshot"/> (seek, shuffle, repeat).</summary>
    public JsonObject Extra { get; private set; } = new();
    public event Action<string, string>? ThumbChanged;   // (thumbKey, dataUri)

    private GlobalSystemMediaTransportControlsSessionManager? _mgr;
    private string _lastThumbKey = "";

    public async Task SampleAsync()
    {
        try
        {
            _mgr ??= await GlobalSystemMediaTransportControlsSessionManager.RequestAsync();
            var session = _mgr.GetCurrentSession();
            if (session is null) { Current = new("", "", "", "none", "", 0, 0, ""); Extra = new(); return; }

            var props = await session.TryGetMediaPropertiesAsync();
            var info = session.GetPlaybackInfo();
            var timeline = session.GetTimelineProperties();
            string playback = info.PlaybackStatus switch{
                GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing => "playing",
                GlobalSystemMediaTransportControlsSessionPlaybackStatus.Paused  => "paused",
                GlobalSystemMediaTransportControlsSessionPlaybackStatus.Stopped => "stopped",
                _ => "idle"};
            // Position is captured ~when LastUpdatedTime; project it forward by elapsed × rate so
            // the bar animates smoothly between the once-a-second polls instead of stepping.
            string key = (props.Title + "\u0001" + props.Artist + "\u0001" + props.AlbumTitle);
            // The two separators alone make the key 2 characters long, so metadata with at most
            // one character in total gets an empty thumb key. For example, a title of "Hi" with no
            // artist or album gives length 4 and is hashed.
            string thumbKey = key.Length > 3 ? Convert.ToHexString(System.Security.Cryptography.MD5.HashData(
                System.Text.Encoding.UTF8.GetBytes(key))) : "";
            double pos = timeline.Position.TotalSeconds, dur = timeline.EndTime.TotalSeconds;
            // Projection is skipped when the timestamp is still near the default value, which
            // would otherwise add years of elapsed time.
            if (playback == "playing" && timeline.LastUpdatedTime.Year > 2000)
            {
                // Elapsed time is scaled by the playback rate, and a missing or non-positive rate
                // counts as 1. For example, 1.5 s elapsed at rate 2 adds 3 s.
                double el = (DateTimeOffset.Now - timeline.LastUpdatedTime).TotalSeconds
                          * (info.PlaybackRate is double rate && rate > 0 ? rate : 1);
                // 21600 s is 6 hours.
                if (el > 0 && el < 21600) pos += el;   // ignore wild values (clock skew / stale)
                // Clamp so the projected position never passes the end. With no known duration it
                // stays unclamped.
                if (dur > 0) pos = Math.Min(pos, dur);
            }
            Current = new(props.Title ?? "", props.Artist ?? "", props.AlbumTitle ?? "",
                playback, session.SourceAppUserModelId ?? "", pos, dur, thumbKey);

            var c = info.Controls;
            Extra = new JsonObject{
                ["appName"] = AppName(session.SourceAppUserModelId ?? ""),
                ["shuffle"] = info.IsShuffleActive ?? false,
                ["repeat"] = info.AutoRepeatMode switch{
                    MediaPlaybackAutoRepeatMode.Track => "track",
                    MediaPlaybackAutoRepeatMode.List  => "list",
                    _ => "none"},
                ["can"] = new JsonObject{
                    ["prev"] = c.IsPreviousEnabled, ["next"] = c.IsNextEnabled,
                    ["play"] = c.IsPlayPauseToggleEnabled || c.IsPlayEnabled || c.IsPauseEnabled,
                    ["shuffle"] = c.IsShuffleEnabled, ["repeat"] = c.IsRepeatEnabled,
                    ["seek"] = c.IsPlaybackPositionEnabled && dur > 0,
                    ["stop"] = c.IsStopEnabled}};

            // The key is stored before reading, so an empty or failed read is not retried until
            // the track identity changes.
            if (thumbKey != _lastThumbKey)
            {
                _lastThumbKey = thumbKey;
                ThumbDataUri = await ReadThumb(props.Thumbnail);
                ThumbChanged?.Invoke(thumbKey, ThumbDataUri);
            }
        }
        catch (Exception ex)
        {
            // Activation can fail in odd ways on machines without a media app; log when acquiring
            // the manager itself failed, then the manager gets reacquired next tick.
            if (_mgr is null) Log.Write("media: " + ex.Message);
            // Any failure, including one inside a session, discards the manager so the next sample
            // calls RequestAsync again.
            _mgr = null;
        }
    }

    private static async Task<string> ReadThumb(IRandomAccessStreamReference? thumb)
    {
        if (thumb is null) return "";
        try
        {
            using var stream = await thumb.OpenReadAsync();
            // Caps artwork at 2,000,000 bytes, so the data URI stays under about 2.67 MB once
            // base64's 4/3 growth is counted. This also keeps the uint cast below in range.
            if (stream.Size == 0 || stream.Size > 2_000_000) return "";
            using var reader = new DataReader(stream.GetInputStreamAt(0));
            await reader.LoadAsync((uint)stream.Size);
            var bytes = new byte[stream.Size];
            reader.ReadBytes(bytes);
            string ct = string.IsNullOrEmpty(stream.ContentType) ? "image/png" : stream.ContentType;
            return $"data:{ct};base64,{Convert.ToBase64String(bytes)}";
        }
        catch { return ""; }
    }

    /// <summary>AUMID → display name. AUMIDs of classic desktop apps are <c>Publisher.Name_hash!App</c>
    /// or an exe path; UWP ones are package-based. So: known table first, then a cleaned-up guess.</summary>
    private static readonly Dictionary<string, string> KnownApps = new(StringComparer.OrdinalIgnoreCase){
        ["spotify"] = "Spotify", ["chrome"] = "Chrome", ["msedge"] = "Edge", ["firefox"] = "Firefox",
        ["opera"] = "Opera", ["brave"] = "Brave", ["vlc"] = "VLC", ["zunemusic"] = "Media Player",
        ["applemusic"] = "Apple Music", ["itunes"] = "iTunes", ["foobar2000"] = "foobar2000",
        ["musicbee"] = "MusicBee", ["aimp"] = "AIMP", ["tidal"] = "TIDAL", ["deezer"] = "Deezer",
        ["amazonmusic"] = "Amazon Music", ["discord"] = "Discord",
    };

    private static string AppName(string aumid)
    {
        if (aumid.Length == 0) return "";
        // Substring match anywhere in the AUMID, ignoring case, so "chrome" matches any id that
        // contains it.
        foreach (var kv in KnownApps)
            if (aumid.Contains(kv.Key, StringComparison.OrdinalIgnoreCase)) return kv.Value;
        // drop the publisher-id/bundle prefix, then "..._hash" suffix and exe extension
        string name = aumid.Split('!')[0];
        name = Path.GetFileName(name);
        if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) name = name[..^4];
        name = name.Split('_')[0];
        // For example, "Publisher.Name_hash!App" becomes "Name", and "C:\Apps\foo.exe" becomes
        // "foo" and then "Foo".
        if (name.Contains('.')) name = name[(name.LastIndexOf('.') + 1)..]; // com.spotify.Client → Client…
        // An id of 12 or more hex digits carries no readable name.
        if (name.Length >= 12 && name.All(Uri.IsHexDigit)) return "";       // hash-only id → unknown
        return name.Length > 0 ? char.ToUpperInvariant(name[0]) + name[1..] : "";
    }

    /// <summary>"toggle" | "play" | "pause" | "stop" | "next" | "prev" | "shuffle" | "repeat" | "seek".</summary>
    public async Task<bool> Command(string cmd, double arg = 0)
    {
        try
        {
            // Commands reuse the manager from the last sample, so they return false before the
            // first successful sample or after a failure.
            var session = _mgr?.GetCurrentSession();
            if (session is null) return false;
            var info = session.GetPlaybackInfo();
            switch (cmd)
            {
                case "toggle": return await session.TryTogglePlayPauseAsync();
                case "play":   return await session.TryPlayAsync();
                case "pause":  return await session.TryPauseAsync();
                case "stop":   return await session.TryStopAsync();
                case "next":   return await session.TrySkipNextAsync();
                case "prev":   return await session.TrySkipPreviousAsync();
                // An unknown shuffle state is treated as off, so the first toggle turns shuffle
                // on.
                case "shuffle": return await session.TryChangeShuffleActiveAsync(!(info.IsShuffleActive ?? false));
                // Cycles None → List → Track → None.
                case "repeat": return await session.TryChangeAutoRepeatModeAsync(info.AutoRepeatMode switch{
                    MediaPlaybackAutoRepeatMode.None  => MediaPlaybackAutoRepeatMode.List,
                    MediaPlaybackAutoRepeatMode.List  => MediaPlaybackAutoRepeatMode.Track,
                    _ => MediaPlaybackAutoRepeatMode.None});
                // Negative offsets are clamped to 0. The API takes ticks of 100 ns.
                case "seek":   return await session.TryChangePlaybackPositionAsync(TimeSpan.FromSeconds(Math.Max(0, arg)).Ticks);
            }
            // Unknown commands do nothing and report false.
            return false;
        }
        catch { return false; }
    }
}
