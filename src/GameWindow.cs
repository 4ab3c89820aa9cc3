/*
 * Hosts the game in a WebView2 browser inside a Windows Forms window, which acts either as a
 * borderless launcher page or as the game window, with a self-test mode that drives the page and
 * writes a report. Start creates a per-profile browser, injects a script that routes window.close
 * through the message bridge, and wires navigation, permission and message events so only the
 * game's origin stays in the view or talks back. Page messages flow through OnPageWord, which
 * grabs the mouse via raw input, sets presence, and lets only a launcher show, drag, minimise,
 * start a game window, update or restart. Placement is remembered in window.txt in the profile
 * folder and restored by Place, while fullscreen keeps the prior state in keptState and
 * keptBounds. The Forms timers and browser events run on the UI thread, where the shared flags are
 * read and written.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Ralvalio
{
    sealed class GameWindow : Form
    {
        /// <summary>
        /// Autoplay is allowed without a user gesture so game sound can start at once; the disk
        /// cache limit is int.MaxValue bytes, about 2 GiB.
        /// </summary>
        const string BrowserArguments = "--autoplay-policy=no-user-gesture-required --disk-cache-size=2147483647";
        /// <summary>
        /// Joined to origin, so the launcher page shares the game's scheme, host and port and
        /// passes IsGame like the game itself.
        /// </summary>
        const string LauncherPath = "/launcher/";
        /// <summary>
        /// Milliseconds a launcher waits for its page's "show" before turning into the game window;
        /// the game self-test reuses it as a settling pause.
        /// </summary>
        const int LauncherWait = 8000;

        /// <summary>
        /// Win32 RAWINPUTDEVICE layout for RegisterRawInputDevices; UsagePage 1 with Usage 2
        /// selects a generic mouse.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct RawDevice
        {
            public ushort UsagePage;
            public ushort Usage;
            public uint Flags;
            public IntPtr Target;
        }

        /// <summary>
        /// RAWINPUTHEADER layout; the IntPtr fields make its size follow the process bitness, and
        /// that size is passed as the header size to GetRawInputData.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct RawHeader
        {
            public uint Type;
            public uint Size;
            public IntPtr Device;
            public IntPtr WParam;
        }

        /// <summary>
        /// RAWMOUSE layout; LastX and LastY hold relative deltas unless bit 0 of Flags marks
        /// absolute positions.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct RawMouse
        {
            public ushort Flags;
            public ushort Pad;
            public ushort ButtonFlags;
            public ushort ButtonData;
            public uint RawButtons;
            public int LastX;
            public int LastY;
            public uint Extra;
        }

        /// <summary>
        /// A header followed by mouse data, sized for mouse packets only, the one device type this
        /// window registers.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct RawInput
        {
            public RawHeader Header;
            public RawMouse Mouse;
        }

        [DllImport("user32.dll")]
        static extern bool RegisterRawInputDevices(RawDevice[] devices, uint count, uint size);

        [DllImport("user32.dll")]
        static extern uint GetRawInputData(IntPtr input, uint command, out RawInput data, ref uint size, uint headerSize);

        [DllImport("user32.dll")]
        static extern short GetAsyncKeyState(int key);

        [DllImport("user32.dll")]
        static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        static extern uint GetDpiForWindow(IntPtr window);

        [DllImport("user32.dll")]
        static extern IntPtr SendMessage(IntPtr window, int message, IntPtr w, IntPtr l);
        /// <summary>
        /// Composite format for the offline page: {0} title, {1} explanation, {2} retry link
        /// target, {3} link label, all HTML-encoded by ShowUnreachable.
        /// </summary>
        const string UnreachablePage =
            "<!doctype html><meta charset=\"utf-8\"><title>Ralvalio</title>" +
            "<body style=\"margin:0;height:100vh;display:flex;flex-direction:column;align-items:center;" +
            "justify-content:center;gap:18px;background:#000;color:#d8c9a3;" +
            "font:16px Tahoma,'Segoe UI',sans-serif;text-align:center\">" +
            "<div style=\"font-size:20px\">{0}</div><div style=\"opacity:.75\">{1}</div>" +
            "<a href=\"{2}\" style=\"padding:10px 22px;border-radius:3px;background:#d8c9a3;color:#000;" +
            "text-decoration:none\">{3}</a>";

        /// <summary>
        /// Self-test probe; it returns a JSON string, so ExecuteScriptAsync hands back that string
        /// JSON-encoded a second time and the caller decodes twice.
        /// </summary>
        const string Probe =
            "(() => JSON.stringify({ " +
            "canvas: document.querySelectorAll('canvas').length, title: document.title, " +
            "history: history.length, language: navigator.language, agent: navigator.userAgent, " +
            "webgl2: !!document.createElement('canvas').getContext('webgl2'), " +
            "bridge: !!(window.chrome && window.chrome.webview), " +
            "pointerGrab: !!(window.m2webClient && window.m2webClient.pointerGrab), " +
            "client: window.m2webClient ? window.m2webClient.version : null, " +
            "visibility: document.visibilityState, size: [innerWidth, innerHeight], " +
            "scale: devicePixelRatio, sound: (() => { try { const a = new AudioContext(); " +
            "const s = a.state; a.close(); return s; } catch (e) { return String(e); } })() }))()";

        /// <summary>
        /// Runs in each new top-level document before page scripts when the bridge exists:
        /// window.close then posts 'close', and window.m2webClient advertises the version and
        /// abilities. Apostrophes are stripped from the version so it cannot end the quoted script
        /// literal.
        /// </summary>
        static readonly string CloseScript =
            "if (window === window.top && window.chrome && window.chrome.webview) {" +
            " window.close = function () { window.chrome.webview.postMessage('close'); };" +
            " window.m2webClient = { version: '" + Application.ProductVersion.Replace("'", "") +
            "', pointerGrab: true, discord: true, update: true }; }";

        readonly Options options;
        readonly bool test;
        /// <summary>
        /// Scheme, host and port of options.Address; IsGame compares every address against it.
        /// </summary>
        readonly string origin;
        /// <summary>
        /// Per-profile browser data folder, which also holds window.txt.
        /// </summary>
        readonly string folder;
        readonly WebView2 web = new WebView2();
        /// <summary>
        /// True while the view shows the built-in unreachable page, whose about: or data:
        /// navigations are then allowed.
        /// </summary>
        bool ownPage;
        bool fullscreen;
        bool startFullscreen;
        /// <summary>
        /// State and normal bounds from before fullscreen; SetFullscreen(false) restores them and a
        /// close while fullscreen saves them instead of the screen-sized bounds.
        /// </summary>
        FormWindowState keptState;
        Rectangle keptBounds;
        /// <summary>
        /// Environment.TickCount of the last fullscreen toggle, for the 400 ms debounce in OnKey.
        /// </summary>
        int lastToggle;
        /// <summary>
        /// True while the window acts as launcher; BecomeGame clears it and nothing sets it again.
        /// </summary>
        bool launcher;
        bool shown;
        /// <summary>
        /// Launcher page size in CSS pixels and the share of the working area it may take;
        /// LayoutLauncher turns them into zoom and window bounds.
        /// </summary>
        Size launcherSize = new Size(960, 600);
        float fill = .9f, zoom = 1f;
        bool grabbed;
        /// <summary>
        /// grabX and grabY sum movement since the last post; grabIdle counts consecutive timer
        /// ticks with no mouse button down.
        /// </summary>
        int grabX, grabY, grabIdle;
        /// <summary>
        /// Absolute mode keeps the previous position in grabLastX and grabLastY, since only
        /// differences count as movement.
        /// </summary>
        bool grabAbsolute;
        int grabLastX, grabLastY;
        /// <summary>
        /// Stopwatch timestamp of the last move post, for throttling.
        /// </summary>
        long grabPosted;
        Timer grabTimer;
        Timer launcherDeadline;

        // Self-test state
        bool tested;
        /// <summary>
        /// sawWindowClose records WindowCloseRequested in test mode, closeMessages counts 'close'
        /// messages, pageErrors gathers Runtime.exceptionThrown parameters, and deadline fails the
        /// test after 150 s.
        /// </summary>
        bool sawWindowClose;
        int closeMessages;
        readonly List<string> pageErrors = new List<string>();
        Timer deadline;

        public static void UseLoader(string folder)
        {
            // Sets where the WebView2 loader library is found; it has to run before the first
            // environment is created.
            CoreWebView2Environment.SetLoaderDllFolderPath(folder);
        }

        // The real version, or null when there is no installed runtime
        public static string RuntimeVersion()
        {
            try
            {
                // This call throws WebView2RuntimeNotFoundException when no runtime is installed,
                // which becomes null below.
                return CoreWebView2Environment.GetAvailableBrowserVersionString();
            }
            catch (WebView2RuntimeNotFoundException)
            {
                return null;
            }
        }

        /// <summary>
        /// start is a launcher's "start" word, or null; when given, PlaceAs replaces the remembered
        /// placement. new Uri throws when options.Address is not an absolute address.
        /// </summary>
        public GameWindow(Options options, bool asLauncher, Dictionary<string, object> start)
        {
            this.options = options;
            test = options.SelfTest != null;
            launcher = asLauncher;
            origin = new Uri(options.Address).GetLeftPart(UriPartial.Authority);
            folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ralvalio", "profiles", options.Profile);

            Text = "Ralvalio";
            BackColor = Color.Black;
            using (Stream icon = typeof(GameWindow).Assembly.GetManifestResourceStream("ralvalio.ico"))
            {
                // A missing embedded icon leaves the default form icon.
                if (icon != null)
                {
                    Icon = new Icon(icon);
                }
            }
            web.Dock = DockStyle.Fill;
            // The colour shows only until the first frame arrives
            web.DefaultBackgroundColor = Color.Black;
            // Keys are watched both in the browser control and, through KeyPreview, on the form;
            // OnKey's debounce keeps one press from toggling twice.
            web.KeyDown += OnKey;
            KeyPreview = true;
            KeyDown += OnKey;
            Controls.Add(web);

            // Self-test windows sit off-screen at -30000 with no taskbar button, and
            // ShowWithoutActivation keeps focus elsewhere; a test launcher is borderless like a
            // real one.
            if (test)
            {
                StartPosition = FormStartPosition.Manual;
                ShowInTaskbar = false;
                if (launcher)
                {
                    FormBorderStyle = FormBorderStyle.None;
                }
                Bounds = new Rectangle(-30000, -30000, 1280, 720);
            }
            else if (launcher)
            {
                FormBorderStyle = FormBorderStyle.None;
                StartPosition = FormStartPosition.CenterScreen;
                ClientSize = launcherSize;
                // The launcher stays invisible until its page sends "show" or BecomeGame runs.
                Opacity = 0;
            }
            else if (start != null)
            {
                PlaceAs(start);
            }
            else
            {
                Place();
            }
        }

        /// <summary>
        /// True only in self-test, so a test window never takes focus when shown.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return test; } }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                if (FormBorderStyle == FormBorderStyle.None)
                {
                    // Borderless windows, the launcher and fullscreen, keep the minimise-box style
                    // so the system still lets them be minimised.
                    cp.Style |= 0x00020000; // WS_MINIMIZEBOX
                }
                // Capture software finds the windows by this class name
                if (CaptureClass.Ready) cp.ClassName = CaptureClass.Name;
                return cp;
            }
        }

        /// <summary>
        /// Scale against 96 DPI, e.g. 144 DPI gives 1.5. Where GetDpiForWindow does not exist the
        /// form's DeviceDpi is used, and without that 1.
        /// </summary>
        float ScreenScale()
        {
            try
            {
                uint dpi = GetDpiForWindow(Handle);
                if (dpi > 0)
                {
                    return dpi / 96f;
                }
            }
            catch (EntryPointNotFoundException)
            {
            }
            // Mono's Windows Forms has no DeviceDpi either; its screens count as 96 DPI.
            try { return FormDpi() / 96f; }
            catch (MissingMethodException) { return 1f; }
        }

        // Apart from ScreenScale, so that a runtime without DeviceDpi fails only here.
        [MethodImpl(MethodImplOptions.NoInlining)]
        int FormDpi()
        {
            return DeviceDpi;
        }

        static Size Scaled(Size css, float k)
        {
            // Each dimension is multiplied and rounded: 960x600 at 1.5 gives 1440x900.
            return new Size((int)Math.Round(css.Width * k), (int)Math.Round(css.Height * k));
        }

        /// <summary>
        /// Reads a whole number from a page word, clamped to min..max; a missing, null, NaN or
        /// unconvertible value gives fallback. With range 640..7680, 5000.6 becomes 5001, 100000
        /// becomes 7680, and infinity clamps to its bound.
        /// </summary>
        static int Number(Dictionary<string, object> word, string key, int fallback, int min, int max)
        {
            object value;
            if (!word.TryGetValue(key, out value) || value == null) return fallback;
            double d;
            try { d = Convert.ToDouble(value); }
            catch (Exception) { return fallback; }
            return double.IsNaN(d) ? fallback : (int)Math.Max(min, Math.Min(max, Math.Round(d)));
        }

        static bool Flag(Dictionary<string, object> word, string key, bool fallback)
        {
            object value;
            // Only a real boolean counts; a string "true" or a number gives fallback.
            return word.TryGetValue(key, out value) && value is bool ? (bool)value : fallback;
        }

        /// <summary>
        /// Restores the game window from window.txt: six space-separated fields "x y width height
        /// maximized|normal 0|1", as OnFormClosing writes them. A missing, short or malformed file
        /// leaves the first-run default.
        /// </summary>
        void Place()
        {
            MinimumSize = new Size(640, 480);
            // The first run fills the screen
            Size = new Size(1280, 800);
            WindowState = FormWindowState.Maximized;
            string[] saved;
            try
            {
                // A missing file or folder raises an IOException subclass, caught below.
                saved = File.ReadAllText(Path.Combine(folder, "window.txt")).Trim().Split(' ');
            }
            catch (IOException)
            {
                return;
            }
            int x, y, width, height;
            if (saved.Length != 6 || !int.TryParse(saved[0], out x) || !int.TryParse(saved[1], out y)
                || !int.TryParse(saved[2], out width) || !int.TryParse(saved[3], out height)) return;
            Rectangle wanted = new Rectangle(x, y, width, height);
            // A position that lost its screen - a monitor since removed - fills the
            // primary one instead, which is what a first run does
            bool onScreen = false;
            foreach (Screen screen in Screen.AllScreens)
            {
                Rectangle area = Rectangle.Intersect(screen.WorkingArea, wanted);
                // The saved rectangle must overlap some working area by at least 200x100 pixels; a
                // sliver at a screen edge does not count.
                if (area.Width >= 200 && area.Height >= 100) onScreen = true;
            }
            // A saved size below the 640x480 minimum is refused as well.
            if (!onScreen || width < MinimumSize.Width || height < MinimumSize.Height) return;
            // Normal first, so Bounds sets the normal rectangle that a following maximise keeps to
            // come back to.
            WindowState = FormWindowState.Normal;
            StartPosition = FormStartPosition.Manual;
            Bounds = wanted;
            if (saved[4] == "maximized")
            {
                WindowState = FormWindowState.Maximized;
            }
            // Applied in OnShown, once the window is on a screen.
            startFullscreen = saved[5] == "1";
        }

        // A launcher chose this window, not the remembered one
        void PlaceAs(Dictionary<string, object> start)
        {
            MinimumSize = new Size(640, 480);
            // The window is centred on the working area of the screen under the cursor.
            Rectangle area = Screen.FromPoint(Cursor.Position).WorkingArea;
            // With the word's windowed flag false, this local is true: the window takes two thirds
            // of the working area and opens fullscreen. With the flag true or missing it gets the
            // word's width and height, 1280x720 by default. On a 1920x1040 area the first case
            // gives 1280x693.
            bool windowed = !Flag(start, "windowed", true);
            Size wanted = windowed
                ? new Size(area.Width * 2 / 3, area.Height * 2 / 3)
                : new Size(Number(start, "width", 1280, 640, 7680), Number(start, "height", 720, 480, 4320));
            StartPosition = FormStartPosition.Manual;
            // Client size is capped at the working area; centring uses the outer size, borders
            // included.
            ClientSize = new Size(Math.Min(wanted.Width, area.Width), Math.Min(wanted.Height, area.Height));
            Location = new Point(area.Left + (area.Width - Width) / 2, area.Top + (area.Height - Height) / 2);
            // A window that ends up as wide or tall as the area is maximised, e.g. 1920x1080 asked
            // for on a 1920x1040 area.
            if (Flag(start, "maximized", false) || Width >= area.Width || Height >= area.Height)
            {
                WindowState = FormWindowState.Maximized;
            }
            startFullscreen = windowed;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Fullscreen is applied before Start, which loads the browser.
            if (startFullscreen)
            {
                SetFullscreen(true);
            }
            Start();
        }

        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            // Focus goes to the browser on every activation so keys reach the page.
            web.Focus();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            // The grab and presence end without telling the page, which is closing.
            ReleasePointer(false);
            DiscordPresence.Clear(this);
            // Only the game window's placement is remembered.
            if (test || launcher)
            {
                return;
            }
            // While fullscreen, the window from before it is what is remembered
            Rectangle bounds = fullscreen ? keptBounds : WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
            FormWindowState state = fullscreen ? keptState : WindowState;
            try
            {
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, "window.txt"), string.Join(" ",
                    bounds.X, bounds.Y, bounds.Width, bounds.Height,
                    state == FormWindowState.Maximized ? "maximized" : "normal",
                    fullscreen ? "1" : "0"));
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        protected override void WndProc(ref Message m)
        {
            // The low four bits of a WM_SYSCOMMAND value are masked off before comparing; a zero
            // LParam marks an Alt press with no mnemonic character.
            const int WmSysCommand = 0x0112;
            const int ScKeyMenu = 0xf100;
            const int WmInput = 0x00FF;
            // A lone Alt press must not open the window menu
            if (m.Msg == WmSysCommand && (m.WParam.ToInt64() & 0xfff0) == ScKeyMenu && m.LParam == IntPtr.Zero)
            {
                return;
            }
            // WM_INPUT is read only while grabbed, and every message still reaches the base
            // handler.
            if (m.Msg == WmInput && grabbed)
            {
                OnRawMouse(m.LParam);
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// Before Start has created the core, messages are dropped.
        /// </summary>
        void Post(string json)
        {
            if (web.CoreWebView2 != null)
            {
                web.CoreWebView2.PostWebMessageAsJson(json);
            }
        }

        /// <summary>
        /// Starts a grab at the page's request: raw input supplies mouse deltas and the cursor is
        /// clipped to the 1x1 rectangle where it stands, so it cannot wander. Only the active game
        /// window outside self-test grabs, and a repeated request is ignored.
        /// </summary>
        void GrabPointer()
        {
            if (grabbed || launcher || test || Form.ActiveForm != this)
            {
                return;
            }
            // Generic desktop mouse, delivered even when the window is not in the foreground
            RawDevice[] mouse = { new RawDevice { UsagePage = 1, Usage = 2, Flags = 0x100 /* RIDEV_INPUTSINK */, Target = Handle } };
            // If registration fails the page is told at once that the pointer is released.
            if (!RegisterRawInputDevices(mouse, 1, (uint)Marshal.SizeOf(typeof(RawDevice))))
            {
                Post("{\"pointer\":\"released\"}");
                return;
            }
            grabbed = true;
            grabX = grabY = grabIdle = 0;
            grabAbsolute = false;
            // Starting the timestamp now makes the first post wait the throttle interval.
            grabPosted = Stopwatch.GetTimestamp();
            Cursor.Clip = new Rectangle(Cursor.Position, new Size(1, 1));
            // The timer is created once and reused across grabs.
            if (grabTimer == null)
            {
                grabTimer = new Timer { Interval = 15 };
                grabTimer.Tick += delegate { OnGrabTick(); };
            }
            grabTimer.Start();
        }

        /// <summary>
        /// Ends a grab: stops the timer, drops the raw mouse registration and frees the cursor.
        /// tell is true when the grab ends by itself, through deactivation or released buttons, so
        /// the page learns of it.
        /// </summary>
        void ReleasePointer(bool tell)
        {
            if (!grabbed)
            {
                return;
            }
            grabbed = false;
            grabTimer.Stop();
            // Removal takes a zero target.
            RawDevice[] mouse = { new RawDevice { UsagePage = 1, Usage = 2, Flags = 0x1 /* RIDEV_REMOVE */, Target = IntPtr.Zero } };
            RegisterRawInputDevices(mouse, 1, (uint)Marshal.SizeOf(typeof(RawDevice)));
            Cursor.Clip = Rectangle.Empty;
            if (tell)
            {
                Post("{\"pointer\":\"released\"}");
            }
        }

        void OnRawMouse(IntPtr input)
        {
            RawInput raw;
            uint size = (uint)Marshal.SizeOf(typeof(RawInput));
            // uint.MaxValue means the read failed, and the packet is dropped.
            if (GetRawInputData(input, 0x10000003 /* RID_INPUT */, out raw, ref size,
                    (uint)Marshal.SizeOf(typeof(RawHeader))) == uint.MaxValue)
            {
                return;
            }
            if (raw.Header.Type != 0 /* RIM_TYPEMOUSE */)
            {
                return;
            }
            // MOUSE_MOVE_ABSOLUTE: remote-desktop deliveries carry positions, not deltas
            if ((raw.Mouse.Flags & 0x1) != 0)
            {
                // The first absolute packet only records a baseline and adds no movement.
                if (grabAbsolute)
                {
                    // Only the change between consecutive positions is movement, scaled
                    // from the 0..65535 range to the virtual screen
                    Rectangle virtualScreen = SystemInformation.VirtualScreen;
                    // A change of 655 units across a 1920-pixel virtual screen gives 655 * 1920 /
                    // 65535, about 19.2, so 19 pixels.
                    grabX += (int)Math.Round((raw.Mouse.LastX - grabLastX) * virtualScreen.Width / 65535.0);
                    grabY += (int)Math.Round((raw.Mouse.LastY - grabLastY) * virtualScreen.Height / 65535.0);
                }
                grabAbsolute = true;
                grabLastX = raw.Mouse.LastX;
                grabLastY = raw.Mouse.LastY;
            }
            else
            {
                grabX += raw.Mouse.LastX;
                grabY += raw.Mouse.LastY;
            }
            // Stopwatch.Frequency / 250 is 4 ms, so raw input posts at most about 250 times a
            // second; movement between posts waits for the next packet or the timer.
            if (Stopwatch.GetTimestamp() - grabPosted >= Stopwatch.Frequency / 250)
            {
                PostGrabbed();
            }
        }

        /// <summary>
        /// Sends the summed movement with invariant digits, then zeroes it; the timestamp is
        /// renewed even when nothing moved.
        /// </summary>
        void PostGrabbed()
        {
            grabPosted = Stopwatch.GetTimestamp();
            if (grabX == 0 && grabY == 0) return;
            Post("{\"pointer\":\"move\",\"dx\":" + grabX.ToString(CultureInfo.InvariantCulture) +
                ",\"dy\":" + grabY.ToString(CultureInfo.InvariantCulture) + "}");
            grabX = grabY = 0;
        }

        void OnGrabTick()
        {
            if (!grabbed) return;
            PostGrabbed();
            // The grab lasts only while a mouse button is held and the window is active
            bool button = GetAsyncKeyState(0x01) < 0 || GetAsyncKeyState(0x02) < 0 || GetAsyncKeyState(0x04) < 0;
            grabIdle = button ? 0 : grabIdle + 1;
            // Three consecutive ticks with no button, nominally 45 ms, or losing activation ends
            // the grab.
            if (Form.ActiveForm != this || grabIdle >= 3)
            {
                ReleasePointer(true);
            }
        }

        protected override void OnDeactivate(EventArgs e)
        {
            base.OnDeactivate(e);
            ReleasePointer(true);
        }

        void OnKey(object sender, KeyEventArgs e)
        {
            // F11 or Alt+Enter toggle fullscreen in the game window only; the key is marked
            // handled so the page does not act on it too.
            if (launcher) return;
            bool alt = (ModifierKeys & Keys.Alt) != 0;
            if (e.KeyCode != Keys.F11 && !(e.KeyCode == Keys.Return && alt))
            {
                return;
            }
            e.Handled = true;
            e.SuppressKeyPress = true;
            int now = Environment.TickCount;
            // A press within 400 ms of the last toggle is swallowed; int subtraction keeps this
            // right across TickCount wrap-around.
            if (now - lastToggle < 400) return;
            lastToggle = now;
            SetFullscreen(!fullscreen);
        }

        void SetFullscreen(bool on)
        {
            // Asking for the current state, or a launcher asking, does nothing.
            if (on == fullscreen || launcher) return;
            fullscreen = on;
            if (on)
            {
                keptState = WindowState;
                // RestoreBounds is used when maximised, so the normal size survives the round
                // trip.
                keptBounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
                // The whole display, not the working area: the taskbar hides with it
                Rectangle full = Screen.FromControl(this).Bounds;
                // Border off and Normal state come before covering the display, since a maximised
                // window would not take these bounds as its size.
                FormBorderStyle = FormBorderStyle.None;
                WindowState = FormWindowState.Normal;
                Bounds = full;
            }
            else
            {
                // Bounds are set while still Normal and the kept state is applied last, so a
                // maximised window keeps keptBounds as its restore size.
                FormBorderStyle = FormBorderStyle.Sizable;
                Bounds = keptBounds;
                WindowState = keptState;
            }
        }

        /// <summary>
        /// True for an absolute address whose scheme, host and port equal origin, ignoring case;
        /// relative or malformed addresses give false, and http differs from https.
        /// </summary>
        bool IsGame(string address)
        {
            Uri uri;
            return Uri.TryCreate(address, UriKind.Absolute, out uri) && string.Equals(
                uri.GetLeftPart(UriPartial.Authority), origin, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// async void: each await resumes on the UI thread, and any exception, a missing runtime
        /// included, reaches the catch, which sets exit code 1 and closes.
        /// </summary>
        async void Start()
        {
            try
            {
                Directory.CreateDirectory(folder);
                // A null browser folder uses the installed runtime; user data lives in the profile
                // folder, so cookies and cache are per profile.
                CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(
                    null, folder, new CoreWebView2EnvironmentOptions(BrowserArguments));
                await web.EnsureCoreWebView2Async(environment);
                CoreWebView2 core = web.CoreWebView2;
                // LayoutLauncher later changes this zoom for the launcher page.
                web.ZoomFactor = 1;

                CoreWebView2Settings settings = core.Settings;
                // Browser shortcuts, menus, dev tools and zoom or swipe gestures are off; with the
                // built-in error page off, failed loads reach NavigationCompleted instead.
                settings.AreBrowserAcceleratorKeysEnabled = false;
                settings.AreDefaultContextMenusEnabled = false;
                settings.AreDevToolsEnabled = false;
                settings.IsStatusBarEnabled = false;
                settings.IsZoomControlEnabled = false;
                settings.IsPinchZoomEnabled = false;
                settings.IsSwipeNavigationEnabled = false;
                settings.IsBuiltInErrorPageEnabled = false;

                // Registered before the first Navigate, so every document gets it.
                await core.AddScriptToExecuteOnDocumentCreatedAsync(CloseScript);

                core.NavigationStarting += delegate(object s, CoreWebView2NavigationStartingEventArgs e)
                {
                    // Every navigation first ends a grab and clears presence. Game addresses stay,
                    // about: and data: pass only while the own page is shown, and everything else
                    // is cancelled and opened outside.
                    ReleasePointer(false);
                    DiscordPresence.Clear(this);
                    if (IsGame(e.Uri))
                    {
                        ownPage = false;
                        return;
                    }
                    if (ownPage && (e.Uri.StartsWith("about:", StringComparison.Ordinal) ||
                        e.Uri.StartsWith("data:", StringComparison.Ordinal)))
                    {
                        return;
                    }
                    e.Cancel = true;
                    Program.OpenOutside(e.Uri);
                };

                core.NewWindowRequested += delegate(object s, CoreWebView2NewWindowRequestedEventArgs e)
                {
                    // Anything that asks for a window - a download, a popup - leaves for
                    // the real browser
                    e.Handled = true;
                    Program.OpenOutside(e.Uri);
                };

                core.PermissionRequested += delegate(object s, CoreWebView2PermissionRequestedEventArgs e)
                {
                    // Other origins are denied; on the game origin microphone and clipboard
                    // reading are allowed, and other kinds keep the state they arrived with.
                    if (!IsGame(e.Uri))
                    {
                        e.State = CoreWebView2PermissionState.Deny;
                        return;
                    }
                    if (e.PermissionKind == CoreWebView2PermissionKind.Microphone ||
                        e.PermissionKind == CoreWebView2PermissionKind.ClipboardRead)
                    {
                        e.State = CoreWebView2PermissionState.Allow;
                    }
                };

                core.WebMessageReceived += delegate(object s, CoreWebView2WebMessageReceivedEventArgs e)
                {
                    // Only game-origin messages count: 'close' closes the window or, in test, is
                    // counted; text starting with "{" goes to OnPageWord; anything else is
                    // ignored.
                    if (!IsGame(e.Source))
                    {
                        return;
                    }
                    string word;
                    try
                    {
                        word = e.TryGetWebMessageAsString();
                    }
                    catch (ArgumentException)
                    {
                        return; // not a plain string; ignored
                    }
                    if (word == "close")
                    {
                        if (test) closeMessages++; else Close();
                        return;
                    }
                    if (word.StartsWith("{", StringComparison.Ordinal))
                    {
                        OnPageWord(word);
                    }
                };

                core.WindowCloseRequested += delegate
                {
                    // The browser's own close request also closes the window, or in test is only
                    // recorded.
                    if (test) sawWindowClose = true; else Close();
                };

                core.ContainsFullScreenElementChanged += delegate
                {
                    // The page's fullscreen element, through the Fullscreen API, drives the
                    // window's fullscreen both ways.
                    SetFullscreen(core.ContainsFullScreenElement);
                };

                core.ProcessFailed += delegate(object s, CoreWebView2ProcessFailedEventArgs e)
                {
                    // A renderer that exited is reloaded; other failure kinds are left alone.
                    if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited)
                    {
                        core.Reload();
                    }
                };

                core.NavigationCompleted += delegate(object s, CoreWebView2NavigationCompletedEventArgs e)
                {
                    // Completions of the own page are ignored; the first success in test starts
                    // the self-test once, and failures are handled per mode below.
                    if (ownPage)
                    {
                        return;
                    }
                    if (e.IsSuccess)
                    {
                        if (test && !tested)
                        {
                            tested = true;
                            RunSelfTest();
                        }
                        return;
                    }
                    if (e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled)
                    {
                        return; // cancelled: an address outside the game
                    }
                    if (launcher)
                    {
                        // A launcher whose page cannot load falls back to being the game window.
                        BecomeGame();
                        return;
                    }
                    if (test)
                    {
                        EndSelfTest(false, "navigation: " + e.WebErrorStatus);
                        return;
                    }
                    ShowUnreachable();
                };

                if (test)
                {
                    // Script errors are collected from the engine for the report
                    await core.CallDevToolsProtocolMethodAsync("Runtime.enable", "{}");
                    core.GetDevToolsProtocolEventReceiver("Runtime.exceptionThrown").DevToolsProtocolEventReceived +=
                        delegate(object s, CoreWebView2DevToolsProtocolEventReceivedEventArgs e)
                        {
                            pageErrors.Add(e.ParameterObjectAsJson);
                        };
                    deadline = new Timer { Interval = 150000 };
                    deadline.Tick += delegate { EndSelfTest(false, "timed out"); };
                    deadline.Start();
                }

                if (launcher)
                {
                    // A launcher page that does not show itself in time gives way to the game
                    launcherDeadline = new Timer { Interval = LauncherWait };
                    launcherDeadline.Tick += delegate
                    {
                        launcherDeadline.Stop();
                        if (launcher && !shown) BecomeGame();
                    };
                    launcherDeadline.Start();
                    core.Navigate(origin + LauncherPath);
                }
                else
                {
                    core.Navigate(options.Address);
                }
                web.Focus();
            }
            catch (Exception e)
            {
                // The exit code is set before the failure is shown with the runtime's message.
                Program.ExitCode = 1;
                Program.Fail(options, 1, Texts.Get("START_FAILED", e.Message));
                Close();
            }
        }

        /// <summary>
        /// Parses a JSON object from the page; the first known key among pointer, discord and
        /// launcher decides, and other shapes are ignored. An array or broken text throws and is
        /// dropped, and "null" gives a null word.
        /// </summary>
        void OnPageWord(string json)
        {
            Dictionary<string, object> word;
            try
            {
                word = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
            }
            catch (Exception)
            {
                return; // the message source is checked; only the shape can be wrong
            }
            if (word == null)
            {
                return;
            }
            object value;
            if (word.TryGetValue("pointer", out value))
            {
                // value as string makes non-string values match neither case.
                if (value as string == "grab")
                {
                    GrabPointer();
                }
                else if (value as string == "release")
                {
                    ReleasePointer(false);
                }
                return;
            }
            if (word.TryGetValue("discord", out value))
            {
                // Presence is set only by the game window; the value goes on as parsed.
                if (!launcher) DiscordPresence.Set(this, value);
                return;
            }
            if (!word.TryGetValue("launcher", out value) || !launcher)
            {
                return;
            }
            // From here the wording is the launcher's alone: on the game's own address the
            // very same message has no business opening a window or starting an installation
            switch (value as string)
            {
                case "show":
                    // E.g. width 960, height 600, fill 90 give a 960x600 page filling at most 0.9
                    // of the area; out-of-range values clamp, so fill 5 becomes 20%.
                    launcherSize = new Size(Number(word, "width", 960, 320, 3840),
                        Number(word, "height", 600, 240, 2160));
                    fill = Number(word, "fill", 90, 20, 100) / 100f;
                    shown = true;
                    LayoutLauncher();
                    if (!test)
                    {
                        Opacity = 1;
                        Activate();
                    }
                    web.Focus();
                    break;
                case "drag":
                    if (!test)
                    {
                        // Releasing capture and sending WM_NCLBUTTONDOWN with HTCAPTION starts the
                        // system's window move as if the title bar were held.
                        ReleaseCapture();
                        SendMessage(Handle, 0xA1 /* WM_NCLBUTTONDOWN */, (IntPtr)2 /* HTCAPTION */, IntPtr.Zero);
                    }
                    break;
                case "minimize":
                    if (!test)
                    {
                        WindowState = FormWindowState.Minimized;
                    }
                    break;
                case "start":
                    // Opens a game window placed by PlaceAs from this word's width, height,
                    // windowed and maximized; the launcher stays open.
                    Program.Open(new GameWindow(options, false, word));
                    break;
                case "update":
                    object url, sha;
                    // A url or sha256 that is not a string is passed as null.
                    Updater.Start(this, word.TryGetValue("url", out url) ? url as string : null,
                        word.TryGetValue("sha256", out sha) ? sha as string : null,
                        options.Address, Post);
                    break;
                case "restart":
                {
                    // E.g. width 1600, height 900, windowed true, maximized false give "
                    // --start=1600x900,1,0", clamped like PlaceAs. A true result from
                    // Updater.Restart closes this window; otherwise the page is told the start
                    // failed.
                    string next = " --start=" + Number(word, "width", 1280, 640, 7680) + "x"
                        + Number(word, "height", 720, 480, 4320) + ","
                        + (Flag(word, "windowed", true) ? 1 : 0) + "," + (Flag(word, "maximized", false) ? 1 : 0);
                    if (!test && Updater.Restart(options.Profile, next))
                    {
                        Close();
                    }
                    else if (!test)
                    {
                        Post("{\"update\":\"failed\",\"reason\":\"start\"}");
                    }
                    break;
                }
            }
        }

        // Fitted to the working area, capped at 100%, and centred on it
        void LayoutLauncher()
        {
            // Zoom lets the page fill at most fill of the area without exceeding 100%. With a
            // 1920x1040 area, fill 0.9, a 960x600 page and scale 2: 1728/1920 is 0.9 and 936/1200
            // is 0.78, so zoom 0.78 and the window is 1498x936.
            float scale = ScreenScale();
            Rectangle area = Screen.FromControl(this).WorkingArea;
            // Off-screen test windows are laid out against an area starting at -30000.
            if (test)
            {
                // The self-test keeps the window off-screen
                area.Location = new Point(-30000, -30000);
            }
            zoom = Math.Min(1f, Math.Min(area.Width * fill / (launcherSize.Width * scale),
                area.Height * fill / (launcherSize.Height * scale)));
            if (web.CoreWebView2 != null) web.ZoomFactor = zoom;
            Size outer = Scaled(launcherSize, scale * zoom);
            Bounds = new Rectangle(area.Left + (area.Width - outer.Width) / 2,
                area.Top + (area.Height - outer.Height) / 2, outer.Width, outer.Height);
        }

        /// <summary>
        /// Turns the launcher into the game window in place: placement from window.txt, saved
        /// fullscreen, made visible, then the game address. A second call does nothing.
        /// </summary>
        void BecomeGame()
        {
            if (!launcher)
            {
                return;
            }
            launcher = false;
            if (launcherDeadline != null) launcherDeadline.Stop();
            zoom = 1;
            if (web.CoreWebView2 != null) web.ZoomFactor = 1;
            if (!test)
            {
                FormBorderStyle = FormBorderStyle.Sizable;
                Place();
                if (startFullscreen)
                {
                    SetFullscreen(true);
                }
                Opacity = 1;
                Activate();
            }
            if (web.CoreWebView2 != null) web.CoreWebView2.Navigate(options.Address);
            web.Focus();
        }

        void ShowUnreachable()
        {
            // Set before navigating so NavigationStarting lets the string's navigation through and
            // NavigationCompleted ignores it; the retry link points at the game address, which
            // clears it again.
            ownPage = true;
            web.CoreWebView2.NavigateToString(string.Format(UnreachablePage,
                WebUtility.HtmlEncode(Texts.Get("UNREACHABLE_TITLE")),
                WebUtility.HtmlEncode(Texts.Get("UNREACHABLE_TEXT")),
                WebUtility.HtmlEncode(options.Address),
                WebUtility.HtmlEncode(Texts.Get("UNREACHABLE_RETRY"))));
        }

        async Task Shot(CoreWebView2 core, string suffix)
        {
            // The extension is replaced, so a setting of shot.png with suffix -launcher writes
            // shot-launcher.png.
            if (options.Shot == null) return;
            // The setting names the page's file
            using (FileStream file = File.Create(Path.ChangeExtension(options.Shot, null) + suffix + ".png"))
            {
                await core.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, file);
            }
        }

        /// <summary>
        /// The launcher branch checks that the page showed at its size and, given an update source,
        /// runs an update before pressing start; the game branch waits for a canvas, probes the
        /// page and counts both ways of closing. Every path ends in EndSelfTest except the
        /// launcher's, which stops its deadline and leaves the new game window to test itself.
        /// </summary>
        async void RunSelfTest()
        {
            try
            {
                CoreWebView2 core = web.CoreWebView2;
                JavaScriptSerializer json = new JavaScriptSerializer();
                if (launcher)
                {
                    // The launcher's own report: that it reaches its page and shows it at
                    // the size it asked for, and that the update exchange runs against what
                    // is published
                    for (int i = 0; i < 40 && !shown; i++) await Task.Delay(250);
                    await Task.Delay(1500);
                    Program.Report["launcher"] = new Dictionary<string, object>
                    {
                        { "shown", shown },
                        { "size", new int[] { launcherSize.Width, launcherSize.Height } },
                        { "fill", fill },
                        { "zoom", zoom },
                        { "window", new int[] { Left, Top, Width, Height } },
                        { "view", json.DeserializeObject(await core.ExecuteScriptAsync(
                            "[innerWidth, innerHeight, devicePixelRatio]")) },
                        { "errors", pageErrors },
                    };
                    await Shot(core, "-launcher");
                    if (!shown)
                    {
                        EndSelfTest(false, "the launcher did not show");
                        return;
                    }
                    if (options.UpdateFrom != null)
                    {
                        // Through the launcher's own word, aimed at the address the test was given
                        await core.ExecuteScriptAsync("window.chrome.webview.postMessage(JSON.stringify(" +
                            "{ launcher: 'update', url: " + json.Serialize(options.UpdateFrom) +
                            ", sha256: " + json.Serialize(options.UpdateSha) + " }))");
                        // Up to 120 polls of 250 ms, 30 s, while the updater stays idle.
                        for (int i = 0; i < 120 && Updater.State == "idle"; i++) await Task.Delay(250);
                        Program.Report["update"] = Updater.State;
                        Program.Report["updatedSize"] = File.Exists(Application.ExecutablePath)
                            ? new FileInfo(Application.ExecutablePath).Length : -1L;
                        Program.Report["oldKept"] = File.Exists(Updater.OldPath);
                    }
                    // The start button hands over to a game window
                    await core.ExecuteScriptAsync("document.getElementById('start').click()");
                    await Task.Delay(1500);
                    // Records whether this window is still open and still a launcher after start.
                    Program.Report["launcherStays"] = !IsDisposed && launcher;
                    if (deadline != null) deadline.Stop();
                    return;
                }
                // The game paints after the page does; the canvas is its first proof of life
                bool canvas = false;
                // Up to 80 polls of 500 ms, about 40 s, for a canvas.
                for (int i = 0; i < 80 && !canvas; i++)
                {
                    canvas = json.Deserialize<int>(await core.ExecuteScriptAsync(
                        "document.querySelectorAll('canvas').length")) > 0;
                    if (!canvas) await Task.Delay(500);
                }
                // Let the autoplay and the startup sound settle before sampling anything
                await Task.Delay(LauncherWait);
                // The probe's string comes back JSON-encoded, so it is decoded to text and then to
                // an object.
                string result = json.Deserialize<string>(await core.ExecuteScriptAsync(Probe));
                Program.Report["page"] = json.DeserializeObject(result);
                await Shot(core, "");

                // Both ways of closing are counted rather than closing the window
                await core.ExecuteScriptAsync("window.chrome.webview.postMessage('close')");
                await Task.Delay(500);
                bool closeMessage = closeMessages == 1;
                await core.ExecuteScriptAsync("history.pushState(null, ''); window.close()");
                await Task.Delay(1000);

                Program.Report["runtime"] = core.Environment.BrowserVersionString;
                Program.Report["closeMessage"] = closeMessage;
                Program.Report["windowClose"] = closeMessages == 2 || sawWindowClose;
                Program.Report["pageErrors"] = pageErrors;
                Program.Report["discord"] = DiscordPresence.State;
                Program.Report["windows"] = Program.OpenWindows;
                // Passing needs a canvas and both close messages; WindowCloseRequested alone shows
                // in the report but does not pass.
                EndSelfTest(canvas && closeMessage && closeMessages == 2, null);
            }
            catch (Exception e)
            {
                EndSelfTest(false, e.ToString());
            }
        }

        /// <summary>
        /// Writes the report, sets exit code 0 or 1 and exits the application; the deadline,
        /// failures and the finished test all end here.
        /// </summary>
        void EndSelfTest(bool ok, string error)
        {
            if (deadline != null) deadline.Stop();
            Program.Report["ok"] = ok;
            if (error != null) Program.Report["error"] = error;
            Program.WriteReport(options.SelfTest, Program.Report);
            Program.ExitCode = ok ? 0 : 1;
            Application.Exit();
        }
    }
}
