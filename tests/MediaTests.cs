/*
 * Checks the media endpoints against a session described by a JSON file that the test writes and
 * names in LANVENIA_MEDIA_SESSION. The app reports that session, and the commands it accepts show
 * up as changes in the same file, which the test reads back. With neither a session nor a Spotify
 * connection, the source is empty and commands are refused.
 */
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace Tests
{
    // GET /media and its commands through the Windows media session (stubs/winrt reads the session file).
    public class MediaTests
    {
        [Fact]
        public void SessionIsTheSourceAndTakesCommands()
        {
            string home = Env.Temp();
            string thumb = Pictures.Make(Path.Combine(home, "cover.png"), 90, 90);
            string session = Path.Combine(home, "session.json");
            File.WriteAllText(session, "{\"title\":\"Blue Hour\",\"artist\":\"Quiet Keys\",\"album\":\"Evenings\",\"playing\":true," +
                                       "\"position\":30,\"duration\":200,\"thumbnail\":\"" + thumb + "\"}");
            using (App a = new App("--test", home, null, new Dictionary<string, string> { { "LANVENIA_MEDIA_SESSION", session } }))
            {
                Dictionary<string, object> m = null;
                // Early answers may come before the session is read, so this polls until src is
                // media and keeps that reply in m for the checks below.
                Assert.True(Env.Until(() => (string)(m = a.J("/media"))["src"] == "media"));
                Assert.Equal("Blue Hour", m["title"]);
                Assert.Equal("Quiet Keys", m["artist"]);
                Assert.Equal(true, m["playing"]);
                Assert.Equal(true, a.P("/media/cmd?c=toggle")["ok"]);
                Assert.Equal(false, a.J("/media")["playing"]);
                Assert.Contains("\"playing\":false", File.ReadAllText(session));
                Assert.Equal(true, a.P("/media/cmd?c=next")["ok"]);
                Assert.Contains("\"skipped\":\"next\"", File.ReadAllText(session));
                Assert.Equal("unknown command", a.P("/media/cmd?c=jump")["error"]);
                // The art address from /media takes the token as a query parameter; a width of 90
                // matches the cover drawn above.
                Assert.Equal(90, Pictures.Size(a.Bytes((string)m["art"] + "&t=" + a.Token)).Width);
            }
        }

        [Fact]
        public void NothingPlaysWithoutSessionOrSpotify()
        {
            using (App a = new App())
            {
                var m = a.J("/media");
                Assert.Equal("", m["src"]);
                Assert.Equal("", m["title"]);
                Assert.Equal(false, m["api"]);
                Assert.Equal("Spotify API is not connected", a.P("/media/cmd?c=toggle")["error"]);
            }
        }
    }
}
