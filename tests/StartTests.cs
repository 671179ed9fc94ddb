/*
 * Starts the app with no mode switch, as the tray app, and checks the groups a first run creates
 * and the icons.hidden flag that exists while desktop icons are hidden. It also checks that
 * quitting removes that flag. A second test runs --start, which must return 0 while leaving an
 * instance answering on port 48521 with its token under HOME; the test then quits that instance
 * through the API.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Xunit;

namespace Tests
{
    // Lanvenia.exe started as the tray app, with the desktop stand-in (stubs/win32).
    public class StartTests
    {
        [Fact]
        public void StartsHidesIconsAndRestoresThemOnQuit()
        {
            // An empty args string leaves out the --test default.
            using (App a = new App(""))
            {
                // FirstRun's groups (the API answers before the window thread makes them)
                string[] names = null;
                Env.Until(() => (names = ((ArrayList)a.J("/state")["groups"]).Cast<Dictionary<string, object>>().Select(g => (string)g["name"]).ToArray()).Length > 0);
                Assert.Equal(new[] { "Work", "Games", "Music", "Social", "Files", "Dock" }, names);
                string flag = Path.Combine(a.Data, "icons.hidden");
                Assert.True(Env.Until(() => File.Exists(flag)), "icons not hidden");
                Assert.True(File.Exists(Path.Combine(Env.Root, "DeskTiles", "bin", "Debug", "wallpaper", "desktiles.pair.js")));
                Assert.Equal(false, a.J("/host")["ready"]);   // WebView2's runtime is not here
                Assert.Equal(true, a.P("/launcher?x=40&y=60&files=1")["ok"]);
                Assert.Equal(true, a.P("/esc?on=1")["ok"]);
                Assert.True(a.Quit(), "the app did not end");
                Assert.False(File.Exists(flag), "icons not restored");
            }
        }

        [Fact]
        public void StartSwitchStartsTheAppOnTheDefaultPort()
        {
            string home = Env.Temp();
            Assert.Equal(0, Env.Run(Env.AppExe, home, "--start"));
            string tp = Path.Combine(home, ".local", "share", "Lanvenia", "token.txt");
            // Reads the token afresh on every call, since token.txt may not exist until the
            // started instance writes it; GET asks /state, and POST asks /quit.
            Func<string, int> call = m => {
                HttpWebRequest r = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:48521" + (m == "GET" ? "/state" : "/quit"));
                r.Method = m; r.Headers["X-DT-Token"] = File.ReadAllText(tp).Trim();
                if (m == "POST") r.ContentLength = 0;
                using (var resp = (HttpWebResponse)r.GetResponse()) return (int)resp.StatusCode;
            };
            Assert.True(Env.Until(() => call("GET") == 200), "nothing answers on 48521");
            // /quit must answer 200 before the process ends; the check below then waits until
            // connections to the port are refused.
            Assert.Equal(200, call("POST"));
            // the port closes with the process
            Assert.True(Env.Until(() => { try { new System.Net.Sockets.TcpClient("127.0.0.1", 48521).Close(); return false; }
                                          catch (System.Net.Sockets.SocketException) { return true; } }), "still running");
        }
    }
}
