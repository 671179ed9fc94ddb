/*
 * Helpers shared by the tests: finding the built programs, making throwaway HOME folders and free
 * ports, starting programs with their output drained, polling until a condition holds, and reading
 * the Mono registry as files. App wraps one running instance. Its constructor starts it, waits for
 * the local API, then keeps the token that each later Call sends. Quit asks it to end, and Dispose
 * kills whatever is still running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

// one program window, one tray and fixed ports at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // The programs as built, run through stubs/run with a HOME of their own.
    static class Env
    {
        public static readonly string Root = FindRoot();
        public static readonly string AppExe = Path.Combine(Root, "DeskTiles", "bin", "Debug", "Lanvenia.exe");
        public static readonly string SetupExe = Path.Combine(Root, "LanveniaSetup", "bin", "Debug", "LanveniaSetup.exe");

        /// <summary>
        /// Walks up from the test binaries' folder to the one holding Program.sln. TrimEnd drops
        /// the trailing '/' that BaseDirectory carries, so each GetDirectoryName step moves up a
        /// folder instead of only removing the slash.
        /// </summary>
        static string FindRoot()
        {
            string d = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(d, "Program.sln"))) d = Path.GetDirectoryName(d.TrimEnd('/'));
            return d;
        }

        public static string Temp()
        {
            string d = Path.Combine(Path.GetTempPath(), "lanvenia-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        /// <summary>
        /// Port 0 lets the OS pick a free loopback port; stopping the listener at once leaves that
        /// number for the app to bind.
        /// </summary>
        public static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start(); int p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
            return p;
        }

        public static Process Start(string exe, string home, string args, Dictionary<string, string> env = null)
        {
            ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(Root, "stubs", "run"), "\"" + exe + "\" " + args);
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = psi.RedirectStandardError = true;
            // Giving each test its own HOME keeps whatever the program stores under HOME, such as
            // the Mono registry that Reg reads, apart from other tests.
            psi.EnvironmentVariables["HOME"] = home;
            if (env != null) foreach (var kv in env) psi.EnvironmentVariables[kv.Key] = kv.Value;
            Process p = Process.Start(psi);
            // Output is read and discarded; without asynchronous readers, a chatty child could
            // fill the redirected pipes and block.
            p.OutputDataReceived += delegate { }; p.ErrorDataReceived += delegate { };
            p.BeginOutputReadLine(); p.BeginErrorReadLine();
            return p;
        }

        // runs to the end and gives the exit code
        public static int Run(string exe, string home, string args, int seconds = 60)
        {
            using (Process p = Start(exe, home, args))
            {
                Assert.True(p.WaitForExit(seconds * 1000), "still running: " + args);
                return p.ExitCode;
            }
        }

        public static bool Until(Func<bool> ok, int seconds = 20)
        {
            // Checks at once, then every 200 ms, so the default 20 s gives about 100 tries. An
            // exception from ok counts as not yet, so checks may read files or ports that do not
            // exist yet.
            for (DateTime end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; Thread.Sleep(200))
                try { if (ok()) return true; } catch { }
            return false;
        }

        // a key under CurrentVersion in the Mono registry of that HOME, read as its file; "" when absent
        public static string Reg(string home, string key)
        {
            // Registry keys are lowercase folders here, so callers pass names such as run; an
            // empty result means the key has no values file.
            string f = Path.Combine(home, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", key, "values.xml");
            return File.Exists(f) ? File.ReadAllText(f) : "";
        }

        /// <summary>
        /// JavaScriptSerializer yields arrays as ArrayList and objects as Dictionary&lt;string,
        /// object&gt;, which is why the tests cast lists to ArrayList.
        /// </summary>
        public static Dictionary<string, object> Json(string s) { return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(s); }
    }

    // Lanvenia.exe with its own HOME, data folder and port; talks to its local API.
    class App : IDisposable
    {
        public readonly string Home, Data, Token;
        public readonly int Port;
        public readonly Process Proc;

        public App(string args = "--test", string home = null, string data = null, Dictionary<string, string> env = null, int port = 0)
        {
            Home = home ?? Env.Temp();
            Data = data ?? Path.Combine(Home, "data");
            Port = port > 0 ? port : Env.FreePort();
            Proc = Env.Start(Env.AppExe, Home, args + " --data \"" + Data + "\" --port " + Port, env);
            string tp = Path.Combine(Data, "token.txt");
            // Until token.txt exists, ReadAllText throws and Until retries. The token goes in the
            // query because the Token field is only set after this wait. The app counts as up once
            // /state returns 200.
            Assert.True(Env.Until(() => Get("/state?t=" + File.ReadAllText(tp).Trim()).Item1 == 200), "the app did not answer");
            Token = File.ReadAllText(tp).Trim();
        }

        public Tuple<int, byte[], WebHeaderCollection> Call(string method, string path, string body = null, bool token = true)
        {
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + Port + path);
            r.Method = method; r.Timeout = 20000;
            if (token) r.Headers["X-DT-Token"] = Token;
            if (method == "POST")
            {
                byte[] b = Encoding.UTF8.GetBytes(body ?? "");
                r.ContentLength = b.Length;
                using (Stream s = r.GetRequestStream()) s.Write(b, 0, b.Length);
            }
            HttpWebResponse resp;
            // Error statuses arrive as a WebException carrying the response, and using that
            // response lets callers assert on 4xx and 5xx codes and bodies. A failure with no
            // response, such as a refused connection, still throws.
            try { resp = (HttpWebResponse)r.GetResponse(); }
            catch (WebException e) when (e.Response != null) { resp = (HttpWebResponse)e.Response; }
            using (resp)
            using (MemoryStream m = new MemoryStream())
            {
                resp.GetResponseStream().CopyTo(m);
                return Tuple.Create((int)resp.StatusCode, m.ToArray(), resp.Headers);
            }
        }

        public Tuple<int, string> Get(string path, bool token = true)
        {
            var r = Call("GET", path, null, token);
            return Tuple.Create(r.Item1, Encoding.UTF8.GetString(r.Item2));
        }

        public Dictionary<string, object> J(string path) { return Env.Json(Get(path).Item2); }
        /// <summary>
        /// The body is parsed whatever the status, so error replies carrying an error field can be
        /// read.
        /// </summary>
        public Dictionary<string, object> P(string path, string body = null) { return Env.Json(Encoding.UTF8.GetString(Call("POST", path, body).Item2)); }
        public byte[] Bytes(string path) { var r = Call("GET", path); Assert.Equal(200, r.Item1); return r.Item2; }

        // the group or item named so in /state
        public Dictionary<string, object> Group(string name)
        {
            foreach (Dictionary<string, object> g in (System.Collections.ArrayList)J("/state")["groups"])
                if ((string)g["name"] == name) return g;
            return null;
        }

        public bool Quit()
        {
            // A WebException is ignored, because the app may drop the connection while ending; the
            // result rests only on the process exiting within 20 s.
            try { Call("POST", "/quit"); } catch (WebException) { }
            return Proc.WaitForExit(20000);
        }

        public void Dispose()
        {
            // An exception, such as from a process that ended just after HasExited was read, is
            // ignored.
            try { if (!Proc.HasExited) Proc.Kill(); } catch { }
            Proc.Dispose();
        }
    }

    static class Pictures
    {
        // a picture the test draws; noise makes it large, as a real photo is
        public static string Make(string file, int w, int h, bool noise = false)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // Seeded from the size, so the same size and mode give the same pixels on every run;
            // 90x90 gives seed 90*31+90 = 2880.
            Random rnd = new Random(w * 31 + h);
            using (var bm = new System.Drawing.Bitmap(w, h))
            {
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                        bm.SetPixel(x, y, noise ? System.Drawing.Color.FromArgb(rnd.Next(256), rnd.Next(256), rnd.Next(256))
                                                : System.Drawing.Color.FromArgb(x % 256, y % 256, 128));
                // The format follows the extension: .png gives PNG, and anything else gives JPEG.
                bm.Save(file, file.EndsWith(".png") ? System.Drawing.Imaging.ImageFormat.Png : System.Drawing.Imaging.ImageFormat.Jpeg);
            }
            return file;
        }

        public static System.Drawing.Size Size(byte[] b)
        {
            using (var im = System.Drawing.Image.FromStream(new MemoryStream(b))) return im.Size;
        }
    }
}
