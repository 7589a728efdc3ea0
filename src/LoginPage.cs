/*
 * Builds a borderless window with registration on the left and login on the right, and paints its
 * own title bar, panels and background. Both actions end in Open. Open checks the web runtime and
 * logs in through the API client, passing a server-picking callback. It then saves the remembered
 * credentials in the settings and the account list, sets Session and raises Done(true). The _busy
 * flag, set through Busy, keeps the two actions from overlapping and disables the buttons while a
 * request runs. Dragging and minimizing are left to the host through the DragFrame and
 * MinimizeFrame events, and most sizes pass through S so the layout follows the constructor's
 * scale.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BelbeFen
{
    /// <summary>
    /// Tela de login/cadastro com moldura gráfica própria:
    /// à esquerda "Cadastrar", à direita "Entrar".
    /// </summary>
    internal sealed class LoginPage : Form
    {
        /// <summary>
        /// Used for every per-glyph measure and draw in Spaced, so both passes agree on widths;
        /// NoPadding drops the side margin TextRenderer adds by default.
        /// </summary>
        private const TextFormatFlags GlyphFlags = TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;
        /// <summary>
        /// Windows message sent when the monitor DPI changes; WndProc routes it to Dpi.Keep instead
        /// of the default handling.
        /// </summary>
        private const int WM_DPICHANGED = 0x02E0;

        private readonly Settings _settings;
        private readonly ApiClient _api;
        /// <summary>
        /// Scale factor that S applies to layout numbers written for a 609 by 364 base window.
        /// </summary>
        private readonly float _s;

        // Cadastro à esquerda
        private readonly InputBox _ru, _rp, _rp2, _re;
        private readonly CheckBox _rt;
        private readonly GoldButton _rgo;

        // Login à direita
        private readonly InputBox _user, _pass;
        private readonly CheckBox _rem;
        private readonly GoldButton _go;

        private readonly GoldButton _langPt, _langTr, _langEn, _langEs;
        private readonly LinkLabel _terms, _terms2;
        private readonly Label _hint, _info, _sold;
        private readonly Label _rmsg, _msg;

        // Layout
        private Rectangle _left;    // Cadastrar
        private Rectangle _right;   // Entrar
        /// <summary>
        /// Set when a request starts and cleared only on failure paths, since a successful login
        /// ends with Done instead; while set, DoLogin and DoRegister return at once.
        /// </summary>
        private bool _busy;

        /// <summary>A sessão de jogo aberta pelo login.</summary>
        public GameSession Session { get; private set; }

        /// <summary>Login feito (true) ou tela fechada (false).</summary>
        public event Action<bool> Done;
        /// <summary>
        /// Raised for a left press on the title strip and for Escape; the page never moves or
        /// minimizes itself.
        /// </summary>
        public event Action DragFrame, MinimizeFrame;

        /// <summary>
        /// Places every control at absolute coordinates derived from the scaled base size, fills
        /// the login fields from settings and wires the Enter key. A non-empty message is shown in
        /// the login panel's message label in the error color.
        /// </summary>
        public LoginPage(Settings settings, ApiClient api, string message, float scale)
        {
            _settings = settings;
            _api = api;
            _s = scale;

            FormBorderStyle = FormBorderStyle.None;       // moldura gráfica própria
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            // Automatic scaling is off so WinForms does not rescale sizes that S has already
            // scaled.
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Theme.BgMid;
            ForeColor = Theme.Text;
            Font = new Font("Arial", 9f);
            DoubleBuffered = true;

            // Lets OnKeyDown see Escape even when a child text box has focus.
            KeyPreview = true;
            Size = new Size(S(609), S(364));
            Text = "Forja Garralia";

            int gap = S(14);
            // At scale 1, panelW is (609 - 20 - 14) / 2 = 287, so the left panel spans x 10 to 297
            // and the right one spans 312 to 599. Both start at y 51, below the title line, and
            // are 304 high.
            int panelW = (S(609) - S(20) - gap) / 2;
            _left = new Rectangle(S(10), S(51), panelW, S(364) - S(51) - S(9));
            _right = new Rectangle(S(609) - S(10) - panelW, S(51), panelW, _left.Height);

            // Painel esquerdo: cadastro.
            int lx = _left.X + S(13), lw = _left.Width - S(26);
            // Fields start S(44) below the panel top, under the title and separator that Panel
            // draws at S(10) and S(34); each row moves down S(34).
            int y = _left.Y + S(44);
            // The 16-character limit matches the upper bound of UserRe, which DoRegister checks.
            _ru = Input(L.T("Usuário (3 a 16: letras, números, _)"), false, 16, lx, y, lw);
            y += S(34); _rp = Input(L.T("Senha (mínimo 6 caracteres)"), true, 32, lx, y, lw);
            y += S(34); _rp2 = Input(L.T("Confirmar senha"), true, 32, lx, y, lw);
            // 254 is also the e-mail length DoRegister rejects above.
            y += S(34); _re = Input(L.T("E-mail"), false, 254, lx, y, lw);
            y += S(34); _rt = Check(L.T("Li e aceito os"), lx, y);
            // The terms link starts where CheckWidth estimates the check box text ends; SetLang
            // repeats this placement when that text changes.
            LinkLabel tl = Link(L.T("Termos de Uso"), lx + CheckWidth(_rt), y + S(1));
            y += S(26);
            _rgo = new GoldButton(L.T("Criar conta"));
            _rgo.Bounds = new Rectangle(lx, y, lw, S(30));
            // The button and Enter in any registration field both lead to DoRegister, which
            // ignores calls while _busy is set.
            _rgo.Pressed += (s, e) => DoRegister();
            _rmsg = Msg(lx - S(6), y + S(34), lw + S(12));

            // Painel direito: login.
            int rx = _right.X + S(13), rw = _right.Width - S(26);
            y = _right.Y + S(44);
            _user = Input(L.T("Usuário"), false, 32, rx, y, rw);
            y += S(34); _pass = Input(L.T("Senha"), true, 64, rx, y, rw);
            y += S(34); _rem = Check(L.T("Lembrar senha neste computador"), rx, y);
            // The remember box starts from the saved setting; Open writes its state back after
            // each successful login.
            _rem.Checked = settings.RememberPassword;
            y += S(26);
            _go = new GoldButton(L.T("Entrar"));
            _go.Bounds = new Rectangle(rx, y, rw, S(30));
            _go.Pressed += (s, e) => DoLogin();

            // Botões de idioma logo abaixo de Entrar.
            int gap4 = S(4);
            // At scale 1, rw is 261 and cw4 is (261 - 12) / 4 = 62. Buttons 0 to 2 start at rx, rx
            // + 66 and rx + 132, and the last is right-aligned at rx + 199, so the rounding
            // leftover goes into its gap rather than the right margin.
            int cw4 = (rw - 3 * gap4) / 4;
            GoldButton Lang(string t, int i)
            {
                return new GoldButton(t)
                {
                    Bounds = new Rectangle(i == 3 ? rx + rw - cw4 : rx + i * (cw4 + gap4), y + S(35), cw4, S(30)),
                    Font = new Font("Georgia", 9.5f, FontStyle.Bold),
                };
            }
            _langPt = Lang("PT", 0);
            _langTr = Lang("TR", 1);
            _langEn = Lang("EN", 2);
            _langEs = Lang("ES", 3);
            // Each button passes its code to SetLang; SetLangLook marks every button except the
            // current language as Off.
            _langPt.Pressed += (s, e) => SetLang("pt");
            _langTr.Pressed += (s, e) => SetLang("tr");
            _langEn.Pressed += (s, e) => SetLang("en");
            _langEs.Pressed += (s, e) => SetLang("es");

            // Sits below the language row, which starts S(35) under the Entrar button.
            _msg = Msg(rx - S(6), y + S(68), rw + S(12));
            _msg.Height = S(28);

            Label hint = new Label
            {
                Text = L.T("Ainda não tem conta?\nCrie a sua ao lado — é grátis!"),
                Font = new Font("Georgia", 8.5f, FontStyle.Italic),
                ForeColor = Theme.Muted, BackColor = Color.Transparent,
                TextAlign = ContentAlignment.MiddleCenter,
                Bounds = new Rectangle(_right.X + S(8), _right.Y + S(236), _right.Width - S(16), S(30)),
            };
            // Linhas de informação acima da borda de baixo do painel.
            Label info = new Label
            {
                Text = L.T("Servidor de fãs gratuito e sem fins comerciais."),
                Font = new Font("Arial", 7.5f),
                ForeColor = Theme.Muted, BackColor = Color.Transparent,
                TextAlign = ContentAlignment.TopCenter,
                Bounds = new Rectangle(_right.X + S(8), _right.Bottom - S(39), _right.Width - S(16), S(14)),
            };
            Label sold = new Label
            {
                Text = L.T("Nada é vendido ·"),
                Font = new Font("Arial", 7.5f),
                ForeColor = Theme.Muted, BackColor = Color.Transparent, AutoSize = true,
            };
            // Footer copy of the terms link; its real position comes from PlaceFooter, which
            // measures its text.
            LinkLabel terms2 = Link(L.T("Termos de Uso"), 0, 0); terms2.Font = new Font("Arial", 7.5f, FontStyle.Underline);

            _hint = hint; _info = info; _sold = sold; _terms = tl; _terms2 = terms2;
            // PlaceFooter reads _sold and _terms2, so they must be assigned before this call.
            PlaceFooter();
            SetLangLook();
            Controls.AddRange(new Control[] { _ru, _rp, _rp2, _re, _rt, tl, _rgo, _rmsg, _user, _pass, _rem, _go,
                _langPt, _langTr, _langEn, _langEs, _msg, hint, info, sold, terms2 });
            // The login controls get tab indexes 1 to 4 and the registration ones 10 to 15, so Tab
            // goes through the login panel first.
            _ru.TabIndex = 10; _rp.TabIndex = 11; _rp2.TabIndex = 12;
            _re.TabIndex = 13; _rt.TabIndex = 14; _rgo.TabIndex = 15;
            _user.TabIndex = 1; _pass.TabIndex = 2; _rem.TabIndex = 3; _go.TabIndex = 4;
            // The user name is filled only when RememberUser is set; a null LastUser becomes an
            // empty string.
            _user.Text = settings.RememberUser ? settings.LastUser ?? "" : "";
            // Preenche a senha guardada, já decifrada.
            if (settings.RememberPassword) _pass.Text = SavedSecret.Unprotect(settings.SavedPassword);

            if (!string.IsNullOrEmpty(message)) Say(_msg, message, false);

            // Enter em qualquer campo dispara a ação do seu painel.
            InputBox[] login = { _user, _pass };
            InputBox[] reg = { _ru, _rp, _rp2, _re };
            // SuppressKeyPress keeps the Enter key from reaching the text box once the action
            // starts.
            foreach (var ib in login) ib.Box.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; DoLogin(); }
            };
            foreach (var ib in reg) ib.Box.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; DoRegister(); }
            };
        }

        /// <summary>
        /// Multiplies by the scale and rounds with Math.Round's default half-to-even rule; at scale
        /// 1.25, S(609) is 761.25, giving 761.
        /// </summary>
        private int S(int v) { return (int)Math.Round(v * _s); }
        /// <summary>
        /// Centers the sold label and the footer terms link as one line near the bottom of the
        /// right panel, with the link starting S(2) before the label's measured end. Both widths
        /// are measured on each call because SetLang changes both texts.
        /// </summary>
        private void PlaceFooter()
        {
            int soldW = TextRenderer.MeasureText(_sold.Text, _sold.Font).Width;
            int termsW = TextRenderer.MeasureText(_terms2.Text, _terms2.Font).Width;
            int left = _right.X + (_right.Width - soldW - termsW) / 2;
            _sold.Location = new Point(left, _right.Bottom - S(25));
            _terms2.Location = new Point(left + soldW - S(2), _right.Bottom - S(25));
        }
        private void SetLangLook()
        {
            // Exactly one button, the one matching L.Code, stays on; any other code leaves all
            // four Off.
            _langPt.Off = L.Code != "pt"; _langTr.Off = L.Code != "tr";
            _langEn.Off = L.Code != "en"; _langEs.Off = L.Code != "es";
        }

        private void SetLang(string code)
        {
            // Returns early when the language is already active, so repeated presses do not save
            // the settings again.
            if (L.Code == code) return;
            L.Set(code);
            // The choice is saved in the settings and passed to the API client before the texts
            // are rebuilt.
            _settings.Lang = code;
            _settings.Save();
            _api.ApplyLang();
            SetLangLook();
            // Renova os textos de todos os controles.
            _ru.Placeholder = L.T("Usuário (3 a 16: letras, números, _)");
            _rp.Placeholder = L.T("Senha (mínimo 6 caracteres)");
            _rp2.Placeholder = L.T("Confirmar senha");
            _re.Placeholder = L.T("E-mail");
            _user.Placeholder = L.T("Usuário");
            _pass.Placeholder = L.T("Senha");
            _rt.Text = L.T("Li e aceito os");
            _terms.Text = L.T("Termos de Uso");
            // The link is moved because the new check box text has a different width.
            _terms.Left = _rt.Left + CheckWidth(_rt);
            _rem.Text = L.T("Lembrar senha neste computador");
            _rgo.Text = L.T("Criar conta"); _rgo.Invalidate();
            _go.Text = L.T("Entrar"); _go.Invalidate();
            _hint.Text = L.T("Ainda não tem conta?\nCrie a sua ao lado — é grátis!");
            _info.Text = L.T("Servidor de fãs gratuito e sem fins comerciais.");
            _sold.Text = L.T("Nada é vendido ·");
            _terms2.Text = L.T("Termos de Uso");
            PlaceFooter();
            // Old messages are cleared because they were written in the previous language.
            _msg.Text = ""; _rmsg.Text = "";
            // Repaints the panel titles and the "ou" mark, which OnPaintBackground translates on
            // each paint.
            Invalidate();
        }

        /// <summary>
        /// async void, so the caller cannot await it or observe its failures.
        /// </summary>
        public async void CheckUpdatesAtStart()
        {
            await UpdateDialog.Offer(this, _api, false);
        }

        /// <summary>Foco no primeiro campo vazio, senão em Entrar.</summary>
        public void FocusStart()
        {
            Activate();
            // Focus goes to the first empty field, user before password; when both are filled it
            // goes to the Entrar button.
            if (_user.Text.Length == 0) { _user.Box.Focus(); return; }
            if (_pass.Text.Length == 0) { _pass.Box.Focus(); return; }
            _go.Focus();
        }

        private InputBox Input(string ph, bool pw, int max, int x, int y, int w)
        {
            // Every field has the same height, S(28); the row step of S(34) leaves a gap of S(6).
            return new InputBox(ph, pw, max) { Bounds = new Rectangle(x, y, w, S(28)) };
        }

        private CheckBox Check(string text, int x, int y)
        {
            return new CheckBox
            {
                Text = text, ForeColor = ColorTranslator.FromHtml("#c6d1bf"), BackColor = Color.Transparent,
                Font = new Font("Arial", 8.25f), AutoSize = true, Location = new Point(x, y), Cursor = Cursors.Hand,
            };
        }

        /// <summary>
        /// Adds a fixed, unscaled 18 pixels to the measured text width to cover the box glyph.
        /// </summary>
        private static int CheckWidth(CheckBox c) { return TextRenderer.MeasureText(c.Text, c.Font).Width + 18; }

        private LinkLabel Link(string text, int x, int y)
        {
            LinkLabel link = new LinkLabel
            {
                Text = text, AutoSize = true, Location = new Point(x, y), BackColor = Color.Transparent,
                Font = new Font("Arial", 8.25f, FontStyle.Underline),
                LinkColor = Theme.Gold, ActiveLinkColor = ColorTranslator.FromHtml("#fff0ba"),
                VisitedLinkColor = Theme.Gold, LinkBehavior = LinkBehavior.AlwaysUnderline,
            };
            // Both terms links, the one in the registration panel and the one in the footer, open
            // the same LoginFrame.TermsUrl.
            link.LinkClicked += (s, e) => LoginFrame.OpenUrl(LoginFrame.TermsUrl);
            return link;
        }

        private Label Msg(int x, int y, int w)
        {
            // Starts in the error color; Say switches it to Ok for progress messages.
            return new Label
            {
                ForeColor = Theme.Error, BackColor = Color.Transparent, Font = new Font("Arial", 8.25f),
                TextAlign = ContentAlignment.TopCenter, Bounds = new Rectangle(x, y, w, S(30)),
            };
        }

        private static void Say(Label l, string text, bool ok)
        {
            l.ForeColor = ok ? Theme.Ok : Theme.Error;
            l.Text = text;
        }

        private void Busy(bool on)
        {
            _busy = on;
            // Disables both action buttons and all four language buttons, so the language cannot
            // change during a request; the text boxes stay enabled.
            _go.Enabled = _rgo.Enabled = _langPt.Enabled = _langTr.Enabled = _langEn.Enabled = _langEs.Enabled = !on;
        }

        private async void DoLogin()
        {
            if (_busy) return;
            // Only the user name is trimmed, so spaces in a password are kept.
            string u = _user.Text.Trim(), p = _pass.Text;
            if (u.Length == 0 || p.Length == 0) { Say(_msg, L.T("Digite usuário e senha."), false); return; }
            Busy(true);
            Say(_msg, L.T("Conectando..."), true);
            await Open(u, p, _msg, false);
        }

        private async void DoRegister()
        {
            if (_busy) return;
            string u = _ru.Text.Trim(), p = _rp.Text, p2 = _rp2.Text, em = _re.Text.Trim();
            string err = null; InputBox bad = null;
            // Checks run in order and stop at the first failure: user name, password rules,
            // confirmation, e-mail, then the terms box. bad names the field to mark and focus, and
            // stays null for the terms error.
            if (!UserRe.IsMatch(u)) { err = L.T("Usuário: 3 a 16 letras, números ou _."); bad = _ru; }
            else if (!PassOk(p)) { err = L.T("Senha: 6 a 32 caracteres, sem |."); bad = _rp; }
            else if (p != p2) { err = L.T("As senhas não conferem."); bad = _rp2; }
            else if (em.Length > 254 || !EmailRe.IsMatch(em)) { err = L.T("Digite um e-mail válido."); bad = _re; }
            else if (!_rt.Checked) err = L.T("Aceite os Termos de Uso para continuar.");
            // Clears the Bad mark on every field except the current failure, so a previous error's
            // highlight goes away.
            foreach (var ib in new[] { _ru, _rp, _rp2, _re }) ib.Bad = ib == bad;
            if (err != null) { Say(_rmsg, err, false); if (bad != null) bad.Box.Focus(); return; }
            Busy(true); Say(_rmsg, L.T("Criando conta..."), true);
            try
            {
                // The returned name cu, not the typed one, is copied into the login fields and
                // used for the login.
                string cu = await _api.Register(u, p, p2, em, default(CancellationToken));
                _user.Text = cu; _pass.Text = p;
                await Open(cu, p, _rmsg, true);
            }
            catch (ApiException ex)
            {
                // An unknown or null Field marks no box; only the message is shown.
                InputBox f = ex.Field == "username" ? _ru : ex.Field == "password" ? _rp
                    : ex.Field == "password2" ? _rp2 : ex.Field == "email" ? _re : null;
                if (f != null) f.Bad = true;
                Say(_rmsg, ex.Message, false); Busy(false);
            }
        }

        /// <summary>6–32 caracteres, sem '|', sem caracteres de controle, só Latin-1.</summary>
        private static bool PassOk(string p)
        {
            // 'senha1' passes, 'abc|defg' fails on the bar, and 'ação12' passes because ç and ã
            // are below 256. Codes 127 to 159, any code below 32, and anything above 255, such as
            // '€' (8364), fail.
            if (p.Length < 6 || p.Length > 32) return false;
            foreach (char c in p)
            {
                if (c == '|' || c < ' ' || (c > '~' && c < 160) || c > 255) return false;
            }
            return true;
        }

        /// <summary>Entra e abre a sessão de jogo; o login fecha depois.</summary>
        private async Task Open(string u, string p, Label msgEl, bool created)
        {
            Say(msgEl, created ? L.T("Conta criada! Abrindo o jogo...") : L.T("Abrindo o jogo..."), true);
            // Without the web runtime no login is attempted: the message asks for WebView2 and the
            // buttons are enabled again.
            if (!Html5Host.EnsureRuntime(this))
            {
                Say(msgEl, L.T("Instale o WebView2 para jogar."), false);
                Busy(false);
                return;
            }
            try
            {
                // Pré-seleciona o último servidor usado pela conta.
                long server = 0;
                // A failure reading the saved accounts is ignored, and server stays 0.
                try
                {
                    SavedAccount acc = Contas.Find(u);
                    if (acc != null) server = acc.Server;
                }
                catch (Exception) { }
                // ChooseServer is the callback the client can use to show the server list; server
                // is passed as the preselection.
                GameSession session = await _api.LoginOnly(u, p, default(CancellationToken), ChooseServer, 0L, server, false);
                // Settings are written only after a successful login; the password is stored
                // protected when the box is checked and emptied otherwise.
                _settings.RememberUser = true;
                _settings.LastUser = session.Username;
                _settings.RememberPassword = _rem.Checked;
                _settings.SavedPassword = _rem.Checked ? SavedSecret.Protect(p) : "";
                _settings.Save();
                // A failure writing the account list is only logged, so it does not stop the game
                // from opening.
                try
                {
                    Contas.Upsert(session.Username, _rem.Checked ? SavedSecret.ProtectConta(p) : "", "novo",
                        session.Server, session.ServerLabel, session.Character);
                }
                catch (Exception ex)
                {
                    Log.Write("contas: " + ex.Message);
                }
                Log.Write("login ok: " + session);
                // Session is set before Done fires so handlers can read it.
                Session = session;
                Done?.Invoke(true);
            }
            catch (ApiException ex)
            {
                // API errors show their own message; any other exception is logged with its type
                // and shown after a translated prefix.
                Say(msgEl, ex.Message, false);
                Busy(false);
            }
            catch (Exception ex)
            {
                Log.Write("login error: " + ex.GetType().Name + ": " + ex.Message);
                Say(msgEl, L.T("Erro inesperado: ") + ex.Message, false);
                Busy(false);
            }
        }

        /// <summary>Escolha do servidor na thread da interface.</summary>
        private Task<long> ChooseServer(List<ServerInfo> list, long preselected)
        {
            // Posts the dialog to the form's thread with BeginInvoke and returns at once. The task
            // completes when the dialog closes, with 0 unless it returns OK, and an exception
            // while showing it faults the task rather than escaping.
            var tcs = new TaskCompletionSource<long>();
            BeginInvoke((Action)(() => {
                try
                {
                    using (var dlg = new ServerPickDialog(list, preselected))
                        tcs.TrySetResult(dlg.ShowDialog(this) == DialogResult.OK ? dlg.Chosen : 0);
                }
                catch (Exception e) { tcs.TrySetException(e); }
            }));
            return tcs.Task;
        }

        // Arrastar a janela pela barra de título
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Only left presses above S(43), the line drawn in OnPaintBackground, ask the host to
            // drag.
            if (e.Button == MouseButtons.Left && e.Y < S(43)) DragFrame?.Invoke();
        }
        // ESC minimiza a janela.
        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Raised on every Escape press; the base handler still runs afterwards.
            if (e.KeyCode == Keys.Escape) MinimizeFrame?.Invoke();
            base.OnKeyDown(e);
        }

        // WM_DPICHANGED: mantém o tamanho da janela via Dpi.Keep.
        protected override void WndProc(ref Message m)
        {
            // Dpi.Keep handles the message entirely; base.WndProc is not called for it.
            if (m.Msg == WM_DPICHANGED) { Dpi.Keep(this, ref m); return; }
            base.WndProc(ref m);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            Graphics g = e.Graphics; g.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle b = ClientRectangle;
            g.Clear(Theme.BgBottom);
            using (GraphicsPath gp = new GraphicsPath())
            {
                // The ellipse is twice the client size and centered on the middle of the top edge.
                // The gradient runs from BgTop there, through BgMid at 0.55, to BgBottom at the
                // ellipse edge.
                gp.AddEllipse(-b.Width / 2, -b.Height, b.Width * 2, b.Height * 2);
                using (PathGradientBrush pg = new PathGradientBrush(gp))
                {
                    pg.CenterPoint = new PointF(b.Width / 2f, 0); pg.CenterColor = Theme.BgTop;
                    pg.SurroundColors = new[] { Theme.BgBottom };
                    pg.InterpolationColors = new ColorBlend { Colors = new[] { Theme.BgBottom, Theme.BgMid, Theme.BgTop }, Positions = new[] { 0f, 0.55f, 1f } };
                    g.FillRectangle(pg, b);
                }
            }
            // Gold line at alpha 46 marking the bottom of the title strip.
            using (Pen p = new Pen(Color.FromArgb(46, Theme.Gold))) g.DrawLine(p, 0, S(43), b.Width, S(43));

            // Título com o logo, centralizado.
            using (Font f = new Font("Georgia", S(20), FontStyle.Bold, GraphicsUnit.Pixel))
            {
                // With Color.Empty, Spaced only measures. The width centers logo and text
                // together: the logo is S(28) wide and the text starts S(33) after x.
                int w = Spaced(g, "FORJA GARRALIA", f, S(2), 0, 0, Color.Empty);
                int x = (b.Width - w - S(33)) / 2; int iy = S(9);
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(Img.Get("logo64"), new Rectangle(x, iy - S(2), S(28), S(28)));
                // A black copy offset 1 pixel right and 2 down is drawn first as a shadow under
                // the gold text.
                Spaced(g, "FORJA GARRALIA", f, S(2), x + S(33) + 1, iy + 2, Color.Black);
                Spaced(g, "FORJA GARRALIA", f, S(2), x + S(33), iy, Theme.Gold);
            }

            Panel(g, _left, L.T("Cadastrar"));
            Panel(g, _right, L.T("Entrar"));

            // "ou" centralizado entre os painéis.
            Rectangle or = new Rectangle(b.Width / 2 - S(10), (int)(b.Height * 0.44f), S(20), S(20));
            // The circle sits at the client center horizontally and at 44% of the height, in the
            // gap between the panels.
            using (var ob = new SolidBrush(ColorTranslator.FromHtml("#0e1a12"))) g.FillEllipse(ob, or);
            using (var op = new Pen(ColorTranslator.FromHtml("#79713e"))) g.DrawEllipse(op, or);
            using (Font f = new Font("Georgia", S(10), FontStyle.Italic, GraphicsUnit.Pixel))
                TextRenderer.DrawText(g, L.T("ou"), f, or, Theme.Gold, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }

        /// <summary>
        /// Desenha text caractere a caractere, com spacing entre dois glifos.
        /// Devolve a largura desenhada.
        /// </summary>
        private static int Spaced(Graphics g, string text, Font f, int spacing, int x, int y, Color c)
        {
            // With "AB", glyph widths 10 and 12, spacing 2 and x 0, total becomes 12 and then 26,
            // and the result is 26 - 0 - 2 = 24, which is 10 + 2 + 12.
            int total = x;
            foreach (char ch in text)
            {
                string s = ch.ToString();
                // Spaces take the width of "a" and are never drawn; other characters are drawn
                // only when c is not Color.Empty.
                int cw = ch == ' ' ? TextRenderer.MeasureText(g, "a", f, Size.Empty, GlyphFlags).Width
                                   : TextRenderer.MeasureText(g, s, f, Size.Empty, GlyphFlags).Width;
                if (c != Color.Empty && ch != ' ') TextRenderer.DrawText(g, s, f, new Point(total, y), c, GlyphFlags);
                total += cw + spacing;
            }
            // o último glifo não tem espaço depois
            return total - x - spacing;
        }

        private void Panel(Graphics g, Rectangle r, string title)
        {
            // Fills the rounded panel with a 145-degree gradient, draws an inner border one pixel
            // inside it and then the outer border.
            using (GraphicsPath gp = Theme.Round(r, S(7)))
            {
                using (LinearGradientBrush b = new LinearGradientBrush(r,
                    ColorTranslator.FromHtml("#182a20"), ColorTranslator.FromHtml("#0e1913"), 145))
                    g.FillPath(b, gp);
                using (var p = new Pen(ColorTranslator.FromHtml("#263a2a")))
                using (GraphicsPath gpB = Theme.Round(Rectangle.Inflate(r, -1, -1), S(6)))
                    g.DrawPath(p, gpB);
                using (var p = new Pen(ColorTranslator.FromHtml("#6c6839")))
                    g.DrawPath(p, gp);
            }
            using (Font f = new Font("Georgia", S(15), FontStyle.Regular, GraphicsUnit.Pixel))
            {
                // Measures the title first to center it inside r, then draws it S(10) below the
                // panel top.
                int w = Spaced(g, title, f, S(2), 0, 0, Color.Empty);
                Spaced(g, title, f, S(2), r.X + (r.Width - w) / 2, r.Y + S(10), Theme.Gold);
            }
            Rectangle sep = new Rectangle(r.X + S(13), r.Y + S(34), r.Width - S(26), 1);
            // The brush is 2 pixels high but fills a 1-pixel separator; its blend goes from
            // transparent gold through GoldDark at the middle back to transparent.
            using (var anim = new LinearGradientBrush(new Rectangle(sep.X, sep.Y, sep.Width, 2),
                Color.Transparent, Color.Transparent, 0f))
            {
                anim.InterpolationColors = new ColorBlend { Colors = new[] { Color.FromArgb(0, Theme.Gold), Theme.GoldDark, Color.FromArgb(0, Theme.Gold) }, Positions = new[] { 0f, 0.5f, 1f } };
                g.FillRectangle(anim, sep);
            }
        }

        /// <summary>
        /// "abc_1" matches; "ab" is too short, and a name with a hyphen or accented letter fails.
        /// </summary>
        private static readonly Regex UserRe = new Regex(@"^[A-Za-z0-9_]{3,16}$");
        private static readonly Regex EmailRe = new Regex(@"^[A-Za-z0-9._%+\-]{1,64}@[A-Za-z0-9](?:[A-Za-z0-9\-]{0,61}[A-Za-z0-9])?(?:\.[A-Za-z0-9](?:[A-Za-z0-9\-]{0,61}[A-Za-z0-9])?)*\.[A-Za-z]{2,24}$");
    }
}
