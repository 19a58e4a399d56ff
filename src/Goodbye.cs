/*
 * Handles the app's per-user registration and its exit survey. Autostart and Protocol write or
 * remove current-user registry entries: a Run value that starts the exe with --startup, and an
 * edgeos URL handler whose open command passes the link to the exe. Set, Register and Unregister
 * log failures instead of throwing. Goodbye.Launch copies the running exe to a uniquely named temp
 * file and starts the copy with --goodbye. Run then shows GoodbyeForm and, once the form closes,
 * has cmd delete the copy. GoodbyeForm swaps text and button actions between states, and on
 * removal frees the license seat before deleting the data folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace EdgeOS.App;

/// <summary>Autostart at login — the Run registry key.</summary>
internal static class Autostart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "EdgeOS";

    public static bool IsEnabled()
    {
        try
        {
            using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey, false);
            // A missing key, a missing value, a non-string value or an empty string all read as
            // disabled, and any registry exception also gives false.
            return !string.IsNullOrEmpty(k?.GetValue(ValueName) as string);
        }
        catch { return false; }
    }

    public static void Set(bool enabled)
    {
        try
        {
            // The key is created if it does not exist, so the first enable also works on a fresh
            // profile.
            using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey, true)
                          ?? Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKey);
            // The exe path is quoted so a folder with spaces stays one argument. When disabling,
            // passing false means deleting an absent value is a no-op.
            if (enabled) k.SetValue(ValueName, $"\"{Environment.ProcessPath}\" --startup");
            else k.DeleteValue(ValueName, false);
        }
        catch (Exception ex) { Log.Write("autostart: " + ex.Message); }
    }
}

/// <summary>The edgeos:// protocol, registered for the current user.</summary>
internal static class Protocol
{
    private const string Key = @"Software\Classes\edgeos";

    public static void Register()
    {
        try
        {
            var exe = Environment.ProcessPath ?? "";
            // Without a known exe path there is nothing for the handler to point at, so nothing is
            // written.
            if (exe.Length == 0) return;
            using var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(Key);
            // The default value and the empty "URL Protocol" value mark the key as a URL scheme
            // for the shell.
            k.SetValue("", "URL:EdgeOS");
            k.SetValue("URL Protocol", "");
            using (var icon = k.CreateSubKey("DefaultIcon")) icon.SetValue("", $"\"{exe}\",0");
            using var cmd = k.CreateSubKey(@"shell\open\command");
            cmd.SetValue("", $"\"{exe}\" \"%1\"");
        }
        catch (Exception ex) { Log.Write("protocol: " + ex.Message); }
    }

    public static void Unregister()
    {
        // Passing false makes a missing key no error, so unregistering twice is harmless.
        try { Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(Key, false); }
        catch (Exception ex) { Log.Write("protocol: " + ex.Message); }
    }
}

/// <summary>The uninstall survey. Runs from a COPY of the running exe in the temp
/// folder. The copy shows the survey, optionally removes ALL of EdgeOS's data, then
/// deletes itself. Reached by `--goodbye`.</summary>
internal static class Goodbye
{
    /// <summary>The argument the copy is started with.</summary>
    public const string Arg = "--goodbye";

    /// <summary>Relaunch the running build from a temp copy with the Goodbye form up.</summary>
    public static void Launch()
    {
        try
        {
            var exe = Environment.ProcessPath ?? "";
            if (exe.Length == 0 || !File.Exists(exe)) return;
            // The GUID in N format makes each copy's name unique, and the EdgeOS-goodbye- prefix
            // is what DeleteSelf checks before deleting.
            var copy = Path.Combine(Path.GetTempPath(), $"EdgeOS-goodbye-{Guid.NewGuid():N}.exe");
            File.Copy(exe, copy);
            Process.Start(new ProcessStartInfo(copy, Arg) { UseShellExecute = false, WorkingDirectory = Path.GetTempPath() });
        }
        catch { /* an exit survey that fails to open changes nothing */ }
    }

    /// <summary>The survey form, then the copy's own removal.</summary>
    public static void Run()
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        // Application.Run blocks until the form closes, so DeleteSelf runs only after the user is
        // done.
        System.Windows.Forms.Application.Run(new GoodbyeForm());
        DeleteSelf();
    }

    public static string DataDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EdgeOS");
    public static bool HasData => Directory.Exists(DataDir);

    /// <summary>Frees the Premium seat on this PC when a license is stored. Never
    /// throws: uninstalling must not fail on a network glitch.</summary>
    public static async Task<bool> FreeSeat()
    {
        try
        {
            var path = Path.Combine(DataDir, "settings.json");
            // With no settings file there is no stored license, and that counts as success.
            if (!File.Exists(path)) return true;
            // A root that is not an object becomes null, and the lookups then fall back to empty
            // strings. Invalid JSON or a non-string value throws and ends in the catch as false.
            var root = System.Text.Json.Nodes.JsonNode.Parse(await File.ReadAllTextAsync(path)) as System.Text.Json.Nodes.JsonObject;
            var key = root?["licenseKey"]?.GetValue<string>() ?? "";
            var token = root?["licenseToken"]?.GetValue<string>() ?? "";
            if (key.Length == 0 || token.Length == 0) return true; // never licensed here
            // Only whether the server was reached decides the result. Remove uses false to tell
            // the user to free the seat by hand.
            return (await LicenseServer.Call("deactivate", key)).Reached;
        }
        catch { return false; }
    }

    /// <summary>Delete the whole EdgeOS folder, and only that folder. Retries a few
    /// times before giving up.</summary>
    public static string? RemoveData(string dir)
    {
        // Both paths become full paths without a trailing separator and are compared
        // case-insensitively, so any folder other than DataDir is refused.
        var full = Path.GetFullPath(dir).TrimEnd(Path.DirectorySeparatorChar);
        if (!full.Equals(Path.GetFullPath(DataDir).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            return "That is not EdgeOS's folder."; // never delete anything else, whatever is passed in
        // A folder that is already gone counts as removed.
        if (!Directory.Exists(full)) return null;

        // Attempts 0 to 3 sleep 800 ms after a failure and retry. A failure on attempt 4 returns
        // its message, so there are five tries and up to 3.2 s of waiting.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                foreach (var f in Directory.EnumerateFiles(full, "*", SearchOption.AllDirectories))
                {
                    // Read-only files make a recursive Directory.Delete fail, so attributes are
                    // cleared first. A file that cannot be changed is left for the delete to
                    // report.
                    try { File.SetAttributes(f, FileAttributes.Normal); } catch { }
                }
                Directory.Delete(full, recursive: true);
                return null;
            }
            catch (Exception) when (attempt < 4) { Thread.Sleep(800); }
            catch (Exception ex) { return ex.Message; }
        }
    }

    /// <summary>A copy can't delete itself while it runs — hand it to cmd after exit.</summary>
    private static void DeleteSelf()
    {
        try
        {
            var exe = Environment.ProcessPath ?? "";
            // Only a temp copy with the goodbye prefix deletes itself, so the installed exe is
            // never removed here.
            if (!Path.GetFileName(exe).StartsWith("EdgeOS-goodbye-", StringComparison.OrdinalIgnoreCase)) return;
            // The ping to localhost waits about two seconds so this process can exit and release
            // its file before del runs.
            Process.Start(new ProcessStartInfo("cmd.exe", $"/c ping -n 3 127.0.0.1 >nul & del /f /q \"{exe}\"")
            { CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden });
        }
        catch { }
    }
}

