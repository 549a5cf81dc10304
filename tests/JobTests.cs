using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The tests open windows and set process-wide variables, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test drives a MainForm as Program starts it, on a data folder and settings of its own.
public class JobTests : IDisposable {
    readonly string tmp = Path.Combine(Path.GetTempPath(), "vcr-" + Guid.NewGuid().ToString("N"));
    readonly string data, root;
    readonly List<Form> forms = new List<Form>();
    readonly List<string> asked = new List<string>();
    readonly Dictionary<string, string> answers = new Dictionary<string, string>();
    System.Windows.Forms.Timer answerer;

    static JobTests() { Application.SetUnhandledExceptionMode(UnhandledExceptionMode.ThrowException); }

    public JobTests() {
        // Under Mono, ApplicationData and LocalApplicationData follow these, read at each call.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(tmp, "config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(tmp, "local"));
        root = Path.Combine(tmp, "local", "RedM");
        data = Path.Combine(root, "RedM.app", "data");
        Settings("shortcut=non");
    }

    public void Dispose() {
        if (answerer != null) answerer.Dispose();
        foreach (var f in forms) f.Dispose();
        try { Directory.Delete(tmp, true); } catch { }
    }

    void Settings(params string[] lines) {
        var dir = Path.Combine(tmp, "config", "VideCacheRedM");
        Directory.CreateDirectory(dir);
        File.WriteAllLines(Path.Combine(dir, "settings.txt"), lines);
    }

    static string Folder(string dir, int bytes) {
        Directory.CreateDirectory(dir);
        if (bytes > 0) File.WriteAllBytes(Path.Combine(dir, "f.bin"), new byte[bytes]);
        return dir;
    }

