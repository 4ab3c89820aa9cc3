// Stand-in for Microsoft.Web.WebView2.Core.CoreWebView2 (see WebView2.csproj): one chromium page,
// driven over the DevTools protocol. Every event is raised on the thread that created it.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2
    {
        // Runs in every document before its own scripts: window.chrome.webview, the permission
        // requests of the page and its fullscreen changes, all reported through one binding.
        const string Bridge = @"(() => {
  const binding = window.__webview;
  if (!binding || (window.chrome && window.chrome.webview)) return;
  const send = word => binding(JSON.stringify(word));
  const hub = new EventTarget();
  hub.postMessage = message => send({ kind: 'message', source: location.href, json: JSON.stringify(message) });
  window.chrome = window.chrome || {};
  window.chrome.webview = hub;
  Object.defineProperty(window, '__webviewDeliver', { value: data => hub.dispatchEvent(new MessageEvent('message', { data })) });
  const asks = new Map();
  let next = 0;
  Object.defineProperty(window, '__webviewAnswer', { value: id => { const go = asks.get(id); asks.delete(id); if (go) go(); } });
  const ask = kinds => new Promise(go => { asks.set(++next, go); send({ kind: 'permission', id: next, kinds, source: location.href }); });
  const media = navigator.mediaDevices;
  if (media && media.getUserMedia) {
    const getUserMedia = media.getUserMedia.bind(media);
    media.getUserMedia = wanted => ask([wanted && wanted.audio ? 'Microphone' : null, wanted && wanted.video ? 'Camera' : null]
      .filter(Boolean)).then(() => getUserMedia(wanted));
  }
  const clipboard = navigator.clipboard;
  if (clipboard) {
    for (const name of ['read', 'readText']) {
      const original = clipboard[name].bind(clipboard);
      clipboard[name] = () => ask(['ClipboardRead']).then(original);
    }
  }
  if (window === window.top) {
    document.addEventListener('fullscreenchange', () => send({ kind: 'fullscreen', on: !!document.fullscreenElement }));
  }
})();";

        static readonly Dictionary<CoreWebView2PermissionKind, string> Permissions = new Dictionary<CoreWebView2PermissionKind, string>
        {
            { CoreWebView2PermissionKind.Microphone, "microphone" },
            { CoreWebView2PermissionKind.Camera, "camera" },
            { CoreWebView2PermissionKind.ClipboardRead, "clipboard-read" },
        };

        readonly Chromium chromium;
        readonly SynchronizationContext ui;
        readonly Dictionary<string, CoreWebView2DevToolsProtocolEventReceiver> receivers =
            new Dictionary<string, CoreWebView2DevToolsProtocolEventReceiver>();
        string target, session;
        bool closed;
        // The main-frame navigation under way, and how it has gone so far.
        bool navigating, failed;
        CoreWebView2WebErrorStatus status;

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<object> WindowCloseRequested;
        public event EventHandler<object> ContainsFullScreenElementChanged;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;

        // A screencast frame's JPEG bytes, raised on the socket's thread.
        internal event Action<byte[]> Frame;

        public CoreWebView2Environment Environment { get; private set; }
        public CoreWebView2Settings Settings { get; private set; }
        public bool ContainsFullScreenElement { get; private set; }

        CoreWebView2(CoreWebView2Environment environment)
        {
            Environment = environment;
            Settings = new CoreWebView2Settings();
            chromium = environment.Chromium;
            ui = SynchronizationContext.Current ?? new SynchronizationContext();
        }

        internal static async Task<CoreWebView2> Open(CoreWebView2Environment environment, Size size, double zoom)
        {
            var page = new CoreWebView2(environment);
            page.target = Chromium.Text(await page.chromium.Call("Target.createTarget",
                new Dictionary<string, object> { { "url", "about:blank" } }), "targetId");
            page.session = Chromium.Text(await page.chromium.Call("Target.attachToTarget",
                new Dictionary<string, object> { { "targetId", page.target }, { "flatten", true } }), "sessionId");
            page.chromium.Event += page.OnEvent;
            await page.Call("Page.enable");
            await page.Call("Runtime.enable");
            await page.Call("Inspector.enable");
            await page.Call("Emulation.setFocusEmulationEnabled", new Dictionary<string, object> { { "enabled", true } });
            await page.Call("Runtime.addBinding", new Dictionary<string, object> { { "name", "__webview" } });
            await page.AddScriptToExecuteOnDocumentCreatedAsync(Bridge);
            // Each document request of the page is held until NavigationStarting has been asked,
            // and its answer is looked at before the page gets it.
            await page.Call("Fetch.enable", new Dictionary<string, object>
            {
                { "patterns", new object[]
                    {
                        new Dictionary<string, object> { { "urlPattern", "*" }, { "resourceType", "Document" }, { "requestStage", "Request" } },
                        new Dictionary<string, object> { { "urlPattern", "*" }, { "resourceType", "Document" }, { "requestStage", "Response" } },
                    }
                }
            });
            page.View(size, zoom);
            await page.Call("Page.startScreencast", new Dictionary<string, object> { { "format", "jpeg" }, { "quality", 85 } });
            return page;
        }

        Task<Dictionary<string, object>> Call(string method, Dictionary<string, object> parameters = null)
        {
            return chromium.Call(method, parameters, session);
        }

        void Send(string method, Dictionary<string, object> parameters)
        {
            if (!closed) chromium.Send(method, parameters, session);
        }

        // The page's viewport is the control's size divided by the zoom.
        internal void View(Size size, double zoom)
        {
            Send("Emulation.setDeviceMetricsOverride", new Dictionary<string, object>
            {
                { "width", Math.Max(1, (int)Math.Round(size.Width / zoom)) },
                { "height", Math.Max(1, (int)Math.Round(size.Height / zoom)) },
                { "deviceScaleFactor", zoom },
                { "mobile", false },
            });
        }

        internal void Input(string method, Dictionary<string, object> parameters)
        {
            Send(method, parameters);
        }

        internal void Close()
        {
            if (closed) return;
            closed = true;
            chromium.Event -= OnEvent;
            chromium.Send("Target.closeTarget", new Dictionary<string, object> { { "targetId", target } }, null);
        }

        /// <summary>
        /// An address that is not absolute is not refused here. WebView2 throws ArgumentException
        /// for one; this stub passes it through NavigationStarting to chromium.
        /// </summary>
        public void Navigate(string uri)
        {
            Uri parsed;
            // A request that leaves the machine is asked about when Fetch holds it; any other
            // address is asked about here.
            if (Uri.TryCreate(uri, UriKind.Absolute, out parsed) && (parsed.Scheme == "http" || parsed.Scheme == "https")
                || Starting(uri))
            {
                Send("Page.navigate", new Dictionary<string, object> { { "url", uri } });
            }
        }

        /// <summary>
        /// No size limit is checked here, unlike WebView2, which throws ArgumentException for
        /// content over 2 MB.
        /// </summary>
        public void NavigateToString(string htmlContent)
        {
            Navigate("data:text/html;charset=utf-8;base64," + Convert.ToBase64String(Encoding.UTF8.GetBytes(htmlContent)));
        }

        public void Reload()
        {
            Send("Page.reload", null);
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            Send("Runtime.evaluate", new Dictionary<string, object>
            {
                { "expression", "window.__webviewDeliver && window.__webviewDeliver(" + webMessageAsJson + ")" }
            });
        }

        public async Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            return Chromium.Text(await Call("Page.addScriptToEvaluateOnNewDocument",
                new Dictionary<string, object> { { "source", javaScript } }), "identifier");
        }

        // The result as JSON, null for undefined or a script that threw.
        public async Task<string> ExecuteScriptAsync(string javaScript)
        {
            var answer = await Call("Runtime.evaluate", new Dictionary<string, object>
            {
                { "expression", javaScript }, { "returnByValue", true }
            });
            object value;
            var result = Chromium.Get(answer, "result");
            if (answer.ContainsKey("exceptionDetails") || result == null || !result.TryGetValue("value", out value)) return "null";
            return Chromium.Json.Serialize(value);
        }

        public async Task<string> CallDevToolsProtocolMethodAsync(string methodName, string parametersAsJson)
        {
            var parameters = Chromium.Json.Deserialize<Dictionary<string, object>>(parametersAsJson);
            return Chromium.Json.Serialize(await Call(methodName, parameters));
        }

        public CoreWebView2DevToolsProtocolEventReceiver GetDevToolsProtocolEventReceiver(string eventName)
        {
            CoreWebView2DevToolsProtocolEventReceiver receiver;
            if (!receivers.TryGetValue(eventName, out receiver))
            {
                receiver = new CoreWebView2DevToolsProtocolEventReceiver();
                receivers[eventName] = receiver;
            }
            return receiver;
        }

        public async Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
        {
            // imageFormat is ignored, and the stream always gets PNG.
            var shot = await Call("Page.captureScreenshot", new Dictionary<string, object> { { "format", "png" } });
            byte[] bytes = Convert.FromBase64String(Chromium.Text(shot, "data"));
            await imageStream.WriteAsync(bytes, 0, bytes.Length);
        }

        // Asks NavigationStarting; a cancelled navigation completes at once as cancelled.
        bool Starting(string uri)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs(uri);
            Raise(NavigationStarting, starting);
            if (starting.Cancel)
            {
                Raise(NavigationCompleted, new CoreWebView2NavigationCompletedEventArgs(false, CoreWebView2WebErrorStatus.OperationCanceled));
                return false;
            }
            navigating = true;
            failed = false;
            return true;
        }

        void Raise<T>(EventHandler<T> handler, T args)
        {
            if (handler != null) handler(this, args);
        }

        void OnEvent(string from, string method, Dictionary<string, object> parameters)
        {
            if (method == "Page.screencastFrame" && from == session)
            {
                Send("Page.screencastFrameAck", new Dictionary<string, object> { { "sessionId", parameters["sessionId"] } });
                var frame = Frame;
                if (frame != null) frame(Convert.FromBase64String(Chromium.Text(parameters, "data")));
                return;
            }
            if (from == session || from == null && method.StartsWith("Target.", StringComparison.Ordinal))
            {
                ui.Post(delegate { if (!closed) Handle(method, parameters); }, null);
            }
        }

        void Handle(string method, Dictionary<string, object> parameters)
        {
            CoreWebView2DevToolsProtocolEventReceiver receiver;
            if (receivers.TryGetValue(method, out receiver)) receiver.Raise(this, Chromium.Json.Serialize(parameters));
            switch (method)
            {
                case "Fetch.requestPaused":
                    OnRequest(parameters);
                    break;
                case "Page.frameStoppedLoading":
                    if (navigating && Chromium.Text(parameters, "frameId") == target)
                    {
                        navigating = false;
                        Raise(NavigationCompleted, new CoreWebView2NavigationCompletedEventArgs(!failed, status));
                    }
                    break;
                case "Runtime.bindingCalled":
                    if (Chromium.Text(parameters, "name") == "__webview") OnBridge(parameters);
                    break;
                // Handled is never read, and any popup the page opens is closed whatever the
                // handler does. WebView2 opens a window of its own for it when Handled stays
                // false.
                case "Page.windowOpen":
                    Raise(NewWindowRequested, new CoreWebView2NewWindowRequestedEventArgs(Chromium.Text(parameters, "url")));
                    break;
                case "Target.targetCreated":
                    // No window of its own opens for the page: its popups close at once.
                    var info = Chromium.Get(parameters, "targetInfo");
                    if (Chromium.Text(info, "openerId") == target)
                    {
                        chromium.Send("Target.closeTarget", new Dictionary<string, object> { { "targetId", Chromium.Text(info, "targetId") } }, null);
                    }
                    break;
                case "Target.targetDestroyed":
                    // WindowCloseRequested is raised here only after chromium has destroyed the
                    // target, and only once this page is already closed. In WebView2 it is raised
                    // when the page calls window.close, and the host then closes the view.
                    if (Chromium.Text(parameters, "targetId") == target)
                    {
                        Close();
                        Raise(WindowCloseRequested, (object)null);
                    }
                    break;
                case "Inspector.targetCrashed":
                    Raise(ProcessFailed, new CoreWebView2ProcessFailedEventArgs(CoreWebView2ProcessFailedKind.RenderProcessExited));
                    break;
            }
        }

        void OnRequest(Dictionary<string, object> parameters)
        {
            var request = new Dictionary<string, object> { { "requestId", parameters["requestId"] } };
            if (Chromium.Text(parameters, "frameId") != target)
            {
                Send("Fetch.continueRequest", request);
                return;
            }
            object code;
            string error = Chromium.Text(parameters, "responseErrorReason");
            if (error != null)
            {
                failed = true;
                status = error == "NameNotResolved" ? CoreWebView2WebErrorStatus.HostNameNotResolved
                    : error == "ConnectionRefused" || error == "AddressUnreachable" ? CoreWebView2WebErrorStatus.CannotConnect
                    : error == "Aborted" ? CoreWebView2WebErrorStatus.OperationCanceled : CoreWebView2WebErrorStatus.Unknown;
            }
            else if (parameters.TryGetValue("responseStatusCode", out code))
            {
                // An HTTP error is a page that loads but not a success.
                if (Convert.ToInt32(code) >= 400)
                {
                    failed = true;
                    status = CoreWebView2WebErrorStatus.Unknown;
                }
            }
            else if (!Starting(Chromium.Text(Chromium.Get(parameters, "request"), "url")))
            {
                request["errorReason"] = "Aborted";
                Send("Fetch.failRequest", request);
                return;
            }
            Send("Fetch.continueRequest", request);
        }

        void OnBridge(Dictionary<string, object> parameters)
        {
            var word = Chromium.Json.Deserialize<Dictionary<string, object>>(Chromium.Text(parameters, "payload"));
            switch (Chromium.Text(word, "kind"))
            {
                case "message":
                    Raise(WebMessageReceived, new CoreWebView2WebMessageReceivedEventArgs(Chromium.Text(word, "source"), Chromium.Text(word, "json")));
                    break;
                case "fullscreen":
                    ContainsFullScreenElement = true.Equals(word["on"]);
                    Raise(ContainsFullScreenElementChanged, (object)null);
                    break;
                case "permission":
                    Permit(Chromium.Text(word, "source"), (System.Collections.ArrayList)word["kinds"], word["id"], parameters["executionContextId"]);
                    break;
            }
        }

        // The handler's answer is set in chromium for the page's origin; only then does the page
        // make its request, which chromium grants or refuses.
        async void Permit(string source, System.Collections.ArrayList kinds, object id, object context)
        {
            try
            {
                foreach (string name in kinds)
                {
                    var kind = (CoreWebView2PermissionKind)Enum.Parse(typeof(CoreWebView2PermissionKind), name);
                    var asked = new CoreWebView2PermissionRequestedEventArgs(source, kind);
                    Raise(PermissionRequested, asked);
                    // Default counts as a refusal here, while in WebView2 it means the browser's
                    // own behaviour, which is normally a prompt.
                    await chromium.Call("Browser.setPermission", new Dictionary<string, object>
                    {
                        { "permission", new Dictionary<string, object> { { "name", Permissions[kind] } } },
                        { "setting", asked.State == CoreWebView2PermissionState.Allow ? "granted" : "denied" },
                        { "origin", new Uri(source).GetLeftPart(UriPartial.Authority) },
                    });
                }
            }
            finally
            {
                Send("Runtime.evaluate", new Dictionary<string, object>
                {
                    { "expression", "window.__webviewAnswer(" + id + ")" }, { "contextId", context }
                });
            }
        }
    }
}