/// <summary>The survey. Three states: keep or remove, the two-step confirm, and the
/// result. The mark is drawn at the top-left.</summary>
internal sealed class GoodbyeForm : Form
{
    private static readonly System.Drawing.Color Bg = System.Drawing.Color.FromArgb(9, 9, 11);
    private static readonly System.Drawing.Color Panel = System.Drawing.Color.FromArgb(39, 39, 42);
    private static readonly System.Drawing.Color Fg = System.Drawing.Color.FromArgb(250, 250, 250);
    private static readonly System.Drawing.Color Muted = System.Drawing.Color.FromArgb(161, 161, 170);
    private static readonly System.Drawing.Color Accent = System.Drawing.Color.FromArgb(124, 92, 255);
    private static readonly System.Drawing.Color Danger = System.Drawing.Color.FromArgb(239, 68, 68);

    [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);

    private readonly Label _title = new(), _body = new();
    private readonly PillButton _primary = new(), _secondary = new();
    private readonly System.Drawing.Image? _mark;
    private readonly string _dir;
    /// <summary>
    /// The Click handlers read these fields at click time, so each state changes what the buttons
    /// do by reassigning them.
    /// </summary>
    private Action _onPrimary = () => { }, _onSecondary = () => { };

    public GoodbyeForm(string? dataDir = null)
    {
        // Even if another folder is passed in, RemoveData still refuses anything but DataDir.
        _dir = dataDir ?? Goodbye.DataDir;
        Text = "EdgeOS";
        Icon = AppIcon.Get();
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        TopMost = true;
        BackColor = Bg;
        AutoScaleMode = AutoScaleMode.Dpi;
        AutoScaleDimensions = new System.Drawing.SizeF(96f, 96f);
        ClientSize = new System.Drawing.Size(500, 244);
        Font = new System.Drawing.Font("Segoe UI", 10f);

        // If the resource is missing, _mark stays null and OnPaint draws nothing.
        using (var s = typeof(GoodbyeForm).Assembly.GetManifestResourceStream("EdgeOS.mark.png"))
            if (s != null)   // copied, since an image read from a stream needs that stream for its life
                using (var read = System.Drawing.Image.FromStream(s)) _mark = new System.Drawing.Bitmap(read);

        _title.SetBounds(96, 30, 380, 34);
        _title.Font = new System.Drawing.Font("Segoe UI Semibold", 15f);
        _title.ForeColor = Fg;
        _body.SetBounds(96, 68, 376, 104);
        _body.ForeColor = Muted;
        foreach (var (b, x) in new[] { (_primary, 96), (_secondary, 286) })
        {
            b.SetBounds(x, 184, 178, 38);
            b.Font = new System.Drawing.Font("Segoe UI Semibold", 10f);
        }
        Controls.AddRange(new Control[] { _title, _body, _primary, _secondary });

        _primary.Click += (_, _) => _onPrimary();
        _secondary.Click += (_, _) => _onSecondary();

        // If the data folder is already gone there is nothing to keep or remove, so the form goes
        // straight to the closing message.
        if (Directory.Exists(_dir)) AskKeep();
        else Done("EdgeOS was removed", "Thanks for trying EdgeOS. Nothing of it is left on this PC.");

        // The DWM calls need a window handle, so they run once it exists.
        HandleCreated += (_, _) =>
        {
            // The colour is packed with red in the low byte: Bg (9, 9, 11) gives 9 + 9·256 +
            // 11·65536 = 723209.
            int on = 1, bg = Bg.R | Bg.G << 8 | Bg.B << 16;
            _ = DwmSetWindowAttribute(Handle, 20, ref on, 4);  // dark title bar
            _ = DwmSetWindowAttribute(Handle, 35, ref bg, 4);  // caption
            _ = DwmSetWindowAttribute(Handle, 34, ref bg, 4);  // border
        };
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (_mark == null) return;
        e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        // The mark's place and size scale with the monitor's DPI.
        var k = e.Graphics.DpiX / 96f;
        // At 144 DPI, k is 1.5, and the mark is drawn 90 pixels square at (33, 33).
        e.Graphics.DrawImage(_mark, 22 * k, 22 * k, 60 * k, 60 * k);
    }

