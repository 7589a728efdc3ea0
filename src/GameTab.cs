/*
 * Hosts one account's session inside a panel. Built without a session, it shows a login form. A
 * successful login stores the session, records the account, removes the form, loads an Html5Host
 * and starts a 20-second keep-alive timer. A crash or failed start of the current client shows a
 * centered "connection lost" panel, whose retry button reuses the ready client or loads a new one.
 * SwitchServer logs in again with a forced server prompt and swaps in the new session. Shutdown
 * stops the timer, disposes the client, sends a bye and disposes the ApiClient only when the tab
 * owns it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BelbeFen
{
    /// <summary>A character's session in its own tab: its login form, its
    /// own Html5 client and its ApiClient.</summary>
    public sealed class GameTab : Panel
    {
        private readonly ApiClient _api;
        /// <summary>
        /// When true, Shutdown disposes _api; otherwise the client is left to whoever passed it in.
        /// </summary>
        private readonly bool _ownApi;
        private readonly Settings _settings;
        /// <summary>
        /// Null while the tab is still a login form; set by LoginEx and replaced by SwitchServer.
        /// </summary>
        private GameSession _session;
        /// <summary>
        /// The current client; handlers of older clients compare against this by reference so they
        /// stop acting once the client is replaced.
        /// </summary>
        private Html5Host _html5;
        /// <summary>
        /// Kept so a client created later by LoadGame starts in the same background mode.
        /// </summary>
        private bool _background;
        private readonly System.Windows.Forms.Timer _beat;
        private Panel _lostPanel;
        private System.Windows.Forms.Label _lostText;
        private GoldButton _lostRetry;
        private TabLoginPanel _login;
        private string _title = "Forja Garralia";

        /// <summary>
        /// Cleared by SwitchServer when the server changes; read outside this class.
        /// </summary>
        public string PingHost;
        public int PingPort;
        /// <summary>
        /// Reset to 1 at construction and at every LoadGame, where FpsStateChanged is also raised.
        /// </summary>
        public int FpsState { get; private set; }

        /// <summary>Server list dialog callback; kept after login so a manual
        /// server switch can ask for the server again.</summary>
        public Func<List<ServerInfo>, long, Task<long>> Chooser;

        /// <summary>Server switch in progress.</summary>
        private bool _switching;

        public ApiClient Api { get { return _api; } }
        public GameSession Session { get { return _session; } }
        public bool HasSession { get { return _session != null; } }
        public string Username { get { return _session == null ? null : _session.Username; } }
        public bool IsHtml5 { get { return true; } }
        /// <summary>
        /// With Character "Hero" and ServerLabel "S3" this gives "Hero · S3"; an empty Character
        /// falls back to Username, and an empty label drops the separator.
        /// </summary>
        public string Label
        {
            get
            {
                if (_session == null) return L.T("Nova conta");
                string ch = !String.IsNullOrEmpty(_session.Character) ? _session.Character : _session.Username;
                return String.IsNullOrEmpty(_session.ServerLabel) ? ch : (ch + " · " + _session.ServerLabel);
            }
        }
        public string Tooltip
        {
            get
            {
                // Yields _title + " - " + Username, plus " (label)" when a server label exists.
                return _session != null
                    ? _title + " - " + _session.Username + (String.IsNullOrEmpty(_session.ServerLabel) ? "" : " (" + _session.ServerLabel + ")")
                    : L.T("Nova conta");
            }
        }

        public event Action<GameTab> TitleChanged;
        public event Action<GameTab> CloseRequested;
        public event Action<GameTab, string> BackToLoginRequested;
        public event Action<GameTab> SessionChanged;
        public event Action<GameTab> FpsStateChanged;
        public event Action<GameTab, Keys> ShortcutPressed;
        public event Action<GameTab, bool> FullScreenRequested;

        public GameTab(ApiClient api, bool ownApi, Settings settings, GameSession session)
        {
            _api = api;
            _ownApi = ownApi;
            _settings = settings;
            _session = session;
            Dock = DockStyle.Fill;
            BackColor = Color.Black;
            Visible = false;
            FpsState = 1;

            // The WinForms timer ticks on the UI thread every 20000 ms and only runs after Start.
            // Ticks without a session or Csid do nothing, a false result is only logged, and
            // exceptions are swallowed so the async handler cannot fault.
            _beat = new System.Windows.Forms.Timer { Interval = 20000 };
            _beat.Tick += async delegate
            {
                if (_session == null || String.IsNullOrEmpty(_session.Csid)) return;
                try { if (!await _api.Beat(_session.Csid)) Log.Write("beat failed (" + _session.Username + ")"); }
                catch (Exception) { }
            };

            // Built hidden up front so ShowLost can reveal it for any later failure.
            BuildLostPanel();

            // "Nova conta": the tab starts as its own login form.
            if (_session == null) ShowLogin();
        }

        /// <summary>
        /// Does nothing while a form already exists. Submit passes remember as "1" or "0" so
        /// LoginEx either protects and saves the password or saves an empty one, with no fixed
        /// server.
        /// </summary>
        private void ShowLogin()
        {
            if (_login != null) return;
            _login = new TabLoginPanel(_settings.RememberPassword);
            _login.Submit += delegate(string u, string p, bool remember) { Login(u, p, remember ? "1" : "0", 0); };
            _login.Cancel += delegate { if (CloseRequested != null) CloseRequested(this); };
            Controls.Add(_login);
            Resize += delegate { CenterLogin(); };
            CenterLogin();
        }

        private void CenterLogin()
        {
            if (_login != null)
                _login.Location = new Point(Math.Max(0, (Width - _login.Width) / 2), Math.Max(0, (Height - _login.Height) / 2));
        }

        /// <summary>Sign in from a saved account. askServer: ask which server
        /// to use (its saved character is still restored after the pick).</summary>
        public void StartAuto(SavedAccount a)
        {
            StartAuto(a, false);
        }

        /// <summary>
        /// Does nothing if the tab already has a session or the account is null. An empty password,
        /// whether none was saved or it could not be unprotected, leaves the form waiting for
        /// manual entry. Remember is passed as null, so LoginEx hands null rather than a password
        /// to Contas.Upsert.
        /// </summary>
        public void StartAuto(SavedAccount a, bool askServer)
        {
            if (_session != null || a == null) return;
            ShowLogin();
            _login.Prefill(a.User, a.HasPassword);
            string pass = a.HasPassword ? SavedSecret.UnprotectConta(a.PassDpapi) : "";
            if (pass.Length == 0)
            {
                if (a.HasPassword) Log.Write("contas: senha guardada não abriu (outro usuário do Windows?) " + a.User);
                _login.Busy(false, L.T("Sem senha guardada: digite a senha para entrar."));
                _login.FocusStart();
                return;
            }
            // Asking the server passes fixedServer 0 with the saved server only as the preferred
            // pick; otherwise the saved server is fixed.
            if (askServer) LoginEx(a.User, pass, null, 0, a.Server, true);
            else Login(a.User, pass, null, a.Server);
        }

        /// <summary>
        /// Looks up the user's saved server to use as the preferred choice; any lookup failure
        /// leaves it at 0.
        /// </summary>
        private void Login(string u, string p, string remember, long fixedServer)
        {
            long savedSrv = 0;
            try { SavedAccount sa = Contas.Find(u); if (sa != null) savedSrv = sa.Server; }
            catch (Exception) { }
            LoginEx(u, p, remember, fixedServer, savedSrv, false);
        }

        /// <summary>
        /// Async void, so every failure is caught here and shown on the form.
        /// </summary>
        private async void LoginEx(string u, string p, string remember, long fixedServer, long preferred, bool forceAsk)
        {
            if (_login == null) return;
            // Check the WebView2 runtime before the login shows "Conectando".
            if (!Html5Host.EnsureRuntime(FindForm()))
            {
                _login.Busy(false, L.T("Instale o WebView2 para jogar."));
                return;
            }
            _login.Busy(true, L.T("Conectando..."));
            try
            {
                _session = await _api.LoginOnly(u, p, default(CancellationToken), Chooser, fixedServer, preferred, forceAsk);
                Log.Write("tab login ok: " + _session);
                try
                {
                    // Null remember gives null, "1" gives the protected password, and anything
                    // else gives an empty string.
                    string passProt = remember == null ? null
                        : (remember == "1" ? SavedSecret.ProtectConta(p) : "");
                    Contas.Upsert(_session.Username, passProt, "novo", _session.Server, _session.ServerLabel, _session.Character);
                }
                catch (Exception ex) { Log.Write("contas: " + ex.Message); }
                // The form is removed and nulled before Start so the client takes its place.
                Controls.Remove(_login);
                _login.Dispose();
                _login = null;
                Start();
                if (SessionChanged != null) SessionChanged(this);
            }
            catch (ApiException ex)
            {
                // _login is checked again because exceptions thrown by Start or by SessionChanged
                // handlers, after the form was disposed, also reach these handlers.
                if (_login != null) _login.Busy(false, ex.Message);
            }
            catch (Exception ex)
            {
                Log.Write("tab login error: " + ex.GetType().Name + ": " + ex.Message);
                if (_login != null) _login.Busy(false, L.T("Erro inesperado: ") + ex.Message);
            }
        }

        /// <summary>True when the tab can switch servers by itself: a
        /// logged-in Html5 session with its password and no switch running.</summary>
        public bool CanSwitchServer { get { return _session != null && _session.Html5 && !String.IsNullOrEmpty(_session.Password) && !_switching; } }

        /// <summary>Direct server switch: log in again asking for the server
        /// and reload into it. Cancelling the dialog keeps the current server.</summary>
        public async void SwitchServer()
        {
            if (!CanSwitchServer)
            {
                Log.Write("trocar servidor: sem sessão/senha nesta aba");
                return;
            }
            _switching = true;
            GameSession old = _session;
            try
            {
                GameSession s = await _api.LoginOnly(old.Username, old.Password, default(CancellationToken),
                    Chooser, 0, old.Server, true);
                // Picking the same server, or a result of 0 or less, leaves the current session
                // untouched.
                if (s.Server == old.Server || s.Server <= 0)
                {
                    Log.Write("trocar servidor: continua em S" + old.Server + " (" + old.Username + ")");
                    return;
                }
                Log.Write("trocar servidor: " + old.Username + " S" + old.Server + " -> S" + s.Server);
                _session = s;
                PingHost = null;
                // The password argument is null here, unlike LoginEx, which passes a protected or
                // empty value.
                try { Contas.Upsert(s.Username, null, "novo", s.Server, s.ServerLabel, s.Character); }
                catch (Exception ex) { Log.Write("contas: " + ex.Message); }
                if (_lostPanel != null) _lostPanel.Visible = false;
                if (_html5 != null && _html5.Ready)
                {
                    // Hot switch in the same Html5Host: only the session
                    // changes and the client navigates again.
                    _html5.Session = s;
                    _html5.Navigate();
                }
                else LoadGame();
                if (SessionChanged != null) SessionChanged(this);
            }
            catch (ApiException ex)
            {
                // An ApiException carrying the localized server-choice prompt is not shown; other
                // API errors open a dialog.
                if (ex.Message != L.T("Escolha um servidor para entrar."))
                    Dialog.Info(FindForm(), L.T("Dica"), ex.Message);
            }
            catch (Exception ex)
            {
                Log.Write("trocar servidor: " + ex.GetType().Name + ": " + ex.Message);
                Dialog.Info(FindForm(), L.T("Dica"), L.T("Erro inesperado: ") + ex.Message);
            }
            finally { _switching = false; }
        }

        /// <summary>Resets the client's zoom.</summary>
        public void ResetZoom()
        {
            if (_html5 != null) _html5.ResetZoom();
        }

        /// <summary>Give the keyboard to the client (Focus-all shortcut).</summary>
        public void FocusContent()
        {
            if (_html5 != null) _html5.Focus();
            else if (_login != null) _login.FocusStart();
        }

        /// <summary>
        /// Does nothing without a session. Called after login, it loads the client and then starts
        /// the keep-alive.
        /// </summary>
        public void Start()
        {
            if (_session == null) return;
            LoadGame();
            _beat.Start();
        }

        private void BuildLostPanel()
        {
            // Fixed at 430x170 and recentered on every Resize and each time it is shown.
            _lostPanel = new Panel { Visible = false, Size = new Size(430, 170), BackColor = Color.FromArgb(0x25, 0x25, 0x25) };
            _lostPanel.Paint += delegate(object s, PaintEventArgs e)
            {
                // Width-1 and Height-1 keep the one-pixel border inside the panel.
                using (var pen = new Pen(Theme.GoldDark)) e.Graphics.DrawRectangle(pen, 0, 0, _lostPanel.Width - 1, _lostPanel.Height - 1);
            };
            var title = new System.Windows.Forms.Label
            {
                Text = L.T("Conexão perdida"), ForeColor = Color.White, BackColor = Color.Transparent,
                Font = new Font("Georgia", 14f, FontStyle.Bold), AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter, Bounds = new Rectangle(10, 12, 410, 30)
            };
            _lostText = new System.Windows.Forms.Label
            {
                ForeColor = Theme.Text, BackColor = Color.Transparent,
                Font = new Font("Microsoft YaHei UI", 10f), AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter, Bounds = new Rectangle(15, 48, 400, 60)
            };
            _lostRetry = new GoldButton(L.T("Reconectar")) { Bounds = new Rectangle(55, 118, 150, 38) };
            var quitBtn = new GoldButton(L.T("Sair")) { Bounds = new Rectangle(225, 118, 150, 38) };
            _lostRetry.Pressed += delegate { Reconnect(); };
            quitBtn.Pressed += delegate { if (CloseRequested != null) CloseRequested(this); };
            _lostPanel.Controls.AddRange(new Control[] { title, _lostText, _lostRetry, quitBtn });
            Controls.Add(_lostPanel);
            Resize += delegate { CenterLost(); };
        }

        private void CenterLost()
        {
            if (_lostPanel != null)
                _lostPanel.Location = new Point(Math.Max(0, (Width - _lostPanel.Width) / 2), Math.Max(0, (Height - _lostPanel.Height) / 2));
        }

        /// <summary>
        /// Skipped once the tab is disposed. A null text uses the default message, and the retry
        /// button is re-enabled each time.
        /// </summary>
        private void ShowLost(string text)
        {
            if (IsDisposed) return;
            _lostText.Text = text ?? L.T("A conexão com o jogo caiu.\nSe a sua conta entrou em outro lugar, reconectar vai desconectar o outro.");
            CenterLost();
            _lostPanel.Visible = true;
            _lostPanel.BringToFront();
            _lostRetry.Enabled = true;
        }

        /// <summary>
        /// Without a session it does nothing, and without a stored password it asks the owner to go
        /// back to login.
        /// </summary>
        public void Reconnect()
        {
            if (_session == null) return;
            if (String.IsNullOrEmpty(_session.Password))
            {
                Log.Write("reconnect: no credential, back to login");
                GoToLogin(L.T("Sessão encerrada. Entre novamente."));
                return;
            }
            _lostPanel.Visible = false;
            if (_html5 != null && _html5.Ready)
            {
                // Reconnect in the same client, without disposing the WebView2.
                Log.Write("reconnect: portão de novo " + Username);
                _html5.Session = _session;
                _html5.Navigate();
                return;
            }
            LoadGame();
        }

        private void GoToLogin(string msg)
        {
            if (BackToLoginRequested != null) BackToLoginRequested(this, msg);
        }

        /// <summary>
        /// Removes the client from Controls before disposing it, logs disposal errors and nulls the
        /// field, so ReferenceEquals checks in older handlers fail.
        /// </summary>
        private void DropHtml5()
        {
            if (_html5 == null) return;
            Controls.Remove(_html5);
            try { _html5.Dispose(); }
            catch (Exception ex) { Log.Write("cliente novo dispose: " + ex.Message); }
            _html5 = null;
        }

        /// <summary>Html5 client in this tab.</summary>
        public async void LoadGame()
        {
            if (_session == null) return;
            DropHtml5();
            var h5 = new Html5Host(_session.Username);
            _html5 = h5;
            Controls.Add(h5); // the lost panel stays on top
            h5.SendToBack();
            h5.Crashed += delegate(string text)
            {
                try
                {
                    // BeginInvoke runs ShowLost on the UI thread; an exception from it, such as a
                    // missing handle during teardown, is swallowed.
                    BeginInvoke(new Action(delegate
                    {
                        // Ignore crashes of clients replaced by a new login.
                        if (ReferenceEquals(_html5, h5)) ShowLost(text);
                    }));
                }
                catch (Exception) { }
            };
            h5.ShortcutKey += delegate(Keys k) { if (ShortcutPressed != null) ShortcutPressed(this, k); };
            h5.FullScreenRequested += delegate(bool on) { if (FullScreenRequested != null) FullScreenRequested(this, on); };
            h5.EnteredGame += delegate { if (TitleChanged != null) TitleChanged(this); };
            h5.SetBackground(_background);
            h5.SetMuted(_settings.Muted);
            h5.LoginRefused += delegate(string err)
            {
                Log.Write("cliente novo: portão recusou (" + Username + "): " + err);
            };
            // Every new client starts the FPS state at 1 and notifies listeners.
            FpsState = 1;
            if (FpsStateChanged != null) FpsStateChanged(this);
            try
            {
                await h5.Start(_session, _settings);
                // Focus goes to the client only if it is still current and the tab is visible.
                if (ReferenceEquals(_html5, h5) && Visible) h5.Focus();
            }
            catch (ApiException ex)
            {
                Log.Write("cliente novo: " + ex.Message);
                if (ReferenceEquals(_html5, h5)) ShowLost(ex.Message);
            }
            catch (Exception ex)
            {
                // Failures while creating the WebView2 are logged and shown.
                Log.Write("cliente novo: falhou ao criar o WebView2: " + ex);
                if (ReferenceEquals(_html5, h5))
                    ShowLost(L.T("Não foi possível abrir o jogo (WebView2).\n") + ex.Message);
            }
        }

        /// <summary>Mirrors mute into the running client.</summary>
        public void SetMuted(bool mute)
        {
            if (_html5 != null) _html5.SetMuted(mute);
        }

        /// <summary>Background mode for the running client.</summary>
        public void SetBackground(bool on)
        {
            _background = on;
            if (_html5 != null) _html5.SetBackground(on);
        }

        /// <summary>Clears the Html5 client's cache.</summary>
        public Task ClearHtml5Cache()
        {
            // Returns an already completed task when there is no client.
            return _html5 == null ? Task.FromResult(0) : _html5.ClearCache();
        }

        /// <summary>Browser version of this tab's Html5 client.</summary>
        public string Html5Version { get { return _html5 == null ? null : _html5.BrowserVersion; } }

        /// <summary>Push a quality preset into the running client.</summary>
        public void ApplyQuality(string q)
        {
            if (_html5 != null) _html5.ApplyQuality(q);
        }

        /// <summary>Game zoom and live FPS for the Html5 client.</summary>
        public Task<double> Zoom(int? step) { return _html5 == null ? Task.FromResult(double.NaN) : _html5.ZoomGame(step); }
        public Task<string> FpsChanged() { return _html5 == null ? Task.FromResult((string)null) : _html5.ApplyFps(_settings.Fps); }

        /// <summary>
        /// Stops the timer and drops the client before releasing the session. Bye runs on the
        /// thread pool and the wait is capped at 3 seconds, so a slow server delays closing by at
        /// most that. Errors, including from the wait, are ignored.
        /// </summary>
        public void Shutdown()
        {
            _beat.Stop();
            DropHtml5();
            // Release the session server-side fast, off the UI path.
            if (_session != null && !String.IsNullOrEmpty(_session.Csid))
            {
                // The Csid is copied to a local before the lambda captures it.
                string csid = _session.Csid;
                try { Task.Run(delegate { return _api.Bye(csid); }).Wait(3000); }
                catch (Exception) { }
            }
            if (_ownApi)
                try { _api.Dispose(); } catch (Exception) { }
        }

        /// <summary>
        /// Disposes only the timer and the client; the bye and the ApiClient disposal happen in
        /// Shutdown.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _beat.Dispose();
                DropHtml5();
            }
            base.Dispose(disposing);
        }
    }
}
