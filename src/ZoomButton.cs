/*
 * Draws a three-part zoom control with a "−" end, an optional percentage and a "+" end, and
 * reports clicks through ZoomClicked. The owner sets Factor to show the current zoom and Compact
 * to drop the percentage. The control never changes the zoom itself. Its width depends only on
 * Compact, so changes to the factor do not move neighbouring controls. Mouse tracking uses Zone to
 * choose the hover highlight and to decide which value a click reports.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Windows.Forms;

namespace BelbeFen
{
    /// <summary>
    /// Zoom da faixa de cima: "−", a porcentagem e "+". Clique nas pontas = -1 / +1,
    /// botão direito em qualquer lugar = 0 (100%). Compact tira a porcentagem.
    /// </summary>
    internal sealed class ZoomButton : Control
    {
        private const int End = 24;            // largura de cada ponta ("−" e "+")
        /// <summary>
        /// NaN until the owner sets a factor, and while NaN no percentage is drawn.
        /// </summary>
        private double _factor = double.NaN;
        private bool _compact;
        private int _hover;                    // -1 menos, 1 mais, 0 meio, 2 fora

        /// <summary>-1 / +1 pelas pontas, 0 pelo botão direito.</summary>
        public event Action<int> ZoomClicked;

        public ZoomButton()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
                ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
            BackColor = Color.Transparent;
            Font = new Font("Arial", 9f, FontStyle.Bold);
            Cursor = Cursors.Hand;
            // Starts in the outside state, so no end is highlighted and the border is grey.
            _hover = 2;
            Relayout();
        }

        /// <summary>Fator de zoom do jogo (NaN = desconhecido, sem porcentagem).</summary>
        public double Factor
        {
            get { return _factor; }
            set { _factor = value; Invalidate(); }
        }

        /// <summary>O fator como porcentagem inteira ("110%").</summary>
        public string PercentText
        {
            // Rounds to whole percent in invariant culture: 1.1 → "110%", 0.333 → "33%".
            get { return double.IsNaN(_factor) ? "" : ((int)Math.Round(_factor * 100)).ToString(CultureInfo.InvariantCulture) + "%"; }
        }

        public bool Compact
        {
            get { return _compact; }
            // Setting the same value is a no-op, which avoids a needless resize and repaint.
            set { if (_compact == value) return; _compact = value; Relayout(); }
        }

        // A largura só depende de Compact (o meio reserva espaço para "000%"), para não
        // mexer no lugar dos vizinhos a cada mudança do fator.
        private void Relayout()
        {
            // The middle reserves the width of "000%" plus 8 px. Compact mode has no middle, so
            // the control is 48 px wide.
            int mid = _compact ? 0 : TextRenderer.MeasureText("000%", Font, Size.Empty, TextFormatFlags.NoPadding).Width + 8;
            Size = new Size(End * 2 + mid, 25);
            Invalidate();
        }

        private int Zone(Point p)
        {
            // A point outside the control can arrive on mouse up after the button was dragged off
            // it.
            if (!ClientRectangle.Contains(p)) return 2;
            if (p.X < End) return -1;
            // The last End pixels are the "+" end and the first End pixels are "−". Everything
            // between them is the middle.
            if (p.X >= Width - End) return 1;
            return 0;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int z = Zone(e.Location);
            if (z != _hover) { _hover = z; Invalidate(); }
        }

        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hover = 2; Invalidate(); }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            int z = Zone(e.Location);
            // A release outside the control or with no subscriber does nothing. A right click
            // anywhere inside reports 0, and a left click on the middle reports nothing.
            if (z == 2 || ZoomClicked == null) return;
            if (e.Button == MouseButtons.Right) ZoomClicked(0);
            else if (e.Button == MouseButtons.Left && z != 0) ZoomClicked(z);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle r = new Rectangle(0, 0, Width - 1, Height - 1);
            using (GraphicsPath path = Theme.Round(r, 5))
            {
                using (SolidBrush fill = new SolidBrush(Color.FromArgb(36, 36, 36)))
                    g.FillPath(fill, path);
                // ponta sob o mouse mais clara
                if (_hover == -1 || _hover == 1)
                {
                    // Clipping to the rounded path keeps the square hover fill from covering the
                    // rounded corners.
                    g.SetClip(path);
                    using (SolidBrush hov = new SolidBrush(Color.FromArgb(63, 63, 63)))
                        g.FillRectangle(hov, _hover == -1 ? new Rectangle(0, 0, End, Height) : new Rectangle(Width - End, 0, End, Height));
                    g.ResetClip();
                }
                // The border turns gold whenever the pointer is anywhere over the control,
                // including the middle.
                using (Pen pen = new Pen(_hover != 2 ? Theme.Gold : Color.FromArgb(80, 80, 80)))
                    g.DrawPath(pen, path);
            }
            using (Pen sep = new Pen(Color.FromArgb(70, 70, 70)))
            {
                g.DrawLine(sep, End, 5, End, Height - 6);
                // The right separator sits 1 px inside the "+" end.
                g.DrawLine(sep, Width - End - 1, 5, Width - End - 1, Height - 6);
            }
            TextFormatFlags f = TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding | TextFormatFlags.SingleLine;
            Color gold = Color.FromArgb(232, 196, 106), normal = Color.FromArgb(210, 210, 210);
            TextRenderer.DrawText(g, "−", Font, new Rectangle(0, 0, End, Height), _hover == -1 ? gold : normal, f);
            TextRenderer.DrawText(g, "+", Font, new Rectangle(Width - End, 0, End, Height), _hover == 1 ? gold : normal, f);
            // The percentage is drawn only when there is a middle and a known factor.
            if (!_compact && !double.IsNaN(_factor))
                TextRenderer.DrawText(g, PercentText, Font, new Rectangle(End, 0, Width - End * 2, Height), normal, f);
        }
    }
}
