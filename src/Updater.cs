using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Ralvalio
{
    // Two questions are answered before anything replaces the running
    // executable: may this address be used at all, then is what it returned
    // the exact file that was described by its hash.
    internal static class Updater
    {
        private const string DownloadPrefix = "https://ralvalio.example/download/";

        // The program's own name as the entry inside the update archive.
        private const string ExeName = "Ralvalio.exe";

        // Caps a wrong answer long before it fills memory or disk.
        private const int MaxSize = 64 * 1024 * 1024;

        private static bool busy;
        public static string State = "idle";
        public static string OldPath
        {
            // The old file lives beside the executable with ".old" appended, e.g.
            // Ralvalio.exe.old.
            get { return ExePath + ".old"; }
        }

        public static bool Ready
        {
            get { return ready; }
        }

        private static string ExePath
        {
            get { return Application.ExecutablePath; }
        }

        private static bool ready;

        // Only the update server and a local site are ever accepted; anything
        // else is refused before anything is fetched.
        public static bool Allowed(string url, string clientAddress)
        {
            Uri source;
            if (!Uri.TryCreate(url, UriKind.Absolute, out source)) return false;
            // The prefix is compared as written, and the parsed host is checked too.
            if (url.StartsWith(DownloadPrefix, StringComparison.Ordinal)
                && source.Host == "ralvalio.example") return true;
            Uri client;
            // A local source is accepted only while the client page itself is on localhost, and
            // only over plain http.
            return Uri.TryCreate(clientAddress, UriKind.Absolute, out client)
                && (client.Host == "localhost" || client.Host == "127.0.0.1")
                && source.Scheme == Uri.UriSchemeHttp
                && (source.Host == "localhost" || source.Host == "127.0.0.1");
        }

        // Whatever an earlier run left behind. A failure here never stops a
        // launch: the file is removed on a later start once it can be.
        public static void RemoveOld()
        {
            try
            {
                if (File.Exists(OldPath)) File.Delete(OldPath);
            }
            catch (Exception)
            {
            }
        }

        // Reports to the launcher on the window's thread, which is the only one
        // allowed to touch it.
        public static void Start(Control window, string url, string sha256,
            string clientAddress, Action<string> tell)
        {
            Action<string> say = delegate(string json)
            {
                // A closed window gets no messages; BeginInvoke posts without waiting for the
                // window thread.
                if (!window.IsDisposed) window.BeginInvoke(tell, json);
            };

            // A second request while one is running is dropped without reply.
            if (busy) return;
            // Once swapped, later requests are told ready at once and nothing is fetched again.
            if (ready)
            {
                say("{\"update\":\"ready\"}");
                return;
            }
            // Only the length of the hash is checked here; the case is ignored in the comparison
            // below.
            if (!Allowed(url, clientAddress) || sha256 == null || sha256.Length != 64)
            {
                say(Failed("address"));
                return;
            }

            busy = true;
            System.Threading.Tasks.Task.Run(delegate
            {
                try
                {
                    var zip = Download(url, delegate(int percent)
                    {
                        say("{\"update\":\"progress\",\"percent\":" + percent + "}");
                    });
                    string hash;
                    using (var sha = SHA256.Create()) hash = Hex(sha.ComputeHash(zip));
                    // The whole archive is hashed before anything inside it is opened.
                    if (!hash.Equals(sha256, StringComparison.OrdinalIgnoreCase))
                    {
                        say(Failed("hash"));
                        return;
                    }
                    var exe = TakeExe(zip);
                    if (exe == null)
                    {
                        say(Failed("zip"));
                        return;
                    }
                    Swap(exe);
                    // Set only after Swap returns, so Restart never starts a half-replaced file.
                    ready = true;
                    State = "ready";
                    say("{\"update\":\"ready\"}");
                }
                catch (UnauthorizedAccessException)
                {
                    say(Failed("access"));
                }
                catch (Exception error)
                {
                    say(Failed(error is WebException ? "network" : "io"));
                }
                finally
                {
                    // Cleared on every path, including early returns, so a failed attempt can be
                    // retried.
                    busy = false;
                }
            });
        }

        public static bool Restart(string profile, string windowArgs)
        {
            if (!ready) return false;
            // The profile goes into a command line, so the same pattern as Options.Parse is
            // applied here.
            if (profile == null || !Regex.IsMatch(profile, "^[A-Za-z0-9_-]{1,32}$")) return false;
            try
            {
                // The new file now sits at the old path, so this starts the new release.
                Process.Start(new ProcessStartInfo(
                    ExePath, "--game --profile=" + profile + windowArgs) { UseShellExecute = false });
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static string Failed(string reason)
        {
            State = "failed: " + reason;
            // Only fixed reason words are used, so the JSON needs no escaping.
            return "{\"update\":\"failed\",\"reason\":\"" + reason + "\"}";
        }

        // Redirects are refused, not followed: nothing the update server
        // answers should be able to point anywhere else by itself.
        private static byte[] Download(string url, Action<int> progress)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.AllowAutoRedirect = false;
            request.UserAgent = "Ralvalio/" + Application.ProductVersion;
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var input = response.GetResponseStream())
            using (var output = new MemoryStream())
            {
                // With redirects off a 3xx answer arrives here and is refused like any other
                // non-200 status.
                if (response.StatusCode != HttpStatusCode.OK)
                    throw new WebException("status " + (int)response.StatusCode);
                long total = response.ContentLength;
                // An announced length of -1 (unknown) passes here; the running check below still
                // caps it.
                if (total > MaxSize) throw new WebException("too large");
                byte[] buffer = new byte[81920];
                int last = -1;
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    output.Write(buffer, 0, read);
                    if (output.Length > MaxSize) throw new WebException("too large");
                    if (total > 0)
                    {
                        // Example: 3 MB of a 12 MB file gives 25; progress is sent only when the
                        // whole percent changes.
                        int percent = (int)(output.Length * 100 / total);
                        if (percent != last)
                        {
                            last = percent;
                            progress(percent);
                        }
                    }
                }
                return output.ToArray();
            }
        }

        // Only the one named entry is ever opened - never extracted: nothing
        // else comes out of the archive.
        private static byte[] TakeExe(byte[] zip)
        {
            using (var archive = new ZipArchive(new MemoryStream(zip), ZipArchiveMode.Read))
            {
                var entry = archive.GetEntry(ExeName);
                // The declared size is checked before opening, and an empty entry counts as
                // missing.
                if (entry == null || entry.Length <= 0 || entry.Length > MaxSize) return null;
                using (var input = entry.Open())
                using (var output = new MemoryStream())
                {
                    input.CopyTo(output);
                    return output.ToArray();
                }
            }
        }

        // Windows will not replace a running file, but it will rename one; the
        // new release then takes its old name, whatever the file was called.
        // The old file is removed now when it can be, and otherwise on the next
        // start. Whatever fails here leaves everything as it was.
        private static void Swap(byte[] exe)
        {
            string current = ExePath;
            // Written next to the executable so the later move stays on the same volume.
            string fresh = current + ".new";
            File.WriteAllBytes(fresh, exe);
            try
            {
                RemoveOld();
                // If the old file survived deletion, the earlier copy is probably still running;
                // moving over it would fail anyway.
                if (File.Exists(OldPath)) throw new IOException("the old one is still running");
                File.Move(current, OldPath);
                try
                {
                    File.Move(fresh, current);
                }
                catch (Exception)
                {
                    // Put the old one back rather than leave nothing in the
                    // folder; the error still goes up to the launcher.
                    File.Move(OldPath, current);
                    throw;
                }
            }
            finally
            {
                // On success the new file has been moved away, so this only removes a leftover
                // after failure.
                if (File.Exists(fresh)) File.Delete(fresh);
            }
        }

        private static string Hex(byte[] bytes)
        {
            var builder = new StringBuilder(bytes.Length * 2);
            // Lowercase two-digit hex per byte, 64 characters for a SHA-256 hash.
            foreach (byte b in bytes) builder.Append(b.ToString("x2"));
            return builder.ToString();
        }
    }
}
