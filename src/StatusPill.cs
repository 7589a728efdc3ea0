/*
 * Draws a compact status pill with a ping zone, a players count, a sound toggle and a collapse
 * arrow, all measured and laid out by Relayout. The pill never changes its own state on click. It
 * raises ToggleClicked or MuteClicked, and the owner sets Open, Muted or Players and calls
 * Refresh2 or Measured to rebuild the texts. Its width follows the texts, and WidthChanged lets
 * the owner reposition it. Mouse moves track the zone under the pointer for the hover colours and
 * set one tooltip per zone.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace BelbeFen
{
    /// <summary>
    /// Pílula de status da faixa de cima: ping do servidor do jogo, jogadores online, som e a
    /// setinha que recolhe (fechada fica só a setinha). A largura acompanha o que mostra.
    /// </summary>
    internal sealed class StatusPill : Control
    {
        /// <summary>
        /// Width of the arrow zone, which is also the whole width of the closed pill.
        /// </summary>
        private const int Arrow = 22;
        private readonly ToolTip _tips;
        /// <summary>
        /// Hit-test and paint zones rebuilt by Relayout. All except the arrow are Rectangle.Empty
        /// when closed, so hovers and clicks on them miss.
        /// </summary>
        private Rectangle _pingR, _playersR, _soundR, _arrowR;
        private string _ping = "", _players = "";
        private Rectangle _hover = Rectangle.Empty;
        /// <summary>
        /// Boxed zone whose tooltip is currently set, so the tooltip is only reassigned when the
        /// pointer crosses into another zone.
        /// </summary>
        private object _tipFor;

        private bool _open = true;
        public bool Muted;
        /// <summary>Jogadores online (-1 = ainda não sabe: "- - -").</summary>
        public long Players = -1;
        /// <summary>De onde vem o ping (pode ser null).</summary>
        public ServerMonitor Monitor;

        public event Action ToggleClicked;
        public event Action MuteClicked;
        public event Action WidthChanged;

        public StatusPill(ToolTip tips)
        {
            _tips = tips;
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
                ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
            BackColor = Color.Transparent;
            Font = new Font("Arial", 9f);
            Height = 25;
            Relayout();
        }

        /// <summary>Mostra ping/jogadores/som (false = só a setinha).</summary>
        public bool Open
        {
            get { return _open; }
            // Refresh2 recomputes the layout, so the width changes straight away.
            set { _open = value; Refresh2(); }
        }

        /// <summary>O monitor mediu: relê o ping e repinta.</summary>
        public void Measured() { Refresh2(); }

        /// <summary>Recalcula textos e largura e repinta.</summary>
        public void Refresh2()
        {
            // Clearing the key makes the next mouse move set the tooltip again even in the same
            // zone, picking up a changed mute wording.
            _tipFor = null;   // o texto da dica pode ter mudado (som)
            Relayout();
            Invalidate();
        }

        /// <summary>
        /// Zones are laid out left to right: 8 px padding, then the ping zone (14 px dot + text), a
        /// 10 px gap, players, an 8 px gap, a 26 px speaker, the 22 px arrow and 2 px padding. With
        /// texts of 90 and 70 px that gives ping 8–112, players 122–192, sound 200–226, arrow
        /// 226–248 and width 250.
        /// </summary>
        private void Relayout()
        {
            ServerMonitor m = Monitor;
            // A missing or not-yet-measured monitor shows the connecting text, and a negative Ms
            // means the server was not reached.
            if (m == null || !m.Measured) _ping = L.T("Conectando…");
            else if (m.Ms < 0) _ping = L.T("Servidor indisponível");
            else _ping = L.F("Online  ·  {0} ms", m.Ms);
            _players = Players < 0 ? "- - -" : L.F("{0} jogadores", Players);

            int w;
            if (_open)
            {
                int x = 8;
                _pingR = new Rectangle(x, 0, 14 + Measure(_ping), Height);   // bolinha + texto
                x = _pingR.Right + 10;
                _playersR = new Rectangle(x, 0, Measure(_players), Height);
                x = _playersR.Right + 8;
                _soundR = new Rectangle(x, 0, 26, Height);
                _arrowR = new Rectangle(_soundR.Right, 0, Arrow, Height);
                w = _arrowR.Right + 2;
            }
            else
            {
                _pingR = _playersR = _soundR = Rectangle.Empty;
                _arrowR = new Rectangle(0, 0, Arrow, Height);
                w = Arrow;
            }
            // WidthChanged fires only on an actual change, so frequent ping refreshes with the
            // same text width do not make the owner relayout.
            if (w != Width)
            {
                Width = w;
                if (WidthChanged != null) WidthChanged();
            }
        }

        private int Measure(string s)
        {
            return TextRenderer.MeasureText(s, Font, Size.Empty, TextFormatFlags.NoPadding | TextFormatFlags.SingleLine).Width;
        }

        private Rectangle ZoneAt(Point p)
        {
            foreach (Rectangle r in new[] { _pingR, _playersR, _soundR, _arrowR })
                if (r.Contains(p)) return r;
            return Rectangle.Empty;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            Rectangle z = ZoneAt(e.Location);
            // Repaints only when the hovered zone changes, not on every pixel of movement.
            if (z != _hover) { _hover = z; Invalidate(); }
            object key = z.IsEmpty ? null : (object)z;
            if (Equals(key, _tipFor)) return;
            _tipFor = key;
            // The last branch is the arrow, since it is the only zone left once ping, players and
            // sound are ruled out.
            string tip = z.IsEmpty ? null
                : z == _pingR ? L.T("Latência até o servidor do jogo (atualiza a cada 5 s)")
                : z == _playersR ? L.T("Jogadores online no servidor")
                : z == _soundR ? (Muted ? L.T("Som do jogo: desligado (clique para ligar)") : L.T("Som do jogo: ligado (clique para desligar)"))
                : (_open ? L.T("Esconder a barra") : L.T("Mostrar ping, jogadores e som"));
            _tips.SetToolTip(this, tip);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            _hover = Rectangle.Empty;
            Invalidate();
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button != MouseButtons.Left) return;
            // Only a left-button release on the arrow or speaker raises an event. The ping and
            // players zones are not clickable.
            if (_arrowR.Contains(e.Location)) { if (ToggleClicked != null) ToggleClicked(); }
            else if (_soundR.Contains(e.Location)) { if (MuteClicked != null) MuteClicked(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle r = new Rectangle(0, 0, Width - 1, Height - 1);
            // The gold border appears only over zones that react to clicks.
            bool clickHover = !_hover.IsEmpty && (_hover == _soundR || _hover == _arrowR);
            using (GraphicsPath path = Theme.Round(r, 5))
            {
                using (SolidBrush fill = new SolidBrush(Color.FromArgb(36, 36, 36)))
                    g.FillPath(fill, path);
                using (Pen pen = new Pen(clickHover ? Theme.Gold : Color.FromArgb(80, 80, 80)))
                    g.DrawPath(pen, path);
            }
            Color normal = Color.FromArgb(210, 210, 210), gold = Color.FromArgb(232, 196, 106);
            TextFormatFlags f = TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding | TextFormatFlags.SingleLine;
            if (_open)
            {
                ServerMonitor m = Monitor;
                // The dot uses the same three cases as the ping text: grey before the first
                // measurement, error colour for Ms < 0, and success colour otherwise.
                Color dot = m == null || !m.Measured ? Color.FromArgb(130, 130, 130) : (m.Ms < 0 ? Theme.Error : Theme.Ok);
                using (SolidBrush b = new SolidBrush(dot))
                    g.FillEllipse(b, _pingR.X, Height / 2 - 4, 8, 8);
                TextRenderer.DrawText(g, _ping, Font, new Rectangle(_pingR.X + 14, 0, _pingR.Width - 14, Height), normal, f);
                TextRenderer.DrawText(g, _players, Font, _playersR, Players < 0 ? Color.FromArgb(130, 130, 130) : normal, f);
                using (Pen sep = new Pen(Color.FromArgb(70, 70, 70)))
                {
                    // Separators sit in the middle of the 10 px gap before players, then on the
                    // left edges of the speaker and arrow zones.
                    g.DrawLine(sep, _playersR.X - 5, 6, _playersR.X - 5, Height - 7);
                    g.DrawLine(sep, _soundR.X, 6, _soundR.X, Height - 7);
                    g.DrawLine(sep, _arrowR.X, 6, _arrowR.X, Height - 7);
                }
                DrawSpeaker(g, _soundR, _hover == _soundR ? gold : normal);
            }
            // The arrow is drawn in both states. Open shows "»" (collapse) and closed shows "«"
            // (expand).
            TextRenderer.DrawText(g, _open ? "»" : "«", Font, _arrowR, _hover == _arrowR ? gold : normal,
                f | TextFormatFlags.HorizontalCenter);
        }

        // Alto-falante desenhado: ondas quando ligado, um "x" quando mudo.
        private void DrawSpeaker(Graphics g, Rectangle z, Color c)
        {
            // The speaker starts 6 px into its 26 px zone and is centred vertically. The waves or
            // cross sit 10–16 px to its right.
            int x = z.X + 6, y = z.Y + z.Height / 2;
            using (SolidBrush b = new SolidBrush(c))
                g.FillPolygon(b, new[] { new Point(x, y - 3), new Point(x + 3, y - 3), new Point(x + 7, y - 7),
                    new Point(x + 7, y + 7), new Point(x + 3, y + 3), new Point(x, y + 3) });
            // The mute cross is drawn in error colour whatever the hover colour is.
            using (Pen p = new Pen(Muted ? Theme.Error : c, 1.5f))
            {
                if (Muted)
                {
                    g.DrawLine(p, x + 10, y - 3, x + 16, y + 3);
                    g.DrawLine(p, x + 16, y - 3, x + 10, y + 3);
                }
                else
                {
                    g.DrawArc(p, x + 5, y - 4, 6, 8, -60, 120);
                    g.DrawArc(p, x + 5, y - 7, 10, 14, -60, 120);
                }
            }
        }
    }
}
