using System.Text.Json.Nodes;

namespace EdgeOS.App;

/// <summary>
/// Husker hvilken klient der sidst brugte hvert virtuelle dæk, og melder ændringer videre.
/// </summary>
internal sealed class VirtualDeckManager
{
    private readonly object _gate = new();
    private readonly Dictionary<string, VirtualDeck> _decks = new();
    private readonly Dictionary<string, DateTime> _seen = new();
    private volatile bool _enabled;
    public bool Enabled => _enabled;

    public event Action<string>? DeckChanged;
    public event Action<string, int, string>? IconReady;
    public event Action? DevicesChanged;
    // Hvem der sidst satte gitteret for hvert dæk, og hvornår (udløber efter 45 s,
    // så et felt der bare stopper giver gitteret fri igen).
    private readonly Dictionary<string, (string tile, DateTime at)> _gridOwner = new();
    private readonly System.Threading.Timer _gc;

    public VirtualDeckManager()
        => _gc = new System.Threading.Timer(_ => Sweep(), null, 10000, 10000);

    public void SetEnabled(bool on)
    {
        if (on == _enabled) return;
        _enabled = on;
        if (on) return; // dækkene oprettes ved næste Use
        List<VirtualDeck> old;
        // Everything is cleared under the lock, but Stop and the events run after it so handlers
        // can call back in without deadlocking.
        lock (_gate) { old = _decks.Values.ToList(); _decks.Clear(); _seen.Clear(); _gridOwner.Clear(); }
        foreach (var d in old) { d.Stop(); DeckChanged?.Invoke(d.Target); }
    }

    private VirtualDeck? OwnerOf(string deviceId)
    {
        if (string.IsNullOrEmpty(deviceId)) return null;
        // Mirror decks never count as owners, so a device shown only by a mirror gets its own deck
        // through Use.
        lock (_gate) foreach (var d in _decks.Values)
            if (!d.Mirror && d.DeviceId == deviceId) return d;
        return null;
    }

    /// <summary>
    /// Må dette felt sætte dækkets gitter? Sidst aktive felt vinder; et andet felt kan ikke
    /// overtage gitteret, før ejeren har været stille i 45 s.
    /// </summary>
    private bool ClaimsGrid(string target, string tile)
    {
        lock (_gate)
        {
            // Another tile may take the grid only once the owner has been silent past 45 s; an
            // owner with an empty tile never blocks. Passing this check always records the caller
            // as owner with a fresh time.
            if (_gridOwner.TryGetValue(target, out var o) && o.tile.Length > 0
                && o.tile != tile && (DateTime.UtcNow - o.at).TotalSeconds <= 45) return false;
            _gridOwner[target] = (tile ?? "", DateTime.UtcNow);
            return true;
        }
    }

    /// <summary>Et dæk der kender sit enhedsnavn kan genbruges, så det får samme virtuelle dæk
    /// og samme gitter tilbage. Uden navn oprettes ét dæk per navn.</summary>
    public void Use(string? device, string name, int cols, int rows, bool peek = false, string tile = "")
    {
        if (!_enabled) return;
        var hasId = !string.IsNullOrEmpty(device);
        if (hasId)
        {
            // A device already driven by one of our decks, under any target, is only refreshed
            // here, so it never gets a second deck.
            var owner = OwnerOf(device!);
            if (owner != null)
            {
                lock (_gate) _seen[owner.Target] = DateTime.UtcNow;
                DeckChanged?.Invoke(owner.Target);
                return;
            }
        }
        // Uden enhedsnavn: ét dæk per navn.
        var target = hasId ? "id:" + device : "new:" + (string.IsNullOrWhiteSpace(name) ? "EdgeOS" : name.Trim());
        bool created = false;
        VirtualDeck? d;
        lock (_gate)
        {
            _seen[target] = DateTime.UtcNow;
            if (!_decks.TryGetValue(target, out d))
            {
                d = new VirtualDeck { Target = target };
                _decks[target] = d;
                created = true;
            }
        }
        // Wiring and Begin run outside the lock; only the call that inserted the deck does this,
        // so handlers are attached once.
        if (created)
        {
            d.Changed += () => DeckChanged?.Invoke(target);
            d.IconReady += (i, uri) => IconReady?.Invoke(target, i, uri);
            d.DevicesChanged += () => DevicesChanged?.Invoke();
            d.SetTarget(hasId, hasId ? device! : name);
            // A new deck takes its grid unconditionally, and the creating tile becomes the owner.
            ClaimsGrid(target, tile);
            d.SetGrid(cols, rows);
            d.Begin();
            DeckChanged?.Invoke(target);
        }
        else if (!peek)
        {
            // Et bevidst valg overskriver det der stod der; et stille peek gør ikke.
            d.SetTarget(hasId, hasId ? device! : name);
            // A non-owning tile still updates the target but may not resize the grid.
            if (ClaimsGrid(target, tile)) d.SetGrid(cols, rows);
        }
    }

