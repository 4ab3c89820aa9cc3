/*
 * Starts the application. It installs assembly resolution, clears a leftover old executable and
 * parses the options. It then checks for the WebView2 runtime before it opens the first game
 * window and runs the message loop. Failures go through Fail, which writes a JSON report when a
 * self-test file was named and otherwise shows a message box; Main returns the code either way.
 * Open keeps a shared count of windows and ends the loop when the last one closes, and ExitCode is
 * then returned from Main.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Ralvalio
{
    internal static class Program
    {
        public const string GameAddress = "https://play.ralvalio.example/";
        private const string RuntimePage = "https://developer.microsoft.com/microsoft-edge/webview2/";

        // A self-test run is told its result by its exit code.
        public static int ExitCode;

        /// <summary>
        /// Counts only windows shown through Open; any other window has no part in ending the loop.
        /// </summary>
        public static int OpenWindows;

        public static readonly Dictionary<string, object> Report = new Dictionary<string, object>();

        [STAThread]
        private static int Main(string[] args)
        {
            // The files must resolve before any of the helper assemblies is
            // asked for, and before the runtime loader is ever touched.
            Libraries.Install();
            Updater.RemoveOld();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            var options = Options.Parse(args);
            try
            {
                return Run(options);
            }
            catch (Exception error)
            {
                // Any exception out of Run becomes exit code 1 with the localized start-failure
                // text, reported the same way as other failures.
                return Fail(options, 1, Texts.Get("START_FAILED", error.Message));
            }
        }

        /// <summary>
        /// Run stays a separate method, so the types it uses, which may live in the embedded helper
        /// assemblies, are resolved only when Run is compiled, after Main has installed the
        /// resolver.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int Run(Options options)
        {
            GameWindow.UseLoader(Libraries.LoaderFolder());
            string version = GameWindow.RuntimeVersion();

            // A null version means no runtime was found; a self-test run fails at once without
            // showing a dialog.
            if (version == null)
            {
                if (options.SelfTest != null) return Fail(options, 3, "no WebView2 Runtime");
                var choice = MessageBox.Show(
                    Texts.Get("RUNTIME_MISSING"), "Ralvalio",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                if (choice == DialogResult.Yes) OpenOutside(RuntimePage);
                // Exit code 3 marks a missing runtime, whatever the user answered.
                return 3;
            }

            // In launcher mode the window gets no start settings; only a --game run passes the
            // parsed --start values.
            Open(new GameWindow(options, options.Launcher, options.Launcher ? null : options.Start));
            // Run is called without a form, so the loop lasts until Open's handler calls
            // ExitThread, and ExitCode holds whatever was set by then.
            Application.Run();
            return ExitCode;
        }

        // The message loop ends when the last open window is closed.
        public static void Open(GameWindow window)
        {
            OpenWindows++;
            window.FormClosed += delegate
            {
                // With two windows open, the first close drops the count to 1 and the loop goes
                // on; the second drops it to 0 and ends the loop.
                if (--OpenWindows == 0) Application.ExitThread();
            };
            window.Show();
        }

        public static int Fail(Options options, int code, string text)
        {
            if (options.SelfTest != null)
            {
                WriteReport(options.SelfTest, new Dictionary<string, object> { { "ok", false }, { "error", text } });
            }
            else
            {
                MessageBox.Show(text, "Ralvalio", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            return code;
        }

        public static void WriteReport(string file, Dictionary<string, object> report)
        {
            // A report that cannot be written is dropped, so a failing self-test still returns its
            // exit code.
            try { File.WriteAllText(file, new JavaScriptSerializer().Serialize(report)); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        // Only a plain web address is ever handed to the default browser -
        // never a shell command.
        public static void OpenOutside(string address)
        {
            Uri uri;
            if (!Uri.TryCreate(address, UriKind.Absolute, out uri)) return;
            // Any other scheme, such as file:, is dropped without a message.
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return;
            try
            {
                // The parsed AbsoluteUri is passed rather than the raw text, and a failure to
                // start the browser is ignored.
                Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            }
            catch (Exception)
            {
            }
        }
    }
}
