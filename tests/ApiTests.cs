/*
 * Exercises the app's local API through xunit facts, each of which opens an App in a using block,
 * drives it with requests and asserts on status codes, JSON fields and files written under the
 * app's data folder. Group and item ids come back from the add calls and feed later requests, so
 * the steps within each fact depend on their order. The last fact opens two Apps on one home
 * folder in turn to check what is kept across a restart.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    // Lanvenia.exe --test: the local API alone.
    public class ApiTests
    {
        [Fact]
        public void TokenRuleAndCors()
        {
            using (App a = new App())
            {
                // Requests with no token or a wrong one get 403, and the token in the t query
                // parameter gets 200.
                Assert.Equal(403, a.Get("/state", false).Item1);
                Assert.Equal(403, a.Get("/state?t=wrong", false).Item1);
                Assert.Equal(200, a.Get("/state?t=" + a.Token, false).Item1);
                var r = a.Call("GET", "/state");
                Assert.Equal(200, r.Item1);
                Assert.Equal("*", r.Item3["Access-Control-Allow-Origin"]);
                // The preflight OPTIONS answer is 204, and it must list X-DT-Token among the
                // allowed headers.
                var pre = a.Call("OPTIONS", "/state", null, false);
                Assert.Equal(204, pre.Item1);
                Assert.Contains("X-DT-Token", pre.Item3["Access-Control-Allow-Headers"]);
                Assert.Equal(404, a.Get("/nothing").Item1);
                // In test mode the launcher route answers with an error instead of opening a
                // window.
                Assert.Equal("no window in test mode", a.P("/launcher?x=1&y=1")["error"]);
            }
        }

        [Fact]
        public void GroupsAndItems()
        {
            using (App a = new App())
            {
                string g1 = (string)a.P("/group/add?name=Tools")["id"];
                string g2 = (string)a.P("/group/add?name=Other")["id"];
                // A name that is only a space is refused, and so are an item whose path does not
                // exist and an item aimed at an unknown group.
                Assert.Equal(false, a.P("/group/add?name=%20")["ok"]);
                string f = Path.Combine(a.Home, "tool.sh");
                File.WriteAllText(f, "#!/bin/sh\n");
                string i1 = (string)a.P("/item/add?g=" + g1 + "&path=" + f)["id"];
                string i2 = (string)a.P("/item/add?g=" + g1 + "&path=" + a.Home + "&name=Home")["id"];
                Assert.Equal(false, a.P("/item/add?g=" + g1 + "&path=/no/such/file")["ok"]);
                Assert.Equal(false, a.P("/item/add?g=g999&path=" + f)["ok"]);

                var items = (ArrayList)a.Group("Tools")["items"];
                // The file tool.sh is listed as "tool", without its extension. The folder keeps
                // the given name Home and is flagged dir.
                Assert.Equal(new[] { "tool", "Home" }, items.Cast<Dictionary<string, object>>().Select(i => (string)i["name"]));
                Assert.Equal(true, ((Dictionary<string, object>)items[1])["dir"]);

                Assert.Equal(true, a.P("/group/rename?id=" + g1 + "&name=Kit")["ok"]);
                Assert.Equal(true, a.P("/item/rename?id=" + i1 + "&name=Script")["ok"]);
                // at=99 is beyond the end of the empty Other group, so Script goes last. Home is
                // then put at 0, which gives the order Home, Script, and Kit is left empty.
                Assert.Equal(true, a.P("/item/move?id=" + i1 + "&g=" + g2 + "&at=99")["ok"]);
                Assert.Equal(true, a.P("/item/move?id=" + i2 + "&g=" + g2 + "&at=0")["ok"]);
                Assert.Equal(new[] { "Home", "Script" }, ((ArrayList)a.Group("Other")["items"]).Cast<Dictionary<string, object>>().Select(i => (string)i["name"]));
                Assert.Empty((ArrayList)a.Group("Kit")["items"]);
                Assert.Equal(false, a.P("/item/rename?id=i999&name=x")["ok"]);
                Assert.Equal(false, a.P("/item/move?id=" + i1 + "&g=" + g2 + "&at=x")["ok"]);

                Assert.Equal(true, a.P("/item/del?id=" + i2)["ok"]);
                Assert.Equal(true, a.P("/group/del?id=" + g1)["ok"]);
                // A group that was already deleted cannot be deleted again.
                Assert.Equal(false, a.P("/group/del?id=" + g1)["ok"]);
                Assert.Null(a.Group("Kit"));
                // The config file on disk must show the rename and the deletion, so these changes
                // are saved and not held only in memory.
                string cfg = File.ReadAllText(Path.Combine(a.Data, "config.json"));
                Assert.Contains("\"Script\"", cfg);
                Assert.DoesNotContain("\"Kit\"", cfg);
            }
        }

        [Fact]
        public void OpenStartsTheItemAndIconIsServed()
        {
            using (App a = new App())
            {
                string g = (string)a.P("/group/add?name=Run")["id"];
                string mark = Path.Combine(a.Home, "ran.txt");
                string f = Path.Combine(a.Home, "job.sh");
                File.WriteAllText(f, "#!/bin/sh\necho ran > '" + mark + "'\n");
                // The script must be marked executable before /open can run it. The test uses
                // chmod and /bin/sh, so it expects a Unix-like system.
                System.Diagnostics.Process.Start("chmod", "+x " + f).WaitForExit();
                string id = (string)a.P("/item/add?g=" + g + "&path=" + f)["id"];
                Assert.Equal(true, a.P("/open?id=" + id)["ok"]);
                // /open only has to start the item, so the test waits until the script has written
                // its marker file.
                Assert.True(Env.Until(() => File.Exists(mark)));
                Assert.Equal("no such item", a.P("/open?id=i999")["error"]);

                byte[] png = a.Bytes("/icon?id=" + id);
                // The icon must begin with the PNG signature, and a copy is kept as icons/<id>.png
                // in the data folder.
                Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png.Take(4));
                Assert.True(File.Exists(Path.Combine(a.Data, "icons", id + ".png")));
            }
        }

        [Fact]
        public void GalleryThumbnailsPhotosAndCovers()
        {
            using (App a = new App())
            {
                string pics = Path.Combine(a.Home, "Pictures", "Lanvenia");
                Pictures.Make(Path.Combine(pics, "beach.jpg"), 800, 600);
                string dl = Pictures.Make(Path.Combine(a.Home, "Downloads", "fresh.png"), 200, 120, true);
                var items = ((ArrayList)a.J("/gallery")["items"]).Cast<Dictionary<string, object>>().ToList();
                int beach = (int)items.First(i => (string)i["name"] == "beach")["id"];
                int fresh = (int)items.First(i => (string)i["name"] == "fresh")["id"];

                // From the 800-pixel-wide picture, the thumbnail comes out 320 wide. Exactly one
                // cached thumbnail file must exist afterwards.
                Assert.Equal(320, Pictures.Size(a.Bytes("/gallery/img?id=" + beach + "&thumb=1")).Width);
                string thumb = Directory.GetFiles(Path.Combine(a.Data, "thumbs")).Single();
                var made = File.GetLastWriteTimeUtc(thumb);
                // The pause of more than a second makes sure a rewrite would change the file time.
                // The unchanged time shows that the second request reused the cached thumbnail.
                System.Threading.Thread.Sleep(1100);
                a.Bytes("/gallery/img?id=" + beach + "&thumb=1");
                Assert.Equal(made, File.GetLastWriteTimeUtc(thumb));
                Assert.Equal(800, Pictures.Size(a.Bytes("/gallery/img?id=" + beach)).Width);
                Assert.Equal(false, a.J("/gallery/img?id=999")["ok"]);

                // A picture from Downloads is set into slot p1. It is stored as photos/p1.jpg,
                // appears in /state, and is served at its own width of 200.
                Assert.Equal(true, a.P("/photo?slot=p1&gal=" + fresh)["ok"]);
                Assert.True(File.Exists(Path.Combine(a.Data, "photos", "p1.jpg")));
                Assert.True(((Dictionary<string, object>)a.J("/state")["photos"]).ContainsKey("p1"));
                Assert.Equal(200, Pictures.Size(a.Bytes("/photo?slot=p1")).Width);
                // The picked file is also copied into the My photos folder under
                // Pictures/Lanvenia. A slot name holding "!" is refused, and so is an unknown
                // gallery id.
                Assert.True(File.Exists(Path.Combine(pics, "My photos", "fresh.png")), "a pick from outside the pictures folder is kept");
                Assert.Equal("bad slot", a.P("/photo?slot=Bad!&gal=" + fresh)["error"]);
                Assert.Equal(false, a.P("/photo?slot=p2&gal=999")["ok"]);

                string g = (string)a.P("/group/add?name=Trips")["id"];
                Assert.Equal(true, a.P("/cover?id=" + g + "&gal=" + beach)["ok"]);
                Assert.NotEqual("", (string)a.Group("Trips")["cover"]);
                // A cover made from the 800×600 beach picture is served as 800×500.
                Assert.Equal(new System.Drawing.Size(800, 500), Pictures.Size(a.Bytes("/cover?id=" + g)));
                Assert.Equal("no such group", a.P("/cover?id=g999&gal=" + beach)["error"]);
            }
        }

        [Fact]
        public void PresetsListAndServeTheirPictures()
        {
            using (App a = new App())
            {
                Pictures.Make(Path.Combine(a.Home, "Pictures", "Lanvenia", "Preset photos", "Cats", "tom.jpg"), 64, 48);
                var p = a.J("/preset?name=Cats");
                var tom = (Dictionary<string, object>)((ArrayList)p["items"])[0];
                Assert.Equal("tom", tom["name"]);
                Assert.Equal(64, Pictures.Size(a.Bytes("/preset/img?id=" + tom["id"])).Width);
                // A preset name of ".." is refused, so preset lookups cannot leave the Preset
                // photos folder.
                Assert.Equal(false, a.J("/preset?name=..")["ok"]);
                string g = (string)a.P("/group/add?name=Pets")["id"];
                // A cover can also come from a preset picture, given by its id in pf.
                Assert.Equal(true, a.P("/cover?id=" + g + "&pf=" + tom["id"])["ok"]);
            }
        }

        [Fact]
        public void LayoutOptionsAndBackgroundOutliveARestart()
        {
            // Both Apps share this home folder, so whatever the second one reads back must have
            // been saved by the first.
            string home = Env.Temp();
            using (App a = new App("--test", home))
            {
                // The layout string with a non-ASCII character must come back unchanged after the
                // restart. /opt without a key is refused.
                Assert.Equal(true, a.P("/layout", "g2,g1|ü")["ok"]);
                Assert.Equal(true, a.P("/opt?k=clock24&v=1")["ok"]);
                Assert.Equal(false, a.P("/opt?v=1")["ok"]);
                Assert.Equal("no such background", a.P("/bg?name=nothing")["error"]);
                Assert.Equal(true, a.P("/bg?name=Plain")["ok"]);
                // Quit must succeed, so the first App has shut down before the second one starts
                // on the same folder.
                Assert.True(a.Quit());
            }
            using (App a = new App("--test", home))
            {
                var s = a.J("/state");
                Assert.Equal("g2,g1|ü", s["layout"]);
                Assert.Equal("Plain", s["bgName"]);
                Assert.Equal("1", ((Dictionary<string, object>)s["opts"])["clock24"]);
            }
        }
    }
}
