/*
 * Entry points for the launcher: Toggle closes the open StartForm if there is one, and otherwise
 * creates, shows and focuses a new one at the given point. Shot renders a launcher with a typed
 * query into a PNG with no user input. Entry is one result row, with its name lowercased into low
 * for matching and its icon fetched at most once.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace DeskTiles {

static partial class Program {

    partial class StartForm : Form {

        class Entry { public string name, low, path, hint; public Image icon; public bool iconTried; }

        /// <summary>
        /// The one open launcher, set by Toggle and cleared in OnFormClosed.
        /// </summary>
        static StartForm current;
        /// <summary>
        /// Set by Shot and never reset; it keeps the form open when it loses focus and skips the
        /// slide-in.
        /// </summary>
        static bool shotMode;
        List<Entry> all, apps, idx;
        bool files;
        Font small;
        Panel box;
        TextBox tb;
        ListBox lb;
        System.Windows.Forms.Timer idxT, anim;
        int targetTop, step;

        [DllImport("dwmapi.dll")] static extern int DwmSetWindowAttribute(IntPtr h, int attr, ref int v, int size);
        [DllImport("user32.dll", CharSet = CharSet.Unicode, EntryPoint = "SendMessage")] static extern IntPtr SendText(IntPtr h, uint msg, IntPtr w, string l);
        [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)] static extern int SetWindowTheme(IntPtr h, string app, string ids);
        [DllImport("user32.dll")] static extern bool BringWindowToTop(IntPtr h);

        // opens the launcher at a screen point, or closes the open one
        public static void Toggle(int x, int y, bool filesMode) {
            if (current != null && !current.IsDisposed) { current.Close(); return; }
            current = new StartForm(x, y, filesMode);
            current.Show();
            current.Grab();
        }

        // --shot: the launcher with a query typed in, drawn into a PNG
        public static void Shot(string file, string query, bool filesMode) {
            shotMode = true;
            StartForm f = new StartForm(S(20), S(42), filesMode);
            f.Show();
            f.tb.Text = query;
            object seen = null;
            DateTime quiet = DateTime.UtcNow;
            for (int i = 0; i < 400; i++) {         // until the file sweep and the index search settle
                Application.DoEvents();
                Thread.Sleep(25);
                // Publish swaps in a new list object for each batch, so a changed reference means
                // more results. The loop stops after 800 ms without a change, or after 400 passes
                // of 25 ms, about 10 s.
                if (f.all != seen) { seen = f.all; quiet = DateTime.UtcNow; }
                else if ((DateTime.UtcNow - quiet).TotalMilliseconds > 800) break;
            }
            using (Bitmap bmp = new Bitmap(f.Width, f.Height)) {
                f.DrawToBitmap(bmp, new Rectangle(0, 0, f.Width, f.Height));
                bmp.Save(file, ImageFormat.Png);
            }
            f.Close();
        }
    }
}
}
