/*
 * Runs a borderless game window that holds up to four tabs, each a GameTab with its own login
 * session, under a custom strip of tab names, window buttons, status pill, zoom and FPS buttons,
 * plus an optional saved-accounts side panel. Tabs raise events (shortcuts, fullscreen, close,
 * back to login, session or FPS changes) that the form posts to the UI thread and turns into
 * activation, closing or strip updates. The active tab drives the pill, the FPS button, the zoom
 * readout and the ping target, and ApplyBackgroundFps puts every other tab into background mode.
 * The shared Settings object is read in the constructor, changed and saved at once by menu
 * actions, and given the window size on closing. WndProc supplies the window chrome: no frame,
 * edge resizing, DPI moves and the global F9 hotkey.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BelbeFen
{
    /// <summary>
    /// Janela do jogo: uma ABA por conta. Sem borda do Windows, com a faixa própria
    /// (abas dos nomes, +, minimizar, maximizar, fechar e o botão de configurações)
    /// e o menu de configurações (com "Sair para o login").
    /// </summary>
    public sealed class GameForm : Form
    {
        private const int BarH = 39;   // altura da faixa
        private const int Edge = 4;    // borda da janela em modo normal
        /// <summary>
        /// Shared limit for both ways of adding a tab, AddAccountTab and OpenSaved; at the limit a
        /// notice is shown instead of a new tab.
        /// </summary>
        public const int MaxTabs = 4;

        private readonly ApiClient _api;
        private readonly Settings _settings;
        private readonly NaviBar _bar;
        private readonly Panel _stage;
        private readonly ContextMenuStrip _menu;
        private readonly ImageButton _btnMax;

        /// <summary>
        /// Tab order as shown in the strip: the bar is given this same list (_bar.Tabs), so adding
        /// or removing here changes what it paints after Invalidate; CycleTab and CloseTab rely on
        /// these indexes.
        /// </summary>
        private readonly List<GameTab> _tabs = new List<GameTab>();
        /// <summary>
        /// Tab that drives the pill, FPS button, zoom readout, ping target and F5; null before the
        /// first activation in Shown and briefly inside CloseTab while a successor is picked.
        /// </summary>
        private GameTab _active;

        private ServerMonitor _monitor;
        /// <summary>
        /// True while the window covers the whole monitor with the strip hidden; OnResize treats it
        /// like maximized, and dragging, double-click maximize and edge resizing are blocked.
        /// </summary>
        private bool _fullscreen;
        /// <summary>
        /// Set once the close is already decided (last tab closed silently, back to login), so
        /// OnFormClosing skips its confirmation dialog.
        /// </summary>
        private bool _closingConfirmed;
        /// <summary>
        /// True while F9 has hidden the window; the global hotkey is registered only during that
        /// time and all tabs are in background mode.
        /// </summary>
        private bool _bossHidden;
        private const int BossHotkeyId = 0x4246;   // "BF"
        /// <summary>
        /// Bounds and state captured on entering fullscreen and put back on leaving it.
        /// </summary>
        private Rectangle _prevBounds;
        private FormWindowState _prevState;
        /// <summary>
        /// Last window state seen by OnResize, so background modes are recomputed on a real
        /// minimize, restore or maximize and not on every size step.
        /// </summary>
        private FormWindowState _lastFpsState = FormWindowState.Normal;
        /// <summary>
        /// Process waveOut volume from before muting; it starts at the maximum, so unmuting with
        /// nothing captured restores full volume.
        /// </summary>
        private uint _savedVolume = 0xFFFFFFFF;

        /// <summary>
        /// Exposed for the code that opened this form, to read after it closes: true when the user
        /// chose to go back to login or the last tab lost its login, with LoginMessage carrying
        /// that tab's text.
        /// </summary>
        public bool BackToLogin { get; private set; }
        public string LoginMessage { get; private set; }

        private ToolStripMenuItem _qHigh, _qMed, _qLow, _sound, _full;
        private FpsButton _fpsBtn;
        private ContextMenuStrip _fpsMenu;
        private StatusPill _pill;
        private ZoomButton _zoomBtn;
        // Enquanto uma troca de fator está em curso, os tiques do timer não
        // empilham outra.
        private bool _zoomBusy;
        private AccountsPanel _side;
        private ToolStripMenuItem _switchItem, _sideItem, _fpsFreeItem, _obsAuto, _obsSempre, _obsNunca;
        private ArrowButton _sideShow;
        /// <summary>
        /// Polls the active tab's zoom every 2 s so the strip button follows changes made inside
        /// the game.
        /// </summary>
        private readonly System.Windows.Forms.Timer _zoomTimer = new System.Windows.Forms.Timer { Interval = 2000 };
        /// <summary>
        /// Refreshes the player count every 30 s; ApplyActiveToPill restarts it on each tab change.
        /// </summary>
        private readonly System.Windows.Forms.Timer _onlineTimer = new System.Windows.Forms.Timer { Interval = 30000 };
        // Janela fora do foco (alt-tab, outra janela): pausa o render do jogo também.
        private bool _semFoco;
        /// <summary>
        /// Static, so the reload hint in SetFps appears at most once per process, even across
        /// windows.
        /// </summary>
        private static bool _fpsTipShown;

        public GameForm(ApiClient api, GameSession session, Settings settings)
        {
            _api = api;
            _settings = settings;
            Text = "NorroDor";
            Icon = Program.AppIcon;
            FormBorderStyle = FormBorderStyle.None;
            BackColor = Color.FromArgb(0x14, 0x14, 0x14);
            StartPosition = FormStartPosition.CenterScreen;
            KeyPreview = true;
            DoubleBuffered = true;
            Padding = new Padding(Edge);

            _bar = new NaviBar { Dock = DockStyle.Top, Height = BarH };
            _stage = new Panel { Dock = DockStyle.Fill, BackColor = Color.Black };
            _side = new AccountsPanel { Dock = DockStyle.Left, Visible = settings.PainelContas };
            // Lets the panel ask whether a saved account already has a tab; only tabs with a
            // session count (see OpenTabFor).
            _side.IsOpen = name => OpenTabFor(name) != null;
            _side.OpenRequested += a => OpenSaved(a);
            _side.OpenOtherServerRequested += a => OpenSaved(a, true);
            _side.HideRequested += () => ShowSide(false);
            // Add order matters for docking: WinForms docks the last added control first, so the
            // bar takes the full top width, the side panel docks left below it and the stage fills
            // the rest.
            Controls.Add(_stage);
            Controls.Add(_side);
            Controls.Add(_bar);
            // Arrow that reopens the hidden side panel; it sits at x=46 inside the bar and is
            // visible only while the panel is hidden.
            _sideShow = new ArrowButton(false)
            {
                Location = new Point(46, 9), Visible = !settings.PainelContas
            };
            _sideShow.Click += delegate { ShowSide(true); };
            _bar.Controls.Add(_sideShow);
            _bar.Tips.SetToolTip(_sideShow, L.T("Mostrar o painel de contas"));
            // Tabs start at 76 while the arrow is visible, leaving room for it, and at 50 when the
            // panel is open; ShowSide keeps this in sync.
            _bar.TabsLeft = settings.PainelContas ? 50 : 76;

            // The last argument counts slots from the right edge: 0 is close and 5 is refresh;
            // PlaceFpsButton relies on these six slots when placing the FPS button.
            ImageButton btnClose = Btn("navi_close", L.T("Sair"), 0);
            _btnMax = Btn("navi_max", L.T("Maximizar"), 1);
            ImageButton btnMin = Btn("navi_mini", L.T("Minimizar"), 2);
            ImageButton btnSet = Btn("navi_item_setting", L.T("Configurações"), 3);
            ImageButton btnNew = Btn("navi_item_add_user", L.T("Múltiplas contas"), 4);
            ImageButton btnRe = Btn("navi_item_refresh", L.T("Reconectar (reiniciar o jogo)"), 5);
            btnClose.Click += delegate { Close(); };
            _btnMax.Click += delegate { ToggleMaximize(); };
            btnMin.Click += delegate { WindowState = FormWindowState.Minimized; };
            // The refresh button and F5 both go through the active tab's Reconnect; with no active
            // tab they do nothing.
            btnRe.Click += delegate { if (_active != null) _active.Reconnect(); };
            btnNew.Click += delegate { AddAccountTab(); };

            _menu = BuildMenu();
            // The menu pops under the settings button, shifted left and down to line up with the
            // bottom of the strip.
            btnSet.Click += delegate { _menu.Show(btnSet, new Point(-58, BarH - 9)); };

            _bar.Tabs = _tabs;
            _bar.TabClicked += delegate(GameTab t) { ActivateTab(t); };
            _bar.TabCloseClicked += delegate(GameTab t) { CloseTab(t, false); };
            _bar.PlusClicked += delegate { AddAccountTab(); };
            _fpsMenu = BuildFpsMenu();
            _fpsBtn = new FpsButton
            {
                Anchor = AnchorStyles.Top | AnchorStyles.Right
            };
            _fpsBtn.Click += delegate { _fpsMenu.Show(_fpsBtn, new Point(0, _fpsBtn.Height + 2)); };
            _bar.Controls.Add(_fpsBtn);
            _bar.Tips.SetToolTip(_fpsBtn, L.T(
                "FPS (quadros por segundo). 30 = padrão do jogo. Acima de 30 a imagem fica " +
                "mais fluida e o jogo também fica mais rápido."));
            // The pill shows players, ping and mute state; its width follows its text, so
            // WidthChanged reruns the right-side layout.
            _pill = new StatusPill(_bar.Tips)
            {
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                Open = settings.StatusBar,
                Muted = settings.Muted,
            };
            // Expanding or collapsing the pill is saved at once, so the next window opens the same
            // way.
            _pill.ToggleClicked += delegate
            {
                _settings.StatusBar = !_settings.StatusBar;
                _settings.Save();
                _pill.Open = _settings.StatusBar;
            };
            _pill.MuteClicked += delegate { SetMuted(!_settings.Muted); };
            _pill.WidthChanged += delegate { PlaceFpsButton(); };
            _bar.Controls.Add(_pill);
            _zoomBtn = new ZoomButton
            {
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
            };
            // d is the step from the zoom button; ZoomGame passes it to the active tab and
            // reflects the result.
            _zoomBtn.ZoomClicked += delegate(int d) { ZoomGame(d); };
            _bar.Controls.Add(_zoomBtn);
            UpdateZoomTip();
            // Acompanha mudanças de escala feitas fora dos botões da faixa.
            _zoomTimer.Tick += delegate
            { if (WindowState != FormWindowState.Minimized && Visible)
                ZoomGame(); };
            _zoomTimer.Start();
            // Any width change of the bar moves the right-aligned group and rechecks the compact
            // zoom rule.
            _bar.SizeChanged += delegate { PlaceFpsButton(); };
            UpdateFpsButton();

            _bar.DragRequested += delegate
            {
                // Native drag moves the window; it is ignored when minimized or fullscreen so the
                // fullscreen bounds stay put.
                if (WindowState != FormWindowState.Minimized && !_fullscreen)
                    Native.DragWindow(this);
            };
            _bar.DoubleClicked += delegate { if (!_fullscreen) ToggleMaximize(); };

            // One monitor for the whole window, created without a target; RetargetPing points it
            // at the active tab's server later.
            _monitor = new ServerMonitor(null, 0);
            _monitor.Changed += delegate
            {
                // Changed may fire off the UI thread, so the pill update is posted with
                // BeginInvoke; the checks and catch cover a form that is closing or has no handle
                // yet.
                try
                { if (!IsDisposed && IsHandleCreated)
                        BeginInvoke((Action)delegate { if (_pill != null) _pill.Measured(); }); }
                catch (Exception) { }
            };
            _pill.Monitor = _monitor;
            _onlineTimer.Tick += delegate { RefreshPlayers(); };

            // Tamanho padrão para caber o jogo (1000×600) no tamanho salvo, mais o painel de contas
            // quando visível; nunca maior que a tela.
            MinimumSize = new Size(1000 + Edge * 2, 600 + BarH + Edge * 2);   // faixa + borda de 4
            // Worked example: saved 1280×720 with the panel shown gives a width of 1280+PanelW+8
            // and a height of 720+39+8=767; saved values under 1000×600 are raised to that. If
            // either side exceeds the primary working area, both are clamped and Maximized is set
            // so Shown maximizes.
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            Size def = new Size(Math.Max(1000, settings.Width) + (settings.PainelContas ? AccountsPanel.PanelW : 0) + Edge * 2, Math.Max(600, settings.Height) + BarH + Edge * 2);
            if (def.Width > wa.Width || def.Height > wa.Height)
            { def = new Size(Math.Min(def.Width, wa.Width), Math.Min(def.Height, wa.Height)); settings.Maximized = true; }
            Size = def;

            // Debounce: each stage resize restarts the 700 ms timer, so one size line is logged
            // after resizing stops instead of one per step.
            System.Windows.Forms.Timer sizeLog = new System.Windows.Forms.Timer { Interval = 700 };
            sizeLog.Tick += delegate
            {
                sizeLog.Stop();
                Log.Write("game area " + _stage.ClientSize.Width + "x" + _stage.ClientSize.Height);
            };
            _stage.SizeChanged += delegate { sizeLog.Stop(); sizeLog.Start(); };

            // The first tab reuses the login's ApiClient and session (ownApi false); it is
            // activated and started only in Shown, after the handle exists and any maximize has
            // been applied.
            GameTab first = NewTab(_api, false, session);
            // Muting here comes after NewTab so the first tab is already in the list that SetMuted
            // walks.
            if (settings.Muted) SetMuted(true);
            Shown += delegate
            {
                if (settings.Maximized) ToggleMaximize();
                ActivateTab(first);
                first.Start();
                CheckUpdates(false);
            };
        }

        // Botões da faixa, ancorados ao topo direito, contados a partir da direita
        private ImageButton Btn(string img, string tip, int fromRight)
        {
            // Worked example: with a bar 1008 wide, slot 0 sits at x=970 and slot 5 at
            // 1008-38-165=805; the top-right anchor keeps that distance to the right edge as the
            // bar resizes.
            ImageButton b = new ImageButton(img);
            b.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            b.Location = new Point(_bar.Width - 38 - fromRight * 33, 2);
            _bar.Controls.Add(b);
            _bar.Tips.SetToolTip(b, tip);
            return b;
        }

        // ---------------- abas ----------------

        private GameTab NewTab(ApiClient api, bool ownApi, GameSession session)
        {
            GameTab tab = new GameTab(api, ownApi, _settings, session);
            // Tabs call Chooser to ask for a server; ChooseServer shows the dialog on the UI
            // thread and hands back a task.
            tab.Chooser = ChooseServer;
            tab.TitleChanged += delegate { _bar.Invalidate(); };
            // Key shortcuts caught inside the game content are replayed through Shortcut, posted
            // so they run on the UI thread; the catch covers a form that is already going away.
            tab.ShortcutPressed += delegate(GameTab t, Keys k)
            {
                try { BeginInvoke((Action)delegate { Shortcut(k); }); }
                catch (Exception) { }
            };
            tab.FullScreenRequested += delegate(GameTab t, bool on)
            {
                try
                {
                    BeginInvoke((Action)delegate
                    {
                        // Only the active tab may switch fullscreen, and only when the request
                        // differs from the current mode, so a repeated request does not toggle it
                        // back.
                        if (t == _active && on != _fullscreen) ToggleFullscreen();
                    });
                }
                catch (Exception) { }
            };
            tab.CloseRequested += delegate(GameTab t) { CloseTab(t, true); };
            tab.BackToLoginRequested += delegate(GameTab t, string msg)
            {
                // With one tab left, the whole window goes back to login; otherwise the message is
                // shown and only that tab closes, without confirmation.
                if (_tabs.Count <= 1) GoToLogin(msg);
                else { Dialog.Info(this, L.T("Dica"), t.Username + ": " + msg); CloseTab(t, true); }
            };
            tab.SessionChanged += delegate(GameTab t)
            {
                _bar.Invalidate();
                // A session change on the active tab updates the pill and ping target; the side
                // panel is refreshed for any tab so its open marks stay right.
                if (t == _active) ApplyActiveToPill();
                if (_side != null) _side.Refresh2();
            };
            tab.FpsStateChanged += delegate(GameTab t)
            {
                if (t == _active) UpdateFpsButton();
            };

            // The tab joins the list and the stage but is neither activated nor started here; each
            // caller does that.
            _tabs.Add(tab);
            _stage.Controls.Add(tab);
            _bar.Invalidate();
            return tab;
        }

        /// <summary>
        /// Ignored for null or for a tab not in the list. Every tab stays Visible; the chosen one
        /// goes to the front and the others to the back, so z-order alone decides what the stage
        /// shows. Afterwards the strip, FPS button, pill, zoom readout and background modes follow
        /// the new tab.
        /// </summary>
        private void ActivateTab(GameTab t)
        {
            if (t == null || !_tabs.Contains(t)) return;
            _active = t;
            _bar.Active = t;
            t.Visible = true;
            t.BringToFront();
            foreach (GameTab o in _tabs)
                if (o != t) { o.Visible = true; o.SendToBack(); }
            t.FocusContent();
            _bar.Invalidate();
            UpdateFpsButton();
            ApplyActiveToPill();
            if (_zoomBtn != null)
            {
                // NaN marks the factor as unknown, which hides the percentage in the tip until the
                // new tab answers the query.
                _zoomBtn.Factor = double.NaN;
                UpdateZoomTip();
                ZoomGame();
            }
            if (_side != null) _side.Invalidate(true);
            ApplyBackgroundFps();
        }

        // Aba de fundo (ou janela minimizada / oculta pela tecla boss / sem foco) fica em segundo plano.
        private void ApplyBackgroundFps()
        {
            // A tab runs in foreground only when it is the active one and the window is shown, not
            // minimized, not hidden by F9 and focused; in every other case SetBackground(true).
            bool bg = WindowState == FormWindowState.Minimized || !Visible ||
                _bossHidden || _semFoco;
            foreach (GameTab x in _tabs)
                x.SetBackground(bg || x != _active);
        }

        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            // Focus changes flip _semFoco and reapply background modes to all tabs at once.
            _semFoco = false;
            ApplyBackgroundFps();
        }

        protected override void OnDeactivate(EventArgs e)
        {
            base.OnDeactivate(e);
            _semFoco = true;
            ApplyBackgroundFps();
        }

        private GameTab OpenTabFor(string user)
        {
            // Username match ignores case; tabs still at their login screen have no session and
            // never match.
            foreach (GameTab t in _tabs)
                if (t.HasSession && string.Equals(t.Username, user, StringComparison.OrdinalIgnoreCase))
                    return t;
            return null;
        }

        // Conta salva escolhida no painel: reativa a aba se já estiver aberta;
        // senão abre uma nova aba e conecta com a conta salva.
        private void OpenSaved(SavedAccount a) { OpenSaved(a, false); }

        // askServer: mostra a lista de servidores para a conta (na conta que já
        // está aberta, troca de servidor).
        private void OpenSaved(SavedAccount a, bool askServer)
        {
            if (a == null) return;
            // An account already open is reused: its tab comes to front and, when askServer, is
            // asked to switch server, without counting against MaxTabs.
            GameTab existente = OpenTabFor(a.User);
            if (existente != null)
            {
                ActivateTab(existente);
                if (askServer) existente.SwitchServer();
                return;
            }
            if (_tabs.Count >= MaxTabs)
            {
                Dialog.Info(this, L.T("Dica"), L.F(
                    "Limite de {0} contas por janela (memória). Feche uma aba para abrir outra.",
                    MaxTabs));
                return;
            }
            // Nothing is created when EnsureRuntime returns false.
            if (!Html5Host.EnsureRuntime(this)) return;
            // Tabs opened later get their own ApiClient and own it (ownApi true), unlike the first
            // tab; StartAuto then logs in with the saved account.
            GameTab tab = NewTab(new ApiClient(null), true, null);
            ActivateTab(tab);
            Log.Write("contas: abrindo " + a.User + " (" + a.Client + ", S" + a.Server +
                (askServer ? ", lista de servidores" : "") + ", " + _tabs.Count + " abas)");
            tab.StartAuto(a, askServer);
        }

        // Mostra/esconde o painel de contas (estado salvo). Ao esconder o painel,
        // a seta volta a aparecer no canto esquerdo para reabrir.
        private void ShowSide(bool on)
        {
            // Saved at once, so the next window opens with the same panel state and the
            // constructor adds PanelW to its default width.
            _settings.PainelContas = on;
            _settings.Save();
            if (_side != null) _side.Visible = on;
            if (_sideShow != null) _sideShow.Visible = !on;
            _bar.TabsLeft = on ? 50 : 76;   // abre espaço para a seta, sem encostar no painel
            _bar.Invalidate();
            if (on && _side != null) _side.Refresh2();
        }

        /// <summary>
        /// Opens an empty tab that begins at its own login, under the same MaxTabs limit as
        /// OpenSaved; reached from the + tab, the strip button, the menu and Ctrl+T.
        /// </summary>
        private void AddAccountTab()
        {
            if (_tabs.Count >= MaxTabs)
            {
                Dialog.Info(this, L.T("Dica"), L.F(
                    "Limite de {0} contas por janela (memória). Feche uma aba para abrir outra.",
                    MaxTabs));
                return;
            }
            GameTab tab = NewTab(new ApiClient(null), true, null);
            ActivateTab(tab);
            Log.Write("tab added (" + _tabs.Count + " open)");
        }

        private void CloseTab(GameTab t, bool silent)
        {
            if (t == null || !_tabs.Contains(t)) return;
            // Closing the only tab closes the window; when silent, _closingConfirmed also skips
            // the form-level confirmation.
            if (_tabs.Count <= 1)
            {
                if (silent) _closingConfirmed = true;
                Close();
                return;
            }
            // Confirmation only for a tab with a session, only when not silent and not opted out;
            // ticking the box saves the opt-out immediately.
            if (!silent && t.HasSession && !_settings.DontConfirmClose)
            {
                using (ConfirmCloseDialog box = new ConfirmCloseDialog())
                {
                    if (box.ShowDialog(this) != DialogResult.OK) return;
                    if (box.DontAskAgain) { _settings.DontConfirmClose = true; _settings.Save(); }
                }
            }
            // The index is read before removal so the successor is picked by position; Shutdown
            // runs before the control is removed and disposed.
            int idx = _tabs.IndexOf(t);
            _tabs.Remove(t);
            t.Shutdown();
            _stage.Controls.Remove(t);
            t.Dispose();
            Log.Write("tab closed: " + (t.Username ?? "login") + " (" + _tabs.Count + " left)");
            if (_active == t)
            {
                _active = null;
                // Worked example: closing the third of three tabs (idx 2) leaves two, so
                // Math.Min(2,1)=1 picks the new last tab; closing the first picks what is now at
                // index 0.
                ActivateTab(_tabs[Math.Min(idx, _tabs.Count - 1)]);
            }
            else
            {
                // A background tab was closed: the active one stays and modes are just reapplied.
                ApplyBackgroundFps();
            }
            _bar.Invalidate();
        }

        /// <summary>Ctrl+Tab / Ctrl+Shift+Tab.</summary>
        private void CycleTab(int dir)
        {
            if (_tabs.Count < 2 || _active == null) return;
            // Adding Count before the modulo keeps the index non-negative: with 3 tabs and the
            // first active, dir -1 gives (0-1+3)%3=2, the last tab.
            int i = (_tabs.IndexOf(_active) + dir + _tabs.Count) % _tabs.Count;
            ActivateTab(_tabs[i]);
        }

        private Task<long> ChooseServer(List<ServerInfo> list, long preselected)
        {
            // Lets a tab, possibly off the UI thread, await a server choice: the dialog runs via
            // BeginInvoke, and the task ends with the chosen id, 0 on cancel, or the exception if
            // showing the dialog fails.
            TaskCompletionSource<long> tcs = new TaskCompletionSource<long>();
            BeginInvoke((Action)delegate
            {
                try
                {
                    using (ServerPickDialog box = new ServerPickDialog(list, preselected))
                        tcs.TrySetResult(box.ShowDialog(this) == DialogResult.OK ? box.Chosen : 0);
                }
                catch (Exception ex)
                { tcs.TrySetException(ex); }
            });
            return tcs.Task;
        }

        // ---------------- menus e ações ----------------

        private ContextMenuStrip BuildMenu()
        {
            // Items whose text or check mark follows settings are kept in fields so UpdateChecks
            // can refresh them each time the menu opens.
            ContextMenuStrip m = new ContextMenuStrip();
            m.ShowImageMargin = true;
            m.Items.Add(L.T("Limpar Cache"), null, delegate { ClearCache(); });
            m.Items.Add(L.T("Printscreen"), null, delegate { Screenshot(); });
            _sound = new ToolStripMenuItem(L.T(_settings.Muted ? "Som: ON" : "Som: OFF"), null,
                delegate { SetMuted(!_settings.Muted); });
            m.Items.Add(_sound);

            ToolStripMenuItem quality = new ToolStripMenuItem(L.T("Qualidade da imagem"));
            _qHigh = new ToolStripMenuItem(L.T("Alta"), null, delegate { SetQuality("high"); });
            _qMed = new ToolStripMenuItem(L.T("Média"), null, delegate { SetQuality("medium"); });
            _qLow = new ToolStripMenuItem(L.T("Baixa (PC fraco)"), null, delegate { SetQuality("low"); });
            quality.DropDownItems.AddRange(new ToolStripItem[] { _qHigh, _qMed, _qLow });
            m.Items.Add(quality);

            _full = new ToolStripMenuItem(L.T("Tela cheia"), null, delegate { ToggleFullscreen(); });
            _full.ShortcutKeyDisplayString = "F11";
            m.Items.Add(_full);
            m.Items.Add(new ToolStripMenuItem(L.T("FPS (quadros por segundo)"), null,
                delegate { _fpsMenu.Show(_fpsBtn, new Point(0, _fpsBtn.Height + 2)); }));
            _switchItem = new ToolStripMenuItem(L.T("Trocar de servidor..."), null,
                delegate { if (_active != null) _active.SwitchServer(); });
            m.Items.Add(_switchItem);
            ToolStripMenuItem novaConta = new ToolStripMenuItem(L.T("Nova conta (aba)"), null,
                delegate { AddAccountTab(); });
            novaConta.ShortcutKeyDisplayString = "Ctrl+T";
            m.Items.Add(novaConta);
            _sideItem = new ToolStripMenuItem(L.T("Painel de contas salvas"), null,
                delegate { ShowSide(!_settings.PainelContas); });
            m.Items.Add(_sideItem);
            _fpsFreeItem = new ToolStripMenuItem(L.T("FPS livre (sem V-Sync)"), null,
                delegate { ToggleFpsFree(); });
            m.Items.Add(_fpsFreeItem);
            ToolStripMenuItem obs = new ToolStripMenuItem(L.T("Compatível com OBS (live/gravação)"));
            _obsAuto = new ToolStripMenuItem(L.T("Automático (quando o OBS estiver aberto)"), null,
                delegate { SetObs("auto"); });
            _obsSempre = new ToolStripMenuItem(L.T("Sempre ligado"), null,
                delegate { SetObs("sempre"); });
            _obsNunca = new ToolStripMenuItem(L.T("Desligado (como antes)"), null,
                delegate { SetObs("nunca"); });
            obs.DropDownItems.AddRange(new ToolStripItem[] { _obsAuto, _obsSempre, _obsNunca });
            m.Items.Add(obs);
            ToolStripMenuItem recon = new ToolStripMenuItem(L.T("Reiniciar o jogo"), null,
                delegate { if (_active != null) _active.LoadGame(); });
            recon.ShortcutKeyDisplayString = "F5";
            m.Items.Add(recon);
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add(L.T("Página oficial"), null, delegate { LoginFrame.OpenUrl("https://norrodor.example/"); });
            m.Items.Add(new ToolStripMenuItem(L.T("Tecla Boss (F9)"), null, delegate { BossKey(); }));
            m.Items.Add(L.T("Verificar atualizações"), null, delegate { CheckUpdates(true); });
            m.Items.Add(L.T("Sobre"), null, delegate { About(); });
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add(L.T("Sair para o login"), null, delegate
            { BackToLogin = true; _closingConfirmed = true; Close(); });
            m.Opening += delegate(object sender, System.ComponentModel.CancelEventArgs e) { UpdateChecks(); };
            return m;
        }

        private void UpdateChecks()
        {
            // Runs on every Opening, so the menu shows the saved state even when it was changed
            // elsewhere (pill mute, panel arrow).
            _qHigh.Checked = _settings.Quality == "high";
            _qMed.Checked = _settings.Quality == "medium";
            _qLow.Checked = _settings.Quality == "low";
            _full.Checked = _fullscreen;
            _sound.Text = L.T(_settings.Muted ? "Som: ON" : "Som: OFF");
            if (_sideItem != null) _sideItem.Checked = _settings.PainelContas;
            if (_fpsFreeItem != null) _fpsFreeItem.Checked = _settings.FpsLivre;
            if (_obsAuto != null)
            {
                _obsAuto.Checked = _settings.Obs == "auto";
                _obsSempre.Checked = _settings.Obs == "sempre";
                _obsNunca.Checked = _settings.Obs == "nunca";
            }
            if (_switchItem != null)
            {
                GameSession s = _active != null ? _active.Session : null;
                // Server switching is enabled only when the active tab allows it, and the label
                // adds the current server when the session has one.
                _switchItem.Enabled = _active != null && _active.CanSwitchServer;
                _switchItem.Text = L.T("Trocar de servidor...") +
                    (s != null && !string.IsNullOrEmpty(s.ServerLabel)
                        ? "  (" + L.F("agora: {0}", s.ServerLabel) + ")" : "");
            }
        }

        // FPS livre e modo OBS valem a partir da próxima abertura do launcher.
        private void ToggleFpsFree()
        {
            // Only saved and logged; running tabs are left as they are, as the message explains.
            _settings.FpsLivre = !_settings.FpsLivre;
            _settings.Save();
            Log.Write("fps livre: " + (_settings.FpsLivre ? "ligado" : "desligado"));
            Dialog.Info(this, L.T("Dica"), _settings.FpsLivre
                ? L.T("FPS livre ligado (sem limite de quadros / V-Sync). Vale quando você abrir o launcher de novo (F5 não basta: feche e abra o launcher). Se a imagem rasgar ou a placa esquentar demais, desligue.")
                : L.T("FPS livre desligado (sincronizado com o monitor). Vale quando você abrir o launcher de novo."));
        }

        private void SetObs(string o)
        {
            // Unknown values and picking the current mode do nothing, so no dialog appears.
            if (!Settings.ObsOk(o) || _settings.Obs == o) return;
            _settings.Obs = o;
            _settings.Save();
            Log.Write("modo OBS: " + o + (Html5Host.ObsAberto() != null ? " (aberto agora: " + Html5Host.ObsAberto() + ")" : ""));
            Dialog.Info(this, L.T("Dica"), o == "auto"
                ? L.T("Automático: se o OBS (ou Streamlabs) estiver aberto quando você abrir o launcher, o jogo aparece na live/gravação sem mexer no OBS. Abra o OBS antes do launcher. Vale quando você abrir o launcher de novo.")
                : o == "sempre"
                    ? L.T("Sempre ligado: o jogo sempre aparece na live/gravação do OBS (pode perder um pouco de FPS). Vale quando você abrir o launcher de novo.")
                    : L.T("Desligado: igual à versão anterior. No OBS use Captura de Janela com o método \"Windows 10 (1903 e posterior)\". Vale quando você abrir o launcher de novo."));
        }

        private void SetQuality(string q)
        {
            _settings.Quality = q;
            _settings.Save();
            // Saved first, then pushed to every open tab.
            foreach (GameTab t in _tabs) t.ApplyQuality(q);
        }

        private ContextMenuStrip BuildFpsMenu()
        {
            ContextMenuStrip m = new ContextMenuStrip();
            m.ShowImageMargin = true;
            // One item per value in Settings.FpsChoices, with its own label for 30. Each delegate
            // captures its own fps because the foreach variable is new per iteration, and Tag
            // holds the same number for the check-mark pass.
            foreach (int fps in Settings.FpsChoices)
            {
                ToolStripMenuItem it = new ToolStripMenuItem(
                    fps == 30 ? L.T("30 FPS (padrão do jogo)") : L.F("{0} FPS (mais fluido, jogo mais rápido)", fps), null,
                    delegate { SetFps(fps); });
                it.Tag = fps;
                m.Items.Add(it);
            }
            // On opening, only the item whose Tag equals the saved Fps is checked.
            m.Opening += delegate(object sender, System.ComponentModel.CancelEventArgs e)
            {
                foreach (object o in m.Items)
                {
                    ToolStripMenuItem it = o as ToolStripMenuItem;
                    if (it != null) it.Checked = (int)it.Tag == _settings.Fps;
                }
            };
            return m;
        }

        // O botão de FPS fica à esquerda dos botões da faixa; o de zoom e a pílula
        // de status vêm à esquerda dele, e a barra de abas termina antes (RightReserve).
        private void PlaceFpsButton()
        {
            if (_fpsBtn == null) return;
            // Worked example: slot 5 starts at Width-38-165; subtracting 8 and the button width
            // leaves an 8 px gap between FPS and the refresh button. Zoom and pill then follow to
            // the left, each 8 px apart.
            _fpsBtn.Location = new Point(_bar.Width - 38 - (33 * 5) - 8 - _fpsBtn.Width, 7);
            int left = _fpsBtn.Left;
            if (_zoomBtn != null)
            {
                int pw = _pill != null ? _pill.Width + 8 : 0;
                // Em janela apertada (muitas abas) o botão de zoom fica compacto:
                // as abas ganham espaço.
                int n = Math.Max(1, _tabs.Count);
                _zoomBtn.Compact = false;
                // dentro estimates the width left for tabs after buttons, FPS, zoom (measured at
                // full size, hence Compact=false first) and pill, minus TabsLeft and 40 px.
                int dentro = _bar.Width - (NaviBar.ButtonsW + _fpsBtn.Width + 8 + _zoomBtn.Width + 8 + pw) - _bar.TabsLeft - 40;
                // Compact turns on when that room is under 100 px per tab plus 32: with 3 tabs the
                // threshold is 332 px, with none it counts as one tab.
                _zoomBtn.Compact = dentro < n * 100 + 32;
                _zoomBtn.Location = new Point(left - 8 - _zoomBtn.Width, 7);
                left = _zoomBtn.Left;
            }
            if (_pill != null) _pill.Location = new Point(left - 8 - _pill.Width, 7);
            // RightReserve tells the bar where tab drawing must stop; it sums the same widths and
            // gaps used for placement above.
            _bar.RightReserve = NaviBar.ButtonsW + _fpsBtn.Width + 8 + (_zoomBtn != null ? _zoomBtn.Width + 8 : 0) + (_pill != null ? _pill.Width + 8 : 0);
            _bar.Invalidate();
        }

        /// <summary>
        /// Troca o fator de zoom da aba ativa (null = só consulta o fator atual) e
        /// espelha o que o jogo usou no botão da faixa.
        /// </summary>
        private async void ZoomGame(int? step = null)
        {
            // The tab is captured before the await; if another tab became active meanwhile, or the
            // form was disposed, its answer is dropped.
            GameTab t = _active;
            if (t == null || _zoomBtn == null) return;
            // Timer polls (null step) are skipped while a call is pending, while clicks with a
            // step proceed. Any failure reports NaN, which the button and tip show as unknown.
            if (step == null && _zoomBusy) return;
            _zoomBusy = true;
            double f;
            try { f = await t.Zoom(step); }
            catch (Exception) { f = double.NaN; }
            finally { _zoomBusy = false; }
            if (IsDisposed || t != _active) return;
            _zoomBtn.Factor = f;
            UpdateZoomTip();
            if (step != null) t.FocusContent();   // clique nos botões tira o foco do jogo
        }

        private void UpdateZoomTip()
        {
            if (_zoomBtn == null) return;
            // The tip adds the percentage only when the factor is known and mentions that a right
            // click returns to 100%.
            _bar.Tips.SetToolTip(_zoomBtn, L.T("Zoom do jogo (Ctrl + rodinha)") + (double.IsNaN(_zoomBtn.Factor) ? "" : ": " + _zoomBtn.PercentText) + "\n" + L.T("Botão direito: 100%"));
        }

        private void UpdateFpsButton()
        {
            if (_fpsBtn == null) return;
            _fpsBtn.Text = "FPS " + _settings.Fps;
            // Highlighted only when a non-default FPS is saved and the active tab reports FpsState
            // 1; with no active tab it stays plain. The text width may change, so layout is
            // redone.
            _fpsBtn.Active = _settings.Fps != 30 && _active != null &&
                _active.FpsState == 1;
            PlaceFpsButton();
            _fpsBtn.Invalidate();
        }

        private async void SetFps(int fps)
        {
            // Values outside the allowed set are rejected before anything is saved.
            if (!Settings.FpsOk(fps)) return;
            _settings.Fps = fps;
            _settings.Save();
            Log.Write("fps: chosen " + fps);
            UpdateFpsButton();
            string activeResult = null;
            // Tabs are told one after another, each awaited; a failing tab is skipped and the loop
            // goes on, keeping only the active tab's answer.
            foreach (GameTab t in _tabs)
            {
                string r = null;
                try { r = await t.FpsChanged(); }
                catch (Exception) { }   // aba morta: a próxima já lê o valor salvo
                if (t == _active) activeResult = r;
            }
            // When the active tab answers "sem-gancho" the new value only applies after a reload,
            // so the F5 hint is shown once.
            if (activeResult == "sem-gancho" && !_fpsTipShown)
            {
                _fpsTipShown = true;    // dica única por execução (toggles em sequência)
                Dialog.Info(this, L.T("Dica"), L.T(
                    "A velocidade ficou salva. Neste jogo aberto ela vale ao recarregar: aperte F5 (Reconectar)."));
            }
        }

        // Silencia via volume waveOut do processo; cada aba também silencia o
        // áudio do jogo.
        private void SetMuted(bool mute)
        {
            try
            {
                if (mute)
                {
                    uint v;
                    // The volume is kept only when the read succeeds (return 0) and is non-zero,
                    // so muting twice does not overwrite it with 0.
                    if (Native.waveOutGetVolume(IntPtr.Zero, out v) == 0 && v != 0)
                        _savedVolume = v;
                    Native.waveOutSetVolume(IntPtr.Zero, 0);
                }
                else
                {
                    // 0 = nada salvo ainda: fallback para o volume máximo
                    Native.waveOutSetVolume(IntPtr.Zero,
                        _savedVolume == 0 ? 0xFFFFFFFF : _savedVolume);
                }
            }
            catch (Exception ex) { Log.Write("volume: " + ex.Message); }
            // Settings, every tab's own audio and the pill follow even if the waveOut calls
            // failed, since that exception is only logged.
            _settings.Muted = mute;
            _settings.Save();
            foreach (GameTab t in _tabs) t.SetMuted(mute);
            if (_pill != null) { _pill.Muted = mute; _pill.Refresh2(); }
        }

        // Jogadores online da aba ativa + ping do servidor dela.
        private void ApplyActiveToPill()
        {
            if (_pill == null) return;
            GameSession s = _active != null ? _active.Session : null;
            // Shows the login's Online count at once; -1 when there is no session, and a session
            // may itself carry a negative count until the server reports one.
            _pill.Players = s == null ? -1 : s.Online;   // "- - -" até o servidor entregar
            _pill.Refresh2();
            RefreshPlayers();
            // Restarting the timer puts the next periodic refresh 30 s after this immediate one
            // instead of on the old schedule.
            _onlineTimer.Stop();
            _onlineTimer.Start();
            // O ping mede o servidor DESTA aba: o monitor muda de alvo ao ativar.
            if (_active != null) RetargetPing(_active);
        }

        // Jogadores DO SERVIDOR em que a aba está (online_servidores.json); sem
        // servidor e sem o número do login, o total do site (online.json).
        private async void RefreshPlayers()
        {
            // Works on the tab and session captured here; after the awaits the value is applied
            // only if that tab is still active with the same session, so a slow answer cannot land
            // on another tab.
            GameTab tab = _active;
            if (tab == null || tab.Session == null || _pill == null) return;
            GameSession sess = tab.Session;
            long n = -1;
            try
            {
                if (sess.Server > 0)
                {
                    // Per-server count first, found by regex with the server id as a JSON key:
                    // Server 12 and a body containing "12": 345 give n=345. The TickCount value
                    // gives each request a distinct URL.
                    string j = await GetSmall(tab,
                        "download/online_servidores.json?t=" + Environment.TickCount);
                    Match m = j == null ? null : Regex.Match(j,
                        "\"" + sess.Server + "\"\\s*:\\s*(\\d{1,7})");
                    if (m != null && m.Success) long.TryParse(m.Groups[1].Value, out n);
                }
                // Site total only when the per-server lookup found nothing and the login gave no
                // count either; a known sess.Online stays on the pill.
                if (n < 0 && sess.Online < 0)   // login sem o campo do servidor: total do site
                {
                    string j = await GetSmall(tab, "download/online.json?t=" + Environment.TickCount);
                    Match m = j == null ? null : Regex.Match(j, "\"online\"\\s*:\\s*(\\d{1,7})");
                    if (m != null && m.Success) long.TryParse(m.Groups[1].Value, out n);
                }
            }
            catch (Exception) { }
            // Errors leave n at -1, which leaves the pill as it was; the repaint is also skipped
            // when the number is unchanged.
            if (n >= 0 && tab == _active && tab.Session == sess && _pill != null && !IsDisposed && _pill.Players != n)
            { _pill.Players = n; _pill.Refresh2(); }
        }

        private static async Task<string> GetSmall(GameTab t, string rel)
        {
            // Fetches a path relative to the tab's site with an 8 s timeout and returns null on a
            // non-success status or a body of 4096 characters or more; network errors and timeouts
            // reach the caller as exceptions.
            using (System.Threading.CancellationTokenSource cts = new System.Threading.CancellationTokenSource(8000))
            using (HttpResponseMessage resp = await t.Api.Http.GetAsync(
                new Uri(t.Api.Site, rel), cts.Token))
            {
                if (!resp.IsSuccessStatusCode) return null;
                string s = await resp.Content.ReadAsStringAsync();
                return s != null && s.Length < 4096 ? s : null;
            }
        }

        // Bate o ping no servidor do JOGO (host do SocktPath do config.xml; porta
        // 843 salvo a do xmlsocket) e não no site; em caso de falha, mede o site.
        private async void RetargetPing(GameTab t)
        {
            // Host and port are resolved once per tab and cached in PingHost/PingPort; later
            // activations only retarget the monitor.
            if (t.PingHost != null)
            {
                if (t == _active && _monitor != null) _monitor.Retarget(t.PingHost, t.PingPort);
                return;
            }
            GameSession sess = t.Session;
            if (sess == null) return;
            // Defaults to the site's own host and port, which stay in place if any step below
            // fails.
            string host = t.Api.Site.Host;
            int port = t.Api.Site.Port;
            try
            {
                // The config URL comes from the session's flash vars and is used only when
                // absolute and on the site's host; otherwise the site's config.xml is read.
                string url = FlashVar(sess.FlashVars, "config");
                Uri conf;
                if (string.IsNullOrEmpty(url) || !Uri.TryCreate(url, UriKind.Absolute, out conf) ||
                    !string.Equals(conf.Host, t.Api.Site.Host, StringComparison.OrdinalIgnoreCase))
                    conf = new Uri(t.Api.Site, "config.xml");   // config fora do site: usa o do próprio site

                string xml;
                using (System.Threading.CancellationTokenSource cts = new System.Threading.CancellationTokenSource(10000))
                using (HttpResponseMessage resp = await t.Api.Http.GetAsync(conf, cts.Token))
                {
                    if (!resp.IsSuccessStatusCode) throw new Exception("config.xml HTTP " + (int)resp.StatusCode);
                    xml = await resp.Content.ReadAsStringAsync();
                }
                // Host limited to letters, digits, dots and hyphens, 1 to 253 characters; no match
                // throws, which falls back to the site.
                Match m = Regex.Match(xml ?? "", "<SocktPath\\s+value=\"([A-Za-z0-9.\\-]{1,253})\"");
                if (!m.Success) throw new Exception("no SocktPath in config.xml");
                host = m.Groups[1].Value;
                port = 843;
                Match px = Regex.Match(xml, "xmlsocket://[A-Za-z0-9.\\-]{1,253}:(\\d{2,5})");
                int pt;
                if (px.Success && int.TryParse(px.Groups[1].Value, out pt) && pt > 0 && pt < 65536) port = pt;
                t.PingHost = host;
                t.PingPort = port;
            }
            catch (Exception ex) { Log.Write("ping: " + ex.GetType().Name + " " + ex.Message + " -> measuring the site"); }
            // Success and fallback both end here, but the monitor moves only if this tab is still
            // active and not disposed; the fallback is not cached, so it is tried again on the
            // next activation.
            if (t == _active && _monitor != null && !t.IsDisposed) _monitor.Retarget(host, port);
        }

        // Valor de uma chave no flashVars ("a=1&b=x%3Dy").
        private static string FlashVar(string fv, string key)
        {
            if (string.IsNullOrEmpty(fv)) return null;
            foreach (string p in fv.Split('&'))
            {
                int eq = p.IndexOf('=');
                // Pairs split on '&', the first matching key wins and keys must be non-empty (eq >
                // 0). Worked example: "a=1&b=x%3Dy" with key b gives "x=y"; '+' becomes a space
                // before unescaping, and a bad escape gives null.
                if (eq > 0 && p.Substring(0, eq) == key)
                {
                    try { return Uri.UnescapeDataString(p.Substring(eq + 1).Replace('+', ' ')); }
                    catch (Exception) { return null; }
                }
            }
            return null;
        }

        private void Screenshot()
        {
            try
            {
                // Copies the screen pixels under the whole client area, strip included, so
                // whatever covers the window at that moment is captured as well.
                Rectangle r = RectangleToScreen(ClientRectangle);
                using (Bitmap bmp = new Bitmap(r.Width, r.Height))
                {
                    using (Graphics g = Graphics.FromImage(bmp))
                        g.CopyFromScreen(r.Location, Point.Empty, r.Size);
                    // Saved on the desktop with a timestamp to the second in the name; failures
                    // are shown to the user.
                    string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                        "NorroDor-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".png");
                    bmp.Save(file, ImageFormat.Png);
                    Log.Write("screenshot saved");
                }
            }
            catch (Exception ex)
            {
                Dialog.Info(this, L.T("Dica"), L.T("Não foi possível salvar a imagem: ") + ex.Message);
            }
        }

        private async void ClearCache()
        {
            if (!Dialog.Ask(this, L.T("Limpeza de cache e cookies"), L.T("Tente reparar se você não conseguir entrar no jogo!\n\nLimpar o cache do jogo e recarregar agora?"))) return;
            // Each tab's cache is cleared in turn, counting successes and skipping tabs that
            // throw; after the dialog all tabs reload whether clearing worked or not.
            int ok = 0;
            foreach (GameTab t in _tabs)
            {
                try { await t.ClearHtml5Cache(); ok++; }
                catch (Exception) { }   // aba ainda morrendo
            }
            Log.Write("cache cleared: " + ok + " perfis");
            Dialog.Info(this, L.T("Reparado"), L.T("Clique em Concluir para recarregar o jogo!"));
            foreach (GameTab t in _tabs) t.LoadGame();
        }

        private void BossKey()
        {
            Dialog.Info(this, L.T("Dica"), L.T("Clique F9 para ocultar a tela atual, clique novamente para exibi-la."));
            // F9 is registered as a global hotkey with no modifiers, and the window is hidden only
            // when that succeeds; WndProc unregisters it on the next press.
            if (Native.RegisterHotKey(Handle, BossHotkeyId, 0, (uint)Keys.F9))
            {
                _bossHidden = true;
                Hide();
                ApplyBackgroundFps();
            }
            else Log.Write("F9 hotkey busy");
        }

        private async void CheckUpdates(bool manual)
        { await UpdateDialog.Offer(this, _api, manual); }

        private void About()
        {
            Dialog.Info(this, L.T("Sobre"), "NorroDor " + ApiClient.Version + "\n" + L.T("Motor do jogo (WebView2): ") +
                (Html5Host.RuntimeVersion() ?? L.T("não instalado")) + L.T(" · GPU: ") + Gpu.Current() +
                (_settings.FpsLivre ? L.T(" · FPS livre") : "") + "\n" +
                L.T("Qualidade: ") + _settings.Quality + " · FPS: " + _settings.Fps + "\n" +
                L.T("F5 reconecta o jogo · F11 tela cheia · F9 tecla boss") +
                "\n\nSoftware exclusivo e proprietário do NorroDor (norrodor.example). " +
                "Uso permitido somente com o servidor oficial NorroDor. " +
                "É PROIBIDO descompilar, desmontar, modificar, contornar proteções, extrair " +
                "recursos ou usar este programa com qualquer outro servidor.");
        }

        private void GoToLogin(string msg)
        {
            // Used when the only tab loses its login; _closingConfirmed skips the close
            // confirmation.
            BackToLogin = true;
            LoginMessage = msg;
            _closingConfirmed = true;
            Close();
        }

        private void ToggleMaximize()
        {
            // Fullscreen is left first so the toggle starts from the restored window state.
            if (_fullscreen) ToggleFullscreen();
            WindowState = WindowState == FormWindowState.Maximized
                ? FormWindowState.Normal
                : FormWindowState.Maximized;
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Minimizar/restaurar muda o modo de segundo plano das abas.
            if (WindowState != _lastFpsState)
            {
                // Minimize and restore change whether tabs run in background.
                _lastFpsState = WindowState;
                ApplyBackgroundFps();
            }
            // Maximized or fullscreen drops the 4 px padding, and with it the border drawn in
            // OnPaint; the maximize button switches between its two image sets.
            bool max = WindowState == FormWindowState.Maximized || _fullscreen;
            Padding = max ? Padding.Empty : new Padding(Edge);   // a borda some maximizada / tela cheia
            if (_btnMax != null)
            {
                if (WindowState == FormWindowState.Maximized)
                    _btnMax.SetImages(Img.Get("navi_maxed_normal"), Img.Get("navi_maxed_enter"), Img.Get("navi_maxed_press"));
                else
                    _btnMax.SetImages(Img.Get("navi_max_normal"), Img.Get("navi_max_enter"), Img.Get("navi_max_press"));
            }
        }

        // Maximizar ocupa a área útil do monitor onde a janela está.
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Maximize uses the working area of the monitor holding the window; OnLocationChanged
            // updates it when the window moves in normal state.
            MaximizedBounds = Screen.FromHandle(Handle).WorkingArea;
        }

        protected override void OnLocationChanged(EventArgs e)
        {
            base.OnLocationChanged(e);
            if (IsHandleCreated && WindowState == FormWindowState.Normal)
                MaximizedBounds = Screen.FromHandle(Handle).WorkingArea;
        }

        private void AfterDpiChange()
        {
            if (IsDisposed) return;
            // Every tab's zoom is reset after a DPI change; a failing tab does not stop the
            // others.
            foreach (GameTab t in _tabs)
                try { t.ResetZoom(); } catch (Exception) { }
            try
            {
                Screen s = Screen.FromHandle(Handle);   // o monitor já é o novo
                // Fullscreen just takes the new monitor's full bounds.
                if (_fullscreen) { Bounds = s.Bounds; return; }
                if (WindowState == FormWindowState.Maximized)
                {
                    // oscilar o estado refaz o dimensionamento à nova tela.
                    MaximizedBounds = s.WorkingArea;
                    WindowState = FormWindowState.Normal;
                    WindowState = FormWindowState.Maximized;
                }
                else MaximizedBounds = s.WorkingArea;
            }
            catch (Exception ex) { Log.Write("dpi: ajuste da janela: " + ex.Message); }
        }

        private void ToggleFullscreen()
        {
            if (!_fullscreen)
            {
                _prevState = WindowState;
                // RestoreBounds is taken when maximized or minimized, so leaving fullscreen
                // returns to the normal-size rectangle and _prevState re-maximizes if needed.
                _prevBounds = WindowState == FormWindowState.Normal ? Bounds : RestoreBounds;
                // Tela cheia cobrindo TODO o monitor, sem a faixa: volta com F11.
                _bar.Visible = false;
                // The window is set to Normal first so the monitor-sized Bounds apply to a normal
                // window.
                WindowState = FormWindowState.Normal;
                _fullscreen = true;
                Bounds = Screen.FromControl(this).Bounds;
            }
            else
            {
                _fullscreen = false;
                _bar.Visible = true;
                // Bounds first, then state: a maximized previous state re-maximizes from the
                // restored rectangle.
                Bounds = _prevBounds;
                WindowState = _prevState;
            }
            // Called directly because _fullscreen changed after the size events fired, and padding
            // and button images depend on it.
            OnResize(EventArgs.Empty);
            if (_active != null) _active.FocusContent();
        }

        protected override void WndProc(ref Message m)
        {
            const int WM_HOTKEY = 0x0312;
            if (m.Msg == WM_HOTKEY && (int)m.WParam == BossHotkeyId)
            {
                // Hotkey while hidden: show, activate, unregister F9 and put tabs back to normal
                // mode.
                if (_bossHidden) { Show(); Activate(); _bossHidden = false; Native.UnregisterHotKey(Handle, BossHotkeyId);
                    ApplyBackgroundFps(); }
                return;
            }
            // WM_NCCALCSIZE: a janela inteira é área client (sem a moldura do estilo).
            if (m.Msg == 0x0083 && m.WParam != IntPtr.Zero)
            {
                m.Result = IntPtr.Zero;
                return;
            }
            // WM_DPICHANGED: ajusta a janela ao novo DPI e depois ao novo monitor.
            if (m.Msg == 0x02E0)
            {
                // Dpi.Keep handles the message; the rest is posted so it runs after the window has
                // taken its new size and monitor.
                Dpi.Keep(this, ref m);
                try { BeginInvoke((Action)AfterDpiChange); } catch (Exception) { }
                return;
            }
            base.WndProc(ref m);
            // HTCLIENT perto da borda -> redimensionar.
            if (m.Msg == 0x0084 && WindowState == FormWindowState.Normal && !_fullscreen &&
                (int)m.Result == 1 /* HTCLIENT */)
            {
                // LParam holds screen coordinates as two signed 16-bit values; the short casts
                // keep negative coordinates on monitors left of or above the primary one.
                Point p = PointToClient(new Point(
                    unchecked((short)(long)m.LParam), unchecked((short)((long)m.LParam >> 16))));
                const int grip = 6;
                // Points within 6 px of an edge become resize hit codes, corners checked first;
                // this applies only in normal state and only where the default handler returned
                // client area.
                bool left = p.X < grip, right = p.X >= ClientSize.Width - grip;
                bool top = p.Y < grip, bottom = p.Y >= ClientSize.Height - grip;
                if (top && left) m.Result = (IntPtr)13 /* HTTOPLEFT */;
                else if (top && right) m.Result = (IntPtr)14 /* HTTOPRIGHT */;
                else if (bottom && left) m.Result = (IntPtr)16 /* HTBOTTOMLEFT */;
                else if (bottom && right) m.Result = (IntPtr)17 /* HTBOTTOMRIGHT */;
                else if (left) m.Result = (IntPtr)10 /* HTLEFT */;
                else if (right) m.Result = (IntPtr)11 /* HTRIGHT */;
                else if (top) m.Result = (IntPtr)12 /* HTTOP */;
                else if (bottom) m.Result = (IntPtr)15 /* HTBOTTOM */;
            }
        }

        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                // The frame styles stay on the window while WM_NCCALCSIZE in WndProc gives the
                // frame zero size.
                cp.Style |= 0x000A0000;   // WS_SYSMENU | WS_MINIMIZEBOX
                cp.Style |= 0x00C50000;   // WS_CAPTION | WS_THICKFRAME | WS_MAXIMIZEBOX
                string cls = ClasseJanela.Pronta();
                // When Pronta returns null the default window class is kept.
                if (cls != null) cp.ClassName = cls;   // classe de janela própria, quando registrada
                return cp;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Padding.All is non-zero only in normal state (set by OnResize), so the 1 px grey
            // border is drawn only then.
            if (Padding.All > 0)   // a borda aparece com a janela normal (modo janela)
                using (Pen p = new Pen(Color.FromArgb(0x46, 0x46, 0x46)))
                    e.Graphics.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Keys handled by Shortcut are consumed; all others go on to the default processing.
            if (Shortcut(keyData)) return true;
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private bool Shortcut(Keys keyData)
        {
            // Shared by ProcessCmdKey and by tabs forwarding keys from the game content; F5 counts
            // as handled even with no active tab.
            if (keyData == Keys.F11) { ToggleFullscreen(); return true; }
            if (keyData == Keys.F5) { if (_active != null) _active.Reconnect(); return true; }
            if (keyData == (Keys.Control | Keys.Tab)) { CycleTab(1); return true; }
            if (keyData == (Keys.Control | Keys.Shift | Keys.Tab)) { CycleTab(-1); return true; }
            if (keyData == (Keys.Control | Keys.T)) { AddAccountTab(); return true; }
            return false;
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Confirmation only for a user-started close not already confirmed and not opted out;
            // cancelling leaves everything running. The opt-out is saved with the settings below.
            if (!_closingConfirmed && !_settings.DontConfirmClose &&
                e.CloseReason == CloseReason.UserClosing)
            {
                using (ConfirmCloseDialog box = new ConfirmCloseDialog())
                {
                    if (box.ShowDialog(this) != DialogResult.OK) { e.Cancel = true; return; }
                    if (box.DontAskAgain) _settings.DontConfirmClose = true;
                }
            }
            // From here the window is closing: timers stop and the ping monitor is disposed and
            // unlinked from the pill before settings are saved.
            _onlineTimer.Stop();
            _zoomTimer.Stop();
            if (_monitor != null)
            {
                _monitor.Dispose();
                _monitor = null;
                if (_pill != null) _pill.Monitor = null;
            }
            if (_bossHidden) Native.UnregisterHotKey(Handle, BossHotkeyId);
            // Size is saved only in normal state and outside fullscreen, as the stage size without
            // bar, panel and border, which the constructor adds back; maximized is kept as a flag.
            if (!_fullscreen)
            {
                _settings.Maximized = WindowState == FormWindowState.Maximized;
                if (WindowState == FormWindowState.Normal)
                {
                    _settings.Width = _stage.ClientSize.Width;
                    _settings.Height = _stage.ClientSize.Height;
                }
            }
            _settings.Save();
            // Tabs are shut down over a copy of the list; errors from tabs whose game process is
            // already gone are ignored.
            foreach (GameTab t in _tabs.ToArray())
            {
                try { t.Shutdown(); }
                catch (Exception) { }   // processo do jogo já morto
            }
            base.OnFormClosing(e);
        }
    }
}
