using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

internal static class Program {
    [STAThread]
    static void Main() {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainForm());
    }

    // ---------------- réglages ----------------
    // One plain text file of key=value lines. The file is read anew at each get, so "Actualiser"
    // sees a path changed meanwhile; a missing or unreadable file gives the defaults.

    static string SettingsFile { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VideCacheRedM", "settings.txt"); } }

    static Dictionary<string, string> Load() {
        var d = new Dictionary<string, string>();
        try {
            foreach (var line in File.ReadAllLines(SettingsFile)) { int i = line.IndexOf('='); if (i > 0) d[line.Substring(0, i)] = line.Substring(i + 1); }
        } catch { }
        return d;
    }

    static void Save(Action<Dictionary<string, string>> change) {
        var d = Load(); change(d);
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile));
        File.WriteAllLines(SettingsFile, d.Select(p => p.Key + "=" + p.Value));
    }

    static string Get(string key, string def) { string v; return Load().TryGetValue(key, out v) ? v : def; }

    public static string DataPath { get { return Get("path", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RedM", "RedM.app", "data")); } }
    public static void SavePath(string path) { Save(d => d["path"] = path); }
    public static int ThemeIndex { get { int i; return int.TryParse(Get("theme", "0"), out i) ? i : 0; } }
    public static string UpdateUrl { get { return Get("update", "https://cachecleaner.example/"); } }

    // Ticks are kept per folder name as check.NAME=1 or 0; names not listed now keep their tick,
    // so a folder deleted by a clean and made again by the game gets its old choice back.
    public static Dictionary<string, bool> LoadChecks() {
        return Load().Where(p => p.Key.StartsWith("check.")).ToDictionary(p => p.Key.Substring(6), p => p.Value == "1");
    }
    public static void SaveChecks(IEnumerable<RowItem> items) { Save(d => { foreach (var x in items) d["check." + x.Name] = x.Checked ? "1" : "0"; }); }

    // An Internet shortcut (.url) needs no COM, which Mono lacks. The answer is kept, so the offer
    // is made once.
    public static void OfferShortcut(IWin32Window owner) {
        if (Get("shortcut", null) != null) return;
        var r = MessageBox.Show(owner, "Créer un raccourci de Vide Cache RedM sur le bureau ?", "Raccourci", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        Save(d => d["shortcut"] = r == DialogResult.Yes ? "oui" : "non");
        if (r != DialogResult.Yes) return;
        var desk = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        Directory.CreateDirectory(desk);
        File.WriteAllText(Path.Combine(desk, "Vide Cache RedM.url"), "[InternetShortcut]\r\nURL=" + new Uri(Application.ExecutablePath).AbsoluteUri + "\r\n");
    }
}
