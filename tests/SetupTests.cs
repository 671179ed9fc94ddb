/*
 * Runs the installer against separate HOME folders and checks its exit codes, the files it writes,
 * and the Run and uninstall registry values, read as files. Without Home first running the
 * webview2 script to register the runtime, a silent install exits 3 and leaves no folder.
 * Uninstall removes the registry values, and the folder named for the app can disappear only after
 * the installer has exited.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace Tests
{
    // LanveniaSetup.exe, each run with a HOME of its own; the Mono registry of that HOME is read as files.
    public class SetupTests
    {
        // a HOME where the WebView2 runtime is registered (stubs/webview2)
        static string Home()
        {
            // The webview2 script runs with HOME set to this folder, so its registry writes are in
            // place before the installer reads them.
            string home = Env.Temp();
            var psi = new ProcessStartInfo(Path.Combine(Env.Root, "stubs", "webview2")) { UseShellExecute = false };
            psi.EnvironmentVariables["HOME"] = home;
            Process.Start(psi).WaitForExit();
            return home;
        }

        static int Setup(string home, string args) { return Env.Run(Env.SetupExe, home, args); }

        [Fact]
        public void ShotWritesTheWindow()
        {
            string home = Env.Temp(), png = Path.Combine(home, "setup.png");
            Assert.Equal(0, Setup(home, "/shot=" + png));
            Assert.True(Pictures.Size(File.ReadAllBytes(png)).Width >= 520);
        }

        [Fact]
        public void SilentInstallNeedsWebView2()
        {
            string home = Env.Temp(), dir = Path.Combine(home, "Lanvenia");
            Assert.Equal(3, Setup(home, "/S /d=" + dir + " /nostart /noshortcuts"));
            Assert.False(Directory.Exists(dir));
        }

        [Fact]
        public void InstallsRegistersAndUninstalls()
        {
            string home = Home(), dir = Path.Combine(home, "Apps", "Lanvenia");
            Assert.Equal(0, Setup(home, "/S /d=" + dir + " /nostart /noshortcuts"));
            Assert.Contains("installed to " + dir, File.ReadAllText(Path.Combine(dir, "install.log")));
            Assert.True(File.Exists(Path.Combine(dir, "Uninstall Lanvenia.exe")));
            Assert.Contains("name=\"Lanvenia\"", Env.Reg(home, "run"));
            string un = Env.Reg(home, Path.Combine("uninstall", "lanvenia"));
            foreach (string v in new[] { "DisplayName", "DisplayVersion", "UninstallString", "QuietUninstallString", "EstimatedSize" })
                Assert.Contains("name=\"" + v + "\"", un);
            // The recorded uninstall command must carry the silent switch.
            Assert.Contains("/uninstall /S", un);

            Assert.Equal(0, Setup(home, "/uninstall /S /d=" + dir));
            Assert.DoesNotContain("Lanvenia", Env.Reg(home, "run"));
            Assert.Equal("", Env.Reg(home, Path.Combine("uninstall", "lanvenia")));
            // The folder can go after the installer has exited, so this polls rather than checking
            // once.
            Assert.True(Env.Until(() => !Directory.Exists(dir)), "the folder is still there");
        }

        [Fact]
        public void NoRegAndAFolderNotNamedForTheAppStay()
        {
            string home = Home(), dir = Path.Combine(home, "Tools");
            Assert.Equal(0, Setup(home, "/S /d=" + dir + " /nostart /noshortcuts /noreg"));
            Assert.Equal("", Env.Reg(home, "run"));
            Assert.Equal("", Env.Reg(home, Path.Combine("uninstall", "lanvenia")));
            Assert.Equal(0, Setup(home, "/uninstall /S /d=" + dir));
            // Waits so that any late removal would already have happened before install.log is
            // checked.
            Thread.Sleep(3000);
            Assert.True(File.Exists(Path.Combine(dir, "install.log")));
        }

        [Fact]
        public void InstallQuitsTheRunningApp()
        {
            string home = Home();
            // The app runs with the fixed port and the data folder under HOME that StartTests sees
            // --start use; the install must end it within 10 s.
            using (App a = new App("--test", home, Path.Combine(home, ".local", "share", "Lanvenia"), null, 48521))
            {
                Assert.Equal(0, Setup(home, "/S /d=" + Path.Combine(home, "Lanvenia") + " /nostart /noshortcuts /noreg"));
                Assert.True(a.Proc.WaitForExit(10000), "the app still runs");
            }
        }
    }
}
