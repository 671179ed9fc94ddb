/*
 * Serves the local HTTP API that the wallpaper page and the setup call. Handle sets the CORS
 * header, answers preflight requests and checks the token, then dispatches on the method and path.
 * Each handler reads query parameters, changes cfg while holding L and calls Save, or streams a
 * file back. Paths under /host reach the wallpaper window through host's UI thread, either
 * synchronously with Invoke or through Later for asynchronous calls. Ok, OnUi, Later, Picture,
 * Pick and MediaJson build the answers these handlers send.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace DeskTiles
{
    internal static partial class Program
    {
        // the local API of the wallpaper page and the setup
        static void Handle(HttpListenerContext c)
        {
            HttpListenerRequest q = c.Request;
            string path = q.Url.AbsolutePath;
            // Set before any branch, so the 403 and 404 answers carry it as well.
            c.Response.Headers["Access-Control-Allow-Origin"] = "*";
            // A CORS preflight is answered before the token check, because browsers send it
            // without custom headers such as X-DT-Token. It gets 204 with no body.
            if (q.HttpMethod == "OPTIONS")
            {
                c.Response.Headers["Access-Control-Allow-Headers"] = "X-DT-Token, Content-Type";
                c.Response.Headers["Access-Control-Allow-Methods"] = "GET, POST";
                c.Response.StatusCode = 204; c.Response.Close(); return;
            }
            // Every path except /spotify/callback needs the token, either in the X-DT-Token header
            // or in the t query parameter.
            if (path != "/spotify/callback" && q.Headers["X-DT-Token"] != token && q.QueryString["t"] != token)
            { Json(c, 403, Err("forbidden")); return; }
            // Returns null for an absent parameter, so handlers guard with IsNullOrWhiteSpace, ??
            // "" or a TryParse.
            Func<string, string> a = k => q.QueryString[k];
            Group g; Item it; string f;
            // The key combines the method and the path without the query string, for example "POST
            // /item/add".
            switch (q.HttpMethod + " " + path)
            {
                case "GET /state": Json(c, 200, State()); return;
                case "POST /alive":
                    // Heartbeat from the page: it records when the page was last seen and whether
                    // it reports paused=1, then answers with the current escCount.
                    lastAlive = DateTime.UtcNow; pausedFlag = a("paused") == "1";
                    Json(c, 200, Ok("esc", escCount)); return;
                case "POST /esc":
                    // When there is no window, OnUi has already written an error answer, so
                    // nothing more is sent when it returns false.
                    if (OnUi(c, () => SetEscHook(a("on") == "1"))) Json(c, 200, Ok("esc", escCount));
                    return;
                case "POST /quit":
                    // The answer goes out before quitting so the caller still receives it. With no
                    // window the process exits at once; otherwise Quit is posted to the UI thread.
                    Json(c, 200, Ok());
                    if (host == null) Environment.Exit(0);
                    host.BeginInvoke(new Action(Quit));
                    return;
                case "POST /open":
                    // Only the lookup holds L. The existence check and the launch below use the
                    // copied path after the lock is released.
                    lock (L) { it = FindItem(a("id"), out g); f = it == null ? null : it.path; }
                    if (it == null) { Json(c, 200, Err("no such item")); return; }
                    if (!Exists(f)) { Json(c, 200, Err("not found: " + f)); return; }
                    // UseShellExecute lets folders, documents and .lnk/.url files open through
                    // their associated handler, not only executables.
                    try { Process.Start(new ProcessStartInfo(f) { UseShellExecute = true }); }
                    catch (Exception ex) { Json(c, 200, Err(ex.Message)); return; }
                    Json(c, 200, Ok()); return;
                case "GET /icon":
                    lock (L) { it = FindItem(a("id"), out g); f = it == null ? null : it.path; }
                    if (it == null) { Json(c, 200, Err("no such item")); return; }
                    // Icons are cached as icons/<item id>.png in dataDir, so an icon is extracted
                    // once per item and read from disk afterwards.
                    string ic = Path.Combine(dataDir, "icons", it.id + ".png");
                    if (!File.Exists(ic))
                    {
                        // ShellIcon at 64 px is tried first, then Fallback. When both give null,
                        // the answer is an error and nothing is cached.
                        Image im = ShellIcon(f, 64, false) ?? Fallback(f);
                        if (im == null) { Json(c, 200, Err("no icon")); return; }
                        using (im) im.Save(ic, ImageFormat.Png);
                    }
                    Bytes(c, File.ReadAllBytes(ic), Mime(ic)); return;
                case "GET /apps":
                    List<object> apps = new List<object>();
                    foreach (string l in StartMenuLinks())
                        apps.Add(new Dictionary<string, object> { {"name", Path.GetFileNameWithoutExtension(l)}, {"path", l} });
                    Json(c, 200, Ok("items", apps)); return;
                case "POST /group/add":
                    if (string.IsNullOrWhiteSpace(a("name"))) { Json(c, 200, Err("Give the group a name")); return; }
                    lock (L)
                    {
                        // NewId is called inside the lock because it advances the shared cfg.seq
                        // counter.
                        g = new Group(); g.id = NewId("g"); g.name = a("name").Trim(); g.cover = "";
                        cfg.groups.Add(g); Save();
                    }
                    Json(c, 200, Ok("id", g.id)); return;
                case "POST /group/rename":
                    if (string.IsNullOrWhiteSpace(a("name"))) { Json(c, 200, Err("Give the group a name")); return; }
                    lock (L)
                    {
                        g = FindGroup(a("id"));
                        if (g != null) { g.name = a("name").Trim(); Save(); }
                    }
                    // OkOr(null) yields {"ok":true}; otherwise the message goes into an error
                    // answer.
                    Json(c, 200, OkOr(g == null ? "no such group" : null)); return;
                case "POST /group/del":
                    lock (L)
                    {
                        g = FindGroup(a("id"));
                        if (g != null) { cfg.groups.Remove(g); Save(); }
                    }
                    Json(c, 200, OkOr(g == null ? "no such group" : null)); return;
                case "POST /item/add":
                    f = a("path");
                    // The path must exist as a file or a folder. This check runs before L is
                    // taken.
                    if (!Exists(f)) { Json(c, 200, Err("not found: " + f)); return; }
                    lock (L)
                    {
                        g = FindGroup(a("g"));
                        // Returning from inside the lock block releases L.
                        if (g == null) { Json(c, 200, Err("no such group")); return; }
                        // src keeps the original location, while path is what /open launches and
                        // /icon extracts from. The two differ only when a copy below succeeds.
                        it = new Item(); it.id = NewId("i"); it.src = f; it.path = f;
                        it.name = string.IsNullOrWhiteSpace(a("name")) ? Path.GetFileNameWithoutExtension(f) : a("name").Trim();
                        string ext = Path.GetExtension(f).ToLowerInvariant();
                        // Shortcut files are copied to links/<item id><ext> so the tile does not
                        // depend on the original shortcut. If the copy fails, path stays on the
                        // original.
                        if (ext == ".lnk" || ext == ".url")
                        {
                            string copy = Path.Combine(dataDir, "links", it.id + ext);
                            try { File.Copy(f, copy, true); it.path = copy; } catch { }
                        }
                        g.items.Add(it); Save();
                    }
                    Json(c, 200, Ok("id", it.id)); return;
                case "POST /item/rename":
                    if (string.IsNullOrWhiteSpace(a("name"))) { Json(c, 200, Err("Give the tile a name")); return; }
                    lock (L)
                    {
                        it = FindItem(a("id"), out g);
                        if (it != null) { it.name = a("name").Trim(); Save(); }
                    }
                    Json(c, 200, OkOr(it == null ? "no such item" : null)); return;
                case "POST /item/del":
                    lock (L)
                    {
                        it = FindItem(a("id"), out g);
                        if (it != null) { g.items.Remove(it); Save(); }
                    }
                    Json(c, 200, OkOr(it == null ? "no such item" : null)); return;
                case "POST /item/move":
                    int at;
                    // A position that is not an integer is rejected before any lookup.
                    if (!int.TryParse(a("at"), out at)) { Json(c, 200, Err("bad position")); return; }
                    lock (L)
                    {
                        Group to = FindGroup(a("g"));
                        it = FindItem(a("id"), out g);
                        if (it == null || to == null) { Json(c, 200, Err(it == null ? "no such item" : "no such group")); return; }
                        g.items.Remove(it);
                        // The item is removed first, so at indexes the target list after removal,
                        // which also holds when the source and target are the same group. The
                        // index is clamped: with 3 items left in the target, at=7 inserts at 3
                        // (the end) and at=-2 inserts at 0.
                        to.items.Insert(Math.Max(0, Math.Min(at, to.items.Count)), it);
                        Save();
                    }
                    Json(c, 200, Ok()); return;
                case "GET /cover":
                    lock (L) { g = FindGroup(a("id")); f = g == null ? null : g.cover; }
                    Picture(c, f); return;
                case "POST /cover":
                    // A non-null gal parameter selects from the last gallery listing; otherwise pf
                    // selects a preset picture.
                    f = Pick(a("gal"), a("pf"));
                    lock (L) g = FindGroup(a("id"));
                    if (g == null || f == null) { Json(c, 200, Err(g == null ? "no such group" : "no such picture")); return; }
                    // One cover file per group, covers/<group id>.jpg, so a new cover overwrites
                    // the previous one.
                    string cover = Path.Combine(dataDir, "covers", g.id + ".jpg");
                    // The picture is resized to 800 by 500 outside L. L is taken again only to
                    // record the result.
                    if (!SaveCover(f, cover, 800, 500)) { Json(c, 200, Err("Could not read that picture")); return; }
                    // The cover path is stored only after the file is written. State then reports
                    // that file's timestamp as the cover version.
                    lock (L) { g.cover = cover; Save(); }
                    Json(c, 200, Ok()); return;
                case "GET /photo":
                    // The ?? "" is needed because Dictionary.TryGetValue throws on a null key.
                    lock (L) cfg.photos.TryGetValue(a("slot") ?? "", out f);
                    Picture(c, f); return;
                case "POST /photo":
                    f = Pick(a("gal"), a("pf"));
                    // The slot is validated by SlotOk before anything is written. The error
                    // message names whichever check failed.
                    if (!SlotOk(a("slot")) || f == null) { Json(c, 200, Err(SlotOk(a("slot")) ? "no such picture" : "bad slot")); return; }
                    if (!StorePhoto(a("slot"), f)) { Json(c, 200, Err("Could not read that picture")); return; }
                    // Runs only after the photo was stored. It copies the source into the personal
                    // photos folder unless it already lies in a known folder.
                    KeepCopy(f);
                    Json(c, 200, Ok()); return;
                case "GET /gallery": Json(c, 200, GalleryJson()); return;
                case "GET /gallery/img":
                    f = GalPath(a("id"));
                    if (f != null && a("thumb") == "1")
                    {
                        // Thumbnails are named by the MD5 of the file's content, so identical
                        // pictures share one cached 320 px thumbnail. If the thumbnail is neither
                        // cached nor can be made, f becomes null and the answer is "no picture".
                        string th = Path.Combine(dataDir, "thumbs", FileHash(f) + ".jpg");
                        f = File.Exists(th) || SaveResized(f, th, 320) ? th : null;
                    }
                    Picture(c, f); return;
                case "GET /preset": Json(c, 200, PresetFiles(a("name"))); return;
                // Passing null as the gallery id makes Pick use the preset index alone.
                case "GET /preset/img": Picture(c, Pick(null, a("id"))); return;
                case "POST /bg":
                    string bg = a("name") ?? "";
                    lock (L)
                    {
                        string sets = cfg.wallpaperDirs.Count > 0 ? cfg.wallpaperDirs[0] : "";
                        // An empty name clears the background. Any other name must be a bare file
                        // name with no folder parts, matching backgrounds/<name>.jpg in the first
                        // wallpaper folder. For example, "city" is checked as
                        // <dir>\backgrounds\city.jpg, while "..\city" is rejected.
                        if (bg != "" && (Path.GetFileName(bg) != bg || !File.Exists(Path.Combine(sets, "backgrounds", bg + ".jpg"))))
                        { Json(c, 200, Err("no such background")); return; }
                        // Dropping the "bg" photo lets the named background take effect;
                        // StorePhoto does the reverse for an uploaded background.
                        cfg.bgName = bg; cfg.photos.Remove("bg"); Save();
                    }
                    Json(c, 200, Ok()); return;
                case "POST /layout":
                    string body;
                    // The body is stored as raw text and is never parsed here; State sends it back
                    // unchanged.
                    using (StreamReader rd = new StreamReader(q.InputStream, Encoding.UTF8)) body = rd.ReadToEnd();
                    lock (L) { cfg.layout = body; Save(); }
                    Json(c, 200, Ok()); return;
                case "POST /opt":
                    if (string.IsNullOrEmpty(a("k"))) { Json(c, 200, Err("bad option")); return; }
                    // Any non-empty key is accepted. A missing value is stored as "".
                    lock (L) { cfg.opts[a("k")] = a("v") ?? ""; Save(); }
                    Json(c, 200, Ok()); return;
                case "GET /media": Json(c, 200, MediaJson()); return;
                case "POST /media/cmd":
                    // When the media session has a title (Media.Snap is true), the command goes to
                    // it; otherwise it goes to Sp.Cmd. Both return null on success or a message,
                    // which OkOr turns into the answer.
                    Json(c, 200, OkOr(Media.Snap(out _, out _, out _, out _, out _, out _, out _) ? Media.Cmd(a("c")) : Sp.Cmd(a("c"), null)));
                    return;
                case "GET /media/art": Picture(c, Media.artFile); return;
                case "GET /spotify": Json(c, 200, Ok("on", Sp.Connected, "clientId", Sp.ClientId)); return;
                case "POST /spotify/login":
                    // A null address means the given Client ID was rejected.
                    string url = Sp.BeginLogin(a("id"));
                    if (url == null) { Json(c, 200, Err("That is not a Spotify Client ID")); return; }
                    try { Process.Start(url); } catch { }   // the page shows the address too
                    Json(c, 200, Ok("url", url)); return;
                case "GET /spotify/callback":
                    // This path is reached without the token. The answer is the HTML page built by
                    // Sp.Callback, not JSON.
                    Bytes(c, Encoding.UTF8.GetBytes(Sp.Callback(a("code"), a("state"), a("error"))), "text/html; charset=utf-8"); return;
                case "POST /spotify/logout": Sp.Disconnect(); Json(c, 200, Ok()); return;
                case "GET /spotify/devices": Json(c, 200, Sp.Devices()); return;
                case "POST /spotify/cmd": Json(c, 200, OkOr(Sp.Cmd(a("c"), a("a")))); return;
                case "POST /launcher":
                    // A coordinate that fails to parse stays 0.
                    int x, y; int.TryParse(a("x"), out x); int.TryParse(a("y"), out y);
                    if (OnUi(c, () => StartForm.Toggle(x, y, a("files") == "1"))) Json(c, 200, Ok());
                    return;
            }
            // Unmatched paths outside /host end here with 404. Paths under /host continue to the
            // second switch.
            if (!path.StartsWith("/host")) { Json(c, 404, Err("not found")); return; }
            // the wallpaper window's test hooks
            WallHost h = WallHost.Current;
            // A null host means the program runs without a window (test mode).
            if (host == null || h == null) { Json(c, 200, Err(host == null ? "no window in test mode" : "no wallpaper window")); return; }
            switch (q.HttpMethod + " " + path)
            {
                case "GET /host":
                    object[] st = null;
                    // Invoke is synchronous, so st is filled on the UI thread before Ok reads it.
                    host.Invoke(new Action(() => st = new object[] { "ready", h.Ready, "render", h.HasRender, "paused", h.Paused }));
                    Json(c, 200, Ok(st)); return;
                case "GET /host/shot":
                    // A GUID in the file name keeps concurrent screenshot requests from sharing a
                    // file.
                    f = Path.Combine(Path.GetTempPath(), "lanvenia-shot-" + Guid.NewGuid().ToString("N") + ".png");
                    // Later returns false both when the shot fails and when no answer arrives
                    // within 15 seconds.
                    if (!Later<bool>(done => h.Shot(f, done))) { Json(c, 200, Err("shot failed")); return; }
                    byte[] png = File.ReadAllBytes(f);
                    // The temporary file is removed once its bytes are in memory.
                    File.Delete(f);
                    Bytes(c, png, "image/png"); return;
                case "POST /host/eval":
                    string js;
                    using (StreamReader rd = new StreamReader(q.InputStream, Encoding.UTF8)) js = rd.ReadToEnd();
                    // The result is null when the evaluation gives no answer within 15 seconds.
                    Json(c, 200, Ok("result", Later<string>(done => h.Eval(js, done)))); return;
                case "POST /host/click":
                    int cx, cy; int.TryParse(a("x"), out cx); int.TryParse(a("y"), out cy);
                    bool hit = false;
                    host.Invoke(new Action(() => hit = h.TestClick(cx, cy)));
                    Json(c, 200, OkOr(hit ? null : "no render window")); return;
                case "POST /host/reload": host.Invoke(new Action(h.Reload)); Json(c, 200, Ok()); return;
            }
            // Any other /host path is unknown.
            Json(c, 404, Err("not found"));
        }

        // {"ok":true} with the given names and values
        static string Ok(params object[] kv)
        {
            Dictionary<string, object> o = new Dictionary<string, object> { {"ok", true} };
            // Arguments are read as name/value pairs, and an odd trailing name is dropped because
            // of i + 1 < Length. Ok("esc", 3) gives {"ok":true,"esc":3}, and Ok("a") gives
            // {"ok":true}.
            for (int i = 0; i + 1 < kv.Length; i += 2) o[(string)kv[i]] = kv[i + 1];
            return new JavaScriptSerializer().Serialize(o);
        }

        // window work on the UI thread; in --test mode there is none
        static bool OnUi(HttpListenerContext c, Action work)
        {
            // The error answer is already written here, so callers must not answer again when this
            // returns false.
            if (host == null) { Json(c, 200, Err("no window in test mode")); return false; }
            // Invoke blocks the request thread until the work has finished on the UI thread.
            host.Invoke(work);
            return true;
        }

        // starts an asynchronous WallHost call on the UI thread and waits for its answer
        static T Later<T>(Action<Action<T>> start)
        {
            // r stays default(T) when the callback never fires.
            T r = default(T);
            ManualResetEvent ev = new ManualResetEvent(false);
            // start receives a callback that stores the answer and signals ev, so the answer can
            // arrive after start itself has returned.
            host.BeginInvoke(new Action(() => start(v => { r = v; ev.Set(); })));
            // Waits at most 15000 ms. A timeout is not reported separately: the caller gets
            // default(T), which is false for bool and null for string.
            ev.WaitOne(15000);
            return r;
        }

        /// <summary>
        /// Sends the file with a type chosen from its extension. A missing or empty path becomes a
        /// 200 JSON answer with "no picture", not a 404.
        /// </summary>
        static void Picture(HttpListenerContext c, string file)
        {
            if (string.IsNullOrEmpty(file) || !File.Exists(file)) Json(c, 200, Err("no picture"));
            else Bytes(c, File.ReadAllBytes(file), Mime(file));
        }

        // a picture by its gallery number, else by its preset number
        static string Pick(string galId, string pfId)
        {
            // A gallery id takes precedence even when it is invalid; in that case the result is
            // null, and the preset index is not tried.
            if (galId != null) return GalPath(galId);
            int k;
            // The preset id indexes pfl under L. For example, "3" with two entries, or a negative
            // or non-numeric id, yields null.
            lock (L) return int.TryParse(pfId, out k) && k >= 0 && k < pfl.Count ? pfl[k] : null;
        }

        // what plays now: the media session when it has a title, else Spotify's Web API when fresh
        static string MediaJson()
        {
            Sp.Want();
            string t, ar, al, art = ""; bool pl; double ps, du; DateTime when;
            string src = "media";
            // Order of sources: the Windows media session when it has a title, then Spotify, else
            // an empty answer with src "".
            if (Media.Snap(out t, out ar, out al, out pl, out ps, out du, out when))
                art = File.Exists(Media.artFile) ? "/media/art?v=" + Stamp(Media.artFile) : "";
            else if (Sp.Snap(out t, out ar, out al, out art, out pl, out ps, out du, out when)) src = "spotify";
            else { src = ""; t = ar = al = art = ""; pl = false; ps = du = 0; }
            // The position is a snapshot taken at when, so while playing it is moved forward by
            // the time since then. For example, 30 s recorded 4 s ago gives 34.
            if (pl) ps += (DateTime.UtcNow - when).TotalSeconds;
            // The result is capped at the duration when one is known. For example, 34 with a
            // duration of 32 gives 32; a duration of 0 leaves it uncapped.
            if (du > 0) ps = Math.Min(ps, du);
            // Sp.Extra supplies the base dictionary. The standard keys below overwrite any entries
            // with the same names.
            Dictionary<string, object> o = Sp.Extra(src == "spotify");
            foreach (KeyValuePair<string, object> kv in new Dictionary<string, object> {
                {"ok", true}, {"src", src}, {"title", t}, {"artist", ar}, {"album", al},
                {"playing", pl}, {"pos", ps}, {"dur", du}, {"art", art} }) o[kv.Key] = kv.Value;
            return new JavaScriptSerializer().Serialize(o);
        }
    }
}
