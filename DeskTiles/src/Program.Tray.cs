/*
 * Builds the notification-area icon and its menu. The menu items flip the in-memory flags userShow
 * and wallOff, toggle config options that are saved under lock L, add or remove a per-user Run
 * registry value, reload the wallpaper, or quit. Check marks are refreshed from the current state
 * each time the menu opens, not when an item is clicked.
 */
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;

namespace DeskTiles
{
    internal static partial class Program
    {
        // ---------- tray ----------

        static void BuildTray()
        {
            tray = new NotifyIcon();
            // If extracting the executable's icon throws, the stock application icon is used
            // instead.
            try { tray.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { tray.Icon = SystemIcons.Application; }
            tray.Text = "Lanvenia";
            // userShow and wallOff are not written to config. The periodic Watch and HostTick
            // calls read them, so a change shows on their next tick.
            ToolStripMenuItem show = new ToolStripMenuItem("Show desktop icons", null, delegate { userShow = !userShow; });
            ToolStripMenuItem hideIc = new ToolStripMenuItem("Hide icons with the tiles", null, delegate { lock (L) { cfg.hideIcons = !cfg.hideIcons; Save(); } });
            ToolStripMenuItem hideTb = new ToolStripMenuItem("Hide the taskbar with the tiles", null, delegate { lock (L) { cfg.hideTaskbar = !cfg.hideTaskbar; Save(); } });
            ToolStripMenuItem off = new ToolStripMenuItem("Tiles off", null, delegate { wallOff = !wallOff; });
            ToolStripMenuItem run = new ToolStripMenuItem("Start with Windows", null, delegate {
                // CreateSubKey opens the key or creates it if missing. RunOn decides between
                // removing and adding, so the item toggles. The executable path is quoted so that
                // a path with spaces still runs.
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunKey))
                    if (RunOn()) k.DeleteValue(Brand.App, false); else k.SetValue(Brand.App, "\"" + Application.ExecutablePath + "\"");
            });
            ContextMenuStrip m = new ContextMenuStrip();
            m.Items.AddRange(new ToolStripItem[] { show, hideIc, hideTb, off, run, new ToolStripSeparator(),
                new ToolStripMenuItem("Reload wallpaper", null, delegate { if (WallHost.Current != null) WallHost.Current.Reload(); }),
                new ToolStripMenuItem("Quit", null, delegate { Quit(); }) });
            m.Opening += delegate {
                show.Checked = userShow; off.Checked = wallOff; run.Checked = RunOn();
                lock (L) { hideIc.Checked = cfg.hideIcons; hideTb.Checked = cfg.hideTaskbar; }
            };
            tray.ContextMenuStrip = m;
            tray.Visible = true;
        }

        static bool RunOn()
        {
            // OpenSubKey gives null when the Run key does not exist, which counts as not starting
            // with Windows.
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunKey)) return k != null && k.GetValue(Brand.App) != null;
        }

        // ApplicationExit restores icons and taskbar
        static void Quit()
        {
            // The icon is hidden before exiting so that it does not linger in the notification
            // area.
            if (tray != null) tray.Visible = false;
            Application.Exit();
        }
    }
}
