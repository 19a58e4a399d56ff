// Stand-in for Windows' media session API (Windows.Media.Control, Windows.Media and
// Windows.Storage.Streams), which only Windows has. One session, read once from the JSON file
// named by EDGEOS_MEDIA (app id, tracks with title, artist, album, duration and an artwork file,
// shuffle, repeat, which controls are enabled). The transport calls change that session in memory
// and its position moves with the clock while it plays. No file, no session.
using System.Text.Json.Nodes;
using Windows.Media;
using Windows.Storage.Streams;

namespace Windows.Media
{
    public enum MediaPlaybackAutoRepeatMode { None, Track, List }
}

namespace Windows.Storage.Streams
{
    public interface IInputStream : IDisposable { }

    public interface IRandomAccessStreamWithContentType : IDisposable
    {
        ulong Size { get; }
        string ContentType { get; }
        IInputStream GetInputStreamAt(ulong position);
    }

    public interface IRandomAccessStreamReference
    {
        Task<IRandomAccessStreamWithContentType> OpenReadAsync();
    }

    public sealed class RandomAccessStreamReference : IRandomAccessStreamReference
    {
        private readonly string _path;
        private RandomAccessStreamReference(string path) { _path = path; }

        /// <summary>
        /// The real CreateFromFile takes an IStorageFile, but this stub takes a plain path, and
        /// OpenReadAsync reads the whole file into memory at once.
        /// </summary>
        public static RandomAccessStreamReference CreateFromFile(string path) => new(path);

        public Task<IRandomAccessStreamWithContentType> OpenReadAsync()
        {
            var type = Path.GetExtension(_path).ToLowerInvariant() switch
            {
                ".jpg" or ".jpeg" => "image/jpeg",
                ".gif" => "image/gif",
                _ => "image/png",
            };
            return Task.FromResult<IRandomAccessStreamWithContentType>(new FileStreamWithType(File.ReadAllBytes(_path), type));
        }

        private sealed class FileStreamWithType(byte[] data, string type) : IRandomAccessStreamWithContentType
        {
            public ulong Size => (ulong)data.Length;
            public string ContentType => type;
            public IInputStream GetInputStreamAt(ulong position) => new Input(data, (int)position);
            public void Dispose() { }
        }

        internal sealed class Input(byte[] data, int at) : IInputStream
        {
            public byte[] Data => data;
            public int At { get; set; } = at;
            public void Dispose() { }
        }
    }

    public sealed class DataReader : IDisposable
    {
        private readonly RandomAccessStreamReference.Input _input;
        private int _loaded;

        /// <summary>
        /// The cast means only streams from this stub's RandomAccessStreamReference can be read,
        /// and any other IInputStream throws InvalidCastException; the real DataReader accepts any
        /// IInputStream.
        /// </summary>
        public DataReader(IInputStream input) { _input = (RandomAccessStreamReference.Input)input; }

        public Task<uint> LoadAsync(uint count)
        {
            _loaded = (int)Math.Min(count, (uint)(_input.Data.Length - _input.At));
            return Task.FromResult((uint)_loaded);
        }

        public void ReadBytes(byte[] value)
        {
            if (value.Length > _loaded) throw new InvalidOperationException("Not that many bytes are loaded.");
            Array.Copy(_input.Data, _input.At, value, 0, value.Length);
            _input.At += value.Length;
            _loaded -= value.Length;
        }

        public void Dispose() { }
    }
}

namespace Windows.Media.Control
{
    public enum GlobalSystemMediaTransportControlsSessionPlaybackStatus { Closed, Opened, Changing, Stopped, Playing, Paused }

    public sealed class GlobalSystemMediaTransportControlsSessionManager
    {
        private readonly GlobalSystemMediaTransportControlsSession? _session;
        private GlobalSystemMediaTransportControlsSessionManager(GlobalSystemMediaTransportControlsSession? s) { _session = s; }

        private static readonly object Gate = new();
        private static GlobalSystemMediaTransportControlsSession? _shared;
        private static string? _readFrom;

        public static Task<GlobalSystemMediaTransportControlsSessionManager> RequestAsync()
        {
            var path = Environment.GetEnvironmentVariable("EDGEOS_MEDIA") ?? "";
            lock (Gate)
            {
                // The file is read once per path; the session then lives on in memory.
                if (_readFrom != path)
                {
                    _readFrom = path;
                    _shared = path.Length > 0 && File.Exists(path)
                        ? GlobalSystemMediaTransportControlsSession.Load(path) : null;
                }
                return Task.FromResult(new GlobalSystemMediaTransportControlsSessionManager(_shared));
            }
        }

        public GlobalSystemMediaTransportControlsSession? GetCurrentSession() => _session;
    }