    /// <summary>Knaptryk og sideskift fra grænsefladen.</summary>
    public void Press(string target, int index) => Get(target)?.Press(index);
    public void NextPage(string target) => Get(target)?.NextPage();
    public void PrevPage(string target) => Get(target)?.PrevPage();
    public void SetPage(string target, int index) => Get(target)?.SetPage(index);

    /// <summary>Finder dækket for target; et "id:"-target findes også via enhedens ejer.</summary>
    private VirtualDeck? Get(string target)
    {
        lock (_gate) if (_decks.TryGetValue(target, out var d)) return d;
        // "id:" decks created under another target are still found through the device owner;
        // target[3..] strips the prefix.
        if (!target.StartsWith("id:")) return null;
        return OwnerOf(target[3..]);
    }

    public void Stop()
    {
        // The timer goes first so a sweep cannot race the shutdown; errors from disposing are
        // ignored.
        try { _gc.Dispose(); } catch { }
        SetEnabled(false);
    }

    /// <summary>Tilstanden for alle aktive dæk, nøglet på target.</summary>
    public JsonObject SnapshotAll()
    {
        var o = new JsonObject();
        List<VirtualDeck> all;
        lock (_gate) all = _decks.Values.ToList();
        foreach (var d in all) o[d.Target] = d.Snapshot();
        return o;
    }

    public JsonObject? Snapshot(string target) => Get(target)?.Snapshot();

    /// <summary>Alle renderede ikoner på tværs af dæk.</summary>
    public IEnumerable<(string target, int i, string uri)> AllIcons()
    {
        VirtualDeck[] all;
        lock (_gate) all = _decks.Values.ToArray();
        foreach (var d in all)
            foreach (var kv in d.IconsSnapshot()) yield return (d.Target, kv.Key, kv.Value);
    }

    /// <summary>Enhedslisten fra det første dæk der har en; enheder der allerede ejes af
    /// et af vores dæk markeres med "own".</summary>
    public JsonArray Devices()
    {
        VirtualDeck[] all;
        lock (_gate) all = _decks.Values.ToArray();
        foreach (var deck in all)
        {
            var list = deck.DevicesJson();
            if (list.Count != 0)
            {
                foreach (var node in list)
                    if (node is JsonObject o && o["id"]?.GetValue<string>() is { } id && OwnerOf(id) != null)
                        o["own"] = true;
                return list;
            }
        }
        return new JsonArray();
    }

    private void Sweep()
    {
        if (!_enabled) return;
        var now = DateTime.UtcNow;
        List<VirtualDeck> old = new();
        lock (_gate)
        {
            // Only _seen is scanned, so a deck has to be recorded there to ever expire; 45 s
            // matches the grid-ownership timeout.
            foreach (var (t, at) in _seen.ToArray())
                if ((now - at).TotalSeconds > 45 && _decks.TryGetValue(t, out var d))
                {
                    old.Add(d);
                    _decks.Remove(t);
                    _seen.Remove(t);
                    _gridOwner.Remove(t);
                }
        }
        // Decks are stopped outside the lock, as in SetEnabled.
        foreach (var d in old)
        {
            d.Stop();
            DeckChanged?.Invoke(d.Target);
        }
    }
}
