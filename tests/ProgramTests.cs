/*
 * Runs the built exe as separate processes, each test with its own App copy, data folder and local
 * Site. It judges them by exit codes, by the --self-test JSON report and by the files they leave
 * behind, and, for game and launcher windows that keep running, by driving their pages over
 * DevTools and their keys over xdotool. Parallel runs are turned off for the whole assembly, since
 * the tests share one display and Key finds its window only by its title.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Ralvalio.Tests
{
    // The built exe, run as a process under the display the tests run under.
    public class ProgramTests
    {
        /// <summary>
        /// Lowercase hex SHA-256 of 64 characters, the form passed as --update-sha and typed into
        /// the launcher's sha256 field.
        /// </summary>
        static string Hex(byte[] bytes)
        {
            using (var sha = SHA256.Create()) return string.Concat(sha.ComputeHash(bytes).Select(b => b.ToString("x2")));
        }

        static byte[] Zip(string entry, byte[] content)
        {
            var memory = new MemoryStream();
            // leaveOpen keeps memory usable after the archive is disposed, and the entry stream
            // closes first, inside the archive's using, so the archive finishes writing with the
            // entry complete before ToArray.
            using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
            using (var stream = zip.CreateEntry(entry).Open()) stream.Write(content, 0, content.Length);
            return memory.ToArray();
        }

        [Fact]
        public void NoRuntimeIsReportedWithExitCode3AfterTheOldExeIsRemovedAndTheLoaderWritten()
        {
            var app = new App();
            Directory.CreateDirectory(Path.Combine(app.Folder, "empty"));
            // With the browser folder pointing at an empty directory the program finds no runtime,
            // and must exit with 3.
            app.Environment["WEBVIEW2_BROWSER_EXECUTABLE_FOLDER"] = Path.Combine(app.Folder, "empty");
            // A leftover Ralvalio.exe.old that the run must delete even though it fails.
            File.WriteAllText(app.Exe + ".old", "left over");

            Assert.Equal(3, app.Run("--self-test=report.json"));

            Assert.Equal(false, app.Report()["ok"]);
            Assert.Equal("no WebView2 Runtime", app.Report()["error"]);
            Assert.False(File.Exists(app.Exe + ".old"));
            // The loader goes into Data/Ralvalio/bin/<16 lowercase hex characters>, and Single
            // requires exactly one such folder.
            string loader = Directory.GetDirectories(Path.Combine(app.Data, "Ralvalio", "bin")).Single();
            Assert.Matches("^[0-9a-f]{16}$", Path.GetFileName(loader));
            Assert.True(File.Exists(Path.Combine(loader, "WebView2Loader.dll")));

            // A report that cannot be written is dropped; the exit code still tells.
            Directory.CreateDirectory(Path.Combine(app.Folder, "folder.json"));
            Assert.Equal(3, app.Run("--self-test=folder.json"));
        }

        [Fact]
        public void AStartFailureIsReportedAsStartFailedWithExitCode1()
        {
            var app = new App();
            // A browser that gives its version and then never starts.
            string folder = Path.Combine(app.Folder, "broken");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "chromium"), "#!/bin/sh\necho Chromium 1.2.3.4\n");
            // chmod +x lets the script be run as the browser.
            System.Diagnostics.Process.Start("chmod", "+x " + Path.Combine(folder, "chromium")).WaitForExit();
            app.Environment["WEBVIEW2_BROWSER_EXECUTABLE_FOLDER"] = folder;
            using (var site = new Site())
            {
                // A browser that never starts must end the run with exit code 1 and an error that
                // begins with the fixed prefix.
                Assert.Equal(1, app.Run("--self-test=report.json", "--url=" + site.Address));
            }
            Assert.Equal(false, app.Report()["ok"]);
            Assert.StartsWith("Ralvalio could not start: ", (string)app.Report()["error"]);
        }

        [Fact]
        public void SelfTestShowsTheLauncherStartsAGameWindowAndCountsBothClosePaths()
        {
            var app = new App();
            using (var site = new Site())
            {
                // --shot=page.png must give two images, page-launcher.png and page.png.
                Assert.Equal(0, app.Run("--self-test=report.json", "--shot=page.png", "--url=" + site.Address));
            }
            var report = app.Report();
            var launcher = (Dictionary<string, object>)report["launcher"];
            Assert.Equal(true, launcher["shown"]);
            // size must be 960x600, and window holds four numbers whose last two must match it.
            Assert.Equal(new object[] { 960, 600 }, ((ArrayList)launcher["size"]).ToArray());
            Assert.Equal(new object[] { 960, 600 }, ((ArrayList)launcher["window"]).Cast<object>().Skip(2).ToArray());
            Assert.Equal(true, report["launcherStays"]);
            // Two windows, one canvas on the game page, and both closing routes (the close message
            // and closing the window) must be reported as true.
            Assert.Equal(2, report["windows"]);
            Assert.Equal(1, ((Dictionary<string, object>)report["page"])["canvas"]);
            Assert.Equal(true, report["closeMessage"]);
            Assert.Equal(true, report["windowClose"]);
            Assert.True(File.Exists(Path.Combine(app.Folder, "page-launcher.png")));
            Assert.True(File.Exists(Path.Combine(app.Folder, "page.png")));
        }

        [Fact]
        public void ASiteWithoutALauncherHandsOverToTheGamePage()
        {
            var app = new App();
            // HideLauncher makes every /launcher/ page a 404, so the report must have no launcher
            // entry while the game page still shows its one canvas.
            using (var site = new Site { HideLauncher = true })
            {
                Assert.Equal(0, app.Run("--self-test=report.json", "--url=" + site.Address));
            }
            Assert.False(app.Report().ContainsKey("launcher"));
            Assert.Equal(1, ((Dictionary<string, object>)app.Report()["page"])["canvas"]);
        }

        [Fact]
        public void TheUpdateIsCheckedAndSwappedInTheRunningExe()
        {
            var app = new App();
            byte[] release = System.Text.Encoding.UTF8.GetBytes("the next release");
            // The zip holds a single Ralvalio.exe entry with known bytes, and the zip's hash goes
            // along so the program can check what it downloads.
            byte[] zip = Zip("Ralvalio.exe", release);
            using (var site = new Site())
            {
                site.Files["/update.zip"] = zip;
                Assert.Equal(0, app.Run("--self-test=report.json", "--url=" + site.Address,
                    "--update-from=" + site.Address + "update.zip", "--update-sha=" + Hex(zip)));
            }
            Assert.Equal("ready", app.Report()["update"]);
            Assert.Equal(true, app.Report()["oldKept"]);
            // After the run the exe file holds exactly the release bytes, and the previous exe
            // remains as Ralvalio.exe.old.
            Assert.Equal(release, File.ReadAllBytes(app.Exe));
            Assert.True(File.Exists(app.Exe + ".old"));
        }

        [Fact]
        public void RestartStartsTheNewExeAsAGameWindowAndTheLauncherCloses()
        {
            var app = new App();
            // The update is the same exe zipped again, so the restarted program is a working copy.
            byte[] zip = Zip("Ralvalio.exe", File.ReadAllBytes(app.Exe));
            using (var site = new Site())
            using (var launcher = app.Start("--url=" + site.Address))
            using (var pages = new Pages(app))
            {
                site.Files["/update.zip"] = zip;
                // The launcher page is at <site>/launcher/; its sha256 field and update button
                // start the update, and its replies element shows the program's answers as JSON.
                string page = site.Address + "launcher/";
                pages.Evaluate(page, "document.getElementById('sha256').value = '" + Hex(zip) + "'; document.getElementById('update').click()");
                App.Until(() => ((string)pages.Evaluate(page, "document.getElementById('replies').textContent")).Contains("{\"update\":\"ready\"}"));
                // With windowed unchecked, the restart must start the new exe with exactly the
                // arguments asserted below, and the launcher must then exit.
                pages.Evaluate(page, "document.getElementById('windowed').checked = false; document.getElementById('restart').click()");
                Assert.True(launcher.WaitForExit(30000));
            }
            System.Diagnostics.Process next = null;
            // /proc/<pid>/cmdline lists arguments separated and ended by NUL, so the exe path
            // followed by NUL and --game marks the restarted game; SingleOrDefault also throws if
            // more than one process matches.
            App.Until(() => (next = System.Diagnostics.Process.GetProcesses().SingleOrDefault(p => Arguments(p.Id).Contains(app.Exe + "\0--game"))) != null);
            Assert.EndsWith("--game\0--profile=default\0--start=1280x720,0,0\0", Arguments(next.Id));
            // The new process is not a child of the test, so it is killed here.
            next.Kill();
        }

        static string Arguments(int process)
        {
            // A process that ends between GetProcesses and this read raises an IOException, which
            // counts as no arguments.
            try { return File.ReadAllText("/proc/" + process + "/cmdline"); }
            catch (IOException) { return ""; }
        }

        // A profile's saved placement, as a closed game window writes it.
        static string Saved(App app, string profile, string placement)
        {
            // Writes a placement line to the profile's window.txt before the program starts, and
            // returns that path for the later check.
            Directory.CreateDirectory(app.Profile(profile));
            string saved = Path.Combine(app.Profile(profile), "window.txt");
            File.WriteAllText(saved, placement);
            return saved;
        }

        [Fact]
        public void AGameWindowTakesItsSavedPlacementAndWritesItBackOnClose()
        {
            var app = new App();
            // A named profile: the window must take this placement and write the same line back on
            // close, and the default profile's folder must never be made.
            string saved = Saved(app, "p8", "100 80 800 600 normal 0");
            using (var site = new Site())
            using (var game = app.Start("--game", "--profile=p8", "--url=" + site.Address))
            using (var pages = new Pages(app, "p8"))
            {
                pages.Evaluate(site.Address, "document.getElementById('close').click()");
                Assert.True(game.WaitForExit(30000));
            }
            Assert.Equal("100 80 800 600 normal 0", File.ReadAllText(saved));
            Assert.False(Directory.Exists(app.Profile("default")));
        }

        [Fact]
        public void APlacementOffEveryScreenIsRejected()
        {
            var app = new App();
            // A position far off every screen; after the run the saved line must no longer contain
            // it.
            string saved = Saved(app, "default", "-9000 -9000 800 600 normal 0");
            using (var site = new Site())
            using (var game = app.Start("--game", "--url=" + site.Address))
            using (var pages = new Pages(app))
            {
                pages.Evaluate(site.Address, "window.close()");
                Assert.True(game.WaitForExit(30000));
            }
            Assert.DoesNotContain("-9000", File.ReadAllText(saved));
        }

        [Fact]
        public void F11TogglesFullscreenAndTheEarlierPlacementIsSaved()
        {
            var app = new App();
            string saved = Saved(app, "default", "100 80 800 600 normal 0");
            using (var site = new Site())
            using (var game = app.Start("--game", "--url=" + site.Address))
            using (var pages = new Pages(app))
            {
                // innerWidth in the normal state; each F11 must move it away from this value or
                // back to it.
                object normal = pages.Evaluate(site.Address, "innerWidth");
                Key("F11");
                App.Until(() => !normal.Equals(pages.Evaluate(site.Address, "innerWidth")));
                System.Threading.Thread.Sleep(500);
                Key("F11");
                App.Until(() => normal.Equals(pages.Evaluate(site.Address, "innerWidth")));
                System.Threading.Thread.Sleep(500);
                Key("F11");
                App.Until(() => !normal.Equals(pages.Evaluate(site.Address, "innerWidth")));
                pages.Evaluate(site.Address, "chrome.webview.postMessage('close')");
                Assert.True(game.WaitForExit(30000));
            }
            // Closing while fullscreen keeps the first five fields of the windowed placement and
            // sets the last one to 1.
            Assert.Equal("100 80 800 600 normal 1", File.ReadAllText(saved));
        }

        static void Key(string key)
        {
            // xdotool finds the window titled exactly Ralvalio (the pattern is anchored), moves
            // the pointer to 50,50 inside the first match (%1) and sends the key there.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("xdotool",
                "search --name ^Ralvalio$ mousemove --window %1 50 50 key " + key) { UseShellExecute = false }).WaitForExit();
        }

        [Fact]
        public void AnUnreachableGameShowsTheLocalPageWithARetryLink()
        {
            var app = new App();
            // FreePort gives a port with nothing listening on it, so the game address cannot be
            // reached.
            string game = "http://127.0.0.1:" + App.FreePort() + "/";
            using (var game1 = app.Start("--game", "--url=" + game))
            using (var pages = new Pages(app))
            {
                // The fallback page is a data: URL; its div states the error and its link points
                // back to the game address.
                App.Until(() => pages.Open().Any(a => a.StartsWith("data:")));
                Assert.Equal("The game cannot be reached", pages.Evaluate("data:", "document.querySelector('div').textContent"));
                Assert.Equal(game, pages.Evaluate("data:", "document.querySelector('a').href"));
                // The game process does not end by itself here, so it is killed.
                game1.Kill();
            }
        }

        [Fact]
        public void OtherAddressesAndNewWindowsAreNotOpenedHereAndOnlyTheGameGetsItsPermissions()
        {
            var app = new App();
            using (var site = new Site())
            using (var game = app.Start("--game", "--url=" + site.Address))
            using (var pages = new Pages(app))
            {
                // The outside and blank links and window.open each try to leave the page or open
                // another one; the trailing 0 makes the script's value a plain number instead of
                // the opened window.
                pages.Evaluate(site.Address, "document.getElementById('outside').click()");
                pages.Evaluate(site.Address, "document.getElementById('blank').click(); window.open('http://localhost:9/popup'); 0");
                System.Threading.Thread.Sleep(2000);
                // Two seconds later the game page still shows its own address, and it is the only
                // http page open.
                Assert.Equal(site.Address, pages.Evaluate(site.Address, "location.href"));
                Assert.Equal(new[] { site.Address }, pages.Open().Where(a => a.StartsWith("http")));
                // The game page may use the microphone, while a camera request must fail with
                // NotAllowedError.
                Assert.Equal("granted", pages.Evaluate(site.Address,
                    "navigator.mediaDevices.getUserMedia({ audio: true }).then(() => 'granted', e => e.name)"));
                Assert.Equal("NotAllowedError", pages.Evaluate(site.Address,
                    "navigator.mediaDevices.getUserMedia({ video: true }).then(() => 'granted', e => e.name)"));
                game.Kill();
            }
        }
    }
}
