// Stand-in for Windows' Core Audio as NAudio.Wasapi wraps it (NAudio.CoreAudioApi), which only
// Windows has. It holds a speaker (the default output) and a headset, a microphone, and on the
// speaker two sessions owned by running processes: this one and its parent. Volume and mute are
// really set and read back, in memory for the life of the process; peaks move with the clock,
// scaled by the volume, and are silent while muted.
using System.Diagnostics;

namespace NAudio.CoreAudioApi
{
    public enum DataFlow { Render, Capture, All }

    public enum Role { Multimedia }

    public enum DeviceState { Active = 1 }

    public enum AudioSessionState { AudioSessionStateActive, AudioSessionStateExpired }

    /// <summary>What the stand-in's endpoints and sessions hold; shared by every enumerator, as Windows is.</summary>
    internal sealed class Level
    {
        public float Volume = 1f;
        public bool Mute;
        public double Phase;

        public float Peak => Mute ? 0f : (float)(Volume * (0.5 + 0.4 * Math.Sin(Environment.TickCount / 300.0 + Phase)));
    }

    internal static class AudioWorld
    {
        public sealed record Endpoint(string Id, string Name, DataFlow Flow, Level Level, List<Session> Sessions);
        public sealed record Session(string Id, int Pid, Level Level);

        public static readonly List<Endpoint> Endpoints = Build();

        private static List<Endpoint> Build()
        {
            var self = Process.GetCurrentProcess().Id;
            // The parent is the fourth field of /proc/self/stat, after the name in parentheses.
            var stat = File.ReadAllText("/proc/self/stat");
            var parent = int.Parse(stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1]);
            return new()
            {
                new("{0.0.0.00000000}.{speakers}", "Speakers (Realtek(R) Audio)", DataFlow.Render, new Level { Volume = 0.6f }, new()
                {
                    new($"speakers|{self}", self, new Level { Volume = 1f, Phase = 1 }),
                    new($"speakers|{parent}", parent, new Level { Volume = 0.8f, Phase = 2 }),
                }),
                new("{0.0.0.00000000}.{headset}", "Headset Earphone (USB Audio)", DataFlow.Render, new Level { Volume = 0.4f }, new()),
                new("{0.0.1.00000000}.{microphone}", "Microphone (USB Audio)", DataFlow.Capture, new Level { Volume = 0.7f, Phase = 3 }, new()),
            };
        }
    }

    public class MMDeviceEnumerator
    {
        public MMDeviceCollection EnumerateAudioEndPoints(DataFlow dataFlow, DeviceState dwStateMask) =>
            new(AudioWorld.Endpoints.Where(e => (dwStateMask & DeviceState.Active) != 0 && (dataFlow == DataFlow.All || e.Flow == dataFlow))
                .Select(e => new MMDevice(e)).ToList());

        public MMDevice GetDefaultAudioEndpoint(DataFlow dataFlow, Role role) =>
            new(AudioWorld.Endpoints.First(e => e.Flow == dataFlow));
    }

    public class MMDeviceCollection : IEnumerable<MMDevice>
    {
        private readonly List<MMDevice> _devices;
        internal MMDeviceCollection(List<MMDevice> devices) { _devices = devices; }
        public IEnumerator<MMDevice> GetEnumerator() => _devices.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MMDevice : IDisposable
    {
        private readonly AudioWorld.Endpoint _e;
        internal MMDevice(AudioWorld.Endpoint e) { _e = e; }
        public string ID => _e.Id;
        public string FriendlyName => _e.Name;
        public DataFlow DataFlow => _e.Flow;
        public AudioEndpointVolume AudioEndpointVolume => new(_e.Level);
        public AudioMeterInformation AudioMeterInformation => new(_e.Level);
        public AudioSessionManager AudioSessionManager => new(_e);
        public void Dispose() { }
    }

    /// <summary>What a device's and an app's volume have alike here: a level 0–1 (Windows refuses
    /// any other) and a mute.</summary>
    public abstract class LevelControl
    {
        private protected readonly Level L;
        private protected LevelControl(Level l) { L = l; }
        private protected float Scalar
        {
            get => L.Volume;
            set => L.Volume = value is >= 0f and <= 1f ? value : throw new ArgumentOutOfRangeException(nameof(value));
        }
        public bool Mute { get => L.Mute; set => L.Mute = value; }
    }

    public class AudioEndpointVolume : LevelControl
    {
        internal AudioEndpointVolume(Level l) : base(l) { }
        public float MasterVolumeLevelScalar { get => Scalar; set => Scalar = value; }
    }

    public class AudioMeterInformation
    {
        private readonly Level _l;
        internal AudioMeterInformation(Level l) { _l = l; }
        public float MasterPeakValue => _l.Peak;
    }

    public class AudioSessionManager
    {
        private readonly AudioWorld.Endpoint _e;
        internal AudioSessionManager(AudioWorld.Endpoint e) { _e = e; Sessions = new(_e); }
        public SessionCollection Sessions { get; private set; }
        public void RefreshSessions() => Sessions = new(_e);
    }

    public class SessionCollection
    {
        private readonly List<AudioSessionControl> _sessions;
        internal SessionCollection(AudioWorld.Endpoint e) { _sessions = e.Sessions.Select(s => new AudioSessionControl(s)).ToList(); }
        public int Count => _sessions.Count;
        public AudioSessionControl this[int index] => _sessions[index];
    }

    public class AudioSessionControl : IDisposable
    {
        private readonly AudioWorld.Session _s;
        internal AudioSessionControl(AudioWorld.Session s) { _s = s; }
        public string GetSessionInstanceIdentifier => _s.Id;
        public uint GetProcessID => (uint)_s.Pid;
        public bool IsSystemSoundsSession => false;
        public AudioSessionState State => AudioSessionState.AudioSessionStateActive;
        public SimpleAudioVolume SimpleAudioVolume => new(_s.Level);
        public AudioMeterInformation AudioMeterInformation => new(_s.Level);
        public void Dispose() { }
    }

    public class SimpleAudioVolume : LevelControl
    {
        internal SimpleAudioVolume(Level l) : base(l) { }
        public float Volume { get => Scalar; set => Scalar = value; }
    }
}
