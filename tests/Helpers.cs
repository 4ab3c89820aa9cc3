/*
 * Three tools for tests that run the program as a separate process: a local HTTP server for the
 * site's pages, a private copy of the built exe started under mono with its data folder
 * redirected, and a DevTools client that drives the pages of a running copy. A test usually makes
 * an App, starts a Site and passes Site.Address as --url. It then either waits on Run's exit code
 * and reads the JSON report from the App's folder, or calls Start and opens Pages on a profile to
 * click and read inside the chromium that copy launched. App.FreePort gives Site its port, and
 * App.Until is the polling wait that Pages relies on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Ralvalio.Tests
{
    // The site stand-in's pages from stubs/site, served on this machine, with files a test adds.
    sealed class Site : IDisposable
    {
        readonly HttpListener listener = new HttpListener();
        readonly string root = Path.Combine(App.Repository, "stubs", "site");
        /// <summary>
        /// Test-added bodies keyed by URL path, such as "/update.zip"; they are looked up first, so
        /// they win over a file on disk and are served even when HideLauncher is set.
        /// </summary>
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        /// <summary>
        /// When set, every path under /launcher/ that is not in Files answers 404, as if the site
        /// had no launcher.
        /// </summary>
        public bool HideLauncher;
        public readonly string Address;

        public Site()
        {
            Address = "http://127.0.0.1:" + App.FreePort() + "/";
            listener.Prefixes.Add(Address);
            listener.Start();
            // Requests are answered one at a time on a background thread, so a server left running
            // never keeps the test process alive.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                // GetContext throws once Dispose closes the listener, and that ends the thread.
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                string path = context.Request.Url.AbsolutePath;
                byte[] body;
                // A path ending in a slash maps to that folder's index.html: "/launcher/" gives
                // root/launcher/index.html and "/" gives root/index.html; for any other path the
                // empty last part adds nothing.
                string file = Path.Combine(root, path.TrimStart('/'), path.EndsWith("/") ? "index.html" : "");
                if (!Files.TryGetValue(path, out body) && !(HideLauncher && path.StartsWith("/launcher/")) && File.Exists(file))
                {
                    body = File.ReadAllBytes(file);
                    // Only files read from disk are labelled as HTML; bytes from Files go out with
                    // no content type.
                    context.Response.ContentType = "text/html; charset=utf-8";
                }
                // A path found nowhere is a 404 with an empty body.
                context.Response.StatusCode = body == null ? 404 : 200;
                context.Response.ContentLength64 = body == null ? 0 : body.Length;
                try { context.Response.OutputStream.Write(body ?? new byte[0], 0, body == null ? 0 : body.Length); }
                catch (Exception) { }
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }

    // A copy of the built Ralvalio.exe alone in a folder of its own, run as its users run it, with
    // its own LocalApplicationData.
    sealed class App
    {
        public static readonly string Repository = FindRepository();
        /// <summary>
        /// A fresh folder for each App, so the copies, reports and data of different tests never
        /// meet; nothing here deletes it.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "ralvalio-" + Guid.NewGuid().ToString("N"));
        public readonly string Exe;
        public readonly string Data;
        public readonly Dictionary<string, string> Environment = new Dictionary<string, string>();

        public App()
        {
            Directory.CreateDirectory(Folder);
            Exe = Path.Combine(Folder, "Ralvalio.exe");
            Data = Path.Combine(Folder, "data");
            // The built Ralvalio.exe must sit beside the test assembly; working on a copy lets a
            // test replace or rename the exe without touching the build.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Ralvalio.exe"), Exe);
            // Mono takes LocalApplicationData from XDG_DATA_HOME, so everything the program keeps
            // there lands under Data, which is where Profile and the tests' checks of Ralvalio/bin
            // look.
            Environment["XDG_DATA_HOME"] = Data;
        }

        /// <summary>
        /// Profile folders sit at Data/Ralvalio/profiles/&lt;name&gt;; Pages finds the browser's
        /// DevToolsActivePort beneath this folder.
        /// </summary>
        public string Profile(string name)
        {
            return Path.Combine(Data, "Ralvalio", "profiles", name);
        }

        public Process Start(params string[] args)
        {
            // The exe path comes first, then each argument wrapped in double quotes so that a path
            // with spaces stays one argument.
            var start = new ProcessStartInfo("mono", "\"" + Exe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false, WorkingDirectory = Folder
            };
            // Entries in Environment are added to, or override, the variables this test process
            // passes down.
            foreach (var pair in Environment) start.EnvironmentVariables[pair.Key] = pair.Value;
            return Process.Start(start);
        }

        public int Run(params string[] args)
        {
            using (Process process = Start(args))
            {
                // Three minutes (180000 ms) at most; a run that outlasts it is killed and the test
                // fails with TimeoutException instead of hanging.
                if (!process.WaitForExit(180000))
                {
                    process.Kill();
                    throw new TimeoutException("Ralvalio did not end");
                }
                return process.ExitCode;
            }
        }

        /// <summary>
        /// Reads Folder/&lt;name&gt;, the file a run given --self-test=&lt;name&gt; is expected to
        /// write, since Start uses Folder as the working directory. Objects come back as
        /// dictionaries, arrays as ArrayList and whole numbers as int, which is what the tests cast
        /// to.
        /// </summary>
        public Dictionary<string, object> Report(string name = "report.json")
        {
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(Folder, name)));
        }

        public static int FreePort()
        {
            // Binding port 0 makes the system pick an unused loopback port, which is read and
            // released at once so that the caller can bind it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// Polls done every 200 ms until it returns true, and throws TimeoutException once more
        /// than the given seconds (30 by default) have passed. done is checked before any sleep, so
        /// a condition that already holds returns at once; exceptions thrown by done are not caught
        /// here.
        /// </summary>
        public static void Until(Func<bool> done, int seconds = 30)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                if (clock.Elapsed.TotalSeconds > seconds) throw new TimeoutException("waited in vain");
                Thread.Sleep(200);
            }
        }

        /// <summary>
        /// Climbs from the test's base directory to the first ancestor holding stubs/site.
        /// BaseDirectory ends in a separator, and GetDirectoryName of "/a/b/" is "/a/b", so the
        /// slash is trimmed first to go up one level each time: "/a/b/" becomes "/a", then "/".
        /// </summary>
        static string FindRepository()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(folder, "stubs", "site"))) folder = Path.GetDirectoryName(folder.TrimEnd('/'));
            return folder;
        }
    }

    // Acts on a running program's pages the way a person's clicks would, through the DevTools port
    // of the profile's chromium.
    sealed class Pages : IDisposable
    {
        /// <summary>
        /// Set by the constructor once a connection succeeds; every Call sends and reads on this
        /// one socket, so calls must not overlap.
        /// </summary>
        ClientWebSocket socket;
        /// <summary>
        /// MaxJsonLength is raised to int.MaxValue so that large DevTools replies still
        /// deserialize.
        /// </summary>
        readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        /// <summary>
        /// The last request id used; each Call takes the next one, starting at 1, to pick its own
        /// reply out of the stream.
        /// </summary>
        int ids;

        public Pages(App app, string profile = "default")
        {
            // A port left from a chromium that has ended refuses, until the new one writes its own.
            string port = Path.Combine(app.Profile(profile), "EBWebView", "DevToolsActivePort");
            App.Until(() =>
            {
                try
                {
                    string[] lines = File.ReadAllLines(port);
                    socket = new ClientWebSocket();
                    socket.ConnectAsync(new Uri("ws://127.0.0.1:" + lines[0] + lines[1]), CancellationToken.None).Wait();
                    return true;
                }
                catch (Exception)
                {
                    // Any failure here (a file not yet written, too few lines, a refused
                    // connection) just means trying again, until Until's 30 seconds run out.
                    return false;
                }
            });
        }

        /// <summary>
        /// Sends one command and blocks until the message with the same id arrives; events and
        /// other messages read in the meantime are dropped. A reply with an error member becomes an
        /// InvalidOperationException carrying that error as JSON.
        /// </summary>
        Dictionary<string, object> Call(string method, object parameters, string session = null)
        {
            int id = ++ids;
            var message = new Dictionary<string, object> { { "id", id }, { "method", method }, { "params", parameters } };
            // With a session id the command goes to the attached page instead of the browser,
            // which the flatten mode used in Evaluate allows on this same socket.
            if (session != null) message["sessionId"] = session;
            var bytes = Encoding.UTF8.GetBytes(json.Serialize(message));
            socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
            // A 1 MiB receive buffer; a longer message arrives in several parts, which the inner
            // loop joins until EndOfMessage.
            var buffer = new byte[1 << 20];
            while (true)
            {
                var text = new MemoryStream();
                WebSocketReceiveResult got;
                do
                {
                    got = socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).Result;
                    text.Write(buffer, 0, got.Count);
                } while (!got.EndOfMessage);
                var word = json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(text.ToArray()));
                object answer;
                // Whole JSON numbers deserialize as int, which makes the cast valid; messages
                // without an id are events and are skipped.
                if (word.TryGetValue("id", out answer) && (int)answer == id)
                {
                    if (word.ContainsKey("error")) throw new InvalidOperationException(json.Serialize(word["error"]));
                    return (Dictionary<string, object>)word["result"];
                }
            }
        }

        IEnumerable<Dictionary<string, object>> PageTargets()
        {
            // Arrays deserialize as ArrayList; only targets whose type is page are kept.
            var targets = (System.Collections.ArrayList)Call("Target.getTargets", new { })["targetInfos"];
            return targets.Cast<Dictionary<string, object>>().Where(t => (string)t["type"] == "page");
        }

        // The addresses of the pages open now.
        public List<string> Open()
        {
            return PageTargets().Select(t => (string)t["url"]).ToList();
        }

        // Runs a script in the page whose address starts with the given one, once there is one.
        public object Evaluate(string address, string script)
        {
            Dictionary<string, object> target = null;
            App.Until(() =>
            {
                // An ordinal prefix match on each target's url, waiting up to 30 seconds for such
                // a page to appear.
                target = PageTargets().FirstOrDefault(t => ((string)t["url"]).StartsWith(address, StringComparison.Ordinal));
                return target != null;
            });
            // flatten makes the session's messages travel over this same socket, tagged with the
            // returned sessionId.
            string session = (string)Call("Target.attachToTarget", new { targetId = target["targetId"], flatten = true })["sessionId"];
            // The page's own scripts have run once it has loaded, as a person would wait to see it.
            var result = (Dictionary<string, object>)Call("Runtime.evaluate", new
            {
                expression = "new Promise(loaded => document.readyState === 'complete' ? loaded() : addEventListener('load', loaded))" +
                    ".then(() => (0, eval)(" + json.Serialize(script) + "))",
                returnByValue = true, awaitPromise = true
            }, session)["result"];
            // A script that closes its page ends the session with it.
            try { Call("Target.detachFromTarget", new { sessionId = session }); }
            catch (InvalidOperationException) { }
            // The script text went in as a JSON string literal run by the indirect (0, eval), so
            // it runs in the page's global scope, and returnByValue brings its result back as
            // JSON; a result of undefined has no value member and gives null.
            object value;
            return result.TryGetValue("value", out value) ? value : null;
        }

        /// <summary>
        /// Closes only the DevTools connection; the program and its browser keep running.
        /// </summary>
        public void Dispose()
        {
            socket.Dispose();
        }
    }
}
