/*
 * Holds the program's data side: loading and saving cfg as JSON, filling it with default groups on
 * first run, and starting or stopping the wallpaper64 program. It also runs the HTTP listener loop
 * and builds the lists of pictures the API serves. Shared state (cfg, the gallery list gal and the
 * preset list pfl) is read and changed while holding L. Load must run before anything that reads
 * cfg. Serve then hands each request to Handle on a thread-pool thread and writes answers through
 * Json, Bytes and Err.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace DeskTiles
{
    internal static partial class Program
    {
        /// <summary>
        /// Builds the default groups and the dock, but only while cfg has no groups, so it acts
        /// once per empty configuration. Shortcuts are matched by name from the Start menu, copied
        /// into dataDir/links, and the result is saved once at the end while still holding L.
        /// </summary>
        static void FirstRun()
        {
            lock (L)
            {
                if (cfg.groups.Count > 0) return;
                // Сначала карта ярлыков из меню «Пуск» — на неё опираются и плитки, и док.
                Dictionary<string, string> sm = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (string link in StartMenuLinks())
                {
                    string nm = Path.GetFileNameWithoutExtension(link);
                    string low = nm.ToLowerInvariant();
                    // Shortcuts whose names contain any of these four words are left out of the
                    // name map.
                    if (low.Contains("uninstall") || low.Contains("readme") || low.Contains("help") || low.Contains("website")) continue;
                    // When two links share a name (compared ignoring case), the first one found is
                    // kept.
                    if (!sm.ContainsKey(nm)) sm[nm] = link;
                }
                HashSet<string> used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // For each wanted name it tries an exact match, ignoring case, then a name that
                // starts with the wanted name plus a space. For example, "Adobe Photoshop" can
                // match a shortcut named "Adobe Photoshop 2024". It stops after max items. Without
                // reuse, names already taken by an earlier call are skipped, because used is
                // shared across every call.
                Func<string[], int, bool, List<Item>> pick = (wants, max, reuse) => {
                    List<Item> outl = new List<Item>();
                    foreach (string w in wants)
                    {
                        if (outl.Count >= max) break;
                        string key = null;
                        foreach (KeyValuePair<string, string> kv in sm)
                            if (string.Equals(kv.Key, w, StringComparison.OrdinalIgnoreCase)) { key = kv.Key; break; }
                        if (key == null) foreach (KeyValuePair<string, string> kv in sm)
                            if (kv.Key.StartsWith(w + " ", StringComparison.OrdinalIgnoreCase)) { key = kv.Key; break; }
                        if (key == null || (!reuse && used.Contains(key))) continue;
                        used.Add(key);
                        Item it = new Item();
                        it.id = NewId("i"); it.name = key; it.src = sm[key];
                        // Свой ярлык, а не ссылка на ярлык в «Пуске»: удалишь то —
                        // иконка останется рабочей.
                        string own = Path.Combine(dataDir, "links", it.id + ".lnk");
                        // Every copy gets a .lnk extension. If the copy fails, the tile points at
                        // the Start menu shortcut itself.
                        try { File.Copy(sm[key], own, true); it.path = own; } catch { it.path = sm[key]; }
                        outl.Add(it);
                    }
                    return outl;
                };
                string[][] sets = {
                    new[] { "Work",
                        "Word", "Excel", "PowerPoint", "Outlook", "OneNote",
                        "Notion", "Visual Studio Code", "Notepad++",
                        "Figma", "Adobe Photoshop 2026", "Adobe Photoshop 2025", "Adobe Photoshop",
                        "Slack", "Microsoft Teams", "Zoom Workplace", "Zoom",
                        "Obsidian", "OBS Studio" },
                    new[] { "Games",
                        "Steam", "Epic Games Launcher", "Battle.net", "Riot Client", "EA",
                        "Ubisoft Connect", "GOG GALAXY", "Xbox", "Minecraft Launcher",
                        "Lesta Game Center" },
                    new[] { "Music",
                        "Spotify", "Apple Music", "iTunes", "Яндекс Музыка", "Yandex Music",
                        "FL Studio 2025", "FL Studio 2024", "FL Studio",
                        "Ableton Live 12 Suite", "Ableton Live",
                        "Audacity", "VLC media player", "foobar2000" },
                    new[] { "Social",
                        "Telegram", "Discord", "WhatsApp", "VK Messenger", "Viber",
                        "Signal", "Zoom" }
                };
                foreach (string[] s in sets)
                {
                    Group gr = new Group(); gr.id = NewId("g"); gr.name = s[0]; gr.cover = "";
                    // The first entry of each set is the group name; the rest are the wanted
                    // shortcut names, in order of preference.
                    string[] rest = new string[s.Length - 1]; Array.Copy(s, 1, rest, 0, rest.Length);
                    // At most 9 tiles per group. Because reuse is false, a name such as "Zoom"
                    // taken by Work is not offered again to Social.
                    gr.items = pick(rest, 9, false);
                    cfg.groups.Add(gr);
                }
                // «Файлы» — папки пользователя
                Group docs = new Group(); docs.id = NewId("g"); docs.name = "Files"; docs.cover = "";
                KeyValuePair<string, Environment.SpecialFolder>[] sfs = {
                    new KeyValuePair<string,Environment.SpecialFolder>("Desktop", Environment.SpecialFolder.DesktopDirectory),
                    new KeyValuePair<string,Environment.SpecialFolder>("Documents", Environment.SpecialFolder.Personal),
                    new KeyValuePair<string,Environment.SpecialFolder>("Pictures", Environment.SpecialFolder.MyPictures),
                    new KeyValuePair<string,Environment.SpecialFolder>("Music", Environment.SpecialFolder.MyMusic),
                    new KeyValuePair<string,Environment.SpecialFolder>("Videos", Environment.SpecialFolder.MyVideos) };
                foreach (KeyValuePair<string, Environment.SpecialFolder> f in sfs)
                {
                    string fp = Environment.GetFolderPath(f.Value);
                    if (!string.IsNullOrEmpty(fp) && Directory.Exists(fp))
                    {
                        Item ft = new Item(); ft.id = NewId("i"); ft.name = f.Key; ft.path = fp; ft.src = fp;
                        docs.items.Add(ft);
                    }
                }
                string dl = DownloadsDir();
                if (dl != null && Directory.Exists(dl))
                {
                    Item dt = new Item(); dt.id = NewId("i"); dt.name = "Downloads"; dt.path = dl; dt.src = dl;
                    // The index is min(2, Count). With Desktop and Documents present it lands
                    // after them, but if Desktop is missing it lands after Pictures instead.
                    docs.items.Insert(Math.Min(2, docs.items.Count), dt);   // после Документов
                }
                cfg.groups.Add(docs);

                // Док — то, чем пользуешься каждый день
                Group dock = new Group(); dock.id = NewId("g"); dock.name = "Dock"; dock.cover = "";
                Item expl = new Item(); expl.id = NewId("i"); expl.name = "File Explorer";
                expl.path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");
                expl.src = expl.path; dock.items.Add(expl);
                // Only the first browser found is added (max 1). Reuse is allowed, so dock tiles
                // may repeat tiles from the groups above.
                dock.items.AddRange(pick(new[] {
                    "Google Chrome", "Microsoft Edge", "Firefox",
                    "Yandex", "Opera GX Browser", "Opera Browser", "Brave" }, 1, true));
                dock.items.AddRange(pick(new[] {
                    "Telegram", "Discord", "WhatsApp", "Spotify",
                    "Steam", "Visual Studio Code", "Notion" }, 6, true));
                cfg.groups.Add(dock);
                // dockId is how State tells the page which group is the dock.
                cfg.dockId = dock.id;
                Save();
            }
        }

        /// <summary>
        /// Returns the first candidate that exists, in this order: the configured exe,
        /// wallpaper64.exe three folders above each wallpaper folder, then a fixed Steam install
        /// path. For example, a wallpaper folder root\p\q\r yields root\wallpaper64.exe. A path
        /// that GetFullPath rejects is skipped.
        /// </summary>
        static string FindWE()
        {
            List<string> cand = new List<string>();
            if (!string.IsNullOrEmpty(cfg.weExe)) cand.Add(cfg.weExe);
            foreach (string d in cfg.wallpaperDirs)
                try {
                    cand.Add(Path.Combine(Path.GetFullPath(Path.Combine(d, "..", "..", "..")), "wallpaper64.exe"));
                } catch { }
            cand.Add(@"C:\Program Files (x86)\Steam\steamapps\common\wallpaper_engine\wallpaper64.exe");
            foreach (string p in cand) if (File.Exists(p)) return p;
            return null;
        }

        /// <summary>
        /// Starts this program unless a named mutex built from the port already exists, then,
        /// unless cfg.ownWallpaper is set, opens the first wallpaper folder's project.json in the
        /// wallpaper64 program. If that program is not running, it is launched and polled every 500
        /// ms for up to 40 tries (20 s), followed by a fixed 5 s pause.
        /// </summary>
        static void StartAll()
        {
            Mutex m;
            // The mutex is only probed, and the handle is disposed at once.
            if (Mutex.TryOpenExisting("Lanvenia_" + port, out m)) m.Dispose();
            else Process.Start(Application.ExecutablePath);
            if (cfg.ownWallpaper) return;
            string we = FindWE();
            if (we == null || cfg.wallpaperDirs.Count == 0)
            { MessageBox.Show("Wallpaper Engine not found. Open it and choose the NYC small steps wallpaper.", "Tile wallpaper"); return; }
            if (!Running("wallpaper64", "wallpaper32"))
            {
                Process.Start(new ProcessStartInfo(we) { WorkingDirectory = Path.GetDirectoryName(we) });
                int w = 0;
                while (w < 40 && !Running("wallpaper64", "wallpaper32")) { Thread.Sleep(500); w++; }
                Thread.Sleep(5000);   // даём окну Workerw появиться за реальными иконками
            }
            string proj = Path.Combine(cfg.wallpaperDirs[0], "project.json");
            Process.Start(new ProcessStartInfo(we, "-control openWallpaper -file \"" + proj + "\"")
            { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(we) });
        }

        /// <summary>
        /// Sends the close command only when the executable is found and one of the two processes
        /// is running.
        /// </summary>
        static void StopWallpaper()
        {
            string we = FindWE();
            if (we != null && Running("wallpaper64", "wallpaper32"))
                Process.Start(new ProcessStartInfo(we, "-control closeWallpaper")
                { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(we) });
        }

        /// <summary>
        /// Reads cfg from cfgPath. If reading or parsing fails, the file is copied to
        /// cfgPath.broken and cfg keeps its previous value, or becomes a new Config when that is
        /// null. Null collections, including each group's items, are then replaced with empty ones,
        /// so other code iterates them without null checks.
        /// </summary>
        static void Load()
        {
            try
            {
                if (File.Exists(cfgPath))
                    cfg = new JavaScriptSerializer().Deserialize<Config>(File.ReadAllText(cfgPath, Encoding.UTF8));
            }
            catch
            {
                try { File.Copy(cfgPath, cfgPath + ".broken", true); } catch { }
            }
            if (cfg == null) cfg = new Config();
            if (cfg.groups == null) cfg.groups = new List<Group>();
            if (cfg.photos == null) cfg.photos = new Dictionary<string, string>();
            if (cfg.wallpaperDirs == null) cfg.wallpaperDirs = new List<string>();
            if (cfg.opts == null) cfg.opts = new Dictionary<string, string>();
            foreach (Group g in cfg.groups)
                if (g.items == null) g.items = new List<Item>();
        }

        /// <summary>
        /// Writes the JSON to a .tmp file first, then swaps it in with File.Replace (keeping the
        /// previous file as .bak), or moves it into place when no file exists yet. An interrupted
        /// write therefore leaves the old file intact. Every caller shown holds L.
        /// </summary>
        static void Save()
        {
            string tmp = cfgPath + ".tmp";
            File.WriteAllText(tmp, new JavaScriptSerializer().Serialize(cfg), new UTF8Encoding(false));
            if (File.Exists(cfgPath)) File.Replace(tmp, cfgPath, cfgPath + ".bak");
            else File.Move(tmp, cfgPath);
        }

        /// <summary>
        /// Writes a small script with the port and the token into each existing wallpaper folder,
        /// giving the page there what Handle checks. A folder that fails is skipped.
        /// </summary>
        static void WritePair()
        {
            string js = "window.__DT={port:" + port + ",token:\"" + token + "\"};";
            foreach (string d in cfg.wallpaperDirs)
                try
                {
                    if (Directory.Exists(d))
                        File.WriteAllText(Path.Combine(d, "desktiles.pair.js"), js, new UTF8Encoding(false));
                }
                catch { }
        }

        /// <summary>
        /// Post-increment: with seq at 41, NewId("i") returns "i41" and leaves seq at 42. seq is
        /// saved inside cfg, so ids keep rising across runs. Callers hold L.
        /// </summary>
        static string NewId(string prefix) { return prefix + (cfg.seq++); }

        /// <summary>
        /// A linear search by id; the result is null when no group matches.
        /// </summary>
        static Group FindGroup(string id)
        {
            foreach (Group g in cfg.groups) if (g.id == id) return g; return null;
        }

        /// <summary>
        /// Searches every group's items and also returns the owning group, which the delete and
        /// move handlers need. Both outputs are null when nothing matches.
        /// </summary>
        static Item FindItem(string id, out Group owner)
        {
            foreach (Group g in cfg.groups)
                foreach (Item it in g.items)
                    if (it.id == id) { owner = g; return it; }
            owner = null; return null;
        }

        /// <summary>
        /// True for an existing file or folder; a null or empty path gives false.
        /// </summary>
        static bool Exists(string p) { return !string.IsNullOrEmpty(p) && (File.Exists(p) || Directory.Exists(p)); }

        /// <summary>
        /// The file's last write time in ticks, used as a version tag. It is "" for a missing path
        /// and for a folder.
        /// </summary>
        static string Stamp(string file)
        {
            if (!Exists(file) || !File.Exists(file)) return "";
            return File.GetLastWriteTimeUtc(file).Ticks.ToString();
        }

        /// <summary>
        /// Builds the page's view of cfg under L. Items carry ids, names and existence flags but no
        /// paths, while covers and photos appear only as version stamps; the page fetches those
        /// pictures through /cover and /photo.
        /// </summary>
        static string State()
        {
            lock (L)
            {
            List<object> gs = new List<object>();
            foreach (Group g in cfg.groups)
            {
                List<object> its = new List<object>();
                foreach (Item it in g.items)
                    its.Add(new Dictionary<string, object> {
                        {"id", it.id}, {"name", it.name}, {"ok", Exists(it.path)}, {"dir", IsDir(it.path)} });
                gs.Add(new Dictionary<string, object> {
                    {"id", g.id}, {"name", g.name}, {"cover", Stamp(g.cover)}, {"items", its} });
            }
            Dictionary<string, object> ph = new Dictionary<string, object>();
            foreach (KeyValuePair<string, string> kv in cfg.photos)
            {
                string s = Stamp(kv.Value);
                // A slot whose file is gone is omitted, while its entry stays in cfg.photos.
                if (s != "") ph[kv.Key] = s;   // картинки больше нет — слот не отдаём
            }
            return new JavaScriptSerializer().Serialize(new Dictionary<string, object> {
                {"ok", true}, {"groups", gs}, {"photos", ph},
                {"dock", cfg.dockId ?? ""}, {"bgName", cfg.bgName ?? ""},
                {"layout", cfg.layout ?? ""}, {"opts", cfg.opts} });
            }
        }

        /// <summary>
        /// The MD5 of the file's content, formatted by BitConverter as dash-separated hex pairs. It
        /// is used as a thumbnail file name.
        /// </summary>
        static string FileHash(string f)
        {
            using (MD5 m = MD5.Create())
                using (FileStream fs = File.OpenRead(f)) return BitConverter.ToString(m.ComputeHash(fs));
        }

        /// <summary>
        /// Any exception from the path check counts as not a folder.
        /// </summary>
        static bool IsDir(string p)
        {
            try { return !string.IsNullOrEmpty(p) && Directory.Exists(p); } catch { return false; }
        }

        /// <summary>
        /// Returns "" both for a missing key and for a null value.
        /// </summary>
        static string Opt(string k) { string v; lock (L) { return cfg.opts.TryGetValue(k, out v) ? (v ?? "") : ""; } }

        /// <summary>
        /// Returns a constant success string for null; otherwise an error answer built by Err.
        /// </summary>
        static string OkOr(string err) { return err == null ? "{\"ok\":true}" : Err(err); }

        /// <summary>
        /// Collects picture files depth-first. Depth 0 to 4 is scanned, so five levels in all. The
        /// 3000 limit is checked only on entry, so one folder can push the total past it. Files
        /// with the listed prefixes and subfolders with the four listed prefixes are skipped. An
        /// error in a folder silently ends the scan of that folder.
        /// </summary>
        static void Walk(DirectoryInfo d, List<FileInfo> acc, int depth)
        {
            if (depth > 4 || acc.Count > 3000) return;
            try
            {
                foreach (FileInfo fi in d.GetFiles())
                {
                    string x = fi.Extension.ToLowerInvariant(), low = fi.Name.ToLowerInvariant();
                    if ((x == ".jpg" || x == ".jpeg" || x == ".png" || x == ".bmp") &&
                        !low.StartsWith("00 ") && !low.StartsWith("preview") &&
                        !low.StartsWith("превью")) acc.Add(fi);
                }
                foreach (DirectoryInfo sub in d.GetDirectories())
                    if (!sub.Name.StartsWith("Оригиналы") && !sub.Name.StartsWith("Превью") &&
                        !sub.Name.StartsWith("Живые обои") && !sub.Name.StartsWith("Плитки"))
                        Walk(sub, acc, depth + 1);
            }
            catch { }
        }

        /// <summary>
        /// Asks SHGetKnownFolderPath for the folder with this ID and frees the returned string. If
        /// the call fails, it builds UserProfile\Downloads instead.
        /// </summary>
        static string DownloadsDir()
        {
            IntPtr p;
            if (SHGetKnownFolderPath(new Guid("374DE290-123F-4565-9164-39C4925E467B"), 0, IntPtr.Zero, out p) == 0)
            { string r = Marshal.PtrToStringUni(p); Marshal.FreeCoTaskMem(p); return r; }
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        }

        /// <summary>
        /// Rebuilds gal, the list of paths that gallery ids index, and returns the matching
        /// entries. The order is: up to 60 recent pictures from the downloads folder (under 30 days
        /// old, over 20000 bytes, newest first), then the wallpaper folder's pictures, then the
        /// set's background and photo JPEGs. Ids are positions in this list, so they stay valid
        /// only until the next call.
        /// </summary>
        static string GalleryJson()
        {
            string baseDir = Brand.Wall();
            // When Brand.Rel is set, the Brand.MyPhotos folder is created first, so it exists
            // before the scan.
            if (Brand.Rel) try { Directory.CreateDirectory(Path.Combine(baseDir, Brand.MyPhotos)); } catch { }
            List<FileInfo> files = new List<FileInfo>();
            if (Directory.Exists(baseDir)) Walk(new DirectoryInfo(baseDir), files, 0);
            // Files are sorted newest first by the hour of their last write; files within the same
            // hour are sorted by name. For example, pictures saved at 10:05 and 10:50 on one day
            // sort alphabetically, both ahead of one saved at 9:59.
            files.Sort((a, b) =>
            { int c = (b.LastWriteTimeUtc.Ticks / TimeSpan.TicksPerHour).CompareTo(a.LastWriteTimeUtc.Ticks / TimeSpan.TicksPerHour);
              return c != 0 ? c : string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase); });
            List<string> paths = new List<string>();
            List<object> items = new List<object>();
            // Свежие скачанные картинки
            try
            {
                string dl = DownloadsDir();
                if (dl != null && Directory.Exists(dl))
                {
                    List<FileInfo> recent = new List<FileInfo>();
                    foreach (FileInfo f in new DirectoryInfo(dl).GetFiles())
                    {
                        string x = f.Extension.ToLowerInvariant();
                        if ((x == ".jpg" || x == ".jpeg" || x == ".png" || x == ".bmp") &&
                            (DateTime.UtcNow - f.LastWriteTimeUtc).TotalDays < 30 && f.Length > 20000)
                            recent.Add(f);
                    }
                    recent.Sort((a, b) => b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc));
                    for (int i = 0; i < recent.Count && i < 60; i++)
                    {
                        items.Add(new Dictionary<string, object> { {"id", paths.Count}, {"name", Path.GetFileNameWithoutExtension(recent[i].Name)}, {"dir", "Загрузки"} });
                        paths.Add(recent[i].FullName);
                    }
                }
            }
            catch { }
            foreach (FileInfo fi in files)
            {
                // The folder is given relative to the base, for example "Trips\Rome". Files
                // directly in the base show Brand.WallName.
                string rel = fi.DirectoryName.Length > baseDir.Length
                    ? fi.DirectoryName.Substring(baseDir.Length + 1) : Brand.WallName;
                items.Add(new Dictionary<string, object> {
                    {"id", paths.Count}, {"name", Path.GetFileNameWithoutExtension(fi.Name)}, {"dir", rel} });
                paths.Add(fi.FullName);
            }
            // Фоны и фото из набора
            string setDir;
            lock (L) setDir = cfg.wallpaperDirs.Count > 0 ? cfg.wallpaperDirs[0] : null;
            if (setDir != null)
                foreach (string[] sub in new[] { new[] { "backgrounds", "Фоны из набора" }, new[] { "photos", "Фото из набора" } })
                {
                    try
                    {
                        foreach (string f in Directory.GetFiles(Path.Combine(setDir, sub[0]), "*.jpg"))
                        { items.Add(new Dictionary<string, object> { {"id", paths.Count}, {"name", Path.GetFileNameWithoutExtension(f)}, {"dir", sub[1]} });
                          paths.Add(f); }
                    }
                    catch { }
                }
            // Replaced as a whole under L, so GalPath never sees a half-built list.
            lock (L) gal = paths;
            return new JavaScriptSerializer().Serialize(new Dictionary<string, object> { {"ok", true}, {"items", items} });
        }

        /// <summary>
        /// Turns a name into one folder under Brand.PresetPhotos. Runs of \ / : * ? " &lt; &gt; |
        /// and dots become a space, whitespace is collapsed and the result trimmed; an empty result
        /// or one over 60 characters gives null. For example, "../Trip: 2024" becomes "Trip 2024".
        /// </summary>
        static string PresetDir(string name)
        {
            string clean = Regex.Replace(Regex.Replace(name ?? "", @"[\\/:*?""<>|.]+", " "), @"\s+", " ").Trim();
            if (clean.Length == 0 || clean.Length > 60) return null;
            return Path.Combine(Brand.Wall(), Brand.PresetPhotos, clean);
        }

        /// <summary>
        /// Lists the preset folder's pictures (creating the folder if needed) and gives each a
        /// stable id. pfl only grows, and a file already in it keeps its index, so an id stays the
        /// same across calls. "v" is the write time, which the page can use to tell a changed file.
        /// "ok" is false when the name is rejected.
        /// </summary>
        static string PresetFiles(string name)
        {
            string dir = PresetDir(name);
            List<object> items = new List<object>();
            if (dir != null)
            {
                try { Directory.CreateDirectory(dir); } catch { }
                List<string> files = new List<string>();
                try
                {
                    foreach (string f in Directory.GetFiles(dir))
                    {
                        string x = Path.GetExtension(f).ToLowerInvariant();
                        if (x == ".jpg" || x == ".jpeg" || x == ".png" || x == ".bmp" || x == ".webp") files.Add(f);
                    }
                }
                catch { }
                files.Sort(StringComparer.CurrentCultureIgnoreCase);
                lock (L)
                {
                    foreach (string f in files)
                    {
                        int ix = pfl.IndexOf(f);
                        if (ix < 0) { pfl.Add(f); ix = pfl.Count - 1; }
                        items.Add(new Dictionary<string, object> { {"id", ix}, {"name", Path.GetFileNameWithoutExtension(f)},
                            {"v", File.GetLastWriteTimeUtc(f).Ticks.ToString()} });
                    }
                }
            }
            return new JavaScriptSerializer().Serialize(new Dictionary<string, object> {
                {"ok", dir != null}, {"items", items} });
        }

        /// <summary>
        /// Indexes the list built by the last GalleryJson call. A non-numeric or out-of-range id
        /// gives null.
        /// </summary>
        static string GalPath(string id)
        {
            lock (L)
            {
                int k; return int.TryParse(id, out k) && k >= 0 && k < gal.Count ? gal[k] : null;
            }
        }

        /// <summary>
        /// Accepts 1 to 12 lowercase ASCII letters or digits. This also keeps the slot safe to use
        /// as a file name in StorePhoto.
        /// </summary>
        static bool SlotOk(string s) { return s != null && Regex.IsMatch(s, "^[a-z0-9]{1,12}$"); }

        /// <summary>
        /// The "bg" slot is cropped to the primary screen size, at least 640 by 400; any other slot
        /// is resized to 1400. Only on success is the path recorded, and for "bg" bgName is cleared
        /// so the uploaded picture takes over from a named background.
        /// </summary>
        static bool StorePhoto(string slot, string src)
        {
            string dest = Path.Combine(dataDir, "photos", slot + ".jpg");
            bool ok = slot == "bg"
                ? SaveCover(src, dest, Math.Max(640, Screen.PrimaryScreen.Bounds.Width), Math.Max(400, Screen.PrimaryScreen.Bounds.Height))
                : SaveResized(src, dest, 1400);
            if (ok) lock (L)
                    { cfg.photos[slot] = dest; if (slot == "bg") cfg.bgName = ""; Save(); }
            return ok;
        }
        /// <summary>
        /// Copies a chosen picture into Brand.MyPhotos unless it already lies under the wallpaper
        /// folder, dataDir or the first wallpaper set. An existing file with the same name and the
        /// same size counts as already kept. With a different size the name gets a number: "a.jpg",
        /// then "a (2).jpg", and so on. Any error is ignored.
        /// </summary>
        static void KeepCopy(string src)
        {
            try
            {
                string full = Path.GetFullPath(src);
                string wall = Brand.Wall();
                if (full.StartsWith(wall + "\\", StringComparison.OrdinalIgnoreCase) ||
                    full.StartsWith(Path.GetFullPath(dataDir) + "\\", StringComparison.OrdinalIgnoreCase)) return;
                string setDir;
                lock (L) setDir = cfg.wallpaperDirs.Count > 0 ? cfg.wallpaperDirs[0] : null;
                if (setDir != null && full.StartsWith(Path.GetFullPath(setDir).TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase)) return;
                string dir = Path.Combine(wall, Brand.MyPhotos);
                Directory.CreateDirectory(dir);
                string name = Path.GetFileName(full);
                string dest = Path.Combine(dir, name);
                long len = new FileInfo(full).Length;
                // по имени и размеру — повторный пост картинки не плодит копии
                for (int i = 2; File.Exists(dest); i++)
                {
                    if (new FileInfo(dest).Length == len) return;
                    dest = Path.Combine(dir, Path.GetFileNameWithoutExtension(name) + " (" + i + ")" + Path.GetExtension(name));
                }
                File.Copy(full, dest);
            }
            catch { }
        }

        /// <summary>
        /// Serializes {"ok":false,"error":m}; every failure answer of the API has this shape.
        /// </summary>
        static string Err(string m)
        { return new JavaScriptSerializer().Serialize(new Dictionary<string, object> { {"ok", false}, {"error", m} }); }

        static void Serve()
        {
            listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            try { listener.Start(); }
            catch (Exception ex)
            {
                if (!testMode) MessageBox.Show("Lanvenia could not use port " + port + ": " + ex.Message, "Lanvenia");
                Environment.Exit(2);
            }
            while (true)
            {
                HttpListenerContext c;
                try { c = listener.GetContext(); } catch { break; }
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try { Handle(c); }
                    catch (Exception ex) { try { Json(c, 500, Err(ex.Message)); } catch { } }
                });
            }
        }

        /// <summary>
        /// Writes the UTF-8 JSON body with its length and closes the response, which completes the
        /// request.
        /// </summary>
        static void Json(HttpListenerContext c, int code, string body)
        {
            byte[] b = Encoding.UTF8.GetBytes(body);
            c.Response.StatusCode = code; c.Response.ContentType = "application/json; charset=utf-8";
            c.Response.ContentLength64 = b.Length;
            c.Response.OutputStream.Write(b, 0, b.Length); c.Response.Close();
        }

        /// <summary>
        /// Always answers 200 and allows caching for one day (86400 s), which is why picture URLs
        /// carry version stamps.
        /// </summary>
        static void Bytes(HttpListenerContext c, byte[] b, string type)
        {
            c.Response.StatusCode = 200; c.Response.ContentType = type;
            c.Response.Headers["Cache-Control"] = "public, max-age=86400";
            c.Response.ContentLength64 = b.Length;
            c.Response.OutputStream.Write(b, 0, b.Length); c.Response.Close();
        }

        /// <summary>
        /// Maps .png, .webp and .gif; any other extension is sent as image/jpeg.
        /// </summary>
        static string Mime(string file)
        {
            switch (Path.GetExtension(file).ToLowerInvariant())
            {
                case ".png": return "image/png";
                case ".webp": return "image/webp";
                case ".gif": return "image/gif";
                default: return "image/jpeg";
            }
        }
    }
}