    // Answers the message boxes by caption, as a user would, from a timer on the window's thread.
    // A box with no answer set is answered No.
    void Answer(string caption, string button) {
        answers[caption] = button;
        if (answerer != null) return;
        answerer = new System.Windows.Forms.Timer { Interval = 100 };
        answerer.Tick += delegate {
            foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList()) {
                string b; if (!answers.TryGetValue(box.Text, out b)) b = "No";
                asked.Add(box.Text);
                box.Controls.OfType<Button>().First(x => x.Text == b).PerformClick();
            }
        };
        answerer.Start();
    }

    MainForm Show() {
        if (answerer == null) Answer("Raccourci", "No");
        var f = new MainForm(); forms.Add(f);
        f.Show(); Pump(() => false, 300);
        return f;
    }

    static void Pump(Func<bool> until, int ms = 15000) {
        var sw = Stopwatch.StartNew();
        while (!until() && sw.ElapsedMilliseconds < ms) { Application.DoEvents(); Thread.Sleep(20); }
    }

    static T Get<T>(object o, string field) { return (T)o.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o); }
    static List<RowItem> Rows(MainForm f) { return Get<RowList>(f, "list").Items; }
    static string Status(MainForm f) { return Get<string>(f, "statusText"); }

    // Delivers mouse messages to the control's window procedure, as the system does.
    static void Send(Control c, int msg, int x, int y, int wParam) {
        var m = Message.Create(c.Handle, msg, (IntPtr)wParam, (IntPtr)((y << 16) | (x & 0xFFFF)));
        typeof(Control).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { m });
    }
    static void Click(Control c, int x = 10, int y = 10) { Send(c, 0x201, x, y, 1); Send(c, 0x202, x, y, 0); Application.DoEvents(); }

    [Fact]
    public void Start_OpensTheWindowInTheSavedSkin() {
        // The settings hold skin 6, which wraps to skin 2 of the four.
        Settings("shortcut=non", "theme=6");
        Folder(Path.Combine(data, "cache"), 10);
        var f = Show();
        Assert.Equal(new System.Drawing.Size(560, 680), f.ClientSize);
        Assert.Equal(FormBorderStyle.None, f.FormBorderStyle);
        Assert.NotNull(f.Region);
        Assert.Equal(Skin.All[2].Bg, f.BackColor);
        Assert.Equal(Skin.All[2].Accent, Theme.Accent);
        var texts = f.Controls.OfType<FlatBtn>().Select(b => b.Text).ToList();
        Assert.Contains("Vider puis jouer", texts);
        Assert.Contains("Actualiser", texts);
        Assert.Contains("Ouvrir le dossier", texts);
        using (var bmp = new System.Drawing.Bitmap(560, 680)) f.DrawToBitmap(bmp, new System.Drawing.Rectangle(0, 0, 560, 680));
    }

    [Fact]
    public void Window_CloseButtonCloses() {
        // Minimizing needs a window manager, which Xvfb alone lacks: it is not checked here.
        var f = Show();
        Click(Get<FlatBtn>(f, "btnClose"));
        Pump(() => f.IsDisposed, 2000);
        Assert.True(f.IsDisposed);
    }

    [Fact]
    public void Scan_ListsTheFoldersAndProtectsGameStorage() {
        Folder(Path.Combine(data, "cache"), 1536);
        Folder(Path.Combine(data, "server-cache"), 2048);
        Folder(Path.Combine(data, "game-storage"), 5000);
        Folder(Path.Combine(root, "RedM.app", "logs"), 100);
        var f = Show();
        var rows = Rows(f);
        Assert.Equal(new[] { "cache", "server-cache", "logs" }, rows.Select(r => r.Name));
        Assert.Equal(new[] { true, true, false }, rows.Select(r => r.Checked));
        Assert.True(rows[2].ContentsOnly);
        Assert.Equal("Fichiers temporaires du client", rows[0].Desc);
        Assert.Equal(1536, rows[0].Size);
        Assert.Equal(5000, Get<long>(f, "protectedSize"));
        Assert.Equal("Vider le cache  (3,5 Ko)", Get<FlatBtn>(f, "btnClear").Text);
        // No RedM.exe two levels above data: "Vider puis jouer" stays off.
        Assert.False(Get<FlatBtn>(f, "btnPlay").Enabled);
    }

    [Fact]
    public void Tick_IsSavedAtOnceAndComesBack_AndNoTickDisablesClear() {
        Folder(Path.Combine(data, "cache"), 1536);
        Folder(Path.Combine(data, "server-cache"), 2048);
        var f = Show();
        var list = Get<RowList>(f, "list"); var clear = Get<FlatBtn>(f, "btnClear");
        Click(list, 100, 52 + 20);
        Assert.False(Rows(f)[1].Checked);
        Assert.Equal("Vider le cache  (1,5 Ko)", clear.Text);

        var again = Show();
        Assert.Equal(new[] { true, false }, Rows(again).Select(r => r.Checked));
        Click(Get<RowList>(again, "list"), 100, 20);
        clear = Get<FlatBtn>(again, "btnClear");
        Assert.Equal("Vider le cache", clear.Text);
        Assert.False(clear.Enabled);
        Click(clear);
        Pump(() => false, 300);
        Assert.DoesNotContain("Confirmation", asked);
        Assert.True(Directory.Exists(Path.Combine(data, "cache")));
    }

    [Fact]
    public void Rows_BeyondTheListAreReachedWithTheWheel() {
        for (int i = 0; i < 8; i++) Folder(Path.Combine(data, "dir" + i), 0);
        var f = Show();
        var list = Get<RowList>(f, "list");
        Send(list, 0x20A, 100, 100, -120 * 8 << 16);
        Click(list, 100, 250);
        Assert.False(Rows(f)[7].Checked);
        Assert.True(Rows(f)[4].Checked);
    }

    [Fact]
    public void Refresh_ReadsTheDataPathAgain() {
        Folder(Path.Combine(data, "cache"), 1);
        var f = Show();
        var other = Path.Combine(tmp, "other");
        Folder(Path.Combine(other, "server-cache"), 1);
        Settings("shortcut=non", "path=" + other);
        Click(Get<FlatBtn>(f, "btnRefresh"));
        Assert.Equal(new[] { "server-cache" }, Rows(f).Select(r => r.Name));
    }

    [Fact]
    public void Clear_DeletesTheTickedFoldersAndEmptiesLogs() {
        Folder(Path.Combine(data, "cache"), 10);
        Folder(Path.Combine(data, "server-cache"), 10);
        Folder(Path.Combine(data, "nui-storage"), 10);
        Folder(Path.Combine(data, "game-storage"), 10);
        var logs = Folder(Path.Combine(root, "RedM.app", "logs"), 10);
        var crashes = Folder(Path.Combine(root, "RedM.app", "crashes"), 10);
        Settings("shortcut=non", "check.nui-storage=0", "check.logs=1");
        var f = Show();
        Answer("Confirmation", "Yes");
        Click(Get<FlatBtn>(f, "btnClear"));
        Pump(() => Status(f).StartsWith("Terminé"));
        Assert.Equal("Terminé : 3 dossier(s) supprimé(s).", Status(f));
        Assert.False(Directory.Exists(Path.Combine(data, "cache")));
        Assert.False(Directory.Exists(Path.Combine(data, "server-cache")));
        Assert.True(File.Exists(Path.Combine(data, "nui-storage", "f.bin")));
        Assert.True(File.Exists(Path.Combine(data, "game-storage", "f.bin")));
        Assert.Empty(Directory.GetFileSystemEntries(logs));
        Assert.NotEmpty(Directory.GetFileSystemEntries(crashes));
        Assert.Equal(new[] { "nui-storage", "logs", "crashes" }, Rows(f).Select(r => r.Name));
    }

    [Fact]
    public void ClearThenPlay_StartsTheGameFromItsOwnFolder() {
        Folder(Path.Combine(data, "cache"), 10);
        var stub = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "RedM.exe");
        File.Copy(stub, Path.Combine(root, "RedM.exe"));
        var f = Show();
        Answer("Confirmation", "Yes");
        var play = Get<FlatBtn>(f, "btnPlay");
        Assert.True(play.Enabled);
        Click(play);
        var started = Path.Combine(root, "redm-started.txt");
        Pump(() => File.Exists(started));
        Assert.Equal("Terminé. RedM se lance...", Status(f));
        Assert.False(Directory.Exists(Path.Combine(data, "cache")));
        Assert.Contains(root, File.ReadAllText(started));
    }

    [Fact]
    public void Clear_ClosesTheRunningGameFirst() {
        Folder(Path.Combine(data, "cache"), 10);
        // Mono names a process after its binary: a copy of sleep named RedM.exe counts as the game.
        // A shell starts it, as a launcher would, so its end is not this process's own child's end.
        var game = Path.Combine(tmp, "RedM.exe");
        File.Copy("/bin/sleep", game);
        using (var launcher = Process.Start("sh", "-c '\"" + game + "\" 120; sleep 60'")) {
            Pump(() => false, 300);
            var f = Show();
            Answer("RedM est ouvert", "Yes"); Answer("Confirmation", "Yes");
            Click(Get<FlatBtn>(f, "btnClear"));
            Pump(() => Status(f).StartsWith("Terminé"));
            launcher.Kill();
            Assert.Equal(new[] { "RedM est ouvert", "Confirmation" }, asked);
            Assert.Equal("Terminé : 1 dossier(s) supprimé(s).", Status(f));
            Assert.False(Directory.Exists(Path.Combine(data, "cache")));
        }
    }

    [Fact]
    public void Open_ExistingFolderGoesToExplorer_MissingOneToThePicker() {
        // A fake explorer.exe first on PATH records the folder that it is given.
        var bin = Folder(Path.Combine(tmp, "bin"), 0);
        File.WriteAllText(Path.Combine(bin, "explorer.exe"), "#!/bin/sh\necho \"$1\" > \"$(dirname \"$0\")/opened\"\n");
        Process.Start("chmod", "+x " + bin + "/explorer.exe").WaitForExit();
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try {
            var f = Show();
            var open = Get<FlatBtn>(f, "btnOpen");
            Assert.Equal("Dossier RedM introuvable. Clique sur Choisir le dossier.", Status(f));
            Assert.Equal("Choisir le dossier", open.Text);

            // The picker is answered with a folder made meanwhile: it is scanned and kept.
            var chosen = Path.Combine(tmp, "chosen");
            Folder(Path.Combine(chosen, "cache"), 1);
            var t = new System.Windows.Forms.Timer { Interval = 100 };
            t.Tick += delegate {
                var dlg = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.GetType().Name == "DialogForm");
                if (dlg == null) return;
                t.Stop();
                var fb = (FolderBrowserDialog)dlg.GetType().GetField("owner", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(dlg);
                fb.SelectedPath = chosen;
                dlg.Controls.OfType<Button>().First(b => b.Text == "OK").PerformClick();
            };
            t.Start();
            Click(open);
            t.Dispose();
            Assert.Equal(new[] { "cache" }, Rows(f).Select(r => r.Name));
            Assert.Equal("Ouvrir le dossier", open.Text);
            Assert.Equal(chosen, Program.DataPath);

            Click(open);
            Pump(() => File.Exists(Path.Combine(bin, "opened")), 5000);
            Assert.Equal(chosen, File.ReadAllText(Path.Combine(bin, "opened")).Trim());
        } finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    [Fact]
    public void Update_NewerVersionShowsThePill_EqualOneDoesNot() {
        var versions = new Queue<string>(new[] { "9.1", "1.0.0.0" });
        int served = 0;
        var port = new Random().Next(20000, 60000);
        using (var http = new HttpListener()) {
            http.Prefixes.Add("http://127.0.0.1:" + port + "/");
            http.Start();
            new Thread(() => {
                try {
                    while (true) {
                        var c = http.GetContext();
                        var body = System.Text.Encoding.UTF8.GetBytes("{ \"version\": \"" + versions.Dequeue() + "\" }");
                        c.Response.OutputStream.Write(body, 0, body.Length); c.Response.Close();
                        Interlocked.Increment(ref served);
                    }
                } catch { }
            }) { IsBackground = true }.Start();
            Settings("shortcut=non", "update=http://127.0.0.1:" + port + "/");

            var f = Show();
            Pump(() => Get<string>(f, "updateVersion") != null);
            Assert.Equal("9.1", Get<string>(f, "updateVersion"));
            Send(f, 0x200, 400, 70, 0);
            Assert.Equal(Cursors.Hand, f.Cursor);

            var same = Show();
            Pump(() => served == 2);
            Pump(() => false, 500);
            Assert.Null(Get<string>(same, "updateUrl"));
        }
    }

    [Fact]
    public void Shortcut_IsOfferedOnceAndYesPutsItOnTheDesktop() {
        Settings();
        var desk = Path.Combine(tmp, "Bureau");
        Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", desk);
        try {
            Answer("Raccourci", "Yes");
            Show();
            var link = Path.Combine(desk, "Vide Cache RedM.url");
            Pump(() => File.Exists(link));
            Assert.Contains("URL=file://", File.ReadAllText(link));
            Show();
            Assert.Equal(new[] { "Raccourci" }, asked);
        } finally { Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", null); }
    }
}
