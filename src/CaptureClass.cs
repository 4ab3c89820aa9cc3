/*
 * Registers a Win32 window class under a fixed name once per process, reports whether that class
 * exists, and reads back the class name of any window handle. Registration runs in the static
 * initializer the first time any member is touched, so calling either Ready or Of triggers it.
 * After that, Ready only returns the cached result.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Ralvalio
{
    // A window class of our own, so our Win32 frames are findable by their
    // name alone (the title has the video's name in it, which changes).
    //
    // It paints nothing of its own: the window procedure is DefWindowProc and the
    // background is the null brush.
    internal static class CaptureClass
    {
        /// <summary>
        /// Windows are created under this class name, and it is what Of returns for them.
        /// </summary>
        public const string Name = "Ralvalio_Chrome_Window";

        private const uint CS_DBLCLKS = 0x0008;
        /// <summary>
        /// CS_DBLCLKS lets windows of the class receive double-click messages, and CS_GLOBALCLASS
        /// registers an application-global class usable by any module in the process.
        /// </summary>
        private const uint CS_GLOBALCLASS = 0x4000;
        private const int NULL_BRUSH = 5;

        /// <summary>
        /// Computed once by the type initializer and never retried, so a failed registration leaves
        /// Ready false for the rest of the process.
        /// </summary>
        private static readonly bool ready = Register();

        public static bool Ready { get { return ready; } }

        /// <summary>
        /// Mirrors WNDCLASSEXW field for field. Size must hold this struct's marshalled size, and
        /// ClassName is a raw pointer to an unmanaged string.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct WindowClassEx
        {
            public uint Size;
            public uint Style;
            public IntPtr WindowProc;
            public int ClassExtra;
            public int WindowExtra;
            public IntPtr Instance;
            public IntPtr Icon;
            public IntPtr Cursor;
            public IntPtr Background;
            public IntPtr MenuName;
            public IntPtr ClassName;
            public IntPtr SmallIcon;
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern ushort RegisterClassExW(ref WindowClassEx windowClass);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool GetClassInfoExW(IntPtr instance, string name, ref WindowClassEx found);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassNameW(IntPtr window, StringBuilder name, int size);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr GetModuleHandleW(string name);

        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, ExactSpelling = true)]
        private static extern IntPtr GetProcAddress(IntPtr module, string name);

        [DllImport("gdi32.dll")]
        private static extern IntPtr GetStockObject(int kind);

        /// <summary>
        /// Gives the window's class name, or null when the call fails. Longer names are cut to the
        /// 256-character buffer.
        /// </summary>
        public static string Of(IntPtr window)
        {
            var name = new StringBuilder(256);
            return GetClassNameW(window, name, name.Capacity) > 0 ? name.ToString() : null;
        }

        private static bool Register()
        {
            try
            {
                // The procedure pointer comes straight from user32 rather than from a managed
                // delegate, so no delegate has to be kept alive for the class's lifetime.
                var windowProc = GetProcAddress(GetModuleHandleW("user32.dll"), "DefWindowProcW");
                if (windowProc == IntPtr.Zero) return false;

                // An unmanaged copy of the name, freed in the finally once RegisterClassExW has
                // returned.
                var className = Marshal.StringToHGlobalUni(Name);
                try
                {
                    var windowClass = new WindowClassEx
                    {
                        Size = (uint)Marshal.SizeOf(typeof(WindowClassEx)),
                        Style = CS_DBLCLKS | CS_GLOBALCLASS,
                        WindowProc = windowProc,
                        Instance = GetModuleHandleW(null),
                        Background = GetStockObject(NULL_BRUSH),
                        ClassName = className,
                    };

                    // Zero means failure, which includes a class of this name already being
                    // registered, so Register then returns false.
                    if (RegisterClassExW(ref windowClass) == 0) return false;
                }
                finally { Marshal.FreeHGlobal(className); }

                // Confirmed by looking the class up again by its name.
                var existing = new WindowClassEx { Size = (uint)Marshal.SizeOf(typeof(WindowClassEx)) };
                return GetClassInfoExW(IntPtr.Zero, Name, ref existing);
            }
            catch (Exception)
            {
                // Any marshalling or loading exception is reported the same way as a refused
                // registration.
                return false;
            }
        }
    }
}
