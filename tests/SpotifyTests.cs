/*
 * Drives the Spotify sign-in and playback endpoints against a Python server, started once for the
 * class, that listens on port 443. Connect posts /spotify/login with a client id, follows the
 * returned authorize address as a browser would, and returns the page where the chain ends. The
 * tests then check device choice, liking and skipping through /spotify and /media, the refusal of
 * bad ids and wrong states, and logging out.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using Xunit;

namespace Tests
{
    // stubs/spotify serving accounts.spotify.com and api.spotify.com here (stubs/setup made its certificate)
    public class SpotifyServer : IDisposable
    {
        readonly Process p;
        public SpotifyServer()
        {
            string pki = Path.Combine(Env.Root, "stubs", "spotify", "pki");
            // The server takes the certificate and key paths as its two arguments.
            p = Process.Start(new ProcessStartInfo("python3", "\"" + Path.Combine(Env.Root, "stubs", "spotify", "server.py") + "\" \"" +
                Path.Combine(pki, "server.pem") + "\" \"" + Path.Combine(pki, "server.key") + "\"") { UseShellExecute = false });
            Assert.True(Env.Until(() => { using (new System.Net.Sockets.TcpClient("127.0.0.1", 443)) return true; }));
        }
        public void Dispose() { try { p.Kill(); } catch { } p.Dispose(); }
    }

    /// <summary>
    /// IClassFixture makes xUnit create one SpotifyServer before this class's first test and
    /// dispose of it after the last.
    /// </summary>
    public class SpotifyTests : IClassFixture<SpotifyServer>
    {
        // POST /spotify/login, then the authorize address followed as a browser would, to /spotify/callback
        static string Connect(App a)
        {
            string url = (string)a.P("/spotify/login?id=0123456789abcdef0123456789ABCDEF")["url"];
            Assert.StartsWith("https://accounts.spotify.com/authorize?", url);
            // HttpWebRequest follows redirects by default, so the page read is the one at the end
            // of the chain, which the tests expect to be the app's callback page.
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
            using (var resp = r.GetResponse())
            using (var rd = new StreamReader(resp.GetResponseStream())) return rd.ReadToEnd();
        }

        [Fact]
        public void ConnectsThroughTheBrowserSignIn()
        {
            using (App a = new App())
            {
                Assert.Equal(false, a.J("/spotify")["on"]);
                Assert.Contains("Spotify connected", Connect(a));
                var s = a.J("/spotify");
                Assert.Equal(true, s["on"]);
                Assert.Equal("0123456789abcdef0123456789ABCDEF", s["clientId"]);
            }
        }

        [Fact]
        public void PlaybackLikesAndDevices()
        {
            using (App a = new App())
            {
                Connect(a);
                var devs = ((ArrayList)a.J("/spotify/devices")["devices"]).Cast<Dictionary<string, object>>().ToList();
                Assert.Equal(3, devs.Count);
                Assert.Equal("", a.J("/media")["src"]);   // no device plays yet
                Assert.Equal(true, a.P("/spotify/cmd?c=dev&a=" + devs[1]["id"])["ok"]);
                Dictionary<string, object> m = null;
                // The device switch shows up over later polls, so this waits until the source is
                // spotify and liking is offered, keeping that reply in m.
                Assert.True(Env.Until(() => (string)(m = a.J("/media"))["src"] == "spotify" && (bool)m["canLike"]));
                Assert.Equal("My phone", m["dev"]);
                string first = (string)m["title"];
                Assert.Equal(false, m["liked"]);

                Assert.Equal(true, a.P("/spotify/cmd?c=like")["ok"]);
                Assert.Equal(true, a.J("/media")["liked"]);
                Assert.Equal(true, a.P("/spotify/cmd?c=unlike")["ok"]);
                Assert.Equal(false, a.J("/media")["liked"]);
                Assert.Equal(true, a.P("/media/cmd?c=next")["ok"]);
                Assert.True(Env.Until(() => (string)a.J("/media")["title"] != first));
                Assert.Equal(true, a.P("/spotify/cmd?c=dev&a=" + devs[2]["id"])["ok"]);
                Assert.True(Env.Until(() => (string)a.J("/media")["dev"] == "Living room TV"));
                // Exactly one device may be marked on, and it must be the one just chosen.
                Assert.Equal(devs[2]["id"], ((ArrayList)a.J("/spotify/devices")["devices"]).Cast<Dictionary<string, object>>().Single(d => (bool)d["on"])["id"]);
                Assert.Equal("Spotify found no device to play on. Open Spotify on your phone or PC", a.P("/spotify/cmd?c=dev&a=nosuchdevice")["error"]);
            }
        }

        [Fact]
        public void RefusesBadIdsExpiredLinksAndLogsOut()
        {
            using (App a = new App())
            {
                Assert.Equal("That is not a Spotify Client ID", a.P("/spotify/login?id=12345")["error"]);
                a.P("/spotify/login?id=0123456789abcdef0123456789abcdef");
                // The login just above started a sign-in, so a callback whose state does not match
                // it gives the expired-link page; the callback is fetched without the token
                // header.
                Assert.Contains("Link expired", a.Get("/spotify/callback?code=x&state=wrong", false).Item2);
                Connect(a);
                Assert.Equal(true, a.P("/spotify/logout")["ok"]);
                Assert.Equal(false, a.J("/spotify")["on"]);
                Assert.Equal("Spotify API is not connected", a.P("/spotify/cmd?c=next")["error"]);
            }
        }
    }
}
