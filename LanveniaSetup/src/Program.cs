/*
 * Installs, or with /uninstall removes, a per-user copy of Lanvenia. Main parses the switches into
 * shared static fields, then sends control to Uninstall, to Install directly when silent, or to
 * ShowWindow, whose button calls Install. Install checks prerequisites, stops any running copy
 * through StopRunning, and extracts the embedded payload.zip into dir. It then copies this
 * executable beside the app as the uninstaller, writes the Start shortcut and registry entries,
 * and launches the app. Say collects every message in log and shows it only when not silent, and a
 * silent install writes that log into dir at the end.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace LanveniaSetup
{
    // The Lanvenia installer. Installs for the current user only (no admin), starts the app with Windows,
    // puts it in Start and adds an entry to Apps & Features.
    internal static class Program
    {
        /// <summary>
        /// App is the display name, the process name StopRunning looks for, the Run value name and
        /// the settings folder name under LocalApplicationData.
        /// </summary>
        const string App = "Lanvenia";
        const string Version = "0.1.0";
        /// <summary>
        /// Both keys are opened only under HKEY_CURRENT_USER, so writing them needs no admin
        /// rights.
        /// </summary>
        const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\Lanvenia";
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        // Microsoft Edge WebView2 Runtime client id
        const string WebView2Id = "{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";

        /// <summary>
        /// This is the default install folder. /d= replaces it, and Uninstall may replace it with
        /// its own folder; every later path is built from it.
        /// </summary>
        static string dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Programs", "Lanvenia");
        /// <summary>
        /// These are set only by Main's switch parsing and are read by every other method.
        /// </summary>
        static bool silent, noStart, noShortcuts, noReg;
        /// <summary>
        /// log gathers Say output and the final install line. When shot is non-null, it is the file
        /// path ShowWindow renders the window to instead of running it.
        /// </summary>
        static string log = "", shot = null;

        [STAThread]
        static int Main(string[] args)
        {
            bool uninstall = false;
            foreach (string a in args)
            {
                // Switches compare in lower case, so "/S" from QuietUninstallString matches "/s".
                // The values of /d= and /shot= are cut from the original string, so their case is
                // kept and surrounding quotes are trimmed. Unknown switches are ignored, and a
                // repeated /d= keeps the last value.
                string al = a.ToLowerInvariant();
                if (al == "/s") silent = true;
                else if (al == "/uninstall") uninstall = true;
                else if (al == "/nostart") noStart = true;
                else if (al == "/noshortcuts") noShortcuts = true;
                else if (al == "/noreg") noReg = true;
                else if (al.StartsWith("/d=")) dir = a.Substring(3).Trim('"');
                else if (al.StartsWith("/shot=")) shot = a.Substring(6).Trim('"');
            }
            Application.EnableVisualStyles();
            try
            {
                // /uninstall wins over every other switch. A silent install passes a null step, so
                // no window is touched.
                return uninstall ? Uninstall() : (silent ? Install(null) : ShowWindow());
            }
            catch (Exception e)
            {
                // Any escaping exception becomes exit code 1; in silent mode the message goes only
                // into log, which this path never writes to disk.
                Say("Something went wrong: " + e.Message);
                return 1;
            }
        }

        static void Say(string m)
        {
            log += m + Environment.NewLine;
            // Message boxes appear only outside silent mode, so a silent run never blocks on a
            // dialog.
            if (!silent) MessageBox.Show(m, App);
        }

        static bool HasWebView2()
        {
            RegistryKey[] roots = new[] { Registry.LocalMachine, Registry.CurrentUser };
            foreach (RegistryKey root in roots)
            {
                string[] paths = new[]
                {
                    @"SOFTWARE\WOW6432Node\Microsoft\EdgeUpdate\Clients\",
                    @"SOFTWARE\Microsoft\EdgeUpdate\Clients\"
                };
                foreach (string p in paths)
                    using (RegistryKey k = root.OpenSubKey(p + WebView2Id))
                    {
                        // A missing key gives a null k, and a pv that is not a string becomes null
                        // through as, so both fall through to the next path.
                        string v = k == null ? null : k.GetValue("pv") as string;
                        if (!String.IsNullOrEmpty(v) && v != "0.0.0.0") return true;
                    }
            }
            return false;
        }

        // Ask the running copy to quit (via its local control port) and wait for the files to be released
        static void StopRunning()
        {
            // First tries a polite quit: it reads the token from the settings folder, POSTs it in
            // a header to a fixed loopback port, then waits 1.5 s. A missing token file, no
            // listener or the 3 s timeout are all swallowed, and the code goes on to the kill
            // step.
            try
            {
                string appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), App);
                string token = File.ReadAllText(Path.Combine(appData, "token.txt")).Trim();
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:48521/quit");
                req.Method = "POST";
                req.Headers["X-DT-Token"] = token;
                req.Timeout = 3000;
                req.ContentLength = 0;
                using (req.GetResponse()) { }
                Thread.Sleep(1500);
            }
            catch { }
            // Kills only processes named Lanvenia whose executable lies inside dir, waiting
            // up to 5 s each. Copies running from elsewhere are left alone, and processes whose
            // MainModule cannot be read are skipped.
            foreach (Process p in Process.GetProcessesByName(App))
            {
                try
                {
                    string path = p.MainModule.FileName;
                    if (path.StartsWith(dir.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))
                    {
                        p.Kill();
                        p.WaitForExit(5000);
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Returns 0 on success, 2 when the OS is not 64-bit and 3 when WebView2 is missing. step
        /// is either null or the window's status updater. Other exceptions propagate to the caller.
        /// </summary>
        static int Install(Action<string> step)
        {
            if (!Environment.Is64BitOperatingSystem)
            {
                Say("Lanvenia needs 64-bit Windows 10 or 11.");
                return 2;
            }
            if (!HasWebView2())
            {
                Say("Lanvenia needs Microsoft Edge WebView2 Runtime (it is built into Windows 11).\n" +
                    "The download page will open now: install it and run this setup again.");
                // The download page opens only in interactive mode.
                if (!silent)
                {
                    try { Process.Start("https://go.microsoft.com/fwlink/p/?LinkId=2124703"); } catch { }
                }
                return 3;
            }
            if (step != null) step("Closing Lanvenia if it is running…");
            // This must run before extraction so that the app's running files can be overwritten.
            StopRunning();

            if (step != null) step("Copying files…");
            Directory.CreateDirectory(dir);
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip"))
            using (ZipArchive z = new ZipArchive(s, ZipArchiveMode.Read))
            {
                // full is the install folder with exactly one trailing backslash, so the prefix
                // test below cannot match a sibling folder such as "Lanvenia2".
                string full = Path.GetFullPath(dir).TrimEnd('\\') + "\\";
                foreach (ZipArchiveEntry e in z.Entries)
                {
                    string rel = e.FullName.Replace('/', '\\');
                    string dest = Path.GetFullPath(Path.Combine(dir, rel));
                    // Entries whose resolved path leaves dir are skipped without notice. For
                    // example, "../x.txt" resolves into the Programs folder, lacks the prefix, and
                    // is dropped.
                    if (!dest.StartsWith(full, StringComparison.OrdinalIgnoreCase)) continue;
                    // Entries ending in a separator are folders. For a file, its parent is created
                    // first in case the archive lists the file before its folder, and any existing
                    // file is overwritten.
                    if (rel.EndsWith("\\"))
                    {
                        Directory.CreateDirectory(dest);
                    }
                    else
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(dest));
                        e.ExtractToFile(dest, true);
                    }
                }
            }
            string exe = Path.Combine(dir, "Lanvenia.exe");
            string un = Path.Combine(dir, "Uninstall Lanvenia.exe");
            // Copies the running setup executable into the install folder under the name the
            // Uninstall strings point to; a copy failure is ignored.
            try { File.Copy(Assembly.GetExecutingAssembly().Location, un, true); } catch { }

            if (!noShortcuts)
            {
                if (step != null) step("Adding to Start…");
                // The shortcut goes into the current user's Start Menu Programs folder.
                string lnk = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Lanvenia.lnk");
                Shortcut(lnk, exe, Path.Combine(dir, "Lanvenia.ico"));
            }

            if (!noReg)
            {
                using (RegistryKey run = Registry.CurrentUser.CreateSubKey(RunKey))
                    run.SetValue(App, "\"" + exe + "\"");
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(UninstallKey))
                {
                    k.SetValue("DisplayName", App);
                    k.SetValue("DisplayVersion", Version);
                    k.SetValue("Publisher", App);
                    k.SetValue("DisplayIcon", Path.Combine(dir, "Lanvenia.ico"));
                    k.SetValue("InstallLocation", dir);
                    // Both strings call the copied setup with /uninstall, and the quiet one adds
                    // /S, which Main matches case-insensitively.
                    k.SetValue("UninstallString", "\"" + un + "\" /uninstall");
                    k.SetValue("QuietUninstallString", "\"" + un + "\" /uninstall /S");
                    k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                    // The size is counted after extraction, in KB.
                    k.SetValue("EstimatedSize", (int)(DirSize(dir) / 1024), RegistryValueKind.DWord);
                    k.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
                    k.SetValue("URLInfoAbout", "https://lanvenia.example");
                }
            }

            if (!noStart)
            {
                if (step != null) step("Starting Lanvenia…");
                // The app starts through the shell with its own folder as the working directory.
                ProcessStartInfo psi = new ProcessStartInfo(exe);
                psi.WorkingDirectory = dir;
                psi.UseShellExecute = true;
                Process.Start(psi);
            }
            log += "installed to " + dir + Environment.NewLine;
            // The log file is written only in silent mode, because interactive runs have already
            // shown each message.
            if (silent)
            {
                try { File.WriteAllText(Path.Combine(dir, "install.log"), log); } catch { }
            }
            return 0;
        }

        /// <summary>
        /// Sums the lengths of all files under d, recursively. A file whose length cannot be read
        /// is skipped, but errors while listing the folders propagate.
        /// </summary>
        static long DirSize(string d)
        {
            long s = 0;
            foreach (string f in Directory.GetFiles(d, "*", SearchOption.AllDirectories))
            {
                try { s += new FileInfo(f).Length; } catch { }
            }
            return s;
        }

        /// <summary>
        /// Builds the .lnk through the WScript.Shell COM object by late binding. The working
        /// directory is the target's folder, and Save writes or overwrites the file at lnk.
        /// </summary>
        static void Shortcut(string lnk, string target, string icon)
        {
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            object shell = Activator.CreateInstance(t);
            object sc = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
            Type st = sc.GetType();
            st.InvokeMember("TargetPath", BindingFlags.SetProperty, null, sc, new object[] { target });
            st.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, sc, new object[] { Path.GetDirectoryName(target) });
            st.InvokeMember("IconLocation", BindingFlags.SetProperty, null, sc, new object[] { icon });
            st.InvokeMember("Description", BindingFlags.SetProperty, null, sc, new object[] { "Lanvenia: dress your desktop" });
            st.InvokeMember("Save", BindingFlags.InvokeMethod, null, sc, null);
        }

        static int Uninstall()
        {
            // When the running executable sits next to Lanvenia.exe, its folder becomes dir, so
            // uninstalling from the installed copy finds a folder chosen with /d=.
            string self = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (File.Exists(Path.Combine(self, "Lanvenia.exe"))) dir = self;
            // Returns 1 when the user declines.
            if (!silent && MessageBox.Show("Remove Lanvenia from this computer?\nYour pictures in Pictures\\Lanvenia stay where they are.",
                    App, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return 1;
            StopRunning();
            // /noreg skips all three removals, the Start shortcut included. Missing values or keys
            // raise nothing because the throw flags are false, and any other failure is ignored.
            if (!noReg)
            {
                try { using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunKey, true)) if (run != null) run.DeleteValue(App, false); } catch { }
                try { Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false); } catch { }
                try { File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Lanvenia.lnk")); } catch { }
            }
            string appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), App);
            // The settings folder is offered for deletion only interactively, so a silent
            // uninstall keeps it.
            if (!silent && Directory.Exists(appData))
            {
                if (MessageBox.Show("Also delete Lanvenia settings (tiles, groups, layout)?", App, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    try { Directory.Delete(appData, true); } catch { }
                }
            }
            // The folder is removed only if its last name contains "Lanvenia", ignoring case. For
            // example, "C:\Tools\" trims to "Tools", does not match, and the user is told to
            // delete it by hand.
            if (Path.GetFileName(dir.TrimEnd('\\')).IndexOf(App, StringComparison.OrdinalIgnoreCase) < 0)
            {
                Say("Lanvenia files are in " + dir + ". Delete that folder by hand.");
                return 0;
            }
            // delete the folder from a helper process once we have exited
            string del = "/c ping 127.0.0.1 -n 3 > nul & rmdir /s /q \"" + dir + "\"";
            ProcessStartInfo psi = new ProcessStartInfo("cmd.exe", del);
            // The temp working directory keeps cmd itself from holding dir open.
            psi.CreateNoWindow = true; psi.UseShellExecute = false; psi.WorkingDirectory = Path.GetTempPath();
            Process.Start(psi);
            if (!silent) MessageBox.Show("Lanvenia has been removed.", App);
            return 0;
        }

        // A small window, so the person is not asked questions they cannot answer (which directory, run in the
        // background, shortcuts, registry keys). Install is the only choice that matters.
        static int ShowWindow()
        {
            // code stays -1 until Install runs. Closing the window without installing therefore
            // returns 1.
            int code = -1;
            Form form = new Form();
            form.Text = "Lanvenia Setup";
            form.FormBorderStyle = FormBorderStyle.FixedSingle;
            form.MaximizeBox = false;
            form.MinimizeBox = false;
            form.StartPosition = FormStartPosition.CenterScreen;
            form.AutoScaleMode = AutoScaleMode.Dpi;
            form.ClientSize = new Size(520, 300);
            form.BackColor = Color.FromArgb(14, 14, 16);
            form.ForeColor = Color.FromArgb(240, 240, 240);
            form.Font = new Font("Segoe UI", 10F);
            // The window icon comes from this executable, and a failure leaves the default icon.
            try { form.Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location); } catch { }

            Label title = new Label();
            title.Text = "LANVENIA";
            title.Font = new Font("Segoe UI", 26F, FontStyle.Bold);
            title.AutoSize = true;
            title.Location = new Point(30, 26);
            form.Controls.Add(title);

            Label sub = new Label();
            sub.Text = "Dress your desktop.   Beta " + Version;
            sub.ForeColor = Color.FromArgb(170, 170, 170);
            sub.AutoSize = true;
            sub.Location = new Point(34, 82);
            form.Controls.Add(sub);

            Label desc = new Label();
            desc.Text = "Glass tiles with your apps, clock, music, weather and photos, right behind your desktop icons.\n\n" +
                        "Installs for your account only (no admin rights), starts with Windows. Remove it any time in Settings > Apps.";
            desc.Location = new Point(34, 118);
            desc.Size = new Size(460, 100);
            desc.ForeColor = Color.FromArgb(215, 215, 215);
            form.Controls.Add(desc);

            Label status = new Label();
            status.Location = new Point(34, 228);
            status.Size = new Size(280, 40);
            status.ForeColor = Color.FromArgb(150, 150, 150);
            form.Controls.Add(status);

            Button go = new Button();
            go.Text = "Install";
            go.Size = new Size(120, 40);
            go.Location = new Point(370, 236);
            go.FlatStyle = FlatStyle.Flat;
            go.BackColor = Color.FromArgb(242, 242, 242);
            go.ForeColor = Color.FromArgb(14, 14, 16);
            go.FlatAppearance.BorderSize = 0;
            go.Font = new Font("Segoe UI", 10.5F, FontStyle.Bold);
            form.Controls.Add(go);
            // With AcceptButton and CancelButton set, Enter starts the install and Escape closes
            // the window.
            form.AcceptButton = go;

            Button cancel = new Button();
            cancel.Text = "Cancel";
            cancel.Size = new Size(100, 40);
            cancel.Location = new Point(262, 236);
            cancel.FlatStyle = FlatStyle.Flat;
            cancel.BackColor = Color.FromArgb(34, 34, 38);
            cancel.ForeColor = Color.FromArgb(230, 230, 230);
            cancel.FlatAppearance.BorderSize = 0;
            cancel.Click += delegate { form.Close(); };
            form.Controls.Add(cancel);
            form.CancelButton = cancel;

            go.Click += delegate
            {
                // After a success the button reads Close, so a second click only closes the
                // window.
                if (code == 0) { form.Close(); return; }
                go.Enabled = false; cancel.Enabled = false;
                // Install runs on the UI thread. step repaints the status label and pumps
                // messages, so each step's text appears between blocking operations.
                Action<string> step = delegate(string m) { status.Text = m; status.Refresh(); Application.DoEvents(); };
                // Exceptions are caught here and never reach Main. Any nonzero code re-enables
                // both buttons so the user can retry.
                try { code = Install(step); }
                catch (Exception ex) { code = 1; MessageBox.Show("Install failed: " + ex.Message, App); }
                if (code == 0)
                {
                    status.Text = "Done. Lanvenia is on your desktop now.";
                    go.Text = "Close";
                    go.Enabled = true;
                }
                else
                {
                    status.Text = "Not installed.";
                    cancel.Enabled = true;
                    go.Enabled = true;
                }
            };

            // a headless screenshot of the window (used to check the real setup screen without running it for real)
            if (shot != null)
            {
                // The window is placed off-screen, shown, pumped once to paint, drawn into a
                // bitmap of its full size and saved to the shot path. It then returns 0 without
                // running the message loop or installing.
                form.StartPosition = FormStartPosition.Manual;
                form.Location = new Point(-4000, -4000);
                form.ShowInTaskbar = false;
                form.Show();
                Application.DoEvents();
                using (Bitmap bmp = new Bitmap(form.Width, form.Height))
                {
                    form.DrawToBitmap(bmp, new Rectangle(0, 0, form.Width, form.Height));
                    bmp.Save(shot);
                }
                form.Close();
                return 0;
            }
            Application.Run(form);
            return code >= 0 ? code : 1;
        }
    }
}