    public sealed class GlobalSystemMediaTransportControlsSessionMediaProperties
    {
        public string Title { get; internal set; } = "";
        public string Artist { get; internal set; } = "";
        public string AlbumTitle { get; internal set; } = "";
        public IRandomAccessStreamReference? Thumbnail { get; internal set; }
    }

    public sealed class GlobalSystemMediaTransportControlsSessionPlaybackControls
    {
        public bool IsPlayEnabled { get; internal set; }
        public bool IsPauseEnabled { get; internal set; }
        public bool IsStopEnabled { get; internal set; }
        public bool IsNextEnabled { get; internal set; }
        public bool IsPreviousEnabled { get; internal set; }
        public bool IsPlayPauseToggleEnabled { get; internal set; }
        public bool IsShuffleEnabled { get; internal set; }
        public bool IsRepeatEnabled { get; internal set; }
        public bool IsPlaybackPositionEnabled { get; internal set; }
    }

    public sealed class GlobalSystemMediaTransportControlsSessionPlaybackInfo
    {
        public GlobalSystemMediaTransportControlsSessionPlaybackStatus PlaybackStatus { get; internal set; }
        public double? PlaybackRate { get; internal set; }
        public bool? IsShuffleActive { get; internal set; }
        public MediaPlaybackAutoRepeatMode? AutoRepeatMode { get; internal set; }
        public GlobalSystemMediaTransportControlsSessionPlaybackControls Controls { get; internal set; } = new();
    }

    public sealed class GlobalSystemMediaTransportControlsSessionTimelineProperties
    {
        public TimeSpan EndTime { get; internal set; }
        public TimeSpan Position { get; internal set; }
        public DateTimeOffset LastUpdatedTime { get; internal set; }
    }

    /// <summary>
    /// Neither this session nor its manager raises change events, unlike Windows, whose session
    /// raises PlaybackInfoChanged, MediaPropertiesChanged and TimelinePropertiesChanged, so a
    /// caller here sees a change only by asking again.
    /// </summary>
    public sealed class GlobalSystemMediaTransportControlsSession
    {
        private sealed record Track(string Title, string Artist, string Album, double Duration, string Artwork);

        private readonly object _gate = new();
        private readonly List<Track> _tracks = new();
        private readonly GlobalSystemMediaTransportControlsSessionPlaybackControls _can = new();
        private int _index;
        private GlobalSystemMediaTransportControlsSessionPlaybackStatus _status;
        private double _position;            // seconds, as of _since
        private DateTimeOffset _since;
        private bool _shuffle;
        private MediaPlaybackAutoRepeatMode _repeat;

        public string SourceAppUserModelId { get; private set; } = "";

        internal static GlobalSystemMediaTransportControlsSession Load(string path)
        {
            var j = JsonNode.Parse(File.ReadAllText(path))!.AsObject();
            var dir = Path.GetDirectoryName(Path.GetFullPath(path))!;
            var s = new GlobalSystemMediaTransportControlsSession
            {
                SourceAppUserModelId = (string?)j["app"] ?? "",
                _shuffle = (bool?)j["shuffle"] ?? false,
                _repeat = ((string?)j["repeat"] ?? "none") switch
                {
                    "track" => MediaPlaybackAutoRepeatMode.Track,
                    "list" => MediaPlaybackAutoRepeatMode.List,
                    _ => MediaPlaybackAutoRepeatMode.None,
                },
                _status = (bool?)j["playing"] ?? true
                    ? GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing
                    : GlobalSystemMediaTransportControlsSessionPlaybackStatus.Paused,
                _since = DateTimeOffset.Now,
            };
            foreach (var t in j["tracks"]?.AsArray() ?? new JsonArray())
            {
                var art = (string?)t?["artwork"] ?? "";
                s._tracks.Add(new Track((string?)t?["title"] ?? "", (string?)t?["artist"] ?? "",
                    (string?)t?["album"] ?? "", (double?)t?["duration"] ?? 0,
                    art.Length > 0 ? Path.Combine(dir, art) : ""));
            }
            var c = j["controls"] as JsonObject ?? new JsonObject();
            bool On(string k) => (bool?)c[k] ?? true;
            s._can.IsPlayEnabled = s._can.IsPauseEnabled = s._can.IsPlayPauseToggleEnabled = On("play");
            s._can.IsStopEnabled = On("stop");
            s._can.IsNextEnabled = On("next");
            s._can.IsPreviousEnabled = On("prev");
            s._can.IsShuffleEnabled = On("shuffle");
            s._can.IsRepeatEnabled = On("repeat");
            s._can.IsPlaybackPositionEnabled = On("seek");
            return s;
        }

        private Track Current => _tracks.Count > 0 ? _tracks[_index] : new Track("", "", "", 0, "");

