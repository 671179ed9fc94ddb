/*
 * Shows a web page as the desktop wallpaper. The constructor builds a borderless form that never
 * takes focus, sized to the primary screen, and starts Init, which prepares WebView2 and navigates
 * to the page. Attach then reparents the form under the desktop's WorkerW window, or under Progman
 * if no WorkerW is found. HookMouse installs a global low-level mouse hook that passes events to
 * Current.Mouse. Mouse keeps only the events over the desktop and posts them to Chromium's render
 * child window, which Render finds and caches.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace DeskTiles {
  // Wallpaper window: hosts the page in a WebView2 parented under the desktop
  // and forwards desktop mouse input to it.
  class WallHost : Form {
    /// <summary>
    /// Set by the constructor to the newest instance. The static hook callback can reach the window
    /// only through this field, and it ignores events while the field is null.
    /// </summary>
    public static WallHost Current;
    readonly WebView2 wv;
    readonly string url, udf, logPath;
    /// <summary>
    /// Record whether Mouse accepted a left or right press. A release whose press was filtered out
    /// is then dropped, and a drag keeps flowing after it leaves the desktop.
    /// </summary>
    bool lDown, rDown;
    readonly bool rel;
    /// <summary>
    /// The window Attach parented the form under; it is Progman when no WorkerW was found.
    /// </summary>
    public IntPtr WorkerW;

    [DllImport("user32.dll", CharSet=CharSet.Unicode)] static extern IntPtr FindWindow(string c, string t);
    [DllImport("user32.dll", CharSet=CharSet.Unicode)] static extern IntPtr FindWindowEx(IntPtr p, IntPtr a, string c, string t);
    delegate bool EnumProc(IntPtr h, IntPtr l);
    [DllImport("user32.dll")] static extern bool EnumWindows(EnumProc cb, IntPtr l);
    [DllImport("user32.dll")] static extern bool EnumChildWindows(IntPtr p, EnumProc cb, IntPtr l);
    [DllImport("user32.dll")] static extern IntPtr SendMessageTimeout(IntPtr h, uint m, IntPtr w, IntPtr l, uint f, uint t, out IntPtr r);
    [DllImport("user32.dll")] static extern IntPtr SetParent(IntPtr c, IntPtr p);
    [DllImport("user32.dll")] static extern bool SetWindowPos(IntPtr h, IntPtr after, int x, int y, int w, int hh, uint f);
    [DllImport("user32.dll")] static extern bool ScreenToClient(IntPtr h, ref POINT p);
    [DllImport("user32.dll", CharSet=CharSet.Unicode)] static extern int GetClassName(IntPtr h, StringBuilder s, int n);
    [DllImport("user32.dll")] static extern IntPtr WindowFromPoint(POINT p);
    [DllImport("user32.dll")] static extern IntPtr GetAncestor(IntPtr h, uint f);
    [DllImport("user32.dll")] static extern bool IsWindow(IntPtr h);
    [DllImport("user32.dll")] static extern bool PostMessage(IntPtr h, uint m, IntPtr w, IntPtr l);
    delegate IntPtr LLProc(int n, IntPtr w, IntPtr l);
    [DllImport("user32.dll")] static extern IntPtr SetWindowsHookEx(int id, LLProc fn, IntPtr mod, uint tid);
    [DllImport("user32.dll")] static extern IntPtr CallNextHookEx(IntPtr h, int n, IntPtr w, IntPtr l);
    [DllImport("kernel32.dll", CharSet=CharSet.Unicode)] static extern IntPtr GetModuleHandle(string n);
    static IntPtr hook = IntPtr.Zero;
    /// <summary>
    /// The delegate is kept in a static field so it is not garbage-collected while native code
    /// still calls it through the hook.
    /// </summary>
    static LLProc proc;

    [StructLayout(LayoutKind.Sequential)] struct POINT { public int x, y; }
    /// <summary>
    /// Matches the MSLLHOOKSTRUCT that a low-level mouse hook's lParam points at; for wheel events,
    /// mouseData carries the delta in its high word.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] struct MSLL { public POINT pt; public int mouseData, flags, time; public IntPtr extra; }

    public WallHost(string pageUrl, string dataDir, bool release) {
      url = pageUrl;
      udf = Path.Combine(dataDir, "webview");
      logPath = Path.Combine(dataDir, "host.log");
      rel = release;
      Text = release ? "Lanvenia" : "DeskTiles wallpaper";
      FormBorderStyle = FormBorderStyle.None;
      ShowInTaskbar = false;
      StartPosition = FormStartPosition.Manual;
      BackColor = Color.Black;
      Bounds = Screen.PrimaryScreen.Bounds;
      wv = new WebView2();
      wv.Dock = DockStyle.Fill;
      wv.DefaultBackgroundColor = Color.Black;
      Controls.Add(wv);
      Current = this;
      // Init is async void, so the constructor returns before WebView2 is ready; Ready reports
      // when it is.
      Init();
    }

    protected override CreateParams CreateParams {
      get {
        CreateParams cp = base.CreateParams;
        cp.ExStyle |= 0x08000000 | 0x00000080; // WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW
        return cp;
      }
    }

    /// <summary>
    /// Any I/O error is swallowed, so a logging failure never throws into a caller.
    /// </summary>
    void Log(string s) { try { File.AppendAllText(logPath, DateTime.Now.ToString("HH:mm:ss ") + s + Environment.NewLine); } catch {} }

    async void Init() {
      try {
        // local wallpaper pages read files under file://; --autoplay-policy
        // keeps clips playing with no user gesture. The user data folder is
        // one we own under the data directory.
        var opts = new CoreWebView2EnvironmentOptions(
          "--allow-file-access-from-files --autoplay-policy=no-user-gesture-required " +
          "--disable-features=msSmartScreenProtection");
        var env = await CoreWebView2Environment.CreateAsync(null, udf, opts);
        await wv.EnsureCoreWebView2Async(env);
        var s = wv.CoreWebView2.Settings;
        s.AreDefaultContextMenusEnabled = false; s.AreDevToolsEnabled = false;
        s.IsZoomControlEnabled = false; s.AreBrowserAcceleratorKeysEnabled = false;
        s.IsStatusBarEnabled = false; s.IsPinchZoomEnabled = false;
        // Registered before Navigate, so it runs ahead of each document's own scripts and the page
        // can read the flags at startup.
        await wv.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
          "window.__LANVENIA_HOST = 1;" + (rel ? " window.__LANVENIA_REL = 1;" : ""));
        // Marking the request handled without supplying a window suppresses pop-ups.
        wv.CoreWebView2.NewWindowRequested += (_, e) => { e.Handled = true; };
        // On a browser or renderer process failure, logs the kind and tries a reload; a failing
        // reload is ignored.
        wv.CoreWebView2.ProcessFailed += (_, e) => {
          Log("process failed: " + e.ProcessFailedKind);
          try { wv.Reload(); } catch {}
        };
        wv.CoreWebView2.Navigate(url);
        Log("navigate " + url);
      } catch (Exception e) { Log("init failed: " + e); }
    }

    public void Reload() {
      // Does nothing until Init has created CoreWebView2.
      try { if (wv.CoreWebView2 != null) wv.CoreWebView2.Reload(); } catch {}
    }

    public bool Ready { get { return wv.CoreWebView2 != null; } }

    // Pause/resume is a window-visibility toggle, not a navigation: the page
    // keeps all its state, so there is nothing to reload on the way back.
    public bool Paused { get; private set; }

    /// <summary>
    /// The file is created before the capture, so a failed capture (including one made before Init
    /// finishes) can leave it behind while done receives false.
    /// </summary>
    public async void Shot(string file, Action<bool> done) {
      try { using (var fs = File.Create(file)) await wv.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, fs); done(true); }
      catch (Exception e) { Log("shot failed: " + e.Message); done(false); }
    }
    public async void Eval(string js, Action<string> done) {
      // A failure is reported as a quoted "error: ..." string, with double quotes in the message
      // changed to single quotes so they do not close it early.
      try { string r = await wv.CoreWebView2.ExecuteScriptAsync(js); done(r); }
      catch (Exception e) { done("\"error: " + e.Message.Replace("\"", "'") + "\""); }
    }

    public void SetPaused(bool p) {
      // Repeated calls with the same value change nothing and log nothing; only the WebView
      // control is hidden, and the form stays in place.
      if (p == Paused) return;
      Paused = p;
      try { wv.Visible = !p; } catch {}
      Log(p ? "paused (covered)" : "resumed");
    }

    // Test hook: deliver a press+release at the page point straight to
    // Chromium's render window (WM_LBUTTON*, lParam = client point). Works
    // whether or not anything covers us, since PostMessage addresses the
    // window directly.
    public bool TestClick(int x, int y) {
      IntPtr r = Render();
      if (r == IntPtr.Zero) return false;
      // The client point is packed as y in the high word and x in the low 16 bits: x=100, y=50
      // gives 0x00320064.
      IntPtr p = new IntPtr((y << 16) | (x & 0xffff));
      PostMessage(r, 0x0200, IntPtr.Zero, p);
      // wParam 1 is MK_LBUTTON, the key state expected during a left press.
      PostMessage(r, 0x0201, new IntPtr(1), p);
      PostMessage(r, 0x0202, IntPtr.Zero, p);
      return true;
    }

    // Whether the renderer's child window can be found to receive input.
    public bool HasRender { get { return Render() != IntPtr.Zero; } }

    /// <summary>
    /// Class names longer than 63 characters are truncated.
    /// </summary>
    static string Cls(IntPtr h) { var sb = new StringBuilder(64); GetClassName(h, sb, 64); return sb.ToString(); }

    public void Attach() {
      IntPtr progman = FindWindow("Progman", null);
      IntPtr r;
      // Sends message 0x052C to Progman, waiting at most 1000 ms; its result is not used. A
      // WorkerW child of Progman is looked for afterwards.
      SendMessageTimeout(progman, 0x052C, new IntPtr(0x0D), new IntPtr(1), 0, 1000, out r);
      IntPtr worker = FindWindowEx(progman, IntPtr.Zero, "WorkerW", null);
      if (worker == IntPtr.Zero) {
        // otherwise the WorkerW is a top-level window; find it as the one
        // immediately after the one holding SHELLDLL_DefView (the desktop
        // icon holder).
        EnumWindows(delegate(IntPtr h, IntPtr l) {
          // Searching with a null parent and h as the child-after finds the next top-level WorkerW
          // after h. Enumeration keeps going, so the last match wins.
          if (FindWindowEx(h, IntPtr.Zero, "SHELLDLL_DefView", null) != IntPtr.Zero)
            worker = FindWindowEx(IntPtr.Zero, h, "WorkerW", null);
          return true;
        }, IntPtr.Zero);
      }
      if (worker == IntPtr.Zero) worker = progman;
      WorkerW = worker;
      SetParent(Handle, worker);
      Rectangle b = Screen.PrimaryScreen.Bounds;
      POINT pt = new POINT { x = b.X, y = b.Y };
      // After SetParent, positions are relative to the parent's client area. If the worker's
      // client origin lies at screen (-1920,0) and the primary screen starts at (0,0), pt becomes
      // (1920,0).
      ScreenToClient(worker, ref pt);
      // SWP_NOZORDER | SWP_NOACTIVATE | SWP_SHOWWINDOW: moves, sizes and shows the form without
      // changing its z-order or activating it.
      SetWindowPos(Handle, IntPtr.Zero, pt.x, pt.y, b.Width, b.Height, 0x0004 | 0x0010 | 0x0040);
      Log("attached to " + Cls(worker) + (worker == progman ? " (progman)" : "") +
          " at " + pt.x + "," + pt.y + " " + b.Width + "x" + b.Height);
    }

    IntPtr render = IntPtr.Zero;
    IntPtr Render() {
      // A cached handle that no longer names a window is dropped, and the descendants are searched
      // again.
      if (render != IntPtr.Zero && IsWindow(render)) return render;
      render = IntPtr.Zero;
      EnumChildWindows(wv.Handle, delegate(IntPtr h, IntPtr l) {
        // Returning false stops the walk at the first Chromium render window among the WebView's
        // descendants.
        if (Cls(h) == "Chrome_RenderWidgetHostHWND") { render = h; return false; }
        return true;
      }, IntPtr.Zero);
      return render;
    }

    // Only pass input through when it really is over the desktop, so clicks
    // meant for windows on top are not also delivered to the page.
    bool OverDesktop(POINT pt) {
      IntPtr h = WindowFromPoint(pt);
      if (h == IntPtr.Zero) return false;
      IntPtr root = GetAncestor(h, 2 /*GA_ROOT*/);
      string c = Cls(root);
      // True when the top-level window under the point is this form, a Progman or WorkerW window,
      // or the window this form is parented under.
      return root == Handle || c == "Progman" || c == "WorkerW" || root == GetAncestor(Handle, 2);
    }

    /// <summary>
    /// msg is the mouse message from the hook, x and y are screen coordinates, and data is the raw
    /// mouseData.
    /// </summary>
    public void Mouse(int msg, int x, int y, int data) {
      POINT pt = new POINT { x = x, y = y };
      bool pressed = msg == 0x0201 || msg == 0x0204;
      if (pressed && !OverDesktop(pt)) return;
      if ((msg == 0x0202 && !lDown) || (msg == 0x0205 && !rDown)) return;   // pressed elsewhere
      if (msg == 0x0201) lDown = true; else if (msg == 0x0202) lDown = false;
      if (msg == 0x0204) rDown = true; else if (msg == 0x0205) rDown = false;
      // Moves pass while the left button is held, even off the desktop, so drags inside the page
      // continue.
      if (msg == 0x0200 && !lDown && !OverDesktop(pt)) return;
      IntPtr r = Render();
      if (r == IntPtr.Zero) return;
      // Only the button state tracked here goes into wParam; keyboard modifier bits are never set.
      int wParam = (lDown ? 0x0001 : 0) | (rDown ? 0x0002 : 0);
      if (msg == 0x020A) {
        // wheel messages carry screen coordinates; the delta stays in the
        // high word of wParam. Only deliver it when it is over the desktop.
        if (!OverDesktop(pt)) return;
        // WM_MOUSEWHEEL expects screen coordinates in lParam. A data value of 0x00780000 (delta
        // 120) keeps 0x0078 in the high word of wParam, alongside the button bits.
        PostMessage(r, 0x020A, new IntPtr(((data >> 16) << 16) | wParam), new IntPtr((y << 16) | (x & 0xffff)));
      } else {
        // All other mouse messages expect coordinates relative to the render window's client area.
        ScreenToClient(r, ref pt);
        PostMessage(r, (uint)msg, new IntPtr(wParam), new IntPtr((pt.y << 16) | (pt.x & 0xffff)));
      }
    }

    public static void HookMouse() {
      // A second call does nothing once a hook is installed.
      if (hook != IntPtr.Zero) return;
      proc = delegate(int n, IntPtr w, IntPtr l) {
        // A negative code must be passed on untouched.
        if (n >= 0 && Current != null) {
          int m = w.ToInt32();
          if (m == 0x0200 || m == 0x0201 || m == 0x0202 || m == 0x0204 || m == 0x0205 || m == 0x020A) {
            MSLL mi = (MSLL)Marshal.PtrToStructure(l, typeof(MSLL));
            // Exceptions are swallowed so a failure in Mouse cannot escape into the native hook
            // callback.
            try { Current.Mouse(m, mi.pt.x, mi.pt.y, mi.mouseData); } catch {}
          }
        }
        // Every event is passed down the hook chain, so the hook only observes: windows on top
        // still get their input.
        return CallNextHookEx(hook, n, w, l);
      };
      // Thread id 0 hooks every thread on the desktop. The callback runs on the installing thread,
      // which must pump messages for it to be called.
      hook = SetWindowsHookEx(14 /*WH_MOUSE_LL*/, proc, GetModuleHandle(null), 0);
    }
  }
}
