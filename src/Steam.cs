using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace EdgeOS.App;

/// <summary>
/// Read Steam's own state: what is installed, how much space it takes, and which
/// one is downloading. Reads appmanifest_*.acf for every library and artwork from
/// the Steam cache. Launching goes to Steam's protocol.
/// </summary>
static class Steam
{
	/// <summary>
	/// Gate guards _rev, _games, _ids, _checked and the running-game timer; Refresh replaces the
	/// collections whole instead of editing them in place.
	/// </summary>
	static readonly object Gate = new();
	/// <summary>
	/// Empty until the first successful scan; after it the rev is 16 hex digits, so a client
	/// sending an empty rev always receives the list.
	/// </summary>
	static string _rev = "";
	static JsonArray _games = new();

	/// <summary>
	/// Mirrors the ids in _games so Known can test membership without walking the JSON.
	/// </summary>
	static HashSet<string> _ids = new();
	static DateTime _checked = DateTime.MinValue;

	/// <summary>
	/// Used only for CDN artwork; a request slower than 12 seconds throws and counts as a miss in
	/// Art.
	/// </summary>
	static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(12) };
	static readonly string ArtDir = Path.Combine(Log.DataDir, "steam-art");
	/// <summary>
	/// Maps "id/kind" to the time of the last failed download, so a failing image is retried at
	/// most every 12 hours; it has its own lock because Art runs outside Gate.
	/// </summary>
	static readonly Dictionary<string, DateTime> ArtMisses = new();

	/// <summary>
	/// Per art kind: the cache file names to try in order, and the one file name to fetch from the
	/// CDN; the icon has neither because Art handles it separately and never downloads it.
	/// </summary>
	static readonly Dictionary<string, (string[] Files, string? CdnFile)> Kinds = new()
	{
		["capsule"] = (["library_capsule.jpg", "library_600x900.jpg", "library_600x900_2x.jpg"], "library_600x900.jpg"),
		["header"] = (["library_header.jpg", "header.jpg"], "header.jpg"),
		["hero"] = (["library_hero.jpg"], "library_hero.jpg"),
		["logo"] = (["logo.png"], "logo.png"),
		["icon"] = ([], null),
	};

	/// <summary>
	/// App ids left out of the library whatever their manifest says.
	/// </summary>
	static readonly HashSet<string> NotGames = new() { "228980", "1070560", "1391110", "1628350", "1493710", "1826330", "2180100", "2348590", "2805730", "3658110" };

	public static string? Root
	{
		get
		{
			try
			{
				// Forward slashes in SteamPath are turned into backslashes and the path made full;
				// any error, empty value or missing directory yields null, which callers read as
				// Steam not installed.
				using var k = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
				var path = k?.GetValue("SteamPath") as string;
				if (path is { Length: > 0 })
				{
					path = Path.GetFullPath(path.Replace('/', Path.DirectorySeparatorChar));
					if (Directory.Exists(path)) return path;
				}
			}
			catch { }
			return null;
		}
	}

	static bool ClientRunning()
	{
		try
		{
			// True only when the recorded pid belongs to a live process; a pid left behind by a
			// client that has exited makes GetProcessById throw, which ends as false.
			using var k = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam\ActiveProcess");
			if (k?.GetValue("pid") is int pid && pid > 0)
				using (var p = Process.GetProcessById(pid)) return !p.HasExited;
		}
		catch { }
		return false;
	}

	static int RunningAppId()
	{
		try
		{
			using var k = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
			// Zero means no game is running; a missing key or a value that is not a DWORD also
			// gives zero.
			return k?.GetValue("RunningAppID") is int id ? id : 0;
		}
		catch { return 0; }
	}

	static List<string> Libraries(string root)
	{
		// The root is always a library; paths from libraryfolders.vdf are added only if they exist
		// and are not already listed, compared case-insensitively, so the root listed again is not
		// scanned twice. A parse failure is logged and the list found so far is returned.
		var dirs = new List<string> { root };
		try
		{
			var vdf = Path.Combine(root, "steamapps", "libraryfolders.vdf");
			if (File.Exists(vdf))
			{
				var data = Obj(Vdf.Parse(File.ReadAllText(vdf)), "libraryfolders");
				if (data != null) foreach (var e in data.Values.OfType<Dictionary<string, object>>())
				{
					var p = Str(e, "path");
					if (p is { Length: > 0 } && Directory.Exists(p = Path.GetFullPath(p)) && !dirs.Any(d => string.Equals(d, p, StringComparison.OrdinalIgnoreCase))) dirs.Add(p);
				}
			}
		}
		catch (Exception ex) { Log.Write("steam: libraryfolders.vdf: " + ex.Message); }
		return dirs;
	}

	/// <summary>localconfig.vdf: last played, playtime. The active user's, or the newest one's.</summary>
	static string? LocalConfig(string root)
	{
		try
		{
			var users = Path.Combine(root, "userdata");
			if (!Directory.Exists(users)) return null;
			using var k = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam\ActiveProcess");
			if (k?.GetValue("ActiveUser") is int u && u > 0)
			{
				var f = Path.Combine(users, ((uint)u).ToString(), "config", "localconfig.vdf");
				if (File.Exists(f)) return f;
			}
			// Without a usable active user, takes the userdata folder whose localconfig.vdf was
			// written most recently; null when none has one.
			return Directory.EnumerateDirectories(users).Select(d => Path.Combine(d, "config", "localconfig.vdf")).Where(File.Exists).OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();
		}
		catch { return null; }
	}

	/// <summary>The library. Installed games only; `rev` lets the client ask for the list once.</summary>
	public static JsonObject Library(string rev)
	{
		var root = Root;
		var o = new JsonObject { ["installed"] = root != null };
		if (root == null) return o;

		lock (Gate)
		{
			// The timestamp is set before Refresh, so a scan that throws is not retried on every
			// call within the two seconds.
			if (DateTime.UtcNow - _checked >= TimeSpan.FromSeconds(2))
			{
				// Two seconds: a download's percent moves while you watch it.
				_checked = DateTime.UtcNow;
				try { Refresh(root); }
				catch (Exception ex) { Log.Write("steam: library: " + ex.Message); }
			}

			// The running game — not when the client process itself is running,
			// which lasts all session.
			var appid = RunningAppId();
			// The start time resets only when the id changes, so runningFor counts seconds since
			// this process first saw that game running.
			if (appid != _lastRunning)
			{
				_lastRunning = appid;
				_runningSince = DateTime.UtcNow;
			}
			o["client"] = ClientRunning();
			o["running"] = appid > 0 ? appid.ToString() : null;
			o["runningFor"] = appid > 0 ? (long)(DateTime.UtcNow - _runningSince).TotalSeconds : 0L;
			// Games are sent only when the caller's rev differs; a client echoing back the rev it
			// got receives just the status fields until a manifest or the config changes.
			o["rev"] = _rev;
			if (rev != _rev) o["games"] = _games.DeepClone(); // a node sits in one tree
		}
		return o;
	}

	static int _lastRunning;
	static DateTime _runningSince;

	/// <summary>Rescan the manifests and the local config, unless nothing in any library has changed.</summary>
	static void Refresh(string root)
	{
		var dirs = Libraries(root);
		var manifests = new List<string>();
		foreach (var d in dirs)
		{
			var s = Path.Combine(d, "steamapps");
			if (Directory.Exists(s)) manifests.AddRange(Directory.EnumerateFiles(s, "appmanifest_*.acf"));
		}
		var config = LocalConfig(root);

		// The rev is from file names and times — nothing parses for this.
		var sig = new StringBuilder();
		// Sorted so directory enumeration order cannot change the hash; adding, removing or
		// rewriting any manifest or the config changes the rev.
		foreach (var m in manifests.OrderBy(f => f, StringComparer.OrdinalIgnoreCase)) sig.Append(m).Append(File.GetLastWriteTimeUtc(m).Ticks).Append('|');
		if (config != null) sig.Append(config).Append(File.GetLastWriteTimeUtc(config).Ticks);
		var rev = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(sig.ToString()))).Substring(0, 16);
		if (rev == _rev) return;

		// App id to LastPlayed and Playtime from localconfig; an absent or unparsable field
		// becomes 0.
		var cfg = new Dictionary<string, (long Last, long Play)>();
		if (config != null)
		{
			try
			{
				// Each Obj step yields null on a missing key, so a config without an apps block
				// leaves cfg empty; Vdf keys match case-insensitively.
				if (Obj(Vdf.Parse(File.ReadAllText(config)), "UserLocalConfigStore")?.Obj("Software")?.Obj("Valve")?.Obj("Steam")?.Obj("apps") is { } apps)
					foreach (var (id, v) in apps) if (v is Dictionary<string, object> a)
						cfg[id] = (long.TryParse(Str(a, "LastPlayed"), out var l) ? l : 0, long.TryParse(Str(a, "Playtime"), out var n) ? n : 0);
			}
			catch (Exception ex) { Log.Write("steam: localconfig.vdf: " + ex.Message); }
		}

		var games = new List<JsonObject>();
		var ids = new HashSet<string>();
		foreach (var m in manifests)
		{
			Dictionary<string, object>? s;
			// Only an IOException skips a manifest; other errors propagate to Library, which logs
			// them while _games and _rev stay as they were, so the next scan tries again.
			try { s = Obj(Vdf.Parse(File.ReadAllText(m)), "AppState"); }
			catch (IOException) { continue; }
			if (s == null) continue;
			var id = Str(s, "appid") ?? "";
			var name = Str(s, "name") ?? "";
			// The first manifest with a given id wins, so a game found in two libraries appears
			// once.
			if (id.Length == 0 || !id.All(char.IsAsciiDigit) || NotGames.Contains(id) || ids.Contains(id)) continue;
			if (name.StartsWith("Steamworks Common", StringComparison.OrdinalIgnoreCase)
				|| name.StartsWith("Proton ", StringComparison.OrdinalIgnoreCase)
				|| name.StartsWith("Steam Linux Runtime", StringComparison.OrdinalIgnoreCase)) continue; // infrastructure, not games

			// TryParse leaves 0 when a field is missing or not a number.
			long.TryParse(Str(s, "StateFlags"), out var flags);
			long.TryParse(Str(s, "SizeOnDisk"), out var size);
			long.TryParse(Str(s, "LastUpdated"), out var update);
			long.TryParse(Str(s, "BytesToDownload"), out var want);
			long.TryParse(Str(s, "BytesDownloaded"), out var done);
			long.TryParse(Str(s, "LastPlayed"), out var mine);
			cfg.TryGetValue(id, out var stat);
			// lastPlayed is the later of the config's and the manifest's values, each 0 when
			// absent.
			var g = new JsonObject { ["id"] = id, ["name"] = name.Length > 0 ? name : "App " + id, ["state"] = State(flags), ["size"] = size, ["updated"] = update, ["lastPlayed"] = Math.Max(stat.Last, mine), ["playtime"] = stat.Play };
			// Fraction downloaded, clamped to 0..1 and rounded to three places: 1,500 of 4,000
			// bytes gives 0.375.
			if (g["state"]?.ToString() is "downloading" or "paused" && want > 0)
				g["progress"] = Math.Round(Math.Clamp((double)done / want, 0, 1), 3);
			games.Add(g);
			ids.Add(id);
		}
		// Most recently played first; never-played games (0) sort last, in manifest order.
		_games = new JsonArray(games.OrderByDescending(g => g["lastPlayed"]!.GetValue<long>()).Select(g => (JsonNode)g).ToArray());
		_ids = ids;
		_rev = rev;
	}

	/// <summary>
	/// Masks are tested in order and the first match wins: flags with a bit in 0x780000 and 0x4
	/// report downloading, and 0 reports notready.
	/// </summary>
	static string State(long f) => (f & 0x780000) != 0 ? "downloading"
		: (f & 0x200) != 0 ? "paused"
		: (f & 0x002) != 0 ? "update"
		: (f & 0x004) != 0 ? "ready" : "notready";

	static bool Known(string id)
	{
		lock (Gate) return _ids.Contains(id);
	}

	/// <summary>
	/// One to ten ASCII digits, so the id can go into a URI or file name as is.
	/// </summary>
	static bool ValidId(string id) => id.Length is > 0 and <= 10 && id.All(char.IsAsciiDigit);

	/// <summary>Launch through Steam — updates and DRM included.</summary>
	public static (bool Ok, string Error) Launch(string id)
	{
		if (!ValidId(id)) return (false, "That is not a Steam game.");
		if (Root == null) return (false, "Steam is not installed.");
		return Open($"steam://rungameid/{id}");
	}

	/// <summary>Open a Steam page — downloads, a store page, your friends. `id` is a game, or empty for the general page.</summary>
	public static (bool Ok, string Error) OpenPage(string what, string id)
	{
		// The "get" page opens a web page, so it is the only one allowed without Steam installed.
		if (Root == null && what != "get") return (false, "Steam is not installed.");
		if (id.Length > 0 && !ValidId(id)) return (false, "That is not a Steam game.");
		return what switch
		{
			"library" => Open(id.Length > 0 ? $"steam://nav/games/details/{id}" : "steam://nav/games"),
			"store" => Open(id.Length > 0 ? $"steam://store/{id}" : "steam://open/store"),
			"downloads" => Open("steam://open/downloads"),
			"friends" => Open("steam://open/friends"),
			"steam" => Open("steam://open/main"),
			"get" => Open("https://store.steampowered.com/about/"),
			_ => (false, "Unknown Steam page."),
		};
	}

	static (bool, string) Open(string uri)
	{
		try { Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true }); return (true, ""); }
		catch (Exception ex) { return (false, "Could not open Steam: " + ex.Message); }
	}

	/// <summary>The artwork: from Steam's own cache, else downloaded once from the CDN.</summary>
	public static async Task<string?> Art(string id, string kind)
	{
		// Returns a file path, or null for an invalid id, unknown kind, missing Steam or a game
		// not in the library.
		if (!ValidId(id) || !Kinds.TryGetValue(kind, out var df)) return null;
		var root = Root;
		if (root == null) return null;
		if (!Known(id)) Library(""); // a game not scanned yet gets one rescan
		if (!Known(id)) return null;
		var cache = Path.Combine(root, "appcache", "librarycache");
		try
		{
			// The icon is named differently from the rest on disk, and the pixels
			// Steam draws with are at <appid>/<sha40>.jpg.
			var sub = Path.Combine(cache, id);
			if (kind == "icon")
			{
				// The icon is the first .jpg in the game's cache folder with a 40-character name,
				// else the flat <id>_icon.jpg.
				if (Directory.Exists(sub)) foreach (var f in Directory.EnumerateFiles(sub, "*.jpg"))
					if (Path.GetFileNameWithoutExtension(f).Length == 40) return f;
				var flat = Path.Combine(cache, id + "_icon.jpg");
				return File.Exists(flat) ? flat : null;
			}

			// Names are tried in Kinds order, each in the game folder, its subfolders, then the
			// flat copy, so an earlier name anywhere beats a later one.
			foreach (var name in df.Files)
			{
				if (Directory.Exists(sub))
				{
					var p = Path.Combine(sub, name);
					if (File.Exists(p)) return p;
					foreach (var hash in Directory.EnumerateDirectories(sub))
					{
						p = Path.Combine(hash, name);
						if (File.Exists(p)) return p; // the pixels Steam itself renders with
					}
				}
				// Steam's flat copies next to the per-game directories.
				var flatP = Path.Combine(cache, id + "_" + name);
				if (File.Exists(flatP)) return flatP;
			}
		}
		catch (Exception ex) { Log.Write($"steam: art {id}/{kind}: {ex.Message}"); }

		// After a cache miss: an earlier download in ArtDir, then the CDN unless a miss was
		// recorded within 12 hours.
		if (df.CdnFile == null) return null;
		var local = Path.Combine(ArtDir, id + "_" + df.CdnFile);
		if (File.Exists(local)) return local;
		lock (ArtMisses)
			if (ArtMisses.TryGetValue(id + "/" + kind, out var t) && (DateTime.UtcNow - t).TotalHours < 12) return null;
		try
		{
			using var r = await Http.GetAsync($"https://cdn.cloudflare.steamstatic.com/steam/apps/{id}/{df.CdnFile}");
			// Anything but a 200 with an image content type becomes an HttpRequestException, which
			// records the miss without logging.
			if (r.StatusCode != HttpStatusCode.OK || r.Content.Headers.ContentType?.MediaType?.StartsWith("image/") != true)
				throw new HttpRequestException(((int)r.StatusCode).ToString());
			var bytes = await r.Content.ReadAsByteArrayAsync();
			Directory.CreateDirectory(ArtDir);
			// Written to a .part file then moved over, so the final path never holds a
			// half-written image.
			var tmp = local + ".part";
			await File.WriteAllBytesAsync(tmp, bytes);
			File.Move(tmp, local, true);
			return local;
		}
		catch (Exception ex)
		{
			// Every failure, timeouts included, blocks this id and kind for 12 hours; only
			// non-HTTP errors are logged.
			lock (ArtMisses) ArtMisses[id + "/" + kind] = DateTime.UtcNow;
			if (ex is not HttpRequestException) Log.Write($"steam: cdn {id}/{kind}: {ex.Message}");
			return null;
		}
	}

	/// <summary>
	/// Null when the key is missing or holds the other kind of value, which lets callers chain
	/// through a Vdf tree with ?.
	/// </summary>
	static Dictionary<string, object>? Obj(this Dictionary<string, object> d, string key) =>
		d.TryGetValue(key, out var v) ? v as Dictionary<string, object> : null;

	static string? Str(this Dictionary<string, object> d, string key) =>
		d.TryGetValue(key, out var v) ? v as string : null;

	/// <summary>Valve's KeyValues text format: quoted keys, quoted values or nested blocks.</summary>
	static class Vdf
	{
		/// <summary>
		/// The whole text is read as one block, so the file's root key, such as AppState, becomes
		/// the single key of the result.
		/// </summary>
		public static Dictionary<string, object> Parse(string text)
		{
			int i = 0;
			return Block(text, ref i);
		}

		/// <summary>
		/// Keys match case-insensitively and a repeated key keeps its last value; a stray '{' where
		/// a key belongs is skipped, and a key with nothing after it ends the block.
		/// </summary>
		static Dictionary<string, object> Block(string s, ref int i)
		{
			var d = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
			while (true)
			{
				var key = Token(s, ref i, out var open, out var close);
				if (close || key == null && !open) return d;
				if (key == null) continue;
				var value = Token(s, ref i, out open, out close);
				if (open) d[key] = Block(s, ref i);
				else if (value == null) return d;
				else d[key] = value;
			}
		}

		/// <summary>
		/// Returns the next quoted or bare string, or null with open or close set for a brace; null
		/// with both false means end of text.
		/// </summary>
		static string? Token(string s, ref int i, out bool open, out bool close)
		{
			open = close = false;
			while (i < s.Length)
			{
				var ch = s[i];
				if (char.IsWhiteSpace(ch)) { i++; continue; }
				if (ch == '/' && i + 1 < s.Length && s[i + 1] == '/')
				{
					while (i < s.Length && s[i] != '\n') i++;
					continue;
				}
				if (ch == '{') { i++; open = true; return null; }
				if (ch == '}') { i++; close = true; return null; }
				if (ch == '"')
				{
					var sb = new StringBuilder();
					i++;
					while (i < s.Length && s[i] != '"')
					{
						// A backslash takes the next character literally, except n and t, which
						// become newline and tab.
						if (s[i] == '\\' && i + 1 < s.Length)
						{
							i++;
							sb.Append(s[i] switch { 'n' => '\n', 't' => '\t', var c => c });
						}
						else sb.Append(s[i]);
						i++;
					}
					// Steps past the closing quote; an unterminated quote runs to the end of the
					// text.
					i++;
					return sb.ToString();
				}
				// A bare token runs until whitespace, a brace or a quote.
				var start = i;
				while (i < s.Length && !char.IsWhiteSpace(s[i]) && s[i] is not ('{' or '}' or '"')) i++;
				return s.Substring(start, i - start);
			}
			return null;
		}
	}
}
