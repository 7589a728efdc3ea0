/*
 * Draws a custom tab strip itself and turns mouse input into events for its owner. Tab rectangles
 * are recomputed on every paint from Tabs, Width, RightReserve and TabsLeft, and hit-testing uses
 * the rectangles from the last paint. Hovering repaints and swaps the tooltip only when the target
 * changes. Releasing the left button on a tab, its close box or the "+" raises the matching event,
 * and a middle release on a tab requests its close. A left press on blank area followed by a move
 * of more than 3 pixels raises DragRequested, and a double-click there raises DoubleClicked.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace BelbeFen
{
    // Tab strip: background image, window icon, one trapezoid tab per open
    // session with the app icon, its label and a close button, and a round
    // "+" to open another account.
    sealed class NaviBar : Panel
    {
        /// <summary>
        /// Set by the owner and read on every paint; a null list is drawn as no tabs.
        /// </summary>
        public List<GameTab> Tabs;
        /// <summary>
        /// Compared by reference to pick the active tab's colors.
        /// </summary>
        public GameTab Active;

        public event Action<GameTab> TabClicked;
        public event Action<GameTab> TabCloseClicked;
        public event Action PlusClicked;
        // The strip is the window's de-facto title bar: dragging it moves the
        // window and double-clicking it maximizes/restores (standard Windows
        // behaviour over any blank bar area).
        public event Action DragRequested;
        public event Action DoubleClicked;

        public readonly ToolTip Tips = new ToolTip();
        public const int ButtonsW = 238;          // window buttons overlay reserve
        public int RightReserve = ButtonsW;
        /// <summary>
        /// 50 clears the window icon, which is drawn at x 11 and is 30 pixels wide.
        /// </summary>
        public int TabsLeft = 50;                 // window icon (logoX 11, 30px)

        /// <summary>
        /// Filled by LayoutTabs during OnPaint; before the first paint it is empty, so no point
        /// hits a tab.
        /// </summary>
        private readonly List<KeyValuePair<GameTab, Rectangle>> _tabRects =
            new List<KeyValuePair<GameTab, Rectangle>>();
        private Rectangle _plus;
        private GameTab _hoverTab, _hoverClose;
        private bool _hoverPlus;
        /// <summary>
        /// The target whose tooltip is showing: "+", an "x"-prefixed string for a close box, or the
        /// tab itself.
        /// </summary>
        private object _tipFor;
        private Point _downAt;
        /// <summary>
        /// Set on a single left press over blank area; cleared on drag start, on double-click and
        /// on release.
        /// </summary>
        private bool _armed;

        public NaviBar()
        {
            DoubleBuffered = true;
            BackColor = Color.Black;
            Width = 1280;
        }

        /// <summary>
        /// A 16x16 box 24 pixels from the right edge and 7 down; a tab at x 50 and width 230 gets
        /// its box at x 256 to 272.
        /// </summary>
        static Rectangle CloseRect(Rectangle r)
        {
            return new Rectangle(r.Right - 24, r.Y + 7, 16, 16);
        }

        /// <summary>
        /// With Width 1280, RightReserve 238 and TabsLeft 50, avail is 952. Three tabs give 952/3-4
        /// = 313, capped to 230, and ten give 91, raised to 96. The 96 minimum can push tabs past
        /// the available width.
        /// </summary>
        private void LayoutTabs()
        {
            _tabRects.Clear();
            int n = Tabs == null ? 0 : Tabs.Count;
            int x = TabsLeft;
            int avail = Width - RightReserve - TabsLeft - 40;
            int w = n == 0 ? 0 : Math.Max(96, Math.Min(230, avail / n - 4));
            for (int i = 0; i < n; i++)
            {
                _tabRects.Add(new KeyValuePair<GameTab, Rectangle>(
                    Tabs[i], new Rectangle(x, 8, w, 31)));
                x += w + 4;
            }
            // Each tab step already adds 4, so the "+" sits 8 pixels after the last tab. At
            // GameForm.MaxTabs it becomes Rectangle.Empty, whose Contains is always false, so it
            // is neither drawn nor hit.
            _plus = n < GameForm.MaxTabs ? new Rectangle(x + 4, 11, 24, 24) : Rectangle.Empty;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            // The background is always drawn 83 pixels tall, whatever the control's height.
            g.DrawImage(Img.Get("navigation_main_backgroud"), new Rectangle(0, 0, Width, 83));
            g.DrawImage(Img.Get("logo64"), new Rectangle(11, 3, 30, 30));

            g.SmoothingMode = SmoothingMode.AntiAlias;
            LayoutTabs();
            using (var f = new Font("Microsoft YaHei", 9f))
            {
                foreach (var kv in _tabRects)
                {
                    GameTab t = kv.Key;
                    Rectangle r = kv.Value;
                    bool active = t == Active;
                    bool hov = t == _hoverTab;

                    using (GraphicsPath gp = TabPath(r))
                    using (var brush = new SolidBrush(active
                        ? Color.FromArgb(63, 63, 63)
                        : (hov ? Color.FromArgb(48, 48, 48) : Color.FromArgb(34, 34, 34))))
                        g.FillPath(brush, gp);
                    if (active)
                        using (var pen = new Pen(Color.FromArgb(232, 196, 106), 2f))
                            g.DrawLine(pen, r.X + 12, r.Bottom - 1, r.Right - 12, r.Bottom - 1);

                    g.DrawImage(Img.Get("logo64"), new Rectangle(r.X + 10, r.Y + 7, 16, 16));
                    // The text area starts after the 16-pixel icon and stops 26 pixels short of
                    // the right edge, leaving room for the close box; long labels end in an
                    // ellipsis.
                    TextRenderer.DrawText(g, t.Label, f,
                        new Rectangle(r.X + 30, r.Y, r.Width - 56, r.Height),
                        active ? Color.White : Color.FromArgb(175, 175, 175),
                        TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);

                    g.DrawImage(Img.Get(_hoverClose == t
                        ? "navi_item_selected_close_enter" : "navi_item_selected_close_normal"),
                        CloseRect(r));
                }

                if (!_plus.IsEmpty)
                {
                    using (GraphicsPath gp = Theme.Round(new Rectangle(
                        _plus.X, _plus.Y, _plus.Width - 1, _plus.Height - 1), 6))
                    using (var brush = new SolidBrush(_hoverPlus
                        ? Color.FromArgb(63, 63, 63) : Color.FromArgb(36, 36, 36)))
                    {
                        g.FillPath(brush, gp);
                        using (var pen = new Pen(_hoverPlus
                            ? Theme.Gold : Color.FromArgb(80, 80, 80)))
                            g.DrawPath(pen, gp);
                    }
                    using (var pen = new Pen(_hoverPlus
                        ? Color.FromArgb(232, 196, 106) : Color.FromArgb(210, 210, 210), 1.8f))
                    {
                        float cx = _plus.X + _plus.Width / 2f - 0.5f;
                        float cy = _plus.Y + _plus.Height / 2f - 0.5f;
                        g.DrawLine(pen, cx - 5, cy, cx + 5, cy);
                        g.DrawLine(pen, cx, cy - 5, cx, cy + 5);
                    }
                }
            }
        }

        /// <summary>
        /// The sides slant in 4 pixels toward the top, and 12-pixel arcs round the two top corners.
        /// </summary>
        static GraphicsPath TabPath(Rectangle r)
        {
            var p = new GraphicsPath();
            p.AddLine(r.X, r.Bottom, r.X + 4, r.Y + 6);
            p.AddArc(r.X + 4, r.Y, 12, 12, 180, 90);
            p.AddArc(r.Right - 16, r.Y, 12, 12, 270, 90);
            p.AddLine(r.Right - 4, r.Y + 6, r.Right, r.Bottom);
            p.CloseFigure();
            return p;
        }

        /// <summary>
        /// Returns the first tab containing the point, or null, and reports whether the point is on
        /// that tab's close box.
        /// </summary>
        private GameTab TabAt(Point pt, out bool onClose)
        {
            onClose = false;
            foreach (var kv in _tabRects)
                if (kv.Value.Contains(pt))
                {
                    onClose = CloseRect(kv.Value).Contains(pt);
                    return kv.Key;
                }
            return null;
        }

        /// <summary>
        /// Presses outside these areas are treated as title-bar presses.
        /// </summary>
        private bool Interactive(Point pt)
        {
            bool dummy;
            return TabAt(pt, out dummy) != null || _plus.Contains(pt);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            bool onClose;
            GameTab over = TabAt(e.Location, out onClose);
            GameTab closeOver = onClose ? over : null;
            bool plus = _plus.Contains(e.Location);
            // Repainting and tooltip work happen only when the hovered tab, close box or "+"
            // changes.
            if (over != _hoverTab || closeOver != _hoverClose || plus != _hoverPlus)
            {
                _hoverTab = over;
                _hoverClose = closeOver;
                _hoverPlus = plus;
                Cursor = (over != null || plus) ? Cursors.Hand : Cursors.Default;
                // The close button gets its own string key, so moving from a tab's body onto its
                // close button counts as a new target and swaps the tooltip. object.Equals
                // compares the strings by value.
                object tipKey = plus ? "+" : (closeOver != null ? "x" + closeOver.GetHashCode() : (object)over);
                if (!object.Equals(tipKey, _tipFor))
                {
                    _tipFor = tipKey;
                    Tips.SetToolTip(this, plus
                        ? L.T("Nova conta (abre outra aba com login)")
                        : (closeOver != null ? L.T("Fechar esta aba")
                        : (over != null ? over.Tooltip : null)));
                }
                Invalidate();
            }
            // A drag fires once per press, after the pointer moves more than 3 pixels on either
            // axis from the press point.
            if (_armed && (e.Button & MouseButtons.Left) != 0)
                if (Math.Abs(e.X - _downAt.X) > 3 || Math.Abs(e.Y - _downAt.Y) > 3)
                {
                    _armed = false;
                    if (DragRequested != null) DragRequested();
                }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            if (_hoverTab != null || _hoverClose != null || _hoverPlus)
            {
                _hoverTab = _hoverClose = null;
                _hoverPlus = false;
                _tipFor = null;
                Invalidate();
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // e.Clicks == 1 keeps the second press of a double-click from arming a drag.
            _armed = e.Button == MouseButtons.Left && !Interactive(e.Location) && e.Clicks == 1;
            _downAt = e.Location;
        }

        protected override void OnMouseDoubleClick(MouseEventArgs e)
        {
            base.OnMouseDoubleClick(e);
            _armed = false;
            if (e.Button == MouseButtons.Left && !Interactive(e.Location))
                if (DoubleClicked != null) DoubleClicked();
        }

        /// <summary>
        /// Actions fire on release rather than press. A middle release anywhere on a tab closes it,
        /// while a left release checks the "+" first, then the close box, then the tab body.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            _armed = false;
            if (e.Button == MouseButtons.Middle)
            {
                bool dummy;
                GameTab t = TabAt(e.Location, out dummy);
                if (t != null && TabCloseClicked != null) TabCloseClicked(t);
                return;
            }
            if (e.Button != MouseButtons.Left) return;
            if (_plus.Contains(e.Location))
            {
                if (PlusClicked != null) PlusClicked();
                return;
            }
            bool onClose;
            GameTab tab = TabAt(e.Location, out onClose);
            if (tab == null) return;
            if (onClose) { if (TabCloseClicked != null) TabCloseClicked(tab); }
            else if (TabClicked != null) TabClicked(tab);
        }
    }
}
