using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace BelbeFen
{
    /// <summary>Cliente novo: o jogo HTML5 dentro de um WebView2 (Chromium).
    /// Um ambiente (CoreWebView2Environment) compartilhado e um perfil próprio por conta dentro dele.
    /// Login automático: com a senha da sessão na memória, o app roda o script de entrada no portão da página. Se algo não bater, mostra a página como ela é.</summary>
    public sealed class Html5Host : Panel
    {
        public const string GameUrl = "https://jogar.norrodor.com/";
        public const string GameHost = "jogar.norrodor.com";
        public const string SiteDomain = "norrodor.com";
        public const string InstallUrl = "https://developer.microsoft.com/pt-br/microsoft-edge/webview2/";

        public const string BaseArgs = "--ignore-gpu-blocklist --enable-gpu-rasterization --enable-zero-copy --force_high_performance_gpu --disable-background-timer-throttling --disable-renderer-backgrounding --disable-backgrounding-occluded-windows --autoplay-policy=no-user-gesture-required --disable-features=msSmartScreenProtection,CalculateNativeWinOcclusion";
        // Fps livre: vale quando o navegador compartilhado é criado.
        public const string FreeFpsArgs = " --disable-frame-rate-limit --disable-gpu-vsync";
        // Modo OBS: sem DirectComposition, para a captura não sair preta.
        public const string ObsArgs = " --disable-direct-composition";

        /// <summary>
        /// These three statics, with _probe, are read and written only under _envLock.
        /// </summary>
        static Task<CoreWebView2Environment> _envTask;
        static string _envArgs;
        static Task<string> _profilesRoot;   // raiz dos perfis do user data do ambiente (descoberta por sonda)

        WebView2 _wv;
        CoreWebView2 _core;
        readonly string _profile;    // pasta do perfil (conta sanitizada, com -2, -3 se repetir)
        readonly string _folder;     // pasta no LocalAppData
        Settings _settings;

        public GameSession Session;
        bool _muted;
        bool _entered;
        bool _fundo;                 // em segundo plano: pede fps reduzido ao jogo
        bool? _fundoAplicado;        // último pedido enviado à página

        readonly Panel _cover;
        readonly Label _coverText;
        readonly Timer _coverTimeout = new Timer { Interval = 30000 };

        public bool Ready       { get; private set; }
        public string Profile   { get { return _profile; } }
        public string BrowserVersion { get; private set; }
        /// <summary>morreu (crash do WebView2 ou página não respondeu): o formulário reconstrói a aba</summary>
        public event Action<string> Crashed;
        public event Action<Keys> ShortcutKey;
        public event Action<bool> FullScreenRequested;
        /// <summary>passou do seletor de canal: hora de revelar a janela e contar a sessão</summary>
        public event Action EnteredGame;
        /// <summary>a página recusou (texto do toast): a página fica descoberta pra mostrar o erro</summary>
        public event Action<string> LoginRefused;
        readonly List<int> _autoLogins = new List<int>();   // entradas automáticas recentes

        /// <summary>nome do processo de captura (OBS e afins) aberto agora, ou null</summary>
        public static string ObsAberto()
        {
            // Returns the first name in ObsProcs order that has a running process. Each Process
            // object is disposed, and a lookup that throws just moves on to the next name.
            foreach (string n in ObsProcs)
            {
                try
                {
                    var a = Process.GetProcessesByName(n);
                    bool achou = a.Length > 0;
                    foreach (var p in a) p.Dispose();
                    if (achou) return n;
                }
                catch { }
            }
            return null;
        }

        /// <summary>Modo OBS conforme a opção do launcher: "sempre" liga, "nunca" desliga; "auto" (e valor inválido) segue a detecção do processo.</summary>
        public static bool ObsLigado(Settings s)
        {
            string obs = s != null && Settings.ObsOk(s.Obs) ? s.Obs : "auto";
            if (obs == "sempre") return true;
            if (obs == "nunca") return false;
            return ObsAberto() != null;
        }

        public Html5Host(string username)
        {
            Dock = DockStyle.Fill;
            BackColor = Color.Black;   // sem buraco preto enquanto o jogo chega
            string udf = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "NorroDor", "cliente_novo");
            string clean = Sanitize(username);
            // Duas abas da mesma conta ao mesmo tempo: a segunda leva -2, -3...
            lock (ProfilesInUse)
            {
                string prof = clean;
                int n = 1;
                while (ProfilesInUse.Contains(prof)) prof = clean + "-" + ++n;
                ProfilesInUse.Add(prof);
                _profile = prof;
            }
            _folder = Path.Combine(udf, _profile);

            _cover = new Panel { Dock = DockStyle.Fill, BackColor = Color.Black, Visible = true };
            _coverText = new Label
            {
                Text = L.T("Conectando..."), ForeColor = Theme.Gold, BackColor = Color.Transparent,
                Font = new Font("Georgia", 15f, FontStyle.Bold), AutoSize = false, Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter
            };
            _cover.Controls.Add(_coverText);
            Controls.Add(_cover);
            _coverTimeout.Tick += delegate
            {
                _coverTimeout.Stop();
                if (_cover.Visible)
                {
                    Log.Write("cliente novo: cortina tirada por tempo (" + Who() + ")");
                    ShowCover(false);
                }
            };
        }

        void ShowCover(bool on)
        {
            // Timer ticks and async continuations can arrive after disposal.
            if (IsDisposed) return;
            if (on)
            {
                _cover.Visible = true;
                _cover.BringToFront();
                // Stop then Start restarts the 30 s countdown from zero on each show.
                _coverTimeout.Stop();
                _coverTimeout.Start();
            }
            else
            {
                _coverTimeout.Stop();
                _cover.Visible = false;
                if (_wv != null) _wv.BringToFront();
            }
        }

        /// <summary>login automático armado: há senha da sessão na memória</summary>
        bool AutoArmed
        {
            get { return Session != null && !string.IsNullOrEmpty(Session.Password); }
        }

        /// <summary>tira a cortina e mostra o portão da página como ele é</summary>
        async void Reveal(string why)
        {
            Log.Write("cliente novo: mostrando o portão (" + why + ") " + Who());
            ShowCover(false);
            // The curtain still comes down even when there is no CoreWebView2 to run the script.
            if (_core == null) return;
            try { await _core.ExecuteScriptAsync(Html5Script.RevealScript()); } catch { }
        }

        static string Sanitize(string s)
        {
            var sb = new StringBuilder();
            foreach (char c in (s ?? "").ToLowerInvariant())
                if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_' || c == '-') sb.Append(c);
            // Only a-z, 0-9, "_" and "-" survive after lowercasing. Example: "João.Silva" becomes
            // "josilva". Null or all-dropped input becomes "conta", and the result is cut to 32
            // chars.
            if (sb.Length == 0) sb.Append("conta");
            return sb.Length > 32 ? sb.ToString(0, 32) : sb.ToString();
        }

        public static string RuntimeVersion()
        {
            try { return CoreWebView2Environment.GetAvailableBrowserVersionString(null, null); }
            catch { return null; }
        }

        public static bool EnsureRuntime(IWin32Window owner)
        {
            if (RuntimeVersion() != null) return true;
            Log.Write("cliente novo: WebView2 Runtime não encontrado");
            if (Dialog.Ask(owner, "NorroDor", L.T("O componente Microsoft Edge WebView2 não foi encontrado neste Windows (ele já vem no Windows 10/11 atualizados).\nAbrir a página oficial da Microsoft para instalar? Depois abra o launcher de novo.")))
                LoginFrame.OpenUrl(InstallUrl);
            return false;
        }

        public static string BrowserArgs(Settings s)
        {
            return BaseArgs + (s != null && s.FpsLivre ? FreeFpsArgs : "") + (ObsLigado(s) ? ObsArgs : "");
        }

        int SafePid()
        {
            try { return (int)_core.BrowserProcessId; } catch { return 0; }
        }

        // UM ambiente compartilhado cuida do processo de navegador; os perfis de cada conta
        // são só o "profile name" dentro desse UserDataFolder.
        static Task<CoreWebView2Environment> SharedEnv(Settings settings)
        {
            lock (_envLock)
            {
                if (_envTask == null)
                {
                    string udf = ProfileMigration.SharedUserDataFolder(null);
                    Directory.CreateDirectory(udf);
                    _envArgs = BrowserArgs(settings);
                    var opts = new CoreWebView2EnvironmentOptions(_envArgs, LangTag(), null, false);
                    Log.Write("cliente novo: navegador compartilhado em " + udf);
                    _envTask = CreateEnv(udf, opts);
                }
                else if (_envArgs != BrowserArgs(settings))
                {
                    // o ambiente compartilhado só cria uma vez: troca de fps livre/OBS vale
                    // quando todas as abas fecharem e o navegador subir de novo
                    Log.Write("cliente novo: argumentos mudaram (fps livre/OBS); o navegador aberto continua com os de antes até fechar todas as abas");
                }
                return _envTask;
            }
        }

        static async Task<CoreWebView2Environment> CreateEnv(string udf, CoreWebView2EnvironmentOptions opts)
        {
            CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, udf, opts);
            // navegador saiu: a próxima aba recria o ambiente compartilhado
            env.BrowserProcessExited += (s, e) =>
            {
                Log.Write("cliente novo: navegador compartilhado saiu (" + e.BrowserProcessExitKind + ", pid " + e.BrowserProcessId + ")");
                ResetEnv(env);
            };
            return env;
        }

        static void ResetEnv(CoreWebView2Environment env)
        {
            lock (_envLock)
            {
                // se outra aba já recriou, nunca descartar o recém-criado
                if (_envTask == null) return;
                // Clear the shared environment only when the stored task finished with this same
                // env. A pending task, a failed task or a newer env made by another tab stays as
                // it is. With env null (the await on SharedEnv itself threw), the task is cleared
                // outright, so the retry builds a new environment.
                if (env != null && (!_envTask.IsCompleted || _envTask.Status != TaskStatus.RanToCompletion || _envTask.Result != env)) return;
                _envTask = null;
                _profilesRoot = null;
            }
        }

        // Perfil herdado da pasta antiga por conta: migrado para dentro da raiz dos perfis do
        // ambiente antes do primeiro controlador. A raiz é descoberta por uma sonda.
        async Task PrepareProfile(CoreWebView2Environment env)
        {
            string old = ProfileMigration.OldDefaultProfile(null, _profile);
            // With no old folder there is nothing to move, so no probe controller is opened at
            // all.
            if (!Directory.Exists(old)) return;   // nada a migrar: não abre sonda
            string root;
            Task<string> t;
            lock (_envLock)
            {
                // One probe per environment, shared by every tab that needs migration. It is
                // created under the lock so concurrent tabs await the same task.
                if (_profilesRoot == null) _profilesRoot = ProbeProfilesRoot(env, Handle);
                t = _profilesRoot;
            }
            try { root = await t; }
            catch (Exception e)
            {
                Log.Write("perfil: sonda falhou: " + e.Message);
                root = null;
            }
            if (root == null)
            {
                lock (_envLock)
                {
                    // Drop the failed task only if it is still the current one, so a newer probe
                    // started by another tab is kept.
                    if (_profilesRoot == t) _profilesRoot = null;   // a próxima aba tenta de novo
                }
                Log.Write("perfil: sem migração para " + _profile + " (raiz dos perfis desconhecida)");
                return;
            }
            string dst = Path.Combine(root, ProfileMigration.ProfileName(_profile));
            // An existing destination means this profile was already migrated or already used, so
            // migration runs at most once per profile.
            if (Directory.Exists(dst)) return;
            string result = await Task.Run(
                () => ProfileMigration.Migrate(old, dst, m => Log.Write(m)));
            Log.Write("perfil: " + _profile + " -> " + result);
        }

        static async Task<string> ProbeProfilesRoot(CoreWebView2Environment env, IntPtr parent)
        {
            var opts = env.CreateCoreWebView2ControllerOptions();
            opts.ProfileName = ProbeName;
            opts.IsInPrivateModeEnabled = false;
            CoreWebView2Controller probe = await env.CreateCoreWebView2ControllerAsync(parent, opts);
            lock (_envLock)
            {
                // Two probes can race when the first task was dropped and recreated. Only the
                // newest is kept, so a single static reference can close it later.
                if (_probe != null) { try { _probe.Close(); } catch { } }
                _probe = probe;
            }
            try
            {
                probe.IsVisible = false;
                // Trailing separators are trimmed because GetFileName returns an empty string for
                // a path ending in one. Example: "<root>\fm__sonda\" gives leaf "fm__sonda" and
                // root "<root>". Any other leaf yields null and skips migration.
                string p = (probe.CoreWebView2.Profile.ProfilePath ?? "").TrimEnd('\\', '/');
                string leaf = Path.GetFileName(p);
                string up = Path.GetDirectoryName(p);
                bool ok = string.Equals(leaf, ProbeName, StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrEmpty(up);
                Log.Write("perfil: sonda " + p + (ok ? " -> raiz " + up : " -> layout inesperado, sem migração"));
                return ok ? up : null;
            }
            catch
            {
                CloseProbe();
                throw;
            }
        }

        static void CloseProbe()
        {
            CoreWebView2Controller p;
            lock (_envLock) { p = _probe; _probe = null; }
            if (p != null) { try { p.Close(); } catch { } }
        }

        static string LangTag()
        {
            switch (L.Code)
            {
                case "tr": return "tr-TR";
                case "en": return "en-US";
                case "es": return "es-ES";
                default: return "pt-BR";
            }
        }

        public async Task Start(GameSession session, Settings settings)
        {
            Session = session;
            _settings = settings;
            CoreWebView2Environment env = null;
            int tentativa = 1;
            for (;; tentativa++)
            {
                try
                {
                    env = await SharedEnv(settings);
                    await PrepareProfile(env);   // antes do primeiro controlador deste perfil
                    _wv = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Color.Black };
                    Controls.Add(_wv);
                    // The WebView goes behind and the curtain in front, so the gate never flashes
                    // before login.
                    _wv.SendToBack();   // a cortina fica por cima até o jogo subir
                    _cover.BringToFront();
                    var copts = env.CreateCoreWebView2ControllerOptions();
                    copts.ProfileName = ProfileMigration.ProfileName(_profile);
                    copts.IsInPrivateModeEnabled = false;
                    await _wv.EnsureCoreWebView2Async(env, copts);
                    // The probe is only needed until the first real controller exists. Closing it
                    // after each successful tab also removes a probe left by another tab.
                    CloseProbe();
                    break;
                }
                catch (WebView2RuntimeNotFoundException)
                {
                    // Reset so a later Start, after the runtime is installed, creates the
                    // environment again.
                    ResetEnv(env);
                    throw new ApiException(L.T("O componente Microsoft Edge WebView2 não foi encontrado. Instale-o em: ") + InstallUrl);
                }
                catch (Exception ex)
                {
                    // navegador compartilhado morreu na criação: ambiente zerado e repete uma vez
                    Log.Write("cliente novo: criar a aba falhou (tentativa " + tentativa + ", " + Who() + "): " + ex.Message);
                    ResetEnv(env);
                    CloseProbe();
                    if (_wv != null)
                    {
                        try { Controls.Remove(_wv); _wv.Dispose(); } catch { }
                        _wv = null;
                    }
                    // Exactly one retry. Attempt 1 fails, then a 1.5 s wait, then attempt 2 fails
                    // and the exception reaches the caller. A disposed panel stops at once.
                    if (tentativa >= 2 || IsDisposed) throw;
                    await Task.Delay(1500);
                    if (IsDisposed) throw;
                }
            }
            _core = _wv.CoreWebView2;
            try
            {
                await _core.AddScriptToExecuteOnDocumentCreatedAsync(Html5Script.HidePortalScript());
            }
            catch (Exception ex) { Log.Write("cliente novo: script de documento: " + ex.Message); }
            BrowserVersion = env.BrowserVersionString;
            var set = _core.Settings;
            set.AreDefaultContextMenusEnabled = false;   // o menu do Chromium em tela cheia parece bug
            set.AreDevToolsEnabled = Environment.GetEnvironmentVariable("FM_DEBUG") == "1";   // DevTools só com FM_DEBUG=1
            set.IsStatusBarEnabled = false;
            set.IsZoomControlEnabled = false;            // zoom é do jogo, não do navegador
            set.AreBrowserAcceleratorKeysEnabled = false; // atalhos do navegador não mexem no jogo; F5 recarrega pelo formulário
            set.IsGeneralAutofillEnabled = false;
            set.IsPasswordAutosaveEnabled = false;       // a senha fica com o app, não com o navegador
            set.IsSwipeNavigationEnabled = false;        // gesto de swipe não vira "voltar"
            set.IsBuiltInErrorPageEnabled = true;

            _wv.ZoomFactor = 1.0;
            // Any zoom change, whatever its source, is pushed back to 100%.
            _wv.ZoomFactorChanged += (s, e) => ResetZoom();
            _core.NavigationStarting += OnNavigationStarting;
            _core.NavigationCompleted += OnNavigationCompleted;
            _core.NewWindowRequested += OnNewWindow;
            _core.WebMessageReceived += OnMessage;
            _core.ProcessFailed += OnProcessFailed;
            _core.ContainsFullScreenElementChanged += (s, e) =>
            {
                var h = FullScreenRequested;
                if (h != null) h(_core.ContainsFullScreenElement);
            };
            _wv.KeyDown += OnKey;
            // Marking these keys as input keys lets them reach KeyDown instead of being taken by
            // form navigation.
            _wv.PreviewKeyDown += (s, e) => { if (IsShortcut(e.KeyData)) e.IsInputKey = true; };
            // Applies a mute chosen through SetMuted before the CoreWebView2 existed.
            if (_muted) { try { _core.IsMuted = true; } catch { } }
            Ready = true;
            try { Gpu.RegisterProcess(_core.BrowserProcessId); } catch { }
            string pf = null;
            try { pf = _core.Profile.ProfilePath; } catch { }
            Log.Write("cliente novo: WebView2 " + BrowserVersion
                      + " perfil " + _profile + " (" + pf + ", navegador " + SafePid()
                      + ")" + (settings.FpsLivre ? " fps livre" : "")
                      + (_envArgs != null && _envArgs.Contains(ObsArgs) ? " modo OBS" : "")
                      + (_envArgs != BrowserArgs(settings) ? " (fps livre/OBS trocado: vale quando o navegador abrir de novo)" : "")
                      + " user " + (session != null ? session.Username : "?"));
            Navigate();
        }

        public void Navigate()
        {
            if (_core == null) return;
            _entered = false;
            // The curtain is shown only when auto login can run. A manual login page must stay
            // visible.
            if (AutoArmed) ShowCover(true);   // esconde o portão até o login subir; o timeout da cortina garante que ela sai
            string url = GameUrl + "?lang=" + L.Code
                + (Session != null && Session.Server > 0 ? "&s=" + Session.Server : "");
            _core.Navigate(url);
        }

        public void Reload()
        {
            if (_core == null) return;
            // If Reload throws, a full Navigate is done instead, which also re-arms the curtain.
            try { _core.Reload(); }
            catch { Navigate(); }
        }

        // Mantém o zoom do navegador em 100%
        public void ResetZoom()
        {
            if (_wv == null || _core == null) return;
            try
            {
                double z = _wv.ZoomFactor;
                // The 0.001 tolerance avoids rewriting the value for floating-point noise around
                // 1.0.
                if (Math.Abs(z - 1.0) > 0.001)
                {
                    Log.Write("cliente novo: zoom do navegador " + z.ToString("0.00", CultureInfo.InvariantCulture) + " -> 1.00 (" + Who() + ")");
                    _wv.ZoomFactor = 1.0;
                }
            }
            catch { }
        }

        public new void Focus()
        {
            if (_wv != null) { try { _wv.Focus(); } catch { } }
        }

        static bool IsGameHost(string host)
        {
            host = (host ?? "").ToLowerInvariant();
            // Matches the domain itself or a subdomain only. The leading dot keeps "xnorrodor.com"
            // from matching.
            return host == SiteDomain || host.EndsWith("." + SiteDomain);
        }

        static bool Internal(string url)
        {
            Uri u;
            if (!Uri.TryCreate(url ?? "", UriKind.Absolute, out u)) return false;
            // about:, data: and blob: stay inside. Every other http(s) host, and plain http to the
            // game, is treated as external.
            if (u.Scheme == "about" || u.Scheme == "data" || u.Scheme == "blob") return true;
            return u.Scheme == Uri.UriSchemeHttps && IsGameHost(u.Host);
        }

        void OnNavigationStarting(object s, CoreWebView2NavigationStartingEventArgs e)
        {
            if (!Internal(e.Uri))
            {
                e.Cancel = true; // links externos vão pro navegador do sistema
                OpenExternal(e.Uri);
                return;
            }
            Uri u;
            // The check on Visible avoids restarting the 30 s curtain timer on every navigation to
            // the gate.
            if (Uri.TryCreate(e.Uri, UriKind.Absolute, out u) && (u.AbsolutePath == "/" || u.AbsolutePath == "/index.html") && AutoArmed && !_cover.Visible)
                ShowCover(true);   // portão (re)carregando: cortina de volta
        }

        void OnNewWindow(object s, CoreWebView2NewWindowRequestedEventArgs e)
        {
            e.Handled = true; // nunca abre janela solta
            // about:, data: and blob: popups fall to OpenExternal, which drops them because they
            // are not http(s).
            if (Internal(e.Uri) && e.Uri.StartsWith("https:"))
                _core.Navigate(e.Uri);
            else
                OpenExternal(e.Uri);
        }

        static void OpenExternal(string url)
        {
            Uri u;
            if (!Uri.TryCreate(url ?? "", UriKind.Absolute, out u)) return;   // link mal formado não chega em Process.Start
            // Only http and https reach the shell. Malformed links were already dropped above.
            if (u.Scheme != Uri.UriSchemeHttps && u.Scheme != Uri.UriSchemeHttp) return;   // nunca file:/javascript: no navegador do sistema
            try { Process.Start(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true }); }
            catch { }
        }

        void OnNavigationCompleted(object s, CoreWebView2NavigationCompletedEventArgs e)
        {
            string src = (_core != null ? _core.Source : null) ?? "";
            Uri u;
            Uri.TryCreate(src, UriKind.Absolute, out u);
            string path = u != null ? u.AbsolutePath : "";
            Log.Write("cliente novo: página " + (e.IsSuccess ? "ok " : "falhou (" + e.WebErrorStatus + ") ") + path + " (" + Who() + ")");
            // Each document starts with no background request applied, so the current state is
            // pushed again to the new page.
            _fundoAplicado = null;   // página nova: o pedido de fundo é reenviado
            PushFundo();
            if (!e.IsSuccess)
            {
                if (_cover.Visible) ShowCover(false);
                return;
            }
            // A page that is neither failed nor on the game host leaves the curtain as it is. The
            // 30 s timeout is what removes it then.
            if (u == null || !IsGameHost(u.Host))
            {
                return;
            }
            if (path == "/" || path == "/index.html")
            {
                if (!AutoArmed)
                {
                    Reveal("sem credencial");   // entrada manual: o portão precisa ser visível
                    return;
                }
                int now = Environment.TickCount;
                // TickCount wraps, but int subtraction still gives the elapsed milliseconds.
                // 180000 ms is 3 min. Example: logins at 0 s, 60 s and 120 s leave 3 entries, so a
                // fourth gate load at 150 s reveals the page instead of retrying.
                _autoLogins.RemoveAll(t => now - t > 180000);
                if (_autoLogins.Count >= 3)
                {
                    Reveal("3 entradas em 3 min"); // login que não sai dele: para de tentar
                    return;
                }
                _autoLogins.Add(now);
                RunLogin();
            }
            else if (path.StartsWith("/s"))
            {
                ShowCover(false);
                if (!_entered)
                {
                    _entered = true;
                    var h = EnteredGame;
                    if (h != null) h();
                }
            }
            else
            {
                ShowCover(false);
            }
        }

        string Who() { return Session != null ? Session.Username : _profile; }

        public static string MapFps(int launcherFps) { return Html5Script.MapFps(launcherFps); }
        public static string MapQuality(string q) { return Html5Script.MapQuality(q); }

        public static string Js(string s) { return Html5Script.Js(s); }

        async void RunLogin()
        {
            GameSession s = Session;
            Settings st = _settings;
            if (_core == null || s == null) return;
            try
            {
                // Without settings, login uses 30 fps and "high" quality.
                string script = Html5Script.LoginScript(s.Username, s.Password, s.Server, MapFps(st != null ? st.Fps : 30), MapQuality(st != null ? st.Quality : "high"), L.Code);
                await _core.ExecuteScriptAsync(script);
                Log.Write("cliente novo: entrada automática enviada (" + s.Username + ", S" + s.Server + ", fps " + MapFps(st != null ? st.Fps : 30) + ")");
            }
            catch (Exception ex)
            {
                Log.Write("cliente novo: entrada automática falhou: " + ex.Message);
                Reveal("script falhou"); // no pior caso a página aparece como é
            }
        }

        void OnMessage(object s, CoreWebView2WebMessageReceivedEventArgs e)
        {
            string msg;
            try { msg = e.TryGetWebMessageAsString(); }
            catch { return; }
            // Messages over 600 chars are ignored. The captured error text is capped at 200 chars
            // and must contain no quote. Without a match, the handlers get an empty string.
            if (string.IsNullOrEmpty(msg) || msg.Length > 600) return;
            Log.Write("cliente novo: página diz " + msg.Replace("\n", " "));
            if (msg.Contains("\"tipo\":\"recusado\"") || msg.Contains("\"tipo\":\"erro\""))
            {
                var m = Regex.Match(msg, "\"erro\":\"([^\"]{0,200})\"");
                Reveal("portão recusou");
                var h = LoginRefused;
                if (h != null) h(m.Success ? m.Groups[1].Value : "");
            }
        }

        void OnProcessFailed(object s, CoreWebView2ProcessFailedEventArgs e)
        {
            Log.Write("cliente novo: processo falhou " + e.ProcessFailedKind + " (" + Who() + ")");
            // Only these three kinds hand the tab to the form for rebuilding. Other failure kinds
            // are only logged.
            if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited
                || e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessUnresponsive
                || e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited)
            {
                Ready = false;
                ShowCover(false);
                var h = Crashed;
                if (h != null) h(L.T("A tela do jogo parou de responder."));
            }
        }

        static bool IsShortcut(Keys k)
        {
            return k == Keys.F5 || k == Keys.F11 || k == (Keys.Control | Keys.T)
                || k == (Keys.Control | Keys.Tab) || k == (Keys.Control | Keys.Shift | Keys.Tab);
        }

        void OnKey(object s, KeyEventArgs e)
        {
            if (!IsShortcut(e.KeyData)) return;
            e.Handled = true;
            e.SuppressKeyPress = true;
            var h = ShortcutKey;
            if (h != null) h(e.KeyData);
        }

        // Fps ao vivo (engrenagem do jogo)
        public async Task<string> ApplyFps(int fps)
        {
            if (_core == null) return null;
            try
            {
                string res = await _core.ExecuteScriptAsync(Html5Script.FpsScript(fps));
                // ExecuteScriptAsync returns the result JSON-encoded, so a string result arrives
                // wrapped in quotes.
                res = (res ?? "").Trim('"');
                Log.Write("fps: " + MapFps(fps) + " na aba " + Who() + " -> " + res);
                return res;
            }
            catch (Exception ex)
            {
                Log.Write("fps: script falhou (" + Who() + "): " + ex.Message);
                return null;
            }
        }

        // Zoom do jogo ao vivo: step null só lê, 0 volta a 100%, positivo/negativo muda; NaN sem gancho
        public async Task<double> ZoomGame(int? step)
        {
            // Before entering the game, ZoomGame always returns NaN without running any script.
            if (_core == null || !_entered) return double.NaN;
            try
            {
                double v = Html5Script.ParseZoom(await _core.ExecuteScriptAsync(Html5Script.ZoomScript(step)));
                if (step.HasValue) Log.Write("zoom do jogo: " + (step.Value == 0 ? "100%" : step.Value > 0 ? "+" : "-") + " -> " + (double.IsNaN(v) ? "sem gancho" : ((int)Math.Round(v * 100)) + "%") + " (" + Who() + ")");
                return v;
            }
            catch { return double.NaN; }
        }

        /// <summary>Janela em segundo plano: pede ao jogo o fps reduzido; de volta à frente, o normal.</summary>
        public void SetBackground(bool fundo)
        {
            _fundo = fundo;
            PushFundo();
        }

        async void PushFundo()
        {
            if (_core == null || _fundoAplicado == _fundo) return;
            bool v = _fundo;
            _fundoAplicado = v;   // antes do await: rajada de trocas colapsa no último estado
            try
            {
                string res = (await _core.ExecuteScriptAsync(Html5Script.FpsFundoScript(v)) ?? "").Trim('"');
                Log.Write("fps fundo: " + (v ? "25 (atrás)" : "normal (ativa)") + " na aba " + Who() + " -> " + res);
            }
            catch (Exception ex)
            {
                // Clear the mark only if no newer request replaced it meanwhile. Null makes the
                // next PushFundo send again, because null never equals a bool.
                if (_fundoAplicado == v) _fundoAplicado = null;   // não aplicado: o próximo pedido tenta de novo
                Log.Write("fps fundo: script falhou (" + Who() + "): " + ex.Message);
            }
        }

        /// <summary>Nitidez: grava na chave do site</summary>
        public async void ApplyQuality(string q)
        {
            if (_core == null) return;
            // The value passes through Js for escaping. The try in the page keeps a storage error
            // from reaching ExecuteScriptAsync.
            try { await _core.ExecuteScriptAsync("try{localStorage.setItem('forja_nitidez3'," + Js(MapQuality(q)) + ")}catch(e){}"); }
            catch { }
        }

        public void SetMuted(bool mute)
        {
            _muted = mute;
            if (_core == null) return;
            try { _core.IsMuted = mute; }
            catch (Exception e) { Log.Write("cliente novo: mudo: " + e.Message); }
        }

        public async Task ClearCache()
        {
            if (_core == null) return;
            try
            {
                // cache de disco + Cache Storage + service workers
                await _core.Profile.ClearBrowsingDataAsync(
                    CoreWebView2BrowsingDataKinds.DiskCache | CoreWebView2BrowsingDataKinds.CacheStorage
                    | CoreWebView2BrowsingDataKinds.ServiceWorkers);
                Log.Write("cliente novo: cache limpo (" + _profile + ")");
            }
            catch (Exception e) { Log.Write("cliente novo: limpar cache: " + e.Message); }
        }

        static readonly object _envLock = new object();
        // Sonda de descoberta da raiz dos perfis (nasce, olha o CoreWebView2Profile.ProfilePath e fecha)
        const string ProbeName = "fm__sonda";
        static CoreWebView2Controller _probe;
        static readonly HashSet<string> ProfilesInUse = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        static readonly string[] ObsProcs = { "obs64", "obs32", "obs", "Streamlabs OBS", "Streamlabs Desktop", "XSplit.Core", "TwitchStudio", "PRISMLiveStudio" };

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Frees the profile name, so the next tab for this account can use it without a
                // suffix.
                lock (ProfilesInUse) ProfilesInUse.Remove(_profile);
                _coverTimeout.Dispose();
                if (_wv != null)
                {
                    // The page is moved off the game before the control is disposed.
                    try { if (_core != null) _core.Navigate("about:blank"); } catch { }
                    try { _wv.Dispose(); }
                    catch (Exception e) { Log.Write("cliente novo: dispose: " + e.Message); }
                    _wv = null;
                    _core = null;
                }
            }
            base.Dispose(disposing);
        }
    }
}
