/*
 * A borderless, top-most launcher lists matches as the user types and opens the chosen one through
 * the shell. In apps mode the list comes from configured group items plus Start Menu shortcuts. In
 * files mode those become apps, while a background thread fills all from folder walks, publishing
 * growing snapshots, and a 300 ms debounced Windows Search query fills idx. Filter merges all,
 * apps and idx into at most 60 rows on the UI thread, and Draw loads each row's icon once on the
 * thread pool. Background work returns to the UI thread through BeginInvoke after checking
 * IsDisposed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Diagnostics;
using System.IO;
using System.Web.Script.Serialization;
using System.Drawing.Drawing2D;
using System.Threading;

namespace DeskTiles {

static partial class Program {

    // ================= Start Form =================
    partial class StartForm : Form {

        StartForm(int x, int y, bool filesMode)
        {
            // Starts empty so that Filter can read idx.Count, and OnFormClosed can loop over it,
            // before any index search has run.
            idx = new List<Entry>();
            files = filesMode;
            small = new Font("Segoe UI", 8.5f);
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            KeyPreview = true;
            BackColor = Color.FromArgb(24, 26, 31);
            ForeColor = Color.FromArgb(243, 239, 232);
            Font = new Font("Segoe UI", 11f);
            // The form starts fully transparent and S(22) above targetTop; the anim timer, started
            // in OnShown, slides it down and fades it in.
            Opacity = 0;
            ClientSize = new Size(S(440), S(452));
            targetTop = y;
            Location = new Point(x, y - S(22));

            box = new Panel();
            box.BackColor = Color.FromArgb(42, 45, 53);
            box.SetBounds(S(12), S(12), ClientSize.Width - S(24), S(44));
            tb = new TextBox();
            tb.BorderStyle = BorderStyle.None;
            tb.BackColor = box.BackColor; tb.ForeColor = ForeColor;
            tb.Font = new Font("Segoe UI", 13f);
            tb.SetBounds(S(14), (box.Height - tb.PreferredHeight) / 2, box.Width - S(28), tb.PreferredHeight);
            box.Controls.Add(tb);

            lb = new ListBox();
            lb.BorderStyle = BorderStyle.None;
            lb.BackColor = BackColor; lb.ForeColor = ForeColor;
            lb.DrawMode = DrawMode.OwnerDrawFixed;
            lb.ItemHeight = S(42);
            lb.IntegralHeight = false;
            lb.SetBounds(S(8), S(64), ClientSize.Width - S(16), S(378));
            Controls.Add(box); Controls.Add(lb);

            // In files mode Collect's list goes to apps, and all starts empty until LoadFiles
            // publishes. In apps mode Collect fills all directly and apps stays null.
            if (files) {
                all = new List<Entry>();                    // Desktop + known folders arrive first
                apps = Collect();
                new Thread(LoadFiles) { IsBackground = true }.Start();  // then Documents, Downloads...
            } else {
                all = Collect();
            }
            if (files) {
                idxT = new System.Windows.Forms.Timer(); idxT.Interval = 300;
                idxT.Tick += delegate { idxT.Stop(); RunIndex(tb.Text.Trim()); };
                // Each keystroke stops the 300 ms timer and drops the previous index hits; the
                // timer restarts only for queries of at least two characters, so RunIndex fires
                // once typing pauses.
                tb.TextChanged += delegate { idxT.Stop(); idx = new List<Entry>(); if (tb.Text.Trim().Length >= 2) idxT.Start(); };
            }
            tb.TextChanged += delegate { Filter(); };   // after idx is cleared, so old index hits go
            tb.KeyDown += OnKey;
            lb.DrawItem += Draw;
            // Hovering moves the selection, so the highlighted row is what Enter or a click will
            // open.
            lb.MouseMove += delegate(object s, MouseEventArgs me) {
                int i = lb.IndexFromPoint(me.Location);
                if (i >= 0 && i != lb.SelectedIndex) lb.SelectedIndex = i;
            };
            lb.MouseClick += delegate(object s, MouseEventArgs me) {
                int i = lb.IndexFromPoint(me.Location);
                if (i >= 0) { lb.SelectedIndex = i; Run(); }
            };
            // Losing focus closes the launcher, except in shot mode, where the form is drawn
            // without ever being active.
            Deactivate += delegate { if (!shotMode) Close(); };
            Filter();

            anim = new System.Windows.Forms.Timer(); anim.Interval = 15;
            anim.Tick += delegate {
                step++;
                // Cubic ease-out over nine ticks. At step 3, t is 1/3 and k is 1 - (2/3)^3, about
                // 0.70, so opacity is about 0.67 and the form sits about 30% of S(22) above
                // targetTop. At step 9 it reaches targetTop at 0.95 opacity and the timer stops.
                double t = Math.Min(1, step / 9.0);
                double k = 1 - Math.Pow(1 - t, 3);
                Top = targetTop - (int)((1 - k) * S(22));
                Opacity = 0.95 * k;
                if (t >= 1) anim.Stop();
            };
        }

        protected override CreateParams CreateParams {
            // Adds the Win32 CS_DROPSHADOW class style so the borderless window casts a shadow.
            get { CreateParams cp = base.CreateParams; cp.ClassStyle |= 0x00020000; return cp; }
        }
        protected override void OnHandleCreated(EventArgs e) {
            base.OnHandleCreated(e);
            // DWMWA_WINDOW_CORNER_PREFERENCE (33) set to round (2) asks DWM for rounded corners;
            // the returned status is ignored.
            try { int pref = 2; DwmSetWindowAttribute(Handle, 33, ref pref, 4); } catch { }
        }
        protected override void OnShown(EventArgs e) {
            base.OnShown(e);
            // EM_SETCUEBANNER with wParam 1 keeps the placeholder text visible even while the
            // empty text box has focus.
            try { SendText(tb.Handle, 0x1501, (IntPtr)1,
                        files ? "Search apps and files" : "Search apps"); } catch { } // cue
            try { SetWindowTheme(lb.Handle, "DarkMode_Explorer", null); } catch { } // no white flash
            if (!shotMode) anim.Start();
        }
        protected override void OnFormClosed(FormClosedEventArgs e) {
            // Cleared only if this form is still the tracked one, so the next Toggle creates a new
            // launcher.
            if (current == this) current = null;
            anim.Stop();
            // Icons are created lazily by Draw for whichever entries were shown, so each of the
            // three lists is checked and its loaded icons released.
            foreach (Entry en in all) if (en.icon != null) en.icon.Dispose();
            if (apps != null) foreach (Entry en in apps) if (en.icon != null) en.icon.Dispose();
            foreach (Entry en in idx) if (en.icon != null) en.icon.Dispose();
            base.OnFormClosed(e);
        }

        void Grab() {
            // reinforce: for elevated windows Windows only honours this if our thread is attached to theirs
            try {
                // Attaching is skipped when the foreground thread is this one. Activate and Focus
                // run afterwards either way, so the text box gets the keys even if the Win32 calls
                // throw.
                uint target = GetWindowThreadProcessId(GetForegroundWindow(), IntPtr.Zero);
                uint me = GetCurrentThreadId();
                if (target != me) AttachThreadInput(target, me, true);
                SetForegroundWindow(Handle);
                BringWindowToTop(Handle);
                if (target != me) AttachThreadInput(target, me, false);
            } catch { }
            Activate();
            tb.Focus();
        }

        /// <summary>
        /// low caches the lowercased name once, because Filter compares against it on every
        /// keystroke.
        /// </summary>
        static Entry Mk(string n, string p) { return new Entry { name = n, low = n.ToLowerInvariant(), path = p }; }

        // ---------- apps mode: curated folders + everything in every Start Menu ----------
        static List<Entry> Collect() {
            List<Entry> list = new List<Entry>();
            List<Entry> links = new List<Entry>();
            // Names are compared case-insensitively, so a configured item hides any Start Menu
            // shortcut of the same name, and a shortcut that appears in several menus is listed
            // once.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            lock (L) {
                // Configured items keep their config order and come first; items whose path fails
                // Exists are left out.
                foreach (Group g in cfg.groups)
                    foreach (Item it in g.items)
                        if (Exists(it.path) && seen.Add(it.name)) list.Add(Mk(it.name, it.path));
            }
            foreach (string f in StartMenuLinks()) {     // all apps, Programs-style
                string name = Path.GetFileNameWithoutExtension(f);
                string nl = name.ToLowerInvariant();
                // Shortcuts whose names contain uninstall, readme, license, website or the other
                // listed words, or that end in " help", are dropped as not being apps.
                if (nl.Contains("uninstall") || nl.Contains("удал") || nl.Contains("readme") ||
                    nl.Contains("license") || nl.Contains("документац") || nl.Contains("справка") ||
                    nl.Contains("website") || nl.EndsWith(" help")) continue;
                if (seen.Add(name)) links.Add(Mk(name, f));
            }
            // Only the shortcuts are sorted, by current-culture name ignoring case, before being
            // appended after the configured items.
            links.Sort((a, b) => string.Compare(a.name, b.name, StringComparison.CurrentCultureIgnoreCase));
            list.AddRange(links);
            return list;
        }

        // ---------- files mode: Desktop + known folders first, then a deeper sweep ----------
        void LoadFiles() {
            string desk = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            List<Entry> list = new List<Entry>();

            // When Brand.Rel is set, the starting folders come from Brand.Wall(), the Documents
            // folder and DownloadsDir() instead of fixed Desktop subfolders.
            if (Brand.Rel) {          // distributed build: the user's own folders, nothing hardcoded
                // 1) the things people actually file things under
                string wall = Brand.Wall();
                string docs = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                string dl = DownloadsDir();
                foreach (string[] w in new string[][] {
                        new string[] { "Lanvenia pictures", wall },
                        new string[] { "Documents", docs },
                        new string[] { "Downloads", dl } }) {
                    // A folder is listed only when its path is non-empty and exists.
                    if (string.IsNullOrEmpty(w[1]) || !Directory.Exists(w[1])) continue;
                    Entry he = Mk(w[0], w[1]); he.hint = "folder"; list.Add(he);
                }
                // Intermediate publishes hand over copies, so the UI keeps a fixed snapshot while
                // list keeps growing on this thread; only the final Publish hands over list
                // itself.
                Publish(new List<Entry>(list));      // quick answers appear immediately
                // 2) the lanvenia pictures folder itself, favourites included (sorted again last)
                Walk(wall, desk, list, true);
                // 3) what is on the Desktop itself -- the shortcut users do not know they have
                try {
                    foreach (string f in Directory.GetFileSystemEntries(desk)) {
                        string fn = Path.GetFileName(f), fx = Path.GetExtension(f).ToLowerInvariant();
                        // Desktop shortcuts are skipped, as are hidden or system items and any
                        // whose attributes cannot be read.
                        if (fx == ".lnk" || fx == ".url") continue;
                        try { if ((File.GetAttributes(f) & (FileAttributes.Hidden | FileAttributes.System)) != 0) continue; }
                        catch { continue; }
                        Entry he = Mk(fn, f); he.hint = "desktop"; list.Add(he);
                    }
                } catch { }
                Publish(new List<Entry>(list));
                // 4) then the rest of the computer, slowly
                if (dl != "") Walk(dl, desk, list, true);
                if (docs != "") Walk(docs, desk, list, false);
                Publish(list);
                return;
            }
            // Otherwise only two fixed Desktop subfolders are offered, each listed only if it
            // exists.
            string[] curated = new string[] { "WALLPAPER", "WORK" };
            foreach (string w in curated) {
                string p = Path.Combine(desk, w);
                if (Directory.Exists(p)) { Entry e0 = Mk(w, p); e0.hint = "desktop folder"; list.Add(e0); }
            }
            Publish(new List<Entry>(list));          // quick answers appear immediately

            Walk(Path.Combine(desk, "WALLPAPER"), desk, list, true);   // newest wallpapers first
            Publish(new List<Entry>(list));

            try {               // loose stuff on the Desktop itself right after, so it is findable too
                foreach (string f in Directory.GetFileSystemEntries(desk)) {
                    string fn = Path.GetFileName(f), fx = Path.GetExtension(f).ToLowerInvariant();
                    if (fn.Equals("WALLPAPER", StringComparison.OrdinalIgnoreCase) ||
                        fn.Equals("WORK", StringComparison.OrdinalIgnoreCase)) continue; // already listed
                    if (fx == ".lnk" || fx == ".url") continue;
                    try { if ((File.GetAttributes(f) & (FileAttributes.Hidden | FileAttributes.System)) != 0) continue; }
                    catch { continue; }
                    Entry he = Mk(fn, f); he.hint = "desktop"; list.Add(he);
                }
            } catch { }
            Walk(Path.Combine(desk, "WORK"), desk, list, false);       // then everything else there
            Publish(list);
        }

        void Publish(List<Entry> list) {           // LoadFiles runs on its own thread
            all = list;                            // list is only ever appended, so reads are safe
            // Filter is queued onto the UI thread. If the handle is gone or the form closes in
            // between, BeginInvoke's exception is swallowed and the inner check skips the work.
            try { if (!IsDisposed && IsHandleCreated) BeginInvoke(new Action(delegate { if (!IsDisposed) Filter(); })); }
            catch { }
        }

        /// <summary>
        /// Depth-first walk with an explicit stack that stops once 40000 entries are found. The
        /// limit is checked per directory, so the last directory's contents may push the count a
        /// little past it. Unreadable directories are skipped without ending the walk.
        /// </summary>
        static void Walk(string root, string desk, List<Entry> list, bool newestFirst) {
            if (!Directory.Exists(root)) return;
            List<KeyValuePair<DateTime, Entry>> found = new List<KeyValuePair<DateTime, Entry>>();
            Stack<string> stack = new Stack<string>();
            stack.Push(root);
            while (stack.Count > 0 && found.Count < 40000) {
                string dir = stack.Pop();
                string rel = dir.Length > desk.Length && dir.StartsWith(desk, StringComparison.OrdinalIgnoreCase)
                    ? dir.Substring(desk.Length).TrimStart('\\') : dir;
                try {
                    foreach (string d in Directory.GetDirectories(dir)) {
                        stack.Push(d);
                        Entry de = Mk(Path.GetFileName(d), d); de.hint = rel;
                        // Folders get DateTime.MinValue, as do files whose write time cannot be
                        // read, so in a newest-first walk they sort after every dated file.
                        found.Add(new KeyValuePair<DateTime, Entry>(DateTime.MinValue, de));
                    }
                    foreach (string f in Directory.GetFiles(dir)) {
                        string fn = Path.GetFileName(f);
                        if (fn.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
                        if (fn.EndsWith(".tmp") || fn.EndsWith(".bak")) continue;   // mid-save or leftover junk
                        Entry fe = Mk(fn, f); fe.hint = rel;
                        DateTime wt = DateTime.MinValue;
                        // Write times are read only when the sort will use them.
                        if (newestFirst) { try { wt = File.GetLastWriteTimeUtc(f); } catch { } }
                        found.Add(new KeyValuePair<DateTime, Entry>(wt, fe));
                    }
                } catch { }                        // protected / vanished: skip
            }
            // Descending by write time; without newestFirst the entries keep the stack's discovery
            // order.
            if (newestFirst) found.Sort(delegate(KeyValuePair<DateTime, Entry> a, KeyValuePair<DateTime, Entry> b) {
                                            return b.Key.CompareTo(a.Key); });
            foreach (KeyValuePair<DateTime, Entry> kv in found) list.Add(kv.Value);
        }

        void RunIndex(string q) {
            if (q.Length < 2) return;
            // IndexSearch runs on the thread pool. Its results are applied only if the text box
            // still holds the same trimmed query, so a slow answer for older text never replaces
            // the list for newer text.
            ThreadPool.QueueUserWorkItem(delegate {
                List<Entry> r = IndexSearch(q);
                try { if (!IsDisposed && IsHandleCreated)
                        BeginInvoke(new Action(delegate {
                            if (!IsDisposed && tb.Text.Trim() == q) { idx = r; Filter(); } })); }
                catch { }
            });
        }

        static bool Junk(string p) {
            // A path is rejected if its lowercased form contains any listed folder fragment or its
            // extension exactly matches a listed one, e.g. C:\proj\node_modules\x.js or notes.log.
            string l = p.ToLowerInvariant(), ext = Path.GetExtension(l);
            foreach (string s in new string[] { "\\appdata\\", "$recycle", "\\node_modules\\",
                        "\\__pycache__\\", "\\site-packages\\", "\\.git\\", "\\comfyui\\", "\\python3",
                        "\\python_embeded\\", "\\venv\\", "\\.venv\\" })
                if (l.Contains(s)) return true;
            foreach (string e in new string[] { ".pyc", ".pyd", ".dll", ".lib", ".map", ".tmp",
                        ".log", ".ini", ".dat", ".db", ".pdb", ".cache", ".lock", ".sys", ".mui" })
                if (ext == e) return true;             // nobody searches for these
            return false;
        }

        static List<Entry> IndexSearch(string q) {
            List<Entry> list = new List<Entry>();
            // Prepares q for a quoted LIKE pattern: quotes are doubled, %, [ and ] are removed,
            // and _ is bracketed to match literally, so a_b% becomes a[_]b. If the trimmed result
            // is shorter than two characters, no query runs.
            string esc = q.Replace("'", "''").Replace("%", "").Replace("[", "").Replace("]", "").Replace("_", "[_]");
            if (esc.Trim().Length < 2) return list;
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            try {
                // Queries the Windows Search index through its OLE DB provider for up to 120 items
                // whose file name contains the text, newest first, and keeps at most 40 that still
                // exist and are not Junk. Any failure, such as the provider being unavailable,
                // ends the search with whatever was collected so far.
                using (var conn = new System.Data.OleDb.OleDbConnection("Provider=Search.CollatorDSO;Extended Properties='Application=Windows';")) {
                    conn.Open();
                    string sql = "SELECT TOP 120 System.ItemUrl FROM SystemIndex WHERE SCOPE='file:' AND System.FileName LIKE '%" + esc +
                                 "%' ORDER BY System.DateModified DESC";
                    using (var cmd = new System.Data.OleDb.OleDbCommand(sql, conn))
                    using (var rd = cmd.ExecuteReader()) {
                        while (rd.Read() && list.Count < 40) {
                            string url = rd[0] as string;
                            if (string.IsNullOrEmpty(url) || !url.StartsWith("file:", StringComparison.OrdinalIgnoreCase)) continue;
                            // file:C:/Docs/a%20b.txt becomes C:\Docs\a b.txt: the scheme and
                            // leading slashes are cut, escapes are decoded only when a % is
                            // present, then slashes turn into backslashes.
                            string path = url.Substring(5).TrimStart('/');
                            try { if (path.IndexOf('%') >= 0) path = Uri.UnescapeDataString(path); } catch { }
                            path = path.Replace('/', '\\');
                            if (!File.Exists(path) && !Directory.Exists(path)) continue;
                            if (Junk(path)) continue;
                            Entry en = Mk(Path.GetFileName(path), path);
                            string dir = Path.GetDirectoryName(path) ?? "";
                            // Folders under the user profile are shown with ~ in its place, e.g.
                            // ~\Documents\Notes.
                            if (dir.StartsWith(home, StringComparison.OrdinalIgnoreCase)) dir = "~" + dir.Substring(home.Length);
                            en.hint = dir;
                            list.Add(en);
                        }
                    }
                }
            } catch { }
            return list;
        }

        static string Swap(string s) {               // same keys in another layout
            System.Text.StringBuilder sb = new System.Text.StringBuilder(s.Length);
            foreach (char ch in s) {
                // Each character maps by position between the two 32-character key strings,
                // Cyrillic to Latin first, then Latin to Cyrillic; other characters pass
                // unchanged. So q becomes the first Cyrillic character, and that character becomes
                // q.
                int i = "йцукенгшщзхъфывапролджэячсмитьбю".IndexOf(ch);
                if (i >= 0) sb.Append("qwertyuiop[]asdfghjkl;'zxcvbnm,."[i]);
                else {
                    i = "qwertyuiop[]asdfghjkl;'zxcvbnm,.".IndexOf(ch);
                    sb.Append(i >= 0 ? "йцукенгшщзхъфывапролджэячсмитьбю"[i] : ch);
                }
            }
            return sb.ToString();
        }

        void Filter() {
            // Trimmed and lowercased to match the cached low names; qAlt is the same keys typed in
            // the other layout.
            string q = tb.Text.Trim().ToLowerInvariant();
            string qAlt = Swap(q);
            List<Entry> scored = new List<Entry>(), mid = new List<Entry>();
            foreach (Entry e in all) {
                // An empty query lists the first 60 entries of all in their stored order.
                if (q.Length == 0) { scored.Add(e); if (scored.Count >= 60) break; continue; }
                int i = e.low.IndexOf(q, StringComparison.Ordinal);
                if (i < 0) i = e.low.IndexOf(qAlt, StringComparison.Ordinal);   // russian layout, same keys
                // A match at the start or after a space or underscore counts as a word start and
                // ranks first; other matches go to mid. With the query note, Notepad and My notes
                // rank first and Keynote goes to mid. The layout-swapped query is tried only when
                // the query itself is absent.
                if (i == 0 || (i > 0 && (e.low[i - 1] == ' ' || e.low[i - 1] == '_'))) scored.Add(e);
                else if (i > 0) mid.Add(e);
                // Scanning stops at 60 word-start hits, so mid holds only matches found before
                // that point.
                if (scored.Count >= 60) break;
            }
            scored.AddRange(mid);

            // files mode: also the literal deep scan (instant, like Windows search matches)
            if (files && q.Length > 0 && apps != null) {
                List<Entry> lit = new List<Entry>(), litMid = new List<Entry>();
                foreach (Entry e in apps) {
                    int i = e.low.IndexOf(q, StringComparison.Ordinal);
                    if (i < 0) i = e.low.IndexOf(qAlt, StringComparison.Ordinal);
                    if (i == 0 || (i > 0 && (e.low[i - 1] == ' ' || e.low[i - 1] == '_'))) lit.Add(e);
                    else if (i > 0) litMid.Add(e);
                }
                lit.AddRange(litMid);
                // Non-folder hits are moved ahead of folder hits, keeping rank order within each
                // group, and only six are kept.
                List<Entry> lf = lit.FindAll(delegate(Entry en) { return !Directory.Exists(en.path); });
                lf.AddRange(lit.FindAll(delegate(Entry en) { return Directory.Exists(en.path); }));
                lit = lf;
                if (lit.Count > 6) lit = lit.GetRange(0, 6);
                HashSet<string> hit = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (Entry e in lit) {
                    // A missing hint is set on the shared entry itself, so it persists for later
                    // queries and drawing.
                    if (e.hint == null) e.hint = Directory.Exists(e.path) ? "folder" : "app";
                    hit.Add(e.path ?? "");
                }
                // Any row with the same path is removed from the main results, so these six appear
                // once, at the top.
                scored.RemoveAll(delegate(Entry en) { return hit.Contains(en.path ?? ""); });
                scored.InsertRange(0, lit);
            }

            // files mode: recursive hits from the Windows index, below the literal ones
            if (files && q.Length >= 2 && idx.Count > 0) {
                HashSet<string> have = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (Entry e in scored) have.Add(e.path ?? "");
                foreach (Entry e in idx) {
                    if (scored.Count >= 60) break;
                    if (have.Add(e.path ?? "")) scored.Add(e);
                }
            }

            lb.BeginUpdate();
            lb.Items.Clear();
            for (int i = 0; i < scored.Count && i < 60; i++) lb.Items.Add(scored[i]);
            lb.EndUpdate();
            // The first row is selected so that Enter opens the top result.
            if (lb.Items.Count > 0) lb.SelectedIndex = 0;
        }

        void Draw(object s, DrawItemEventArgs e) {
            if (e.Index < 0) return;
            Entry en = (Entry)lb.Items[e.Index];
            bool sel = (e.State & DrawItemState.Selected) != 0;
            using (SolidBrush bg = new SolidBrush(sel ? Color.FromArgb(60, 64, 75) : lb.BackColor))
                e.Graphics.FillRectangle(bg, e.Bounds);

            // iconTried is set before queuing, so each entry loads at most once however often it
            // is redrawn. Files mode asks ShellIcon for thumbnails, and a null result falls back
            // to Fallback; when the load ends the list is redrawn to show the icon.
            if (!en.iconTried) {
                en.iconTried = true;
                Entry cap = en;
                bool thumb = files;
                ThreadPool.QueueUserWorkItem(delegate {
                    try { cap.icon = ShellIcon(cap.path, 64, thumb) ?? Fallback(cap.path); } catch { }
                    try { if (!IsDisposed && IsHandleCreated)
                            BeginInvoke(new Action(delegate { if (!IsDisposed) lb.Invalidate(); })); } catch { }
                });
            }
            int box = S(28), pad = S(10);
            Image ic = en.icon;
            if (ic != null) {
                e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                try {
                    // Scales the icon to fit the box, keeping its aspect ratio, and centres it:
                    // with box 28, a 64x32 image gets factor 0.4375 and is drawn at 28x14.
                    double sc = Math.Min((double)box / ic.Width, (double)box / ic.Height);
                    int w = Math.Max(1, (int)(ic.Width * sc)), h = Math.Max(1, (int)(ic.Height * sc));
                    e.Graphics.DrawImage(ic, e.Bounds.Left + pad + (box - w) / 2, e.Bounds.Top + (e.Bounds.Height - h) / 2, w, h);
                } catch { }
            }
            Rectangle tr = new Rectangle(e.Bounds.Left + pad * 2 + box, e.Bounds.Top,
                                         e.Bounds.Width - pad * 3 - box, e.Bounds.Height);
            if (files && !string.IsNullOrEmpty(en.hint)) {   // name + folder hint, like Windows search
                // The name fills the upper line and the hint the lower one in the small grey font,
                // with its middle elided so both ends of the path stay visible.
                TextRenderer.DrawText(e.Graphics, en.name, lb.Font,
                    new Rectangle(tr.Left, tr.Top + S(3), tr.Width, S(22)),
                    ForeColor, TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
                TextRenderer.DrawText(e.Graphics, en.hint, small,
                    new Rectangle(tr.Left, tr.Top + S(23), tr.Width, S(16)),
                    Color.FromArgb(150, 152, 160), TextFormatFlags.NoPrefix | TextFormatFlags.PathEllipsis | TextFormatFlags.VerticalCenter);
            } else TextRenderer.DrawText(e.Graphics, en.name, lb.Font, tr, ForeColor,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
        }

        void OnKey(object s, KeyEventArgs e) {
            if (e.KeyCode == Keys.Escape) { e.Handled = e.SuppressKeyPress = true; Close(); }
            else if (e.KeyCode == Keys.Return) { e.Handled = e.SuppressKeyPress = true; Run(); }
            else if (e.KeyCode == Keys.Down) {
                // Arrow keys move the list selection while focus stays in the text box, stopping
                // at the first and last rows.
                if (lb.SelectedIndex < lb.Items.Count - 1) lb.SelectedIndex++;
                e.Handled = true;
            } else if (e.KeyCode == Keys.Up) {
                if (lb.SelectedIndex > 0) lb.SelectedIndex--;
                e.Handled = true;
            }
        }

        void Run() {
            Entry en = lb.SelectedItem as Entry;
            if (en == null) return;
            // The shell opens the path with its associated handler, so apps, shortcuts, files and
            // folders all work. A failure is reported in a message box, and the launcher closes
            // either way.
            try { Process.Start(new ProcessStartInfo(en.path) { UseShellExecute = true }); }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Could not open"); }
            Close();
        }
    }
}
}
