/*
 * Clicks the app's tray menu under an X display with xdotool and checks the Run registry value
 * that menu item 4 writes and then removes. OpenMenu raises the tray panel, right-clicks near (20,
 * 15) and finds the menu window by position and height. Click turns an item index into a point
 * inside that window. trayer is started first and killed in finally, so the icon has a tray for
 * the whole test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    // The tray's menu, in a system tray (trayer) under Xvfb, clicked with xdotool as a person would.
    public class TrayTests
    {
        static string Xdo(string args)
        {
            using (Process p = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                string o = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return o;
            }
        }

        // right-clicks the tray icon and gives the menu's window geometry (x, y, w, h)
        static int[] OpenMenu()
        {
            int[] menu = null;
            Assert.True(Env.Until(() => {
                // Every window named panel is raised before the right-click at (20, 15), so the
                // click lands on the tray.
                foreach (string w in Xdo("search --name ^panel$").Split('\n').Where(s => s != "")) Xdo("windowraise " + w);
                Xdo("mousemove 20 15 click 3");
                System.Threading.Thread.Sleep(500);
                foreach (string w in Xdo("search --onlyvisible --name .*").Split('\n').Where(s => s != ""))
                {
                    var g = Xdo("getwindowgeometry --shell " + w).Split('\n').Where(s => s.Contains("="))
                        .ToDictionary(s => s.Split('=')[0], s => int.Parse(s.Split('=')[1]));
                    // A visible window with its corner within 5 pixels of the click point and
                    // taller than 100 pixels is taken as the menu; if several match, the last one
                    // wins.
                    if (g["X"] >= 15 && g["X"] <= 25 && g["Y"] >= 10 && g["Y"] <= 20 && g["HEIGHT"] > 100) menu = new[] { g["X"], g["Y"], g["WIDTH"], g["HEIGHT"] };
                }
                return menu != null;
            }, 30), "no tray menu");
            return menu;
        }

        // clicks the menu's item k (0-based); seven items and one separator
        static void Click(int[] m, int k)
        {
            // The height less 11 pixels is shared by seven rows. A 200-pixel menu gives itemH 27,
            // so item 4 is clicked at y + 2 + 108 + 13 = y + 123, 60 pixels in from the left edge.
            int itemH = (m[3] - 11) / 7;
            Xdo("mousemove " + (m[0] + 60) + " " + (m[1] + 2 + itemH * k + itemH / 2) + " click 1");
            System.Threading.Thread.Sleep(700);
        }

        [Fact]
        public void StartWithWindowsWritesAndRemovesTheRunValue()
        {
            using (Process tray = Process.Start(new ProcessStartInfo("trayer", "--edge top --align left --widthtype pixel --width 40 --height 30") { UseShellExecute = false }))
            using (App a = new App(""))
            {
                try
                {
                    Click(OpenMenu(), 4);
                    Assert.True(Env.Until(() => Env.Reg(a.Home, "run").Contains("name=\"Lanvenia\"")), "no Run value");
                    Assert.Contains("Lanvenia.exe", Env.Reg(a.Home, "run"));
                    Click(OpenMenu(), 4);
                    Assert.True(Env.Until(() => !Env.Reg(a.Home, "run").Contains("Lanvenia")), "Run value left");
                    Assert.True(a.Quit());
                }
                finally { tray.Kill(); }
            }
        }
    }
}
