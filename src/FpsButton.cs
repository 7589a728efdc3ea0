using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace BelbeFen
{
    /// <summary>Botão "FPS 60" da faixa de cima: largura do texto, dourado quando Active.</summary>
    internal sealed class FpsButton : Control
    {
        private bool _hover;

        /// <summary>O FPS escolhido está valendo na aba ativa (visual dourado).</summary>
        public bool Active;

        public FpsButton()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
                ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
            BackColor = Color.Transparent;
            Font = new Font("Arial", 9f, FontStyle.Bold);
            Cursor = Cursors.Hand;
            Size = new Size(40, 25);
        }

        // A largura acompanha o texto (GameForm lê Width logo depois de trocar Text).
        protected override void OnTextChanged(EventArgs e)
        {
            base.OnTextChanged(e);
            Width = TextRenderer.MeasureText(Text, Font, Size.Empty, TextFormatFlags.NoPadding).Width + 20;
            Invalidate();
        }

        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hover = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hover = false; Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle r = new Rectangle(0, 0, Width - 1, Height - 1);
            using (GraphicsPath path = Theme.Round(r, 5))
            {
                using (SolidBrush fill = new SolidBrush(_hover ? Color.FromArgb(63, 63, 63) : Color.FromArgb(36, 36, 36)))
                    g.FillPath(fill, path);
                using (Pen pen = new Pen(Active ? Theme.Gold : (_hover ? Color.FromArgb(120, 120, 120) : Color.FromArgb(80, 80, 80))))
                    g.DrawPath(pen, path);
            }
            TextRenderer.DrawText(g, Text, Font, r, Active ? Color.FromArgb(232, 196, 106) : Color.FromArgb(210, 210, 210),
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding | TextFormatFlags.SingleLine);
        }
    }
}