        /// <summary>The position now: it moves with the clock while playing, and a track that
        /// runs out moves on to the next one (or stops at the end of the list).</summary>
        private double Position()
        {
            if (_status != GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing) return _position;
            var now = DateTimeOffset.Now;
            var pos = _position + (now - _since).TotalSeconds;
            while (Current.Duration > 0 && pos >= Current.Duration)
            {
                pos -= Current.Duration;
                if (_repeat == MediaPlaybackAutoRepeatMode.Track) continue;
                if (_index + 1 < _tracks.Count) _index++;
                else if (_repeat == MediaPlaybackAutoRepeatMode.List) _index = 0;
                else { _status = GlobalSystemMediaTransportControlsSessionPlaybackStatus.Stopped; pos = 0; break; }
            }
            _position = pos;
            _since = now;
            return pos;
        }

        public Task<GlobalSystemMediaTransportControlsSessionMediaProperties> TryGetMediaPropertiesAsync()
        {
            lock (_gate)
            {
                Position();
                var t = Current;
                return Task.FromResult(new GlobalSystemMediaTransportControlsSessionMediaProperties
                {
                    Title = t.Title, Artist = t.Artist, AlbumTitle = t.Album,
                    Thumbnail = t.Artwork.Length > 0 && File.Exists(t.Artwork)
                        ? RandomAccessStreamReference.CreateFromFile(t.Artwork) : null,
                });
            }
        }

        public GlobalSystemMediaTransportControlsSessionPlaybackInfo GetPlaybackInfo()
        {
            lock (_gate)
            {
                Position();
                // PlaybackRate is fixed at 1 in this stub, where Windows reports the rate the
                // playing app gives.
                return new()
                {
                    PlaybackStatus = _status, PlaybackRate = 1, IsShuffleActive = _shuffle,
                    AutoRepeatMode = _repeat, Controls = _can,
                };
            }
        }

        /// <summary>
        /// Windows gives the position the app last reported, as of LastUpdatedTime, and leaves it
        /// to the caller to move it on. This stub instead works out the position at the moment of
        /// the call, so while playing, LastUpdatedTime is that same moment.
        /// </summary>
        public GlobalSystemMediaTransportControlsSessionTimelineProperties GetTimelineProperties()
        {
            lock (_gate)
            {
                var pos = Position();
                return new()
                {
                    EndTime = TimeSpan.FromSeconds(Current.Duration),
                    Position = TimeSpan.FromSeconds(pos),
                    LastUpdatedTime = _since,
                };
            }
        }

        private Task<bool> Act(bool enabled, Action change)
        {
            if (!enabled) return Task.FromResult(false);
            lock (_gate)
            {
                Position();
                change();
                _since = DateTimeOffset.Now;
            }
            return Task.FromResult(true);
        }

        private void Status(GlobalSystemMediaTransportControlsSessionPlaybackStatus s) => _status = s;

        public Task<bool> TryPlayAsync() => Act(_can.IsPlayEnabled, () => Status(GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing));
        public Task<bool> TryPauseAsync() => Act(_can.IsPauseEnabled, () => Status(GlobalSystemMediaTransportControlsSessionPlaybackStatus.Paused));
        public Task<bool> TryStopAsync() => Act(_can.IsStopEnabled, () => { Status(GlobalSystemMediaTransportControlsSessionPlaybackStatus.Stopped); _position = 0; });
        public Task<bool> TryTogglePlayPauseAsync() => Act(_can.IsPlayPauseToggleEnabled, () =>
            Status(_status == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing
                ? GlobalSystemMediaTransportControlsSessionPlaybackStatus.Paused
                : GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing));
        public Task<bool> TrySkipNextAsync() => Act(_can.IsNextEnabled && _tracks.Count > 0, () =>
        {
            _index = _shuffle ? new Random().Next(_tracks.Count) : (_index + 1) % _tracks.Count;
            _position = 0;
        });
        public Task<bool> TrySkipPreviousAsync() => Act(_can.IsPreviousEnabled && _tracks.Count > 0, () =>
        {
            // As players do: a few seconds in, "previous" starts the track over.
            if (_position < 3) _index = (_index + _tracks.Count - 1) % _tracks.Count;
            _position = 0;
        });
        public Task<bool> TryChangeShuffleActiveAsync(bool requestedShuffleState) =>
            Act(_can.IsShuffleEnabled, () => _shuffle = requestedShuffleState);
        public Task<bool> TryChangeAutoRepeatModeAsync(MediaPlaybackAutoRepeatMode requestedAutoRepeatMode) =>
            Act(_can.IsRepeatEnabled, () => _repeat = requestedAutoRepeatMode);
        public Task<bool> TryChangePlaybackPositionAsync(long requestedPlaybackPosition) =>
            Act(_can.IsPlaybackPositionEnabled, () =>
                _position = Math.Min(TimeSpan.FromTicks(requestedPlaybackPosition).TotalSeconds, Math.Max(0, Current.Duration)));
    }
}
