// Stand-in for Microsoft.Web.WebView2.Core (see WebView2.csproj): the environment and the types
// that its users touch, with only the members that Ralvalio calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException(string message) : base(message) { }
    }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null)
        {
            AdditionalBrowserArguments = additionalBrowserArguments;
        }

        public string AdditionalBrowserArguments { get; set; }
    }

    public class CoreWebView2Environment
    {
        internal Chromium Chromium;

        public string BrowserVersionString { get; private set; }

        // Chromium needs no native loader, so its folder is not used.
        public static void SetLoaderDllFolderPath(string folderPath)
        {
        }

        // The version of the chromium in WEBVIEW2_BROWSER_EXECUTABLE_FOLDER, else in /usr/bin.
        public static string GetAvailableBrowserVersionString(string browserExecutableFolder = null)
        {
            return Chromium.Version(Chromium.Executable(browserExecutableFolder));
        }

        public static async Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null,
            string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            string executable = Chromium.Executable(browserExecutableFolder);
            // With no user data folder, this stub uses a WebView2 folder in the temporary
            // directory. WebView2 instead creates a folder named after the host executable, next
            // to that executable.
            return new CoreWebView2Environment
            {
                BrowserVersionString = await Task.Run(() => Chromium.Version(executable)),
                Chromium = await Chromium.For(executable,
                    userDataFolder ?? Path.Combine(Path.GetTempPath(), "WebView2"),
                    options == null ? "" : options.AdditionalBrowserArguments)
            };
        }
    }

    /// <summary>
    /// Every setting here starts false and nothing in this stub reads it, so setting one changes no
    /// behaviour. In WebView2 all of these default to true and take effect.
    /// </summary>
    public class CoreWebView2Settings
    {
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool IsPinchZoomEnabled { get; set; }
        public bool IsSwipeNavigationEnabled { get; set; }
        public bool IsBuiltInErrorPageEnabled { get; set; }
    }

    /// <summary>
    /// These enums hold only a few of WebView2's members.
    /// </summary>
    public enum CoreWebView2WebErrorStatus { Unknown, CannotConnect, HostNameNotResolved, OperationCanceled }

    public enum CoreWebView2PermissionKind { UnknownPermission, Microphone, Camera, ClipboardRead }

    public enum CoreWebView2PermissionState { Default, Allow, Deny }

    public enum CoreWebView2ProcessFailedKind { RenderProcessExited }

    /// <summary>
    /// Only Png is offered here, while WebView2 also offers Jpeg.
    /// </summary>
    public enum CoreWebView2CapturePreviewImageFormat { Png }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
        public string Uri { get; private set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool success, CoreWebView2WebErrorStatus status)
        {
            IsSuccess = success;
            WebErrorStatus = status;
        }

        public bool IsSuccess { get; private set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; private set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri) { Uri = uri; }
        public string Uri { get; private set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        internal CoreWebView2PermissionRequestedEventArgs(string uri, CoreWebView2PermissionKind kind)
        {
            Uri = uri;
            PermissionKind = kind;
        }

        public string Uri { get; private set; }
        public CoreWebView2PermissionKind PermissionKind { get; private set; }
        public CoreWebView2PermissionState State { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string source, string json)
        {
            Source = source;
            WebMessageAsJson = json;
        }

        public string Source { get; private set; }
        public string WebMessageAsJson { get; private set; }

        public string TryGetWebMessageAsString()
        {
            var text = Chromium.Json.DeserializeObject(WebMessageAsJson) as string;
            if (text == null) throw new ArgumentException("the message is not a string");
            return text;
        }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        internal CoreWebView2ProcessFailedEventArgs(CoreWebView2ProcessFailedKind kind) { ProcessFailedKind = kind; }
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; private set; }
    }

    public class CoreWebView2DevToolsProtocolEventReceivedEventArgs : EventArgs
    {
        internal CoreWebView2DevToolsProtocolEventReceivedEventArgs(string json) { ParameterObjectAsJson = json; }
        public string ParameterObjectAsJson { get; private set; }
    }

    public class CoreWebView2DevToolsProtocolEventReceiver
    {
        public event EventHandler<CoreWebView2DevToolsProtocolEventReceivedEventArgs> DevToolsProtocolEventReceived;

        internal void Raise(object sender, string json)
        {
            var handler = DevToolsProtocolEventReceived;
            if (handler != null) handler(sender, new CoreWebView2DevToolsProtocolEventReceivedEventArgs(json));
        }
    }
}
