/*
 * Shows a modal list of servers, one painted row each, and returns in Chosen the id of a server
 * the player can play on. Row controls are stacked in a scrolling panel and read their selection
 * state, fonts and last-played id back from the dialog. Clicks go through Pick, which only accepts
 * playable rows, and the Entrar button or a double-click goes through Choose, which sets Chosen
 * and closes with OK. A one-second timer only repaints the rows, and each paint re-reads CanPlay
 * and the time left. This lets a scheduled server become selectable while the dialog is open.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace BelbeFen
{
    /// <summary>
    /// Escolha do servidor: uma linha por servidor (estado, online, personagem, selos
    /// Recomendado/Último). Linha não jogável fica cinza e não se escolhe; um timer relê CanPlay
    /// (servidor agendado vira escolhível quando a contagem acaba). Chosen = 0 se fechar sem escolher.
    /// </summary>
    internal sealed class ServerPickDialog : Dialog
    {
        /// <summary>
        /// The list panel shows at most MaxRows rows, each taking RowH + Gap = 62 px. With 8
        /// servers, 5 rows (310 px) are visible and the panel scrolls.
        /// </summary>
        private const int RowH = 56, Gap = 6, MaxRows = 5;
        private readonly List<Row> _rows = new List<Row>();
        private readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer { Interval = 1000 };
        private readonly Font _bold = new Font("Arial", 10f, FontStyle.Bold);
        private readonly Font _small = new Font("Arial", 8f, FontStyle.Bold);
        /// <summary>
        /// Id of the last-played server, kept so that row gets the "Último" badge even when it is
        /// not playable and so is not preselected.
        /// </summary>
        private readonly long _last;
        private readonly GoldButton _go;
        /// <summary>
        /// Selected row, compared by reference in Row.OnPaint. It stays null until a playable row
        /// is picked, and Entrar stays disabled while it is null.
        /// </summary>
        private Row _sel;

        /// <summary>Id do servidor escolhido (0 = nenhum).</summary>
        public long Chosen;

        /// <summary>
        /// Dialog height is header + list + button strip. Max(1, …) keeps room for one row even
        /// with an empty list, so 0 or 1 servers give Top0 + 26 + 62 + 58.
        /// </summary>
        public ServerPickDialog(List<ServerInfo> list, long preselected)
            : base(L.T("Escolha o servidor"), 480, Top0 + 26 + Math.Max(1, Math.Min(MaxRows, list.Count)) * (RowH + Gap) + 58)
        {
            _last = preselected;
            AddText(L.F("{0} servidores. O último em que você jogou vem marcado.", list.Count), new Rectangle(16, Top0, 448, 20));

            int visible = Math.Max(1, Math.Min(MaxRows, list.Count));
            Panel box = new Panel
            {
                Bounds = new Rectangle(16, Top0 + 26, 448, visible * (RowH + Gap)),
                AutoScroll = true,
                BackColor = Color.Transparent,
            };
            // More than MaxRows rows makes AutoScroll show a vertical scrollbar, so the rows are
            // narrowed by its width plus 2 px to keep their right edge (state text) visible.
            int w = box.Width - (list.Count > MaxRows ? SystemInformation.VerticalScrollBarWidth + 2 : 0);
            for (int i = 0; i < list.Count; i++)
            {
                Row r = new Row(this, list[i]) { Bounds = new Rectangle(0, i * (RowH + Gap), w, RowH) };
                // Both handlers go through Pick, which ignores rows whose CanPlay is false.
                r.Click += delegate { Pick(r); };
                r.DoubleClick += delegate { Pick(r); Choose(); };
                _rows.Add(r);
                box.Controls.Add(r);
                // The preselected server is only selected if it is playable right now. A scheduled
                // server that has not opened starts with nothing selected.
                if (list[i].Id == preselected && list[i].CanPlay) _sel = r;
            }
            Controls.Add(box);

            int y = box.Bottom + 14;
            _go = AddButton(L.T("Entrar"), DialogResult.None, new Rectangle(240 - 130, y, 120, 30));
            _go.Pressed += delegate { Choose(); };
            AddButton(L.T("Cancelar"), DialogResult.Cancel, new Rectangle(240 + 10, y, 120, 30));
            // Cancel leaves Chosen at 0 and returns DialogResult.Cancel.
            _go.Enabled = _sel != null;

            // contagem regressiva e CanPlay relidos a cada segundo
            _timer.Tick += delegate { foreach (Row r in _rows) r.Invalidate(); };
            // The timer only invalidates rows. It does not change _sel or _go.Enabled, so a
            // selected row that stops being playable is caught later by the check in Choose.
            _timer.Start();
        }

        private void Pick(Row r)
        {
            // An unplayable row cannot be selected. The old and new rows are both repainted so the
            // gold border moves.
            if (!r.Info.CanPlay) return;
            Row old = _sel;
            _sel = r;
            if (old != null) old.Invalidate();
            r.Invalidate();
            _go.Enabled = true;
        }

        private void Choose()
        {
            // CanPlay is checked again because it is re-read live and may have turned false after
            // the row was selected. Setting DialogResult closes the modal dialog.
            if (_sel == null || !_sel.Info.CanPlay) return;
            Chosen = _sel.Info.Id;
            DialogResult = DialogResult.OK;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _timer.Dispose();
                _bold.Dispose();
                _small.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Formats seconds as h:mm:ss with unbounded hours: 3725 → "1:02:05", 90000 → "25:00:00".
        /// </summary>
        private static string Countdown(long s)
        {
            return string.Format("{0}:{1:00}:{2:00}", s / 3600, s / 60 % 60, s % 60);
        }

        /// <summary>Uma linha (pintada) da lista.</summary>
        private sealed class Row : Control
        {
            /// <summary>
            /// Back reference used to read the dialog's selection, its shared fonts and its
            /// last-played id while painting.
            /// </summary>
            private readonly ServerPickDialog _d;
            public readonly ServerInfo Info;
            private bool _hover;

            public Row(ServerPickDialog d, ServerInfo s)
            {
                _d = d;
                Info = s;
                SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
                    ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
                BackColor = Color.Transparent;
            }

            protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hover = true; Invalidate(); }
            protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hover = false; Invalidate(); }

            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                ServerInfo s = Info;
                bool can = s.CanPlay;
                bool sel = _d._sel == this;
                // The cursor is reset on every paint so it follows CanPlay as it changes.
                Cursor = can ? Cursors.Hand : Cursors.Default;

                Rectangle r = new Rectangle(0, 0, Width - 1, Height - 1);
                using (GraphicsPath path = Theme.Round(r, 6))
                {
                    using (SolidBrush b = new SolidBrush(sel ? Theme.BgTop : (_hover && can ? Color.FromArgb(28, 50, 36) : Theme.BgBottom)))
                        g.FillPath(b, path);
                    using (Pen p = new Pen(sel ? Theme.Gold : Color.FromArgb(58, 74, 54), sel ? 2f : 1f))
                        g.DrawPath(p, path);
                }

                Color text = can ? Theme.Text : Theme.Muted;
                TextFormatFlags one = TextFormatFlags.SingleLine | TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis;

                // estado, à direita da primeira linha
                string state;
                Color sc;
                long left = s.SecondsToOpen();
                switch (s.State)
                {
                    case "novo": state = L.T("Novo"); sc = Theme.Gold; break;
                    case "manutencao": state = L.T("Manutenção"); sc = Theme.Error; break;
                    case "desligado": state = L.T("Desligado"); sc = Theme.Muted; break;
                    case "agendado":
                        // A scheduled server whose CanPlay is already true is shown as open in
                        // success colour, without a countdown.
                        if (can) { state = L.T("Aberto"); sc = Theme.Ok; break; }   // a contagem acabou
                        state = L.T("Em breve");
                        string when = s.OpensLabel();
                        if (when.Length > 0) state += " · " + when;
                        // The countdown is only added while seconds remain, so it disappears at
                        // zero even before CanPlay flips.
                        if (left > 0) state += " · " + Countdown(left);
                        sc = Theme.Gold;
                        break;
                    default: state = L.T("Aberto"); sc = Theme.Ok; break;
                }
                // The state text is measured first because its width limits the space for the name
                // and badges on the same line.
                Size ss = TextRenderer.MeasureText(g, state, Font, Size.Empty, one);
                TextRenderer.DrawText(g, state, Font, new Rectangle(Width - 12 - ss.Width, 9, ss.Width, 18), sc, one);

                // nome + selos
                string name = string.IsNullOrEmpty(s.Label) ? s.Name : s.Label;
                // Name width leaves 12 px right margin, the state text, a 12 px gap and 14 px
                // more. With a 448 px row and a 60 px state, the name gets at most 350 px and is
                // ellipsized beyond that.
                int maxName = Width - 12 - ss.Width - 12 - 14;
                int nw = Math.Min(maxName, TextRenderer.MeasureText(g, name, _d._bold, Size.Empty, one).Width);
                TextRenderer.DrawText(g, name, _d._bold, new Rectangle(12, 8, nw, 20), text, one);
                // Badges start 8 px after the name and must end before limit, 12 px left of the
                // state text.
                int x = 12 + nw + 8, limit = Width - 24 - ss.Width;
                // Badge returns x unchanged when it does not fit, so "Último" then tries the same
                // position.
                if (s.Recommended) x = Badge(g, L.T("Recomendado"), x, limit, Theme.Gold);
                // This badge is drawn from the id alone, whatever CanPlay or the selection is.
                if (s.Id == _d._last) Badge(g, L.T("Último"), x, limit, Theme.Muted);

                // segunda linha: online · personagem ; indisponível à direita
                string info = L.F("{0} online", s.Online) + "  ·  " + (string.IsNullOrEmpty(s.Character)
                    ? L.T("Sem personagem neste servidor (cria um novo ao entrar)")
                    : L.F("Seu personagem: {0}", s.Character) + (s.Level > 0 ? "  " + L.T("Nv.") + " " + s.Level : ""));
                int infoW = Width - 24;
                // An unplayable row gets a right-aligned red notice on the second line, and the
                // info text width shrinks by its width plus 12 px so the two do not overlap.
                if (!can)
                {
                    string off = L.T("indisponível agora");
                    Size os = TextRenderer.MeasureText(g, off, Font, Size.Empty, one);
                    TextRenderer.DrawText(g, off, Font, new Rectangle(Width - 12 - os.Width, 32, os.Width, 18), Theme.Error, one);
                    infoW -= os.Width + 12;
                }
                TextRenderer.DrawText(g, info, Font, new Rectangle(12, 32, infoW, 18), can ? Theme.Muted : Color.FromArgb(100, 110, 98), one);
            }

            // selo arredondado; devolve o x depois dele
            private int Badge(Graphics g, string t, int x, int limit, Color c)
            {
                Size sz = TextRenderer.MeasureText(g, t, _d._small, Size.Empty, TextFormatFlags.NoPadding);
                Rectangle b = new Rectangle(x, 10, sz.Width + 10, 16);
                // A badge that would cross limit is skipped entirely rather than clipped, and the
                // caller's x is returned unchanged.
                if (b.Right > limit) return x;
                using (GraphicsPath p = Theme.Round(b, 4))
                using (Pen pen = new Pen(c))
                    g.DrawPath(pen, p);
                TextRenderer.DrawText(g, t, _d._small, b, c,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding | TextFormatFlags.SingleLine);
                // The next badge starts 6 px after this one.
                return b.Right + 6;
            }
        }
    }
}
