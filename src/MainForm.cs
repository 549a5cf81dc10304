/*
 * Shows the RedM cache folders with their sizes in a borderless window and deletes the checked
 * ones, and can then launch the game. Reload rebuilds the list from the folders under dataPath and
 * from logs and crashes in its parent folder, taking saved check states from Program. It leaves
 * out game-storage and only measures its size. Clear confirms with the user, closes any running
 * RedM processes, and deletes on a worker thread, which hands results back through BeginInvoke.
 * CheckUpdate works the same way in the background. All text, cards and the update pill are
 * painted by OnPaint from the fields that these methods set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// Picks how a FlatBtn styles itself through its Kind property; Close and Minimize are used only by
/// the two title-bar buttons.
/// </summary>
internal enum BtnKind { Primary, Secondary, Close, Minimize }

internal class MainForm : Form {
    /// <summary>
    /// These two calls let OnMouseDown start a native window drag, since the form has no title bar
    /// of its own.
    /// </summary>
    [DllImport("user32.dll")] static extern bool ReleaseCapture();
    [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr h, int msg, int w, int l);

    /// <summary>
    /// Loaded once for all instances; it is null when the resource is missing or unreadable, and
    /// OnPaint then skips the logo.
    /// </summary>
    static readonly Image logoImg = LoadLogo();

    string dataPath;
    /// <summary>
    /// This folder is never added to the list, so it can never be checked. Clear also skips it by
    /// name again. Both comparisons ignore case.
    /// </summary>
    readonly string protectedName = "game-storage";
    readonly RowList list = new RowList();
    readonly FlatBtn btnClear = new FlatBtn(), btnPlay = new FlatBtn();
    string updateUrl, updateVersion;
    /// <summary>
    /// The same rectangle is used for the hit test in OnMouseDown, the cursor in OnMouseMove and
    /// the drawing in OnPaint, so all three stay aligned.
    /// </summary>
    readonly Rectangle pillRect = new Rectangle(340, 62, 192, 22);
    readonly FlatBtn btnRefresh = new FlatBtn(), btnOpen = new FlatBtn(), btnClose = new FlatBtn(), btnMin = new FlatBtn();
    long protectedSize;
    string statusText = "";
    Color statusColor = Theme.Muted;
    /// <summary>
    /// True while the worker thread deletes; it blocks a second Clear and keeps both action buttons
    /// disabled.
    /// </summary>
    bool busy;
    int themeIndex;

    /// <summary>
    /// Setup order matters: ApplyTheme needs the final size for the window Region, and Reload fills
    /// the list before the first paint. The Shown handler runs once the window handle exists, which
    /// CheckUpdate's later BeginInvoke requires.
    /// </summary>
    public MainForm() {
        dataPath = Program.DataPath;
        // The form draws its whole surface itself in OnPaint, double-buffered to avoid flicker on
        // each Invalidate.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(560, 680);
        Text = "Vide Cache RedM";
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        btnClose.Kind = BtnKind.Close; btnClose.SetBounds(504, 18, 36, 32); btnClose.Click += delegate { Close(); };
        btnMin.Kind = BtnKind.Minimize; btnMin.SetBounds(464, 18, 36, 32); btnMin.Click += delegate { WindowState = FormWindowState.Minimized; };
        list.SetBounds(28, 214, 504, 262);
        // Each checkbox change recomputes button totals, saves the check states and repaints the
        // summary card.
        list.Changed += delegate { UpdateButton(); Program.SaveChecks(list.Items); Invalidate(); };
        btnClear.Kind = BtnKind.Primary; btnClear.Text = "Vider le cache"; btnClear.SetBounds(28, 568, 306, 52);
        btnClear.Click += delegate { Clear(false); };
        btnPlay.Text = "Vider puis jouer"; btnPlay.SetBounds(344, 568, 188, 52); btnPlay.Click += delegate { Clear(true); };
        // Reads Program.DataPath again before rescanning, so a path chosen earlier in OpenOrBrowse
        // is replaced by Program's value.
        btnRefresh.Text = "Actualiser"; btnRefresh.SetBounds(28, 628, 246, 38); btnRefresh.Click += delegate { dataPath = Program.DataPath; Reload(); };
        btnOpen.SetBounds(286, 628, 246, 38); btnOpen.Click += delegate { OpenOrBrowse(); };
        Controls.AddRange(new Control[] { btnClose, btnMin, list, btnClear, btnPlay, btnRefresh, btnOpen });
        ApplyTheme(Program.ThemeIndex);
        Reload();
        Shown += delegate { Program.OfferShortcut(this); CheckUpdate(); };
    }
    
    static Image LoadLogo() {
        try {
            // An image from a stream needs that stream for its whole life: a copy frees it.
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("logo.png"))
            using (var img = Image.FromStream(s)) return new Bitmap(img);
        } catch { return null; }
    }

    void ApplyTheme(int i) {
        // C# % keeps the sign of the dividend, so the index is wrapped twice. With 3 skins, -1
        // gives ((-1 % 3) + 3) % 3 = 2 and 4 gives 1.
        var n = Skin.All.Length; themeIndex = ((i % n) + n) % n;
        Theme.Apply(Skin.All[themeIndex]);
        BackColor = Theme.Bg;
        // Clips the window to a rounded shape. It is built from the current Width and Height, so
        // it must run after the size is set.
        using (var gp = Theme.Round(new RectangleF(0, 0, Width, Height), Theme.WR)) Region = new Region(gp);
        Invalidate(true);
    }

    // ---------------- chemins ----------------

    void OpenOrBrowse() {
        // An existing folder is opened in Explorer. Otherwise the user picks one, and that path is
        // saved and scanned without checking what it contains.
        if (Directory.Exists(dataPath)) {
            Process.Start("explorer.exe", "\"" + dataPath + "\"");
            return;
        }
        using (var f = new FolderBrowserDialog()) {
            f.Description = "Choisis le dossier data de RedM (celui qui contient game-storage)";
            if (f.ShowDialog(this) == DialogResult.OK) { Program.SavePath(f.SelectedPath); dataPath = f.SelectedPath; Reload(); }
        }
    }

    protected override void OnMouseDown(MouseEventArgs e) {
        // Clic sur la pastille = va telecharger la mise a jour
        if (e.Button == MouseButtons.Left && updateUrl != null && pillRect.Contains(e.Location)) {
            try { Process.Start(Program.UpdateUrl); } catch { }
            return;
        }
        // The top 58 pixels act as a title bar. Releasing capture and sending WM_NCLBUTTONDOWN
        // with HTCAPTION makes Windows start moving the window. The buttons there are child
        // controls and get their own clicks.
        if (e.Button == MouseButtons.Left && e.Y < 58) { ReleaseCapture(); SendMessage(Handle, 0xA1, 2, 0); }
        base.OnMouseDown(e);
    }
    protected override void OnMouseMove(MouseEventArgs e) {
        Cursor = (updateUrl != null && pillRect.Contains(e.Location)) ? Cursors.Hand : Cursors.Default;
        base.OnMouseMove(e);
    }

    void CheckUpdate() {
        new Thread(delegate () {
            try {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                var req = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(Program.UpdateUrl + "version.json?t=" + DateTime.UtcNow.Ticks);
                req.Timeout = 5000; req.UserAgent = "VideCacheRedM";
                string txt;
                using (var resp = req.GetResponse())
                using (var sr = new StreamReader(resp.GetResponseStream())) txt = sr.ReadToEnd();
                var m = Regex.Match(txt, @"""version""\s*:\s*""([0-9.]+)""");
                if (!m.Success) return;
                var remote = new Version(m.Groups[1].Value);
                var local = Assembly.GetExecutingAssembly().GetName().Version;
                // Field updates and the repaint are marshalled to the UI thread.
                if (remote > local) BeginInvoke((Action)delegate {
                    updateUrl = Program.UpdateUrl; updateVersion = m.Groups[1].Value; Invalidate();
                });
            } catch { }
        }) { IsBackground = true }.Start();
    }

    // ---------------- scan ----------------

    string RedMExe() {
        // dataPath = ...\RedM\RedM.app\data  ->  parent.parent = dossier RedM
        try {
            // Climbs two levels from dataPath and expects RedM.exe there. A null result at any
            // step disables the play button.
            var app = Directory.GetParent(dataPath);
            var root = app == null ? null : app.Parent;
            if (root == null) return null;
            var exe = Path.Combine(root.FullName, "RedM.exe");
            return File.Exists(exe) ? exe : null;
        } catch { return null; }
    }

    /// <summary>
    /// Matching ignores case; any other folder name gets a generic label.
    /// </summary>
    static string Describe(string name) {
        switch (name.ToLowerInvariant()) {
            case "cache": return "Fichiers temporaires du client";
            case "nui-storage": return "Données des interfaces des serveurs";
            case "server-cache": return "Ressources téléchargées des serveurs";
            case "server-cache-priv": return "Ressources privées des serveurs";
            case "logs": return "Journaux du client, vidés seulement si tu coches";
            case "crashes": return "Rapports de plantage, vidés seulement si tu coches";
            default: return "Dossier de cache";
        }
    }

    /// <summary>
    /// Sums every file recursively. A file whose length fails is skipped. Enumeration is lazy, so a
    /// folder that fails mid-way ends the loop with the partial sum so far.
    /// </summary>
    static long DirSize(string dir) {
        long s = 0;
        try { foreach (var f in new DirectoryInfo(dir).EnumerateFiles("*", SearchOption.AllDirectories)) try { s += f.Length; } catch { } } catch { }
        return s;
    }

    void SetStatus(string text, Color color) { statusText = text; statusColor = color; Invalidate(); }

    /// <summary>
    /// Totals only the checked rows. Play also requires RedM.exe to exist, which is checked on disk
    /// at each call.
    /// </summary>
    void UpdateButton() {
        long total = list.Items.Where(x => x.Checked).Sum(x => x.Size);
        int n = list.Items.Count(x => x.Checked);
        btnClear.Enabled = !busy && n > 0;
        btnClear.Text = n > 0 ? "Vider le cache  (" + Theme.Fmt(total) + ")" : "Vider le cache";
        btnClear.Invalidate();
        btnPlay.Enabled = !busy && n > 0 && RedMExe() != null;
        btnPlay.Invalidate();
    }

    /// <summary>
    /// Rebuilds the list from disk each time: folders under dataPath start checked, logs and
    /// crashes start unchecked, and a saved state overrides either default.
    /// </summary>
    void Reload() {
        list.Items.Clear(); protectedSize = 0;
        bool exists = Directory.Exists(dataPath);
        btnOpen.Text = exists ? "Ouvrir le dossier" : "Choisir le dossier";
        btnOpen.Invalidate();
        if (!exists) {
            SetStatus("Dossier RedM introuvable. Clique sur Choisir le dossier.", Color.FromArgb(240, 110, 100));
            list.Reset(); UpdateButton(); return;
        }
        var saved = Program.LoadChecks();
        foreach (var dir in Directory.GetDirectories(dataPath).OrderBy(x => x)) {
            string name = Path.GetFileName(dir);
            // Only measured for the protected card in OnPaint.
            if (name.Equals(protectedName, StringComparison.OrdinalIgnoreCase)) { protectedSize = DirSize(dir); continue; }
            bool chk; if (!saved.TryGetValue(name, out chk)) chk = true;
            list.Items.Add(new RowItem { Path = dir, Name = name, Desc = Describe(name), Size = DirSize(dir), Checked = chk });
        }
        // Logs et crashes : dans le dossier parent, seul leur contenu est vidé
        var parent = Directory.GetParent(dataPath);
        if (parent != null) {
            foreach (string name in new[] { "logs", "crashes" }) {
                string d = Path.Combine(parent.FullName, name);
                if (!Directory.Exists(d)) continue;
                bool chk; if (!saved.TryGetValue(name, out chk)) chk = false;
                // ContentsOnly makes Clear empty these folders instead of removing them.
                list.Items.Add(new RowItem { Path = d, Name = name, Desc = Describe(name), Size = DirSize(d), Checked = chk, ContentsOnly = true });
            }
        }
        // Reset runs after all rows are added, then the buttons reflect the new totals.
        list.Reset(); UpdateButton();
        SetStatus("Prêt. Les cases cochées sont mémorisées.", Theme.Muted);
    }

    // ---------------- nettoyage ----------------

    static List<Process> RedMProcesses() {
        // Matches process names that begin with RedM or CitizenFX, ignoring case.
        return Process.GetProcesses().Where(p => NameOf(p).StartsWith("RedM", StringComparison.OrdinalIgnoreCase) || NameOf(p).StartsWith("CitizenFX", StringComparison.OrdinalIgnoreCase)).ToList();
    }
    // A process that ends between the listing and this read has no name any more (Mono throws, as
    // right after CloseRedM kills the game); it no longer runs, so it does not count.
    static string NameOf(Process p) { try { return p.ProcessName; } catch (InvalidOperationException) { return ""; } }

    /// <summary>
    /// Kills each match, then polls every 200 ms up to 40 times, about 8 seconds, before a final
    /// check. It runs on the UI thread, which stays blocked meanwhile.
    /// </summary>
    bool CloseRedM() {
        foreach (var p in RedMProcesses()) { try { p.Kill(); } catch { } }
        for (int i = 0; i < 40; i++) { if (RedMProcesses().Count == 0) return true; Thread.Sleep(200); }
        return RedMProcesses().Count == 0;
    }

    /// <summary>
    /// Read-only flags are cleared on top-level files only. The first exception aborts the folder
    /// and counts as a single failure in Clear.
    /// </summary>
    static void DeleteContents(string dir) {
        foreach (var f in Directory.GetFiles(dir)) { File.SetAttributes(f, FileAttributes.Normal); File.Delete(f); }
        foreach (var d in Directory.GetDirectories(dir)) { Directory.Delete(d, true); }
    }

    /// <summary>
    /// Order matters. The checked rows are copied into a separate list, so Reload clearing
    /// list.Items cannot affect the worker. RedM is closed before the confirmation, and busy is set
    /// only after the user confirms.
    /// </summary>
    void Clear(bool thenPlay) {
        if (busy) return;
        var targets = list.Items.Where(x => x.Checked).ToList();
        if (targets.Count == 0) return;
        if (RedMProcesses().Count > 0) {
            var r = MessageBox.Show(this, "RedM est ouvert.\n\nLe fermer maintenant ? Tout ce que tu fais dans le jeu sera interrompu.", "RedM est ouvert", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            if (r != DialogResult.Yes) return;
            // DoEvents lets the status repaint before CloseRedM blocks.
            SetStatus("Fermeture de RedM...", Theme.Accent); Application.DoEvents();
            if (!CloseRedM()) { SetStatus("Impossible de fermer RedM. Ferme le jeu à la main puis réessaie.", Color.FromArgb(240, 110, 100)); return; }
        }
        var q = MessageBox.Show(this, "Supprimer " + targets.Count + " dossier(s) de cache ?\n\nLe dossier " + protectedName + " ne sera pas touché.", "Confirmation", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (q != DialogResult.Yes) return;
        busy = true; UpdateButton(); SetStatus("Nettoyage en cours...", Theme.Accent);
        new Thread(delegate () {
            int done = 0, failed = 0;
            foreach (var item in targets) {
                // A second guard, so the protected folder is skipped even if it ever ends up
                // checked.
                if (Path.GetFileName(item.Path).Equals(protectedName, StringComparison.OrdinalIgnoreCase)) continue;
                try {
                    if (item.ContentsOnly) DeleteContents(item.Path); else Directory.Delete(item.Path, true);
                    done++;
                } catch { failed++; }
            }
            // Reload runs before SetStatus because Reload sets its own "ready" status, which would
            // otherwise replace the result.
            BeginInvoke((Action)delegate {
                busy = false; Reload();
                if (failed > 0) SetStatus(done + " supprimé(s), " + failed + " en échec (fichiers utilisés).", Color.FromArgb(240, 110, 100));
                else {
                    SetStatus("Terminé : " + done + " dossier(s) supprimé(s).", Theme.Green);
                    // Vider puis jouer : on lance RedM, c'est le but du bouton
                    if (thenPlay) {
                        // The game launches only when no deletion failed and RedM.exe is found.
                        // Its working directory is set to the exe folder.
                        string exe = RedMExe();
                        if (exe != null) {
                            try { Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = Path.GetDirectoryName(exe) }); SetStatus("Terminé. RedM se lance...", Theme.Green); }
                            catch { SetStatus("Cache vidé, mais RedM n'a pas pu se lancer.", Color.FromArgb(240, 110, 100)); }
                        }
                    }
                }
            });
        }) { IsBackground = true }.Start();
    }

    // ---------------- dessin ----------------
    protected override void OnPaint(PaintEventArgs e) {
        // Everything is redrawn on each Invalidate, and sizes and counts are recomputed from
        // list.Items every time.
        var g = e.Graphics; Theme.Smooth(g); g.Clear(Theme.Bg);
        // The half-pixel inset puts the 1-pixel border on whole pixels inside the clipped Region.
        using (var gp = Theme.Round(new RectangleF(.5f, .5f, Width - 2, Height - 2), Theme.WR))
        using (var pen = new Pen(Theme.Border)) g.DrawPath(pen, gp);

        if (logoImg != null) { g.InterpolationMode = InterpolationMode.HighQualityBicubic; g.DrawImage(logoImg, 26, 14, 48, 48); }
        using (var fT = Theme.H(15)) using (var b = new SolidBrush(Theme.Text)) g.DrawString("Vide Cache RedM", fT, b, 78, 18);
        using (var fS = Theme.B(9)) using (var b = new SolidBrush(Theme.Muted)) g.DrawString("Libère de l'espace sans toucher à tes données de jeu", fS, b, 80, 44);

        if (updateUrl != null) {
            var pr = new RectangleF(pillRect.X, pillRect.Y, pillRect.Width, pillRect.Height);
            using (var pp = Theme.Round(pr, 11))
            using (var pb = new SolidBrush(Theme.Accent)) g.FillPath(pb, pp);
            using (var f = Theme.B(8.5f)) using (var tb = new SolidBrush(Theme.OnAccent)) {
                var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                g.DrawString("Nouvelle version " + updateVersion, f, tb, pr, sf);
            }
        }

        // The protected folder is in neither total; only the listed rows count.
        long total = list.Items.Sum(x => x.Size), checkedSize = list.Items.Where(x => x.Checked).Sum(x => x.Size);
        var card = new RectangleF(28, 90, 504, 100);
        using (var gp = Theme.Round(card, Theme.CR + 4))
        using (var gb = new LinearGradientBrush(card, Theme.Mix(Theme.Card, Theme.Accent, .16), Theme.Card, 0f)) {
            using (var pen = new Pen(Theme.Border)) { g.FillPath(gb, gp); g.DrawPath(pen, gp); }
        }
        using (var fL = Theme.B(9)) using (var b = new SolidBrush(Theme.Muted)) g.DrawString("ESPACE RÉCUPÉRABLE", fL, b, 52, 106);
        using (var fV = Theme.H(28)) using (var b = new SolidBrush(Theme.Text)) g.DrawString(Theme.Fmt(checkedSize), fV, b, 48, 124);
        using (var fR = Theme.B(9.5f)) using (var b = new SolidBrush(Theme.Muted)) {
            var sf = new StringFormat { Alignment = StringAlignment.Far };
            int n = list.Items.Count(x => x.Checked);
            g.DrawString(n + " sur " + list.Items.Count + " dossiers cochés", fR, b, new RectangleF(250, 112, 262, 20), sf);
            g.DrawString("Total en cache : " + Theme.Fmt(total), fR, b, new RectangleF(250, 134, 262, 20), sf);
        }
        using (var fH = Theme.H(10)) using (var b = new SolidBrush(Theme.Text)) g.DrawString("Dossiers à nettoyer", fH, b, 30, 190);

        var prot = new RectangleF(28, 488, 503, 62);
        using (var gp = Theme.Round(prot, Theme.CR))
        using (var fb = new SolidBrush(Theme.ProtFill)) using (var pen = new Pen(Color.FromArgb(100, Theme.Green))) { g.FillPath(fb, gp); g.DrawPath(pen, gp); }
        // icone cadenas dessinee
        using (var pen = new Pen(Theme.Green, 2.2f)) using (var fb = new SolidBrush(Theme.Green)) {
            // The arc from 180° sweeping 180° is the top half of an ellipse, which forms the
            // shackle above the filled body.
            g.DrawArc(pen, 51, 506, 12, 14, 180, 180);                               // anse
            using (var gp = Theme.Round(new RectangleF(47, 514, 20, 15), 3)) g.FillPath(fb, gp); // corps
        }
        using (var fN = Theme.H(11)) using (var b = new SolidBrush(Theme.Text)) g.DrawString(protectedName, fN, b, 82, 497);
        using (var fP = Theme.B(8.5f)) using (var b = new SolidBrush(Theme.Green)) g.DrawString("Protégé, jamais supprimé", fP, b, 83, 520);
        using (var fZ = Theme.H(10.5f)) using (var b = new SolidBrush(Theme.Muted)) {
            var sf = new StringFormat { Alignment = StringAlignment.Far };
            g.DrawString(Theme.Fmt(protectedSize), fZ, b, new RectangleF(380, 508, 138, 24), sf);
        }

        // The status line sits in the gap between the protected card and the action buttons.
        using (var fE = Theme.B(9)) using (var b = new SolidBrush(statusColor)) {
            var sf = new StringFormat { Alignment = StringAlignment.Center };
            g.DrawString(statusText, fE, b, new RectangleF(28, 553, 504, 14), sf);
        }
    }
}
