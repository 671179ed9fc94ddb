/*
 * Runs the tiles process. Main reads the arguments and config, keeps one instance per port with a
 * named mutex, sets up an access token, starts the background Serve thread and then runs a hidden
 * message loop driven by timers. Every 1.5 s, Watch decides whether tiles are on and hides desktop
 * icons or turns on taskbar auto-hide. It records each change in a flag file so that RestoreIcons
 * and RestoreTaskbar undo only their own changes, even after a restart. Every 0.4 s, DeskFocus
 * moves focus off the desktop while the taskbar auto-hides. HostTick pauses, shows or hides the
 * wallpaper window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.Windows.Forms;
using System.Drawing;

namespace DeskTiles
{
    static partial class Program
    {
        [DllImport("user32.dll")] static extern bool SetProcessDPIAware();
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern IntPtr FindWindow(string cls, string title);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern IntPtr FindWindowEx(IntPtr parent, IntPtr after, string cls, string title);
        [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr h);
        delegate bool EnumProc(IntPtr h, IntPtr l);
        [DllImport("user32.dll")] static extern bool EnumWindows(EnumProc cb, IntPtr l);
        const uint WM_COMMAND = 0x0111;
        [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr h, uint msg, IntPtr w, IntPtr l);
        [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr h, out RECT r);
        [DllImport("user32.dll")] static extern bool IsZoomed(IntPtr h);
        [DllImport("user32.dll")] static extern bool IsIconic(IntPtr h);
        [DllImport("shell32.dll")] static extern IntPtr SHAppBarMessage(uint msg, ref APPBARDATA data);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetClassName(IntPtr h, StringBuilder sb, int n);
        [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr h, IntPtr pid);
        [DllImport("user32.dll")] static extern bool AttachThreadInput(uint a, uint b, bool attach);
        [DllImport("kernel32.dll")] static extern uint GetCurrentThreadId();
        [DllImport("user32.dll")] static extern IntPtr SetWindowsHookEx(int id, LLProc fn, IntPtr mod, uint tid);
        [DllImport("user32.dll")] static extern bool UnhookWindowsHookEx(IntPtr h);
        [DllImport("user32.dll")] static extern IntPtr CallNextHookEx(IntPtr h, int n, IntPtr w, IntPtr l);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern IntPtr GetModuleHandle(string name);
        [DllImport("shell32.dll")] static extern int SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid id, uint flags, IntPtr token, out IntPtr path);

        /// <summary>
        /// Scales a pixel count by the DPI factor F. At 144 DPI, F=1.5, so S(12) gives 18.
        /// </summary>
        public static int S(int v) { return (int)Math.Round(v * F); }
        static string dataDir, cfgPath, token;
        static int port;
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        static bool testMode, hostMode, noAttach, wallOff;
        static string testQuery;
        static Config cfg;
        static Form host;
        static NotifyIcon tray;
        static HttpListener listener;
        static string flagPath;
        static bool pausedFlag, userShow, hiddenByUs;
        static string tbFlagPath;
        static bool tbHiddenByUs, tilesOn;
        static Form sink;
        static float F = 1;                     // DPI factor, set by Main
        static readonly object L = new object();
        delegate IntPtr LLProc(int n, IntPtr w, IntPtr l);
        static IntPtr kbHook = IntPtr.Zero;
        /// <summary>
        /// Watch treats tiles as active for 20 s after lastAlive. HostTick uses lastWeClose to
        /// space its StopWallpaper calls at least 20 s apart.
        /// </summary>
        static DateTime lastAlive = DateTime.MinValue, lastWeClose = DateTime.MinValue;
        static List<string> gal = new List<string>(), pfl = new List<string>();

        [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
        static extern void SHCreateItemFromParsingName([MarshalAs(UnmanagedType.LPWStr)] string path, IntPtr pbc, [MarshalAs(UnmanagedType.LPStruct)] Guid riid, [MarshalAs(UnmanagedType.Interface)] out IShellItemImageFactory ppv);
        [DllImport("gdi32.dll")] static extern bool DeleteObject(IntPtr h);

        [STAThread]
        static void Main(string[] args)
        {
            // The process is made DPI-aware before the screen DPI is read, so that DpiX reports
            // the real value rather than a scaled 96. If anything fails, F stays 1.
            try { SetProcessDPIAware();
                  using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) F = g.DpiX / 96f; }
            catch { }
            dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lanvenia");
            bool startAll = false; string shotFile = null;
            // Options that take a value consume it only when one follows, and unknown arguments
            // are ignored. --test takes the next argument as its query only if that argument does
            // not begin with "--". A --port value that fails to parse leaves port at 0.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--data" && i + 1 < args.Length) dataDir = args[++i];
                else if (args[i] == "--port" && i + 1 < args.Length) int.TryParse(args[++i], out port);
                else if (args[i] == "--test") { testMode = true; if (i + 1 < args.Length && !args[i + 1].StartsWith("--")) testQuery = args[++i]; }
                else if (args[i] == "--start") startAll = true;
                else if (args[i] == "--host") hostMode = true;
                else if (args[i] == "--noattach") noAttach = true;
                else if (args[i] == "--shot" && i + 1 < args.Length) shotFile = args[++i];
            }
            Directory.CreateDirectory(dataDir);
            foreach (string d in new[] { "icons", "covers", "photos", "links", "thumbs" })
                Directory.CreateDirectory(Path.Combine(dataDir, d));
            cfgPath = Path.Combine(dataDir, "config.json");
            Load();
            if (Brand.Rel)
            {
                string wpDir = Path.Combine(Brand.AppDir, "wallpaper");
                // always the bundled wallpaper, never a legacy copy pointed at old data
                if (cfg.wallpaperDirs.Count != 1 || !string.Equals(cfg.wallpaperDirs[0], wpDir, StringComparison.OrdinalIgnoreCase))
                {
                    cfg.wallpaperDirs.Clear();
                    cfg.wallpaperDirs.Add(wpDir);
                }
                cfg.ownWallpaper = true;   // release build owns its surface
            }
            // Port precedence is the command line, then the config, then the built-in default.
            // With no --port and cfg.port 0, the default is used.
            port = port > 0 ? port : (cfg.port > 0 ? cfg.port : Brand.Port);
            flagPath = Path.Combine(dataDir, "icons.hidden");
            tbFlagPath = Path.Combine(dataDir, "taskbar.hidden");
            // The screenshot path returns before the mutex is taken, so it can run beside a live
            // instance. --files is looked for anywhere in args.
            if (shotFile != null) { Application.EnableVisualStyles(); StartForm.Shot(shotFile, testQuery ?? "", Array.IndexOf(args, "--files") >= 0); return; }
            if (startAll) { StartAll(); return; }
            bool own;
            // The mutex name includes the port, so instances on different ports can coexist. A
            // second instance on the same port exits silently.
            Mutex m = new Mutex(true, "Lanvenia_" + port, out own);
            if (!own) return;

            string tp = Path.Combine(dataDir, "token.txt");
            if (File.Exists(tp)) token = File.ReadAllText(tp).Trim();
            // A missing token, or one shorter than 32 characters, is replaced with 64 hex
            // characters from two GUIDs and written back to token.txt.
            if (string.IsNullOrEmpty(token) || token.Length < 32) { token = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N"); File.WriteAllText(tp, token); }
            WritePair();
            Media.Init(dataDir);
            Sp.Init(dataDir, port);
            new Thread(Serve) { IsBackground = true }.Start();
            // Serve runs on a background thread, which does not keep the process alive. Test mode
            // therefore parks the main thread forever and never builds any UI.
            if (testMode) { Thread.Sleep(Timeout.Infinite); return; }

            Application.EnableVisualStyles();
            host = new Form();
            host.ShowInTaskbar = false;
            host.FormBorderStyle = FormBorderStyle.None;
            host.Opacity = 0;
            host.Size = new Size(1, 1);
            // Reading Handle forces the hidden host window to be created on this thread without it
            // ever being shown.
            IntPtr _h = host.Handle;
            if (!noAttach) BuildTray();
            hiddenByUs = File.Exists(flagPath);   // remember we changed it so we restore it
            tbHiddenByUs = File.Exists(tbFlagPath);
            if (Brand.Rel) FirstRun();
            EnsureDock();

            // WinForms timers tick on the UI thread. Each tick swallows exceptions so that one
            // failure does not stop later ticks.
            System.Windows.Forms.Timer t = new System.Windows.Forms.Timer();
            t.Interval = 1500;
            t.Tick += delegate { try { Watch(); } catch { } };
            t.Start();
            System.Windows.Forms.Timer fo = new System.Windows.Forms.Timer();
            fo.Interval = 400;
            fo.Tick += delegate { try { DeskFocus(); } catch { } };
            fo.Start();

            if (cfg.ownWallpaper) hostMode = true;   // a master owns the only surface it has
            if (hostMode) StartHost();
            // Quit relies on this handler to put the icons and taskbar back. Each restore only
            // acts if this program made the change.
            Application.ApplicationExit += delegate { RestoreIcons(); RestoreTaskbar(); };
            Application.Run();
            // KeepAlive keeps the mutex reachable while Application.Run blocks, so it is not
            // collected and freed early.
            GC.KeepAlive(m);
        }

        // ---------- wallpaper host ----------

        static void StartHost()
        {
            // outside the release build, stop a running wallpaper program first so the two never overlap
            if (!Brand.Rel)
            {
                try { StopWallpaper(); } catch { }
            }
            string wp;
            // Only the first wallpaper folder is used, and it is read under lock L.
            lock (L) wp = cfg.wallpaperDirs.Count > 0 ? cfg.wallpaperDirs[0] : null;
            if (wp == null || !File.Exists(Path.Combine(wp, "index.html")))
            {
                MessageBox.Show("Wallpaper page not found.", "Lanvenia");
                return;
            }
            string url = new Uri(Path.Combine(wp, "index.html")).AbsoluteUri;
            WallHost h = new WallHost(url, dataDir, Brand.Rel);
            // Without attaching, the window is shown at a fixed size far off screen. HostTick also
            // returns early in that mode.
            if (noAttach)
            {
                h.StartPosition = FormStartPosition.Manual;
                h.Bounds = new Rectangle(-3000, -3000, 1280, 800);
                h.Show();
            }
            else
            {
                h.Show();
                h.Attach();
                WallHost.HookMouse();
            }
            // The wallpaper state is rechecked every 0.5 s.
            System.Windows.Forms.Timer ht = new System.Windows.Forms.Timer();
            ht.Interval = 500;
            ht.Tick += delegate { try { HostTick(); } catch { } };
            ht.Start();
        }


        /// <summary>
        /// On a 1920x1080 primary screen at (0,0), a maximized window at (-8,-8)-(1928,1088) both
        /// overlaps and covers it, so the result is true. An unmaximized 800x600 window overlaps
        /// but neither covers nor is zoomed, so the result is false. A maximized window on another
        /// monitor fails the overlap test.
        /// </summary>
        static bool CoveredByApp()
        {
            // true when the foreground app window fills the primary screen or is maximized over it;
            // our own windows, the desktop and the shell never count
            IntPtr fg = GetForegroundWindow();
            if (fg == IntPtr.Zero || IsIconic(fg)) return false;
            if (WallHost.Current != null && fg == WallHost.Current.Handle) return false;
            if (sink != null && !sink.IsDisposed && fg == sink.Handle) return false;
            // The buffer holds 64 characters, so a longer class name is truncated and matches none
            // of the shell names.
            StringBuilder cb = new StringBuilder(64);
            GetClassName(fg, cb, 64);
            string cls = cb.ToString();
            if (cls == "Progman" || cls == "WorkerW" || cls == "Shell_TrayWnd" || cls == "Shell_SecondaryTrayWnd"
                || cls == "Windows.UI.Core.CoreWindow" || cls == "XamlExplorerHostIslandWindow") return false; // desktop / shell
            RECT r;
            if (!GetWindowRect(fg, out r)) return false;
            Rectangle scr = Screen.PrimaryScreen.Bounds;
            bool over = r.l < scr.Right && r.r > scr.Left && r.t < scr.Bottom && r.b > scr.Top;
            bool covers = r.l <= scr.Left && r.t <= scr.Top && r.r >= scr.Right && r.b >= scr.Bottom;
            return over && (covers || IsZoomed(fg));
        }

        static void HostTick()
        {
            WallHost h = WallHost.Current;
            if (h == null || noAttach) return;
            // The wallpaper pauses when tiles are switched off or an app covers the screen.
            // Visible is written only when it differs from !wallOff.
            h.SetPaused(wallOff || CoveredByApp());
            if (h.Visible == wallOff) h.Visible = !wallOff;
            if (!Brand.Rel)
            {
                // Outside the release build, the external wallpaper process is stopped again
                // whenever it is seen running, but at most once every 20 s.
                if (Running("webwallpaper64", "webwallpaper32"))
                {
                    if ((DateTime.UtcNow - lastWeClose).TotalSeconds > 20)
                    {
                        lastWeClose = DateTime.UtcNow;
                        try { StopWallpaper(); } catch { }
                    }
                }
            }
        }


        // ---------- desktop icons (stock ListView) ----------

        static IntPtr DefView()
        {
            // The view is first looked for directly under Progman. Otherwise every top-level
            // window is scanned, and the first one with a SHELLDLL_DefView child wins; returning
            // false from the callback stops the scan.
            IntPtr p = FindWindowEx(FindWindow("Progman", null), IntPtr.Zero, "SHELLDLL_DefView", null);
            if (p != IntPtr.Zero) return p;
            IntPtr found = IntPtr.Zero;
            EnumProc cb = delegate (IntPtr h, IntPtr l) {
                IntPtr d = FindWindowEx(h, IntPtr.Zero, "SHELLDLL_DefView", null);
                if (d != IntPtr.Zero) { found = d; return false; }
                return true;
            };
            // The local cb keeps the delegate alive for the whole synchronous enumeration.
            EnumWindows(cb, IntPtr.Zero);
            return found;
        }

        static IntPtr IconList()
        {
            IntPtr dv = DefView();
            return dv == IntPtr.Zero ? IntPtr.Zero : FindWindowEx(dv, IntPtr.Zero, "SysListView32", null);
        }

        static bool IconsVisible()
        {
            IntPtr lv = IconList();
            return lv != IntPtr.Zero && IsWindowVisible(lv);
        }

        /// <summary>
        /// The command flips the icons rather than setting them, so it is sent only when the
        /// current visibility differs from the one requested.
        /// </summary>
        static void SetIcons(bool show)
        {
            IntPtr dv = DefView();
            if (dv == IntPtr.Zero) return;
            IntPtr lv = IconList();
            if (lv == IntPtr.Zero || IconsVisible() == show) return;
            // the desktop's own toggle command 0x7402
            SendMessage(dv, WM_COMMAND, new IntPtr(0x7402), IntPtr.Zero);
        }

        /// <summary>
        /// Each Process object is disposed. The method returns true at the first name with any
        /// match.
        /// </summary>
        static bool Running(params string[] names)
        {
            foreach (string n in names)
            {
                Process[] ps = Process.GetProcessesByName(n);
                bool any = ps.Length > 0;
                foreach (Process p in ps) p.Dispose();
                if (any) return true;
            }
            return false;
        }

        static void Watch()
        {
            // tilesOn is false whenever userShow, wallOff or noAttach is set, or when there is
            // neither hosting nor an external wallpaper. Otherwise it follows active. For example,
            // with hostMode true and nothing else set, tilesOn is true.
            bool glaze = hostMode || Running("webwallpaper64", "webwallpaper32");
            if (!glaze) pausedFlag = false;
            bool active = hostMode || pausedFlag || (DateTime.UtcNow - lastAlive).TotalSeconds < 20;
            tilesOn = userShow || wallOff || noAttach || !glaze ? false : active;
            // Icons are hidden only while they are visible, and the flag file lets a restarted
            // instance restore them. Otherwise RestoreIcons runs, and it acts only if this program
            // hid them.
            if (tilesOn && cfg.hideIcons)
            {
                if (IconsVisible())
                {
                    SetIcons(false);
                    hiddenByUs = true;
                    try { File.WriteAllText(flagPath, "1"); } catch { }
                }
            }
            else RestoreIcons();
            if (tilesOn && cfg.hideTaskbar)
            {
                // Auto-hide is switched on only when it is off. A user who already auto-hides
                // leaves tbHiddenByUs false, so RestoreTaskbar never turns the user's setting off.
                if (!tbHiddenByUs && !TaskbarAutoHide())
                {
                    SetTaskbarAutoHide(true);
                    tbHiddenByUs = true;
                    try { File.WriteAllText(tbFlagPath, "1"); } catch { }
                }
            }
            else RestoreTaskbar();
        }

        static void RestoreIcons()
        {
            if (!hiddenByUs) return;   // don't fight the user's own show/hide
            SetIcons(true);
            hiddenByUs = false;
            try { File.Delete(flagPath); } catch { }
        }

        /// <summary>
        /// The field keeps the hook delegate referenced so the garbage collector cannot free it
        /// while native code still calls it.
        /// </summary>
        static LLProc kbProc;
        static int escCount = 0;
        static void SetEscHook(bool on)
        {
            // The hook is installed only once, removed only when present, and registered with this
            // module's handle for all threads.
            if (on && kbHook == IntPtr.Zero) { kbProc = KbHook; kbHook = SetWindowsHookEx(13, kbProc, GetModuleHandle(null), 0); }
            else if (!on && kbHook != IntPtr.Zero) { UnhookWindowsHookEx(kbHook); kbHook = IntPtr.Zero; }
        }
        static IntPtr KbHook(int n, IntPtr w, IntPtr l)
        {
            // escCount increments only when n is non-negative, the message and key code match, and
            // the desktop is in front. The event is always passed on, so other hooks and apps
            // still receive the key.
            if (n >= 0 && w.ToInt64() == 0x0100 && Marshal.ReadInt32(l) == 0x1B && DesktopForeground()) escCount++;
            return CallNextHookEx(kbHook, n, w, l);
        }
        static bool DesktopForeground()
        {
            // a click on the desktop makes our dock surface the foreground, so that counts as the desktop
            IntPtr fg = GetForegroundWindow();
            // No foreground window at all counts as the desktop.
            if (fg == IntPtr.Zero) return true;
            if (sink != null && !sink.IsDisposed && fg == sink.Handle) return true;
            StringBuilder cb = new StringBuilder(64);
            GetClassName(fg, cb, 64);
            string c = cb.ToString();
            return c == "Progman" || c == "WorkerW" || c == "Shell_TrayWnd";
        }

        // true while the pointer is on or near the taskbar, or at the bottom edge of the primary screen
        static bool CursorNearTaskbar()
        {
            APPBARDATA ab = new APPBARDATA();
            ab.cbSize = Marshal.SizeOf(typeof(APPBARDATA));
            ab.hWnd = FindWindow("Shell_TrayWnd", null);
            // The reply fills ab.rc, which is then used as the taskbar's rectangle.
            SHAppBarMessage(5, ref ab);
            Point c = Cursor.Position;
            Rectangle bar = Rectangle.FromLTRB(ab.rc.l, ab.rc.t, ab.rc.r, ab.rc.b);
            // At 100% scale, a bar spanning y 1032–1080 becomes 1020–1092. The last S(6) rows of
            // the primary screen also count as near.
            bar.Inflate(0, S(12));
            return bar.Contains(c) || (c.Y >= Screen.PrimaryScreen.Bounds.Bottom - S(6));
        }

        static IntPtr deskFg = IntPtr.Zero;
        static int deskTries = 0;
        static void DeskFocus()
        {
            // Nothing happens unless tiles are on and the taskbar is set to auto-hide.
            if (!tilesOn || !TaskbarAutoHide()) return;
            IntPtr fg = GetForegroundWindow();
            string cls = "";
            if (fg != IntPtr.Zero) { StringBuilder cb = new StringBuilder(64); GetClassName(fg, cb, 64); cls = cb.ToString(); }
            else fg = (IntPtr)1;
            // When any other app is in front, the try counter resets and focus is left alone. An
            // empty class name, from no foreground window or a failed lookup, counts as the
            // desktop.
            if (cls != "Progman" && cls != "WorkerW" && cls != "Shell_TrayWnd" && cls != "Shell_SecondaryTrayWnd" && cls != "") { deskFg = IntPtr.Zero; deskTries = 0; return; }
            if (CursorNearTaskbar()) return;                  // leave the taskbar alone while the pointer is there
            if (fg != deskFg) { deskFg = fg; deskTries = 0; } // a new thing took focus, so get a fresh try
            if (deskTries >= 3) return;                       // give up after a few tries
            deskTries++;
            // park the foreground on a tiny off-screen form of ours
            if (sink == null || sink.IsDisposed)
            {
                sink = new Form();
                sink.ShowInTaskbar = false;
                sink.FormBorderStyle = FormBorderStyle.None;
                sink.StartPosition = FormStartPosition.Manual;
                sink.Location = new Point(-32000, -32000);   // off screen
                sink.Size = new Size(1, 1);
                sink.Opacity = 0.01;          // a fully transparent form is unreliable about focus
                sink.Show();
            }
            // Attaching to the foreground thread's input queue lets SetForegroundWindow succeed
            // from this process, and the queue is detached right after. When the target is 0 or
            // this thread, nothing is attached.
            uint target = fg == (IntPtr)1 ? 0 : GetWindowThreadProcessId(fg, IntPtr.Zero);
            uint me = GetCurrentThreadId();
            if (target == 0) target = me;
            if (target != me) AttachThreadInput(target, me, true);
            SetForegroundWindow(sink.Handle);
            if (target != me) AttachThreadInput(target, me, false);
        }
        // the taskbar's auto-hide flag, read from the shell rather than assumed
        static bool TaskbarAutoHide()
        {
            APPBARDATA ab = new APPBARDATA();
            ab.cbSize = Marshal.SizeOf(typeof(APPBARDATA));
            // The lowest bit of the reply holds the auto-hide setting.
            return (SHAppBarMessage(4, ref ab).ToInt64() & 1) != 0;
        }
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern bool SetForegroundWindow(IntPtr hWnd);

        // turn auto-hide on or off, and tell the shell so it slides away or back
        static void SetTaskbarAutoHide(bool hide)
        {
            APPBARDATA ab = new APPBARDATA();
            ab.cbSize = Marshal.SizeOf(typeof(APPBARDATA));
            ab.hWnd = FindWindow("Shell_TrayWnd", null);
            // lParam is chosen by hide, and the state-setting message goes to the primary taskbar
            // window.
            ab.lParam = (IntPtr)(hide ? 1 : 2);
            SHAppBarMessage(0x0000000A, ref ab);
        }

        static void RestoreTaskbar()
        {
            if (!tbHiddenByUs) return;   // we only undo what we did
            SetTaskbarAutoHide(false);
            tbHiddenByUs = false;
            try { File.Delete(tbFlagPath); } catch { }
        }

        /// <summary>
        /// These layouts must match the native structures field for field. cbSize is filled from
        /// Marshal.SizeOf on each use.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] struct APPBARDATA { public int cbSize; public IntPtr hWnd; public uint uCallbackMessage, uEdge; public RECT rc; public IntPtr lParam; }
        [StructLayout(LayoutKind.Sequential)]
        struct RECT { public int l, t, r, b; }


        // every .lnk under the user's and the common Start menu, without following junctions
        public static List<string> StartMenuLinks()
        {
            var links = new List<string>();
            string[] roots = { Environment.GetFolderPath(Environment.SpecialFolder.StartMenu),
                               Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu) };
            foreach (string root in roots)
            {
                var stack = new Stack<string>(); stack.Push(root);
                // The 5000 cap is shared across both roots but is checked only between folders, so
                // one large folder can push the count past it. A link found under both roots is
                // kept twice.
                while (stack.Count > 0 && links.Count < 5000)
                {
                    string dir = stack.Pop(); string[] files;
                    // A folder that cannot be listed is skipped, but its subfolders are still
                    // tried.
                    try { files = Directory.GetFiles(dir, "*.lnk"); } catch { files = null; }
                    if (files != null) foreach (string f in files) links.Add(f);
                    try
                    {
                        foreach (string sub in Directory.GetDirectories(dir))
                        {
                            // A subfolder whose attributes cannot be read is dropped.
                            try { if ((File.GetAttributes(sub) & FileAttributes.ReparsePoint) == 0) stack.Push(sub); } catch { }
                        }
                    }
                    catch { }
                }
            }
            return links;
        }

        // a Dock group of common apps found among the items, File Explorer first; made once
        static void EnsureDock()
        {
            lock (L)
            {
                // If dockId names a group that still exists, nothing is done. If that group was
                // deleted, a fresh Dock is built.
                if (!string.IsNullOrEmpty(cfg.dockId) && FindGroup(cfg.dockId) != null) return;
                Group g = new Group(); g.id = NewId("g"); g.name = "Dock";
                g.cover = "";   // bare tile, no card
                string[] toolbelt = { "Google Chrome", "Telegram", "Discord", "Spotify", "Steam", "FL Studio" };
                foreach (string want in toolbelt)
                {
                    Item found = null;
                    // For each wanted name, the first item in config order whose name begins with
                    // it (case-insensitive) and whose path exists is taken. Later matches are
                    // ignored.
                    foreach (Group og in cfg.groups) foreach (Item oi in og.items)
                            if (found == null && oi.name != null
                                && oi.name.IndexOf(want, StringComparison.OrdinalIgnoreCase) == 0
                                && File.Exists(oi.path)) found = oi;
                    if (found == null) continue;
                    Item it = new Item(); it.id = NewId("i"); it.name = found.name;
                    it.src = found.src; it.path = found.path;   // the real link, app icon untouched
                    string ext = Path.GetExtension(found.path).ToLowerInvariant();
                    // A shortcut is copied into the links folder under the new item's id, so the
                    // dock entry no longer depends on the original file. If the copy fails, the
                    // original path is kept.
                    if (ext == ".lnk" || ext == ".url")
                    {
                        string copy = Path.Combine(dataDir, "links", it.id + ext);
                        try { File.Copy(found.path, copy, true); it.path = copy; } catch { }
                    }
                    g.items.Add(it);
                }
                Item exp = new Item();
                exp.id = NewId("i");
                exp.name = "File Explorer";
                exp.path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");
                exp.src = exp.path;
                // File Explorer is inserted at index 0 after the search, so it always leads the
                // dock even when no other app was found.
                g.items.Insert(0, exp);
                cfg.groups.Add(g);
                cfg.dockId = g.id;
                // dockId is saved with the new group, so later starts return early above.
                Save();
            }
        }
    }
}
