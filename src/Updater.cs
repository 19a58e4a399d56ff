/*
 * Moves installer-driven updates through the states checking, current, downloading, ready, error
 * and unavailable, raising Changed after each move and reporting them through ToJson. A timer
 * starts Check thirty seconds after Start and then every six hours. Check finds a release,
 * downloads it and stores it, and Apply installs that stored release and restarts. Every path
 * first gets the update manager from Manager, which creates it once under the lock. On a copy the
 * installer did not put there, Manager fixes the state at unavailable.
 */
using System.Text.Json.Nodes;
using Velopack;

namespace EdgeOS.App;

/// <summary>
/// Updates through the installer's own update manager: a check shortly after start and every six
/// hours, downloading what it finds; the app window installs a ready update and restarts.
/// </summary>
internal sealed class Updater
{
    private readonly object _gate = new();
    private System.Threading.Timer? _timer;
    private UpdateManager? _mgr;
    private UpdateInfo? _ready;
    private string _state = "idle", _latest = "", _message = "";
    /// <summary>
    /// 1 while a Check runs, set back to 0 in its finally. It is swapped atomically, so a second
    /// caller returns at once and timer ticks never overlap manual checks.
    /// </summary>
    private int _busy;

    public event Action? Changed;

    private const string Feed = "https://zalmedor.com/api/edgeos/updates";

    public void Start() => _timer = new System.Threading.Timer(_ => _ = Check(), null, TimeSpan.FromSeconds(30), TimeSpan.FromHours(6));

    public void Stop() => _timer?.Dispose();

    /// <summary>Checks now, and downloads what it finds.</summary>
    public async Task Check()
    {
        if (Interlocked.Exchange(ref _busy, 1) != 0) return;
        try
        {
            var mgr = Manager();
            if (mgr == null) return;
            Set("checking", "", "");
            var info = await mgr.CheckForUpdatesAsync();
            // A null result means no newer release, which is reported as up to date.
            if (info == null) { Set("current", "", "EdgeOS is up to date."); return; }
            var latest = info.TargetFullRelease.Version.ToString();
            Set("downloading", latest, "");
            await mgr.DownloadUpdatesAsync(info, null, CancellationToken.None);
            // Stored under the lock because Apply reads it, possibly from another thread.
            lock (_gate) _ready = info;
            Set("ready", latest, $"EdgeOS {latest} is ready to install.");
        }
        catch (Exception e)
        {
            Log.Write("update: " + e.Message);
            // A null latest keeps the last known version, so the report still names it after a
            // failed check.
            Set("error", null, "Could not check for updates: " + e.Message);
        }
        finally { Interlocked.Exchange(ref _busy, 0); }
    }

    /// <summary>Installs the downloaded update and restarts into it; false with why otherwise.</summary>
    public bool Apply(out string why)
    {
        UpdateInfo? ready;
        lock (_gate) ready = _ready;
        var mgr = Manager();
        // On an uninstalled copy, _message already holds the unavailable explanation set by
        // Manager.
        if (mgr == null) { why = _message; return false; }
        if (ready == null) { why = "No update is ready to install."; return false; }
        try
        {
            mgr.ApplyUpdatesAndRestart(ready.TargetFullRelease, Array.Empty<string>());
            why = "";
            return true;
        }
        catch (Exception e)
        {
            Log.Write("update apply: " + e.Message);
            why = "Could not install the update: " + e.Message;
            return false;
        }
    }

    public JsonObject ToJson()
    {
        // Called only for its side effect: the first report from an uninstalled copy already says
        // unavailable.
        Manager();
        lock (_gate)
            return new JsonObject
            {
                ["state"] = _state,
                ["current"] = Engine.Version,
                ["latest"] = _latest.Length > 0 ? _latest : null,
                ["message"] = _message,
            };
    }

    /// <summary>The update manager, or null (state "unavailable") for a copy the installer did not put there.</summary>
    private UpdateManager? Manager()
    {
        lock (_gate)
        {
            if (_mgr != null) return _mgr;
            // Once unavailable, construction is not retried; Check returns before Set, so the
            // state stays there.
            if (_state == "unavailable") return null;
            try
            {
                var mgr = new UpdateManager(Feed);
                if (mgr.IsInstalled) return _mgr = mgr;
            }
            catch (Exception e) { Log.Write("update: " + e.Message); }
            _state = "unavailable";
            _message = "Updates come with the installed EdgeOS. This copy was not installed by the EdgeOS installer, so it does not update itself.";
        }
        // Raised after the lock is released, as in Set, so handlers never run while _gate is held.
        Changed?.Invoke();
        return null;
    }

    private void Set(string state, string? latest, string message)
    {
        lock (_gate)
        {
            _state = state;
            if (latest != null) _latest = latest;
            _message = message;
        }
        Changed?.Invoke();
    }
}