    private static void Style(PillButton b, string text, System.Drawing.Color bg, System.Drawing.Color fg, bool visible = true)
    {
        b.Text = text; b.Fill = bg; b.ForeColor = fg;
        // Re-enabling matters because Remove disables the primary button.
        b.Visible = visible; b.Enabled = true; b.Invalidate();
    }
    /// <summary>
    /// Any button other than _primary sets the secondary action.
    /// </summary>
    private void On(PillButton b, Action act) { if (b == _primary) _onPrimary = act; else _onSecondary = act; }

    private void AskKeep()
    {
        _title.Text = "EdgeOS was removed";
        _body.Text = "Thanks for trying EdgeOS. Your layouts, profiles, settings and Premium license are still on this PC, "
            + "so if you install EdgeOS again it picks up right where you left off.\n\nKeep them, or remove them too?";
        Style(_primary, "Keep my settings", Accent, System.Drawing.Color.White);
        Style(_secondary, "Remove them too", Panel, Fg);
        // Keeping simply closes the form and leaves the data untouched.
        On(_primary, Close);
        On(_secondary, Confirm);
    }

    private void Confirm()
    {
        _title.Text = "Remove everything?";
        _body.Text = "This deletes your layouts, profiles, notes and tasks, imported widgets and skins, and frees your "
            + "Premium license from this PC. It can't be undone.";
        Style(_primary, "Delete everything", Danger, System.Drawing.Color.White);
        Style(_secondary, "Back", Panel, Fg);
        On(_primary, () => _ = Remove());
        On(_secondary, AskKeep);
    }

    private async Task Remove()
    {
        Style(_primary, "Removing…", Panel, Fg);
        // Disabling the primary button and hiding the secondary one stops a second click from
        // starting another removal while the awaits run.
        _primary.Enabled = false;
        _secondary.Visible = false;
        _title.Text = "Removing…";
        _body.Text = "Freeing your Premium license and deleting EdgeOS's settings from this PC.";
        // The seat is freed first because FreeSeat reads the license from settings.json inside the
        // folder that is about to be deleted.
        var seat = await Goodbye.FreeSeat();
        // The deletion, with its retry sleeps, runs on the thread pool so the form stays
        // responsive. The await then resumes on the UI thread to update the labels.
        var error = await Task.Run(() => Goodbye.RemoveData(_dir));
        // A delete error takes priority over the seat result, and the message names the folder so
        // the user can finish by hand.
        if (error != null) Done("Some files stayed", "EdgeOS could not delete everything: " + error + "\n\nYou can delete the folder yourself: " + _dir);
        else Done("Everything was removed", "EdgeOS and its settings are gone from this PC. Thanks for trying it."
            + (seat ? "" : "\n\nYour Premium license could not be freed offline. Free it at zalmedor.com → Account → Orders to use it on another PC."));
    }

    private void Done(string title, string body)
    {
        _title.Text = title;
        _body.Text = body;
        Style(_primary, "Close", Accent, System.Drawing.Color.White);
        // Only the primary action is reassigned; the hidden secondary button keeps its old action
        // but cannot be clicked.
        Style(_secondary, "", Panel, Fg, visible: false);
        _onPrimary = Close;
    }

    protected override void Dispose(bool disposing)
    {
        // The form owns the copied bitmap, so it is disposed here.
        if (disposing) _mark?.Dispose();
        base.Dispose(disposing);
    }
}
