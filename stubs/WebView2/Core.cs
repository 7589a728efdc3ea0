// Stand-in for the WebView2 runtime (Microsoft.Web.WebView2.Core): the same members the launcher uses,
// with the page in a headless Debian chromium driven over the DevTools protocol.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>Um chromium headless por user data folder; um contexto de navegador por ProfileName.</summary>
    public sealed class CoreWebView2Environment
    {
        const string Chromium = "/usr/bin/chromium";
        static string _version;

        internal readonly Cdp Cdp;
        internal readonly uint Pid;
        readonly string _dir;        // <userDataFolder>/EBWebView
        readonly SynchronizationContext _ui;
        readonly Dictionary<string, Task<JObject>> _contexts = new Dictionary<string, Task<JObject>>(StringComparer.OrdinalIgnoreCase);
        readonly ConcurrentDictionary<string, CoreWebView2> _pages = new ConcurrentDictionary<string, CoreWebView2>();

        public string BrowserVersionString { get; private set; }
        public event EventHandler<CoreWebView2BrowserProcessExitedEventArgs> BrowserProcessExited;

        CoreWebView2Environment(Process p, Cdp cdp, string dir, SynchronizationContext ui)
        {
            Cdp = cdp;
            Pid = (uint)p.Id;
            _dir = dir;
            _ui = ui;
            BrowserVersionString = _version;
            cdp.Event += OnEvent;
            p.Exited += delegate
            {
                var kind = p.ExitCode == 0 ? CoreWebView2BrowserProcessExitKind.Normal : CoreWebView2BrowserProcessExitKind.Failed;
                foreach (var c in _pages.Values) c.Crash(CoreWebView2ProcessFailedKind.BrowserProcessExited);
                _pages.Clear();
                Post(delegate
                {
                    var h = BrowserProcessExited;
                    if (h != null) h(this, new CoreWebView2BrowserProcessExitedEventArgs(kind, Pid));
                });
            };
            p.EnableRaisingEvents = true;
        }

        /// <summary>versão do chromium (chromium --version); sem ele, WebView2RuntimeNotFoundException</summary>
        public static string GetAvailableBrowserVersionString(string browserExecutableFolder = null, string userDataFolder = null)
        {
            // Both arguments are ignored here. The stub only looks for /usr/bin/chromium and
            // caches the version it finds for the life of the process. WebView2 instead looks for
            // a fixed-version runtime in browserExecutableFolder when one is given.
            if (!File.Exists(Chromium)) throw new WebView2RuntimeNotFoundException("chromium não encontrado: " + Chromium);
            if (_version != null) return _version;
            using (var p = Process.Start(new ProcessStartInfo(Chromium, "--version") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
            {
                p.BeginErrorReadLine();
                var m = Regex.Match(p.StandardOutput.ReadToEnd(), @"\d+(\.\d+)+");
                p.WaitForExit();
                if (!m.Success) throw new WebView2RuntimeNotFoundException("chromium sem versão");
                return _version = m.Value;
            }
        }

        public static async Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            GetAvailableBrowserVersionString();
            var ui = SynchronizationContext.Current;
            var o = options ?? new CoreWebView2EnvironmentOptions();
            // A null userDataFolder makes Path.Combine throw ArgumentNullException in this stub.
            // WebView2 instead falls back to a default user data folder beside the application's
            // executable. browserExecutableFolder is never read here either.
            string dir = Path.Combine(userDataFolder, "EBWebView");
            Directory.CreateDirectory(dir);
            string portFile = Path.Combine(dir, "DevToolsActivePort");
            File.Delete(portFile);
            // Of the options, only AdditionalBrowserArguments and Language take effect.
            // TargetCompatibleBrowserVersion and AllowSingleSignOnUsingOSPrimaryAccount are never
            // read, although WebView2 acts on both.
            string args = "--headless --no-sandbox --disable-gpu --no-first-run --disable-background-networking --disable-component-update --disable-sync --remote-debugging-port=0 \"--user-data-dir=" + dir + "\" "
                + o.AdditionalBrowserArguments + " " + Environment.GetEnvironmentVariable("WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS")
                + (string.IsNullOrEmpty(o.Language) ? "" : " --lang=" + o.Language + " --accept-lang=" + o.Language);
            // o navegador vai junto com o launcher, como o do WebView2: o sh vira o chromium (exec, mesmo pid)
            // e deixa um vigia na entrada padrão; o launcher saiu (de qualquer jeito), o pipe fecha e o vigia o encerra
            var p = Process.Start(new ProcessStartInfo("/bin/sh", "-c \"exec 3<&0; (cat <&3 >/dev/null; kill $$) & exec " + Chromium + " \\\"$@\\\" 3<&-\" sh " + args)
                { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true });
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            try
            {
                // a porta sai em <dir>/DevToolsActivePort: "porta\n/devtools/browser/<id>"
                string[] port = null;
                for (int i = 0; i < 300 && port == null; i++)
                {
                    if (p.HasExited) throw new InvalidOperationException("chromium saiu (" + p.ExitCode + ")");
                    await Task.Delay(100);
                    try { var l = File.ReadAllLines(portFile); if (l.Length >= 2) port = l; } catch (IOException) { }
                }
                if (port == null) throw new TimeoutException("chromium não abriu o DevTools");
                var cdp = await Cdp.Connect("ws://127.0.0.1:" + port[0].Trim() + port[1].Trim());
                await cdp.Call("Target.setDiscoverTargets", new { discover = true });
                return new CoreWebView2Environment(p, cdp, dir, ui);
            }
            catch
            {
                try { p.Kill(); } catch { }
                throw;
            }
        }

        public CoreWebView2ControllerOptions CreateCoreWebView2ControllerOptions()
        {
            return new CoreWebView2ControllerOptions();
        }

        public async Task<CoreWebView2Controller> CreateCoreWebView2ControllerAsync(IntPtr ParentWindow, CoreWebView2ControllerOptions options)
        {
            var ui = SynchronizationContext.Current;
            string name = options.ProfileName ?? "";
            Task<JObject> ctx;
            // contexto próprio por perfil: duas contas nunca dividem cookies nem storage
            lock (_contexts)
                if (!_contexts.TryGetValue(name, out ctx)) _contexts[name] = ctx = Cdp.Call("Target.createBrowserContext");
            string ctxId = (string)(await ctx)["browserContextId"];
            // ParentWindow and IsInPrivateModeEnabled are not used. There is no window to host the
            // page, and InPrivate mode is not applied, whereas in WebView2 InPrivate keeps a
            // profile's browsing data off disk.
            string target = (string)(await Cdp.Call("Target.createTarget", new { url = "about:blank", browserContextId = ctxId }))["targetId"];
            string session = (string)(await Cdp.Call("Target.attachToTarget", new { targetId = target, flatten = true }))["sessionId"];
            var core = new CoreWebView2(this, target, session, Path.Combine(_dir, name), ui);
            _pages[session] = core;
            await core.Init();
            return new CoreWebView2Controller(core);
        }

        internal void Remove(string session)
        {
            CoreWebView2 x;
            _pages.TryRemove(session, out x);
        }

        void Post(Action a)
        {
            if (_ui != null) _ui.Post(delegate { a(); }, null);
            else a();
        }

        void OnEvent(string session, string method, JObject p)
        {
            CoreWebView2 page;
            if (session != null)
            {
                if (_pages.TryGetValue(session, out page)) page.OnEvent(method, p);
                return;
            }
            // janela aberta pela página (window.open): vira NewWindowRequested (Page.windowOpen); a janela em si fecha
            if (method != "Target.targetCreated") return;
            string opener = (string)p["targetInfo"]["openerId"];
            if (opener != null && _pages.Values.Any(c => c.TargetId == opener))
                Cdp.Call("Target.closeTarget", new { targetId = (string)p["targetInfo"]["targetId"] }).Forget();
        }
    }

    public class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null, string language = null, string targetCompatibleBrowserVersion = null, bool allowSingleSignOnUsingOSPrimaryAccount = false)
        {
            AdditionalBrowserArguments = additionalBrowserArguments;
            Language = language;
            TargetCompatibleBrowserVersion = targetCompatibleBrowserVersion;
            AllowSingleSignOnUsingOSPrimaryAccount = allowSingleSignOnUsingOSPrimaryAccount;
        }

        public string AdditionalBrowserArguments { get; set; }
        public string Language { get; set; }
        public string TargetCompatibleBrowserVersion { get; set; }
        public bool AllowSingleSignOnUsingOSPrimaryAccount { get; set; }
    }

    public class CoreWebView2ControllerOptions
    {
        internal CoreWebView2ControllerOptions() { }
        public string ProfileName { get; set; }
        public bool IsInPrivateModeEnabled { get; set; }
    }

    public class CoreWebView2Controller
    {
        internal CoreWebView2Controller(CoreWebView2 core) { CoreWebView2 = core; IsVisible = true; }
        public CoreWebView2 CoreWebView2 { get; private set; }
        /// <summary>
        /// IsVisible only stores the value, and the headless page stays as it is, unlike WebView2,
        /// where setting it hides or shows the view.
        /// </summary>
        public bool IsVisible { get; set; }
        public void Close() { CoreWebView2.Close(); }
    }

    /// <summary>A página: uma aba do chromium numa sessão DevTools achatada. Eventos chegam pela thread da UI.</summary>
    public class CoreWebView2
    {
        // window.chrome.webview.postMessage e a tela cheia voltam pelo binding __wv2 ("m"+json, "f1"/"f0")
        const string Shim = "(function(){var b=function(t){try{window.__wv2(t)}catch(e){}};window.chrome=window.chrome||{};" +
            "window.chrome.webview={postMessage:function(m){b('m'+JSON.stringify(m))}};" +
            "document.addEventListener('fullscreenchange',function(){b(document.fullscreenElement?'f1':'f0')})})();";

        readonly CoreWebView2Environment _env;
        readonly string _session;
        readonly SynchronizationContext _ui;
        internal readonly string TargetId;
        bool _failed;      // o documento atual é a página de erro
        string _error;     // último net::ERR_ de documento

        internal CoreWebView2(CoreWebView2Environment env, string targetId, string session, string profilePath, SynchronizationContext ui)
        {
            _env = env;
            TargetId = targetId;
            _session = session;
            _ui = ui;
            Source = "about:blank";
            Settings = new CoreWebView2Settings();
            Profile = new CoreWebView2Profile(this, profilePath);
        }

        public CoreWebView2Settings Settings { get; private set; }
        public CoreWebView2Profile Profile { get; private set; }
        public string Source { get; private set; }
        /// <summary>
        /// IsMuted only stores the value and leaves the page's audio alone, whereas WebView2 mutes
        /// the document when it is set.
        /// </summary>
        public bool IsMuted { get; set; }
        public bool ContainsFullScreenElement { get; private set; }
        public uint BrowserProcessId { get { return _env.Pid; } }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
        public event EventHandler<object> ContainsFullScreenElementChanged;

        internal Task<JObject> Call(string method, object prms = null)
        {
            return _env.Cdp.Call(method, prms, _session);
        }

        internal async Task Init()
        {
            foreach (string d in new[] { "Page", "Runtime", "Network", "Inspector" }) await Call(d + ".enable");
            // só documentos do frame principal passam por NavigationStarting (ver OnEvent)
            await Call("Fetch.enable", new { patterns = new[] { new { resourceType = "Document", requestStage = "Request" } } });
            await Call("Runtime.addBinding", new { name = "__wv2" });
            await Call("Page.addScriptToEvaluateOnNewDocument", new { source = Shim });
        }

        /// <summary>
        /// Navigate never throws in this stub. A URI chromium rejects only faults a task that is
        /// then ignored, while WebView2 throws ArgumentException for a URI it cannot parse.
        /// </summary>
        public void Navigate(string uri) { Call("Page.navigate", new { url = uri }).Forget(); }

        public void Reload() { Call("Page.reload").Forget(); }

        /// <summary>o valor em JSON, como o WebView2: string entre aspas; null, undefined ou exceção dão "null"</summary>
        public async Task<string> ExecuteScriptAsync(string javaScript)
        {
            var r = await Call("Runtime.evaluate", new { expression = javaScript, returnByValue = true, awaitPromise = false });
            var v = r["result"]["value"];
            return r["exceptionDetails"] != null || v == null ? "null" : v.ToString(Formatting.None);
        }

        public async Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            return (string)(await Call("Page.addScriptToEvaluateOnNewDocument", new { source = javaScript }))["identifier"];
        }

        internal void Close()
        {
            _env.Remove(_session);
            _env.Cdp.Call("Target.closeTarget", new { targetId = TargetId }).Forget();
        }

        internal void Crash(CoreWebView2ProcessFailedKind kind)
        {
            Ui(delegate { Raise(ProcessFailed, new CoreWebView2ProcessFailedEventArgs(kind)); });
        }

        void Ui(Action a)
        {
            if (_ui != null) _ui.Post(delegate { a(); }, null);
            else a();
        }

        void Raise<T>(EventHandler<T> h, T a)
        {
            if (h != null) h(this, a);
        }

        /// <summary>eventos da sessão, na thread de leitura do WebSocket</summary>
        internal void OnEvent(string method, JObject p)
        {
            switch (method)
            {
                case "Fetch.requestPaused":
                    string id = (string)p["requestId"];
                    if ((string)p["frameId"] != TargetId) { Call("Fetch.continueRequest", new { requestId = id }).Forget(); break; }
                    var a = new CoreWebView2NavigationStartingEventArgs((string)p["request"]["url"] + (string)p["request"]["urlFragment"]);
                    Ui(delegate
                    {
                        _error = null;
                        Raise(NavigationStarting, a);
                        if (!a.Cancel) { Call("Fetch.continueRequest", new { requestId = id }).Forget(); return; }
                        // cancelada: a navegação não acontece (ERR_ABORTED não mostra página de erro)
                        Call("Fetch.failRequest", new { requestId = id, errorReason = "Aborted" }).Forget();
                        Raise(NavigationCompleted, new CoreWebView2NavigationCompletedEventArgs(false, CoreWebView2WebErrorStatus.OperationCanceled));
                    });
                    break;
                case "Network.loadingFailed":
                    string err = (string)p["errorText"];
                    if ((string)p["type"] == "Document") Ui(delegate { _error = err; });
                    break;
                case "Page.frameNavigated":
                    var f = p["frame"];
                    if (f["parentId"] != null) break;
                    string bad = (string)f["unreachableUrl"], url = (string)f["url"] + (string)f["urlFragment"];
                    Ui(delegate { _failed = bad != null; Source = bad ?? url; });
                    break;
                case "Page.navigatedWithinDocument":
                    string u = (string)p["url"];
                    if ((string)p["frameId"] == TargetId) Ui(delegate { Source = u; });
                    break;
                case "Page.loadEventFired":
                    Ui(delegate { Raise(NavigationCompleted, new CoreWebView2NavigationCompletedEventArgs(!_failed, _failed ? Status(_error) : CoreWebView2WebErrorStatus.Unknown)); });
                    break;
                case "Page.windowOpen":
                    // Handled is never read here. The environment always closes the window the
                    // page opened, whereas WebView2 opens its own popup window when no handler
                    // sets Handled.
                    var w = new CoreWebView2NewWindowRequestedEventArgs((string)p["url"]);
                    Ui(delegate { Raise(NewWindowRequested, w); });
                    break;
                case "Runtime.bindingCalled":
                    string s = (string)p["payload"] ?? "";
                    if ((string)p["name"] != "__wv2" || s.Length == 0) break;
                    if (s[0] == 'm') Ui(delegate { Raise(WebMessageReceived, new CoreWebView2WebMessageReceivedEventArgs(s.Substring(1))); });
                    else Ui(delegate { ContainsFullScreenElement = s == "f1"; Raise(ContainsFullScreenElementChanged, (object)null); });
                    break;
                case "Inspector.targetCrashed":
                    Crash(CoreWebView2ProcessFailedKind.RenderProcessExited);
                    break;
            }
        }

        static CoreWebView2WebErrorStatus Status(string err)
        {
            switch (err)
            {
                case "net::ERR_NAME_NOT_RESOLVED": return CoreWebView2WebErrorStatus.HostNameNotResolved;
                case "net::ERR_CONNECTION_REFUSED": return CoreWebView2WebErrorStatus.CannotConnect;
                case "net::ERR_CONNECTION_RESET": return CoreWebView2WebErrorStatus.ConnectionReset;
                case "net::ERR_CONNECTION_ABORTED": return CoreWebView2WebErrorStatus.ConnectionAborted;
                case "net::ERR_CONNECTION_TIMED_OUT":
                case "net::ERR_TIMED_OUT": return CoreWebView2WebErrorStatus.Timeout;
                case "net::ERR_INTERNET_DISCONNECTED": return CoreWebView2WebErrorStatus.Disconnected;
                case "net::ERR_ABORTED": return CoreWebView2WebErrorStatus.OperationCanceled;
            }
            return err != null && err.StartsWith("net::ERR_CERT_") ? CoreWebView2WebErrorStatus.CertificateIsInvalid : CoreWebView2WebErrorStatus.Unknown;
        }
    }

    public class CoreWebView2Profile
    {
        readonly CoreWebView2 _core;
        internal CoreWebView2Profile(CoreWebView2 core, string path) { _core = core; ProfilePath = path; }

        public string ProfilePath { get; private set; }

        /// <summary>cache de disco do contexto; Cache Storage e service workers da origem da página</summary>
        public async Task ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds dataKinds)
        {
            if ((dataKinds & CoreWebView2BrowsingDataKinds.DiskCache) != 0) await _core.Call("Network.clearBrowserCache");
            var types = new List<string>();
            if ((dataKinds & CoreWebView2BrowsingDataKinds.CacheStorage) != 0) types.Add("cache_storage");
            if ((dataKinds & CoreWebView2BrowsingDataKinds.ServiceWorkers) != 0) types.Add("service_workers");
            Uri u;
            if (types.Count > 0 && Uri.TryCreate(_core.Source, UriKind.Absolute, out u) && (u.Scheme == "https" || u.Scheme == "http"))
                await _core.Call("Storage.clearDataForOrigin", new { origin = u.GetLeftPart(UriPartial.Authority), storageTypes = string.Join(",", types) });
        }
    }

    public class CoreWebView2Settings
    {
        /// <summary>
        /// Nothing reads these settings, so changing them has no effect on the page, unlike
        /// WebView2, where each one changes how the view behaves.
        /// </summary>
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
        public bool IsGeneralAutofillEnabled { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsSwipeNavigationEnabled { get; set; } = true;
        public bool IsBuiltInErrorPageEnabled { get; set; } = true;
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
        public string Uri { get; private set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool ok, CoreWebView2WebErrorStatus status) { IsSuccess = ok; WebErrorStatus = status; }
        public bool IsSuccess { get; private set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; private set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri) { Uri = uri; }
        public string Uri { get; private set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        readonly string _json;
        internal CoreWebView2WebMessageReceivedEventArgs(string json) { _json = json; }

        /// <summary>a mensagem, se a página mandou uma string; senão ArgumentException</summary>
        public string TryGetWebMessageAsString()
        {
            var t = JsonConvert.DeserializeObject<JToken>(_json, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None });
            if (t == null || t.Type != JTokenType.String) throw new ArgumentException("a mensagem não é uma string");
            return (string)t;
        }
    }

    public class CoreWebView2ProcessFailedEventArgs : EventArgs
    {
        internal CoreWebView2ProcessFailedEventArgs(CoreWebView2ProcessFailedKind kind) { ProcessFailedKind = kind; }
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; private set; }
    }

    public class CoreWebView2BrowserProcessExitedEventArgs : EventArgs
    {
        internal CoreWebView2BrowserProcessExitedEventArgs(CoreWebView2BrowserProcessExitKind kind, uint pid) { BrowserProcessExitKind = kind; BrowserProcessId = pid; }
        public CoreWebView2BrowserProcessExitKind BrowserProcessExitKind { get; private set; }
        public uint BrowserProcessId { get; private set; }
    }

    public class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException(string message) : base(message) { }
    }

    public enum CoreWebView2ProcessFailedKind
    {
        BrowserProcessExited = 0,
        RenderProcessExited = 1,
        /// <summary>
        /// This stub never raises RenderProcessUnresponsive. It reports only BrowserProcessExited
        /// and RenderProcessExited, whereas WebView2 also reports a renderer that stops responding.
        /// </summary>
        RenderProcessUnresponsive = 2
    }

    public enum CoreWebView2BrowserProcessExitKind
    {
        Normal = 0,
        Failed = 1
    }

    [Flags]
    public enum CoreWebView2BrowsingDataKinds
    {
        CacheStorage = 16,
        DiskCache = 256,
        ServiceWorkers = 32768
    }

    public enum CoreWebView2WebErrorStatus
    {
        Unknown = 0,
        CertificateIsInvalid = 5,
        Timeout = 7,
        ConnectionAborted = 9,
        ConnectionReset = 10,
        Disconnected = 11,
        CannotConnect = 12,
        HostNameNotResolved = 13,
        OperationCanceled = 14
    }
}
