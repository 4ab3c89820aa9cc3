// Stand-in for Microsoft.Web.WebView2.WinForms.WebView2 (see WebView2.csproj): shows its chromium
// page as screencast frames scaled to the control, and hands the mouse and the keys to the page.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        double zoom = 1;
        Image frame;
        int buttons;

        public WebView2()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer
                | ControlStyles.Selectable, true);
            DefaultBackgroundColor = Color.White;
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        // Shows until the page's first frame.
        public Color DefaultBackgroundColor { get; set; }

        public double ZoomFactor
        {
            get { return zoom; }
            set
            {
                zoom = value;
                if (CoreWebView2 != null) CoreWebView2.View(ClientSize, zoom);
            }
        }

        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            // A later call returns here whatever environment it is given, while the WinForms
            // WebView2 throws ArgumentException when a later call passes an environment different
            // from the first.
            if (CoreWebView2 != null) return;
            CoreWebView2 page = await CoreWebView2.Open(environment, ClientSize, zoom);
            if (IsDisposed)
            {
                page.Close();
                return;
            }
            page.Frame += delegate(byte[] jpeg)
            {
                try
                {
                    // Copied into a Bitmap: Mono draws a JPEG that still reads from its stream as nothing.
                    BeginInvoke((Action)delegate
                    {
                        if (frame != null) frame.Dispose();
                        using (var image = Image.FromStream(new MemoryStream(jpeg))) frame = new Bitmap(image);

                        Invalidate();
                    });
                }
                catch (InvalidOperationException)
                {
                    // the control has gone
                }
            };
            CoreWebView2 = page;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (frame == null)
            {
                using (var brush = new SolidBrush(DefaultBackgroundColor)) e.Graphics.FillRectangle(brush, ClientRectangle);
                return;
            }
            e.Graphics.DrawImage(frame, ClientRectangle);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            if (CoreWebView2 != null) CoreWebView2.View(ClientSize, zoom);
        }

        protected override bool IsInputKey(Keys keyData)
        {
            return true;
        }

        void Mouse(string type, MouseEventArgs e, string button)
        {
            if (CoreWebView2 == null) return;
            CoreWebView2.Input("Input.dispatchMouseEvent", new Dictionary<string, object>
            {
                { "type", type }, { "x", e.X / zoom }, { "y", e.Y / zoom }, { "button", button }, { "buttons", buttons },
                { "clickCount", type == "mouseMoved" ? 0 : Math.Max(1, e.Clicks) }, { "modifiers", Modifiers() },
                { "deltaX", 0 }, { "deltaY", -e.Delta },
            });
        }

        static string Button(MouseButtons button)
        {
            return button == MouseButtons.Left ? "left" : button == MouseButtons.Right ? "right"
                : button == MouseButtons.Middle ? "middle" : "none";
        }

        static int Bit(MouseButtons button)
        {
            return button == MouseButtons.Left ? 1 : button == MouseButtons.Right ? 2 : button == MouseButtons.Middle ? 4 : 0;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            Focus();
            buttons |= Bit(e.Button);
            Mouse("mousePressed", e, Button(e.Button));
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            buttons &= ~Bit(e.Button);
            Mouse("mouseReleased", e, Button(e.Button));
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            Mouse("mouseMoved", e, "none");
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            Mouse("mouseWheel", e, "none");
        }

        static int Modifiers()
        {
            Keys keys = ModifierKeys;
            return ((keys & Keys.Alt) != 0 ? 1 : 0) | ((keys & Keys.Control) != 0 ? 2 : 0) | ((keys & Keys.Shift) != 0 ? 8 : 0);
        }

        void Key(string type, KeyEventArgs e)
        {
            if (CoreWebView2 == null) return;
            int code = (int)e.KeyCode;
            // The page sees the key's name for keys that type nothing; typed text comes as a char.
            string key = e.KeyCode == Keys.Return ? "Enter" : e.KeyCode == Keys.Back ? "Backspace"
                : e.KeyCode == Keys.Left ? "ArrowLeft" : e.KeyCode == Keys.Right ? "ArrowRight"
                : e.KeyCode == Keys.Up ? "ArrowUp" : e.KeyCode == Keys.Down ? "ArrowDown"
                : e.KeyCode == Keys.Escape ? "Escape" : e.KeyCode.ToString();
            CoreWebView2.Input("Input.dispatchKeyEvent", new Dictionary<string, object>
            {
                { "type", type }, { "windowsVirtualKeyCode", code }, { "nativeVirtualKeyCode", code }, { "key", key },
                { "modifiers", Modifiers() },
            });
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (!e.Handled) Key("rawKeyDown", e);
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            base.OnKeyUp(e);
            if (!e.Handled) Key("keyUp", e);
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            base.OnKeyPress(e);
            if (e.Handled || CoreWebView2 == null || e.KeyChar < ' ') return;
            CoreWebView2.Input("Input.dispatchKeyEvent", new Dictionary<string, object>
            {
                { "type", "char" }, { "text", e.KeyChar.ToString() }, { "key", e.KeyChar.ToString() },
            });
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && CoreWebView2 != null) CoreWebView2.Close();
            base.Dispose(disposing);
        }
    }
}
