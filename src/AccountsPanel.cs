/*
 * Builds the left-hand panel that lists locally saved accounts as clickable cards, with a header
 * holding a collapse arrow and a footer with an add button. The panel subscribes to Contas.Changed
 * and rebuilds every row from Contas.All() on each change, moving to the UI thread when a handle
 * exists. Rows keep only their account and a reference to the panel, and call back into it. The
 * panel then raises OpenRequested or OpenOtherServerRequested, or runs AccountDialog and writes
 * the result to Contas. The panel owns the fonts and tooltip the rows borrow, and the host
 * supplies IsOpen, which each row asks while painting.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace BelbeFen
{
    /// <summary>
    /// Painel lateral esquerdo com as contas salvas localmente:
    /// cada conta aparece com o logo, nick e status; clique abre; há opções de adicionar, renomear,
    /// editar e remover.
    /// </summary>
    internal sealed class AccountsPanel : Panel
    {
        /// <summary>
        /// Fixed width shared by Width and the hint label. The arrow at x=176 (22 wide, ending at
        /// 198) and the add button (12 to 194) are placed to fit inside it.
        /// </summary>
        public const int PanelW = 206;

        private readonly Panel _list;
        private readonly Label _empty;
        /// <summary>
        /// One tooltip for the panel and all rows. Rows register themselves through the Tips
        /// property.
        /// </summary>
        private readonly ToolTip _tips = new ToolTip();
        /// <summary>
        /// The three fonts are owned here and lent to rows through TextFont, BoldFont and
        /// SmallFont. They are freed only in Dispose, so rows must not dispose them.
        /// </summary>
        private readonly Font _font = new Font("Microsoft YaHei", 9f);
        private readonly Font _fontB = new Font("Microsoft YaHei", 9f, FontStyle.Bold);
        private readonly Font _small = new Font("Microsoft YaHei", 8f);

        /// <summary>
        /// Raised by OpenAccount, reached from a left click on a row or from its "Abrir" menu item.
        /// </summary>
        public event Action<SavedAccount> OpenRequested;        // logar agora
        public event Action<SavedAccount> OpenOtherServerRequested;
        public event Action HideRequested;                      // esconder o painel
        /// <summary>Esta conta já está logada (para mostrar a bolinha verde).</summary>
        public Func<string, bool> IsOpen;

        /// <summary>
        /// Controls are added list first and head last. The last-added controls dock first, so head
        /// takes the top, foot takes the bottom, and the Fill list gets only the space left between
        /// them.
        /// </summary>
        public AccountsPanel()
        {
            Width = PanelW;
            BackColor = Color.FromArgb(26, 26, 26);
            DoubleBuffered = true;

            // Cabeçalho (fica na ponta de cima)
            Panel head = new Panel { Dock = DockStyle.Top, Height = 34, BackColor = Color.FromArgb(34, 34, 34) };
            // Paints the title and a faint gold line along the header's bottom pixel row.
            head.Paint += delegate(object s, PaintEventArgs e)
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using (Font f = new Font("Georgia", 11f, FontStyle.Bold))
                    TextRenderer.DrawText(e.Graphics, L.T("Contas"), f,
                        new Rectangle(10, 0, 120, head.Height), Theme.Gold, TextFormatFlags.VerticalCenter);
                using (Pen p = new Pen(Color.FromArgb(70, Theme.Gold)))
                    e.Graphics.DrawLine(p, 0, head.Height - 1, head.Width, head.Height - 1);
            };
            // Built with true, so it shows «. The panel does not hide itself; it only raises
            // HideRequested for the host to act on.
            ArrowButton hide = new ArrowButton(true) { Location = new Point(176, 6) };
            hide.Click += delegate { if (HideRequested != null) HideRequested(); };
            _tips.SetToolTip(hide, L.T("Esconder o painel de contas"));
            head.Controls.Add(hide);

            // Rodapé: ouro + fino
            Panel foot = new Panel { Dock = DockStyle.Bottom, Height = 70, BackColor = Color.FromArgb(30, 30, 30) };
            GoldButton add = new GoldButton("+ " + L.T("Adicionar conta"))
            {
                Bounds = new Rectangle(12, 8, 182, 30),
                Font = new Font("Georgia", 9.5f, FontStyle.Bold),
            };
            add.Pressed += delegate { AddAccount(); };
            Label hint = new Label
            {
                Text = L.T("Botão direito: renomear / remover"),
                ForeColor = Color.FromArgb(130, 130, 130),
                Font = _small,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                Bounds = new Rectangle(0, 42, PanelW, 22),
                BackColor = Color.Transparent,
            };
            foot.Controls.Add(add);
            foot.Controls.Add(hint);

            // Lista (preenche o resto, com scroll)
            _list = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.FromArgb(26, 26, 26) };
            // Placeholder created once and reused. Refresh2 adds it only when there are no
            // accounts and never disposes it.
            _empty = new Label
            {
                Text = L.T("Nenhuma conta salva ainda.\nEntre com \"Lembrar senha\" ou clique em Adicionar."),
                ForeColor = Color.FromArgb(150, 150, 150),
                Font = _small,
                BackColor = Color.Transparent,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                Dock = DockStyle.Top,
                Height = 80,
                Padding = new Padding(10)
            };

            Controls.Add(_list);
            Controls.Add(foot);
            Controls.Add(head);

            // Contas is static, so this subscription keeps the panel reachable until Dispose
            // removes it. Refresh2 runs once here to fill the list before any change arrives.
            Contas.Changed += OnChanged;
            Refresh2();
        }

        /// <summary>Contas.Changed pode vir de outra thread — garanto a thread da UI.</summary>
        private void OnChanged()
        {
            // With a live handle the rebuild is queued with BeginInvoke, so it runs later on the
            // UI thread. Before the handle exists it runs directly on the caller's thread. The
            // catch swallows failures when the panel is closed between the check and the call.
            try
            {
                if (!IsDisposed && IsHandleCreated) BeginInvoke(new Action(Refresh2));
                else Refresh2();
            }
            catch { /* fechando */  }
        }

        public void Refresh2()
        {
            // Stops the rebuild once disposed, since OnChanged can still call this directly.
            if (IsDisposed) return;
            _list.SuspendLayout();
            // Rows are rebuilt from scratch on every change, so each old row is disposed here to
            // free its handle, and its context menu, which the row's Dispose leaves. _empty is kept
            // for the next empty list.
            var old = new List<Control>();
            foreach (Control c in _list.Controls) if (c != _empty) old.Add(c);
            _list.Controls.Clear();
            // A row without a context menu gives a null resource, and using skips Dispose for
            // null, so this line needs no null check.
            foreach (Control c in old) using (c.ContextMenuStrip) c.Dispose();

            List<SavedAccount> all = Contas.All();
            // With no accounts, the placeholder is the only child and the loop below adds nothing.
            if (all.Count == 0) { _list.Controls.Add(_empty); }
            // Each row is brought to front, so it docks below the rows already placed. Walking the
            // list from the start puts the first entry of Contas.All() (the most recent) at the
            // top. Changing the loop direction or dropping BringToFront reverses the order.
            for (int i = 0; i < all.Count; i++)
            {
                AccountRow row = new AccountRow(all[i], this);
                row.Dock = DockStyle.Top;
                _list.Controls.Add(row);
                row.BringToFront();
            }
            _list.ResumeLayout();
            // Repaints all rows as well, so each asks IsOpen again and its green dot and border
            // update.
            _list.Invalidate(true);
        }

        /// <summary>
        /// The delegate is copied to a local so it cannot become null between the check and the
        /// call. With no host callback, every account counts as not open.
        /// </summary>
        internal bool Open(string user)
        {
            Func<string, bool> f = IsOpen;
            return f != null && f(user);
        }
        internal Font TextFont { get { return _font; } }
        internal Font BoldFont { get { return _fontB; } }
        internal Font SmallFont { get { return _small; } }
        internal ToolTip Tips { get { return _tips; } }

        /// <summary>
        /// Raising is a no-op when nobody subscribed. The same holds for OpenOtherServer.
        /// </summary>
        internal void OpenAccount(SavedAccount a) { if (OpenRequested != null) OpenRequested(a); }
        internal void OpenOtherServer(SavedAccount a) { if (OpenOtherServerRequested != null) OpenOtherServerRequested(a); }

        /// <summary>
        /// The dialog opens in rename mode (true). Nothing is written unless the user confirms with
        /// OK.
        /// </summary>
        internal void Rename(SavedAccount a)
        {
            using (AccountDialog d = new AccountDialog(a, true))
                if (d.ShowDialog(FindForm()) == DialogResult.OK) Contas.Rename(a.User, d.Alias);
        }
        /// <summary>
        /// Saves the password first and then the alias, and both happen only on OK. The alias is
        /// written even when it is empty, unlike in AddAccount.
        /// </summary>
        internal void Edit(SavedAccount a)
        {
            using (AccountDialog d = new AccountDialog(a, false))
            {
                if (d.ShowDialog(FindForm()) != DialogResult.OK) return;
                // A blank password field sends null to Upsert, while AddAccount sends an empty
                // string. ProtectConta is only called for a non-empty password.
                string pass = d.Password.Length > 0 ? SavedSecret.ProtectConta(d.Password) : null;
                Contas.Upsert(a.User, pass, d.Client, 0, null, null);
                Contas.Rename(a.User, d.Alias);
            }
        }
        /// <summary>
        /// Removes the entry from the local list only after the user confirms.
        /// </summary>
        internal void Remove(SavedAccount a)
        {
            if (Dialog.Ask(FindForm(), L.T("Contas"), L.F("Remover a conta {0} desta lista? (a conta no jogo não é apagada)", a.Display)))
                Contas.Remove(a.User);
        }

        /// <summary>
        /// Upsert may return null; in that case the alias step is skipped. The log line records the
        /// user, the client and whether a password was given, but never the password itself.
        /// </summary>
        private void AddAccount()
        {
            using (AccountDialog d = new AccountDialog(null, false))
            {
                if (d.ShowDialog(FindForm()) != DialogResult.OK) return;
                SavedAccount account = Contas.Upsert(d.User, d.Password.Length > 0 ? SavedSecret.ProtectConta(d.Password) : "", d.Client, 0, null, null);
                if (account != null && !string.IsNullOrEmpty(d.Alias)) Contas.Rename(account.User, d.Alias);
                Log.Write("contas: adicionada " + d.User + " (" + d.Client + (d.Password.Length > 0 ? ", com senha" : ", sem senha") + ")");
            }
        }

        /// <summary>
        /// Draws a one-pixel separator on the right edge at Width - 1, so it stays inside the
        /// client area.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // linha de separação na direita
            using (Pen p = new Pen(Color.FromArgb(60, 60, 60)))
                e.Graphics.DrawLine(p, Width - 1, 0, Width - 1, Height);
        }

        /// <summary>
        /// Detaching from the static Contas.Changed stops refreshes of a disposed panel. Only the
        /// fonts and tooltip created in the field initializers are disposed here.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                Contas.Changed -= OnChanged;
                _tips.Dispose();
                _font.Dispose();
                _fontB.Dispose();
                _small.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>Uma conta da lista: logo + nick + status. Clique: abre. Botão direito: renomear/editar/remover.</summary>
    internal sealed class AccountRow : Control
    {
        /// <summary>
        /// Copy of the account taken when the list was rebuilt. A row is never updated in place;
        /// the whole list is rebuilt instead.
        /// </summary>
        private readonly SavedAccount _a;
        private readonly AccountsPanel _owner;
        private bool _hover;

        /// <summary>
        /// Each row is 46 px tall and docked to the top by the panel.
        /// </summary>
        public AccountRow(SavedAccount a, AccountsPanel owner)
        {
            _a = a;
            _owner = owner;
            Height = 46;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Cursor = Cursors.Hand;
            // The tooltip shows the user name, then " - character" when a character is set. The
            // second line is the entry hint when a password is stored, or otherwise a prompt to
            // type one.
            owner.Tips.SetToolTip(this, a.User + (a.Character.Length > 0 ? " - " + a.Character : "") + "\n" + (a.HasPassword ? L.T("Clique para entrar") : L.T("Sem senha guardada: digite a senha para entrar.")));
            // This menu belongs to the row, and Refresh2 disposes it together with the row.
            ContextMenuStrip = BuildMenu();
        }

        private ContextMenuStrip BuildMenu()
        {
            ContextMenuStrip m = new ContextMenuStrip();
            m.Items.Add(L.T("Abrir"), null, delegate { _owner.OpenAccount(_a); });
            m.Items.Add(L.T("Entrar em outro servidor..."), null, delegate { _owner.OpenOtherServer(_a); });
            m.Items.Add(L.T("Renomear (apelido)..."), null, delegate { _owner.Rename(_a); });
            m.Items.Add(L.T("Editar (senha)..."), null, delegate { _owner.Edit(_a); });
            // "Forget password" appears only for accounts that have a stored password.
            if (_a.HasPassword) m.Items.Add(L.T("Esquecer a senha guardada"), null, delegate { Contas.ForgetPassword(_a.User); });
            m.Items.Add(new ToolStripSeparator());
            m.Items.Add(L.T("Remover da lista"), null, delegate { _owner.Remove(_a); });
            return m;
        }

        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // The account opens only when the left button is released inside the row, so pressing
            // and dragging off the row cancels the click.
            if (e.Button == MouseButtons.Left && ClientRectangle.Contains(e.Location)) _owner.OpenAccount(_a);
        }

        /// <summary>
        /// The card is inset 6 px on each side and 3 px top and bottom. For a 206-wide row that
        /// gives r = (6, 3, 194, 40).
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // IsOpen is asked on every paint, which is why Refresh2 invalidates all rows.
            bool open = _owner.Open(_a.User);
            Rectangle r = new Rectangle(6, 3, Width - 12, Height - 6);

            // fundo do card
            using (GraphicsPath path = Theme.Round(r, 6))
            using (SolidBrush back = new SolidBrush(_hover ? Color.FromArgb(58, 58, 58) : Color.FromArgb(38, 38, 38)))
                g.FillPath(back, path);
            // The gold border is drawn only for an account that is logged in.
            if (open) using (GraphicsPath path = Theme.Round(r, 6))
            using (Pen border = new Pen(Color.FromArgb(140, Theme.Gold))) g.DrawPath(border, path);

            // logo
            Rectangle ic = new Rectangle(r.X + 8, r.Y + 10, 20, 20);
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.DrawImage(Img.Get("logo64"), ic);

            // nick + status
            int tx = r.X + 36;
            // Reserves 36 px for the logo column and 16 px on the right for the dot. With r.Width
            // 194 that leaves 158 px for both text lines, cut with an ellipsis.
            int availableW = r.Width - 36 - 16;
            TextRenderer.DrawText(g, _a.Display, _owner.BoldFont, new Rectangle(tx, r.Y + 4, availableW, 18),
                open ? Color.White : Color.FromArgb(215, 215, 215), TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);
            // Falls back to the "choose server" text when there is no server label. For example,
            // label S1, character Ana and no password give "S1 · Ana · sem senha".
            string status = (_a.ServerLabel.Length > 0 ? _a.ServerLabel : L.T("escolher servidor"))
                + (_a.Character.Length > 0 ? " · " + _a.Character : "")
                + (_a.HasPassword ? "" : " · " + L.T("sem senha"));
            TextRenderer.DrawText(g, status, _owner.SmallFont, new Rectangle(tx, r.Y + 22, availableW, 16),
                Color.FromArgb(150, 150, 150), TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter);

            // bolinha verde: logada
            if (open)
            {
                // The dot is 8 px wide and centred vertically. With r.Y = 3 and a height of 40 its
                // top is at 19, so its centre sits at 23.
                using (SolidBrush online = new SolidBrush(Color.FromArgb(90, 200, 110)))
                    g.FillEllipse(online, r.Right - 14, r.Y + r.Height / 2 - 4, 8, 8);
            }
        }
    }

    /// <summary>Pequeno botão de seta «/» usado para recolher/expandir o painel de contas.</summary>
    internal sealed class ArrowButton : Control
    {
        /// <summary>
        /// true draws «, false draws ».
        /// </summary>
        private readonly bool _left;
        private bool _hover;

        public ArrowButton(bool left)
        {
            _left = left;
            Size = new Size(22, 22);
            SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent;
            Cursor = Cursors.Hand;
        }
        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _hover = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Shrinks the shape by one pixel so the right and bottom edges of the border stroke
            // stay inside the control.
            Rectangle r = new Rectangle(0, 0, Width - 1, Height - 1);
            using (GraphicsPath path = Theme.Round(r, 5))
            {
                using (SolidBrush fill = new SolidBrush(_hover ? Color.FromArgb(63, 63, 63) : Color.FromArgb(36, 36, 36)))
                    g.FillPath(fill, path);
                using (Pen pen = new Pen(_hover ? Theme.Gold : Color.FromArgb(80, 80, 80)))
                    g.DrawPath(pen, path);
            }
            // A font is created and disposed on every paint. Hover turns the border gold and the
            // arrow a lighter gold.
            using (Font f = new Font("Arial", 9.5f, FontStyle.Bold))
                TextRenderer.DrawText(g, _left ? "«" : "»", f, r, _hover ? Color.FromArgb(232, 196, 106) : Color.FromArgb(210, 210, 210),
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
    }

    /// <summary>Diálogo para adicionar/renomear/editar uma conta (usuário, senha, apelido).</summary>
    internal sealed partial class AccountDialog : Dialog
    {
        private readonly InputBox _user;
        private readonly InputBox _pass;
        private readonly InputBox _alias;
        private readonly Label _msg;

        /// <summary>
        /// User and Alias are trimmed, but Password is returned as typed.
        /// </summary>
        public string User { get { return _user.Text.Trim(); } }
        public string Password { get { return _pass.Text; } }
        public string Alias { get { return _alias.Text.Trim(); } }
        /// <summary>
        /// Always returns "novo", so every saved or edited account uses that client.
        /// </summary>
        public string Client { get { return "novo"; } }

        /// <summary>
        /// Does nothing while _msg is null.
        /// </summary>
        private void Say(string t) { if (_msg != null) _msg.Text = t; }
    }
}
