// Stand-in for the WebView2 runtime (see WebView2.csproj): one headless Debian chromium per user
// data folder, and its Chrome DevTools protocol connection over a web socket.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Microsoft.Web.WebView2.Core
{
    internal sealed class Chromium
    {
        static readonly Dictionary<string, Task<Chromium>> running = new Dictionary<string, Task<Chromium>>();
        static readonly ConcurrentDictionary<string, string> versions = new ConcurrentDictionary<string, string>();
        internal static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        readonly ClientWebSocket socket = new ClientWebSocket();
        readonly SemaphoreSlim sending = new SemaphoreSlim(1);
        readonly ConcurrentDictionary<int, TaskCompletionSource<Dictionary<string, object>>> calls =
            new ConcurrentDictionary<int, TaskCompletionSource<Dictionary<string, object>>>();
        Process process;
        int ids;

        /// <summary>Every protocol event: the session it belongs to (null for the browser), its method and params.</summary>
        public event Action<string, string, Dictionary<string, object>> Event;

        static Chromium()
        {
            // No chromium outlives the program: Browser.close ends the browser with all its
            // children, and closing the shell's input kills one that does not answer.
            AppDomain.CurrentDomain.ProcessExit += delegate
            {
                lock (running)
                {
                    foreach (Task<Chromium> start in running.Values)
                    {
                        if (start.Status == TaskStatus.RanToCompletion) start.Result.Quit();
                    }
                }
            };
        }

        /// <summary>
        /// With no folder and no WEBVIEW2_BROWSER_EXECUTABLE_FOLDER, this stub looks only for a
        /// file named chromium in /usr/bin. WebView2 instead looks for an installed WebView2
        /// Runtime.
        /// </summary>
        public static string Executable(string folder)
        {
            folder = Environment.GetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER") ?? folder ?? "/usr/bin";
            string file = Path.Combine(folder, "chromium");
            if (!File.Exists(file)) throw new WebView2RuntimeNotFoundException("no chromium in " + folder);
            return file;
        }

        // Asked once per executable: at the start and again by every window's environment.
        public static string Version(string executable)
        {
            return versions.GetOrAdd(executable, AskVersion);
        }

        static string AskVersion(string executable)
        {
            var start = new ProcessStartInfo(executable, "--version")
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            };
            using (Process run = Process.Start(start))
            {
                string text = run.StandardOutput.ReadToEnd();
                run.WaitForExit();
                Match version = Regex.Match(text, @"\d+(\.\d+){3}");
                if (!version.Success) throw new WebView2RuntimeNotFoundException("no version from " + executable);
                return version.Value;
            }
        }

        // The launcher and the game windows of a profile share one chromium, since two cannot
        // share one user data folder.
        public static Task<Chromium> For(string executable, string userDataFolder, string arguments)
        {
            string folder = Path.GetFullPath(Path.Combine(userDataFolder, "EBWebView"));
            lock (running)
            {
                Task<Chromium> start;
                // A later environment on a folder that already has a chromium gets that same
                // chromium, and its own arguments are dropped. WebView2 instead fails to create a
                // control when the environment options differ from those of the running browser.
                if (!running.TryGetValue(folder, out start))
                {
                    start = Task.Run(() => Launch(executable, folder, arguments));
                    running[folder] = start;
                }
                return start;
            }
        }

        static async Task<Chromium> Launch(string executable, string folder, string arguments)
        {
            Directory.CreateDirectory(folder);
            string port = Path.Combine(folder, "DevToolsActivePort");
            File.Delete(port);
            var chromium = new Chromium();
            // A shell holds chromium and ends it once this program's end of its input closes, so
            // not even a killed program leaves one behind. Chromium's output goes nowhere: a reader
            // of it that is still waiting when the program ends can keep Mono from ending.
            var start = new ProcessStartInfo("/bin/sh",
                "-c 'exec 3<&0; \"$0\" \"$@\" < /dev/null > /dev/null 2>&1 3<&- & c=$!; (read line <&3; kill $c) & wait $c' \"" + executable + "\" " +
                "--headless --no-sandbox --disable-gpu --no-first-run --disable-background-networking " +
                "--disable-component-update --disable-sync --disable-quic --disable-popup-blocking " +
                "--use-fake-device-for-media-stream --remote-debugging-port=0 " +
                "\"--user-data-dir=" + folder + "\" " + arguments + " about:blank")
            {
                UseShellExecute = false, RedirectStandardInput = true
            };
            // The browser writes its port and its socket's path once it listens. One that ends at
            // once may have found the folder still held by a chromium that is closing, and starts
            // again a few times.
            string[] lines = null;
            int starts = 0;
            for (int i = 0; i < 300 && (lines == null || lines.Length < 2); i++)
            {
                if (chromium.process == null || chromium.process.HasExited)
                {
                    if (++starts > 10) throw new InvalidOperationException("chromium ended at its start");
                    if (starts > 1) await Task.Delay(500).ConfigureAwait(false);
                    chromium.process = Process.Start(start);
                }
                await Task.Delay(100).ConfigureAwait(false);
                try { lines = File.ReadAllLines(port); } catch (IOException) { }
            }
            if (lines == null || lines.Length < 2) throw new TimeoutException("chromium did not open its DevTools port");
            await chromium.socket.ConnectAsync(new Uri("ws://127.0.0.1:" + lines[0] + lines[1]), CancellationToken.None)
                .ConfigureAwait(false);
            var receiving = new Thread(chromium.Receive) { IsBackground = true, Name = "DevTools" };
            receiving.Start();
            await chromium.Call("Target.setDiscoverTargets", new Dictionary<string, object> { { "discover", true } })
                .ConfigureAwait(false);
            return chromium;
        }

        public async Task<Dictionary<string, object>> Call(string method, object parameters = null, string session = null)
        {
            int id = Interlocked.Increment(ref ids);
            var call = new TaskCompletionSource<Dictionary<string, object>>(TaskCreationOptions.RunContinuationsAsynchronously);
            calls[id] = call;
            var message = new Dictionary<string, object>
            {
                { "id", id }, { "method", method }, { "params", parameters ?? new Dictionary<string, object>() }
            };
            if (session != null) message["sessionId"] = session;
            byte[] bytes = Encoding.UTF8.GetBytes(Json.Serialize(message));
            await sending.WaitAsync().ConfigureAwait(false);
            try
            {
                await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None)
                    .ConfigureAwait(false);
            }
            catch (Exception)
            {
                calls.TryRemove(id, out call);
                throw;
            }
            finally
            {
                sending.Release();
            }
            return await call.Task.ConfigureAwait(false);
        }

        // A call whose answer nobody waits for; a failure is only logged.
        public void Send(string method, object parameters, string session)
        {
            Call(method, parameters, session).ContinueWith(
                call => Trace.WriteLine(method + ": " + call.Exception.InnerException.Message),
                TaskContinuationOptions.OnlyOnFaulted);
        }

        void Receive()
        {
            var buffer = new byte[1 << 16];
            var message = new MemoryStream();
            try
            {
                while (socket.State == WebSocketState.Open)
                {
                    WebSocketReceiveResult got = socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).Result;
                    if (got.MessageType == WebSocketMessageType.Close) break;
                    message.Write(buffer, 0, got.Count);
                    if (!got.EndOfMessage) continue;
                    var word = Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length));
                    message.SetLength(0);
                    Dispatch(word);
                }
            }
            catch (Exception)
            {
                // The browser has gone; whoever still waits for an answer is told.
            }
            foreach (var call in calls.Values) call.TrySetException(new InvalidOperationException("chromium has gone"));
        }

        void Dispatch(Dictionary<string, object> word)
        {
            object value;
            if (word.TryGetValue("id", out value))
            {
                TaskCompletionSource<Dictionary<string, object>> call;
                if (!calls.TryRemove(Convert.ToInt32(value), out call)) return;
                if (word.TryGetValue("error", out value))
                {
                    call.TrySetException(new InvalidOperationException(Json.Serialize(value)));
                }
                else
                {
                    call.TrySetResult(Get(word, "result") ?? new Dictionary<string, object>());
                }
                return;
            }
            var handler = Event;
            if (handler != null)
            {
                handler(word.TryGetValue("sessionId", out value) ? value as string : null,
                    word["method"] as string, Get(word, "params") ?? new Dictionary<string, object>());
            }
        }

        void Quit()
        {
            try
            {
                Call("Browser.close").Wait(3000);
            }
            catch (Exception)
            {
            }
            process.StandardInput.Close();
            process.WaitForExit(5000);
        }

        internal static Dictionary<string, object> Get(Dictionary<string, object> word, string key)
        {
            object value;
            return word != null && word.TryGetValue(key, out value) ? value as Dictionary<string, object> : null;
        }

        internal static string Text(Dictionary<string, object> word, string key)
        {
            object value;
            return word != null && word.TryGetValue(key, out value) ? value as string : null;
        }
    }
}
