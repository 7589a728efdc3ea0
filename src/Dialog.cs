using System.Drawing;
using System.Windows.Forms;

namespace BelbeFen
{
    /// <summary>
    /// Diálogo modal do launcher: escuro, título dourado, GoldButtons, centrado no dono e fora
    /// da barra de tarefas. Base dos diálogos do launcher; Info e Ask para os casos simples.
    /// </summary>
    internal class Dialog : Form
    {
        /// <summary>Primeiro y livre debaixo do título.</summary>
        protected const int Top0 = 48;

        protected Dialog(string title, int width, int height)
        {
            FormBorderStyle = FormBorderStyle.None;
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size(width, height);
            BackColor = Theme.BgMid;
            ForeColor = Theme.Text;
            Font = new Font("Arial", 9f);
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            KeyPreview = true;
            DoubleBuffered = true;
            Text = title;
        }

        protected GoldButton AddButton(string text, DialogResult result, Rectangle bounds)
        {
            // Cancelar tem a aparência apagada (Off).
            GoldButton b = new GoldButton(text) { Bounds = bounds, Off = result == DialogResult.Cancel };
            // Com None quem chama liga o Pressed (p.ex. para validar antes).
            if (result != DialogResult.None) b.Pressed += delegate { DialogResult = result; };
            Controls.Add(b);
            return b;
        }

        protected Label AddText(string text, Rectangle bounds)
        {
            Label l = new Label
            {
                Text = text, Bounds = bounds, AutoSize = false, UseMnemonic = false,
                ForeColor = Theme.Text, BackColor = Color.Transparent, Font = new Font("Arial", 9f),
            };
            Controls.Add(l);
            return l;
        }

        // ESC cancela de qualquer campo.
        protected override void OnKeyDown(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape) DialogResult = DialogResult.Cancel;
            base.OnKeyDown(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            using (Font f = new Font("Georgia", 11f, FontStyle.Bold))
                TextRenderer.DrawText(g, Text, f, new Rectangle(16, 0, ClientSize.Width - 32, 40), Theme.Gold,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
            using (Pen p = new Pen(Color.FromArgb(60, Theme.Gold))) g.DrawLine(p, 16, 40, ClientSize.Width - 17, 40);
            using (Pen p = new Pen(Theme.GoldDark)) g.DrawRectangle(p, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
        }

        /// <summary>Aviso com um botão.</summary>
        public static void Info(IWin32Window owner, string title, string text)
        {
            using (Dialog d = Simple(owner, title, text))
            {
                int y = d.ClientSize.Height - 46;
                d.AddButton(L.T("Confirmar"), DialogResult.OK, new Rectangle((d.ClientSize.Width - 120) / 2, y, 120, 30));
                d.ShowDialog(owner);
            }
        }

        /// <summary>Pergunta: Confirmar (true) ou Cancelar (false).</summary>
        public static bool Ask(IWin32Window owner, string title, string text)
        {
            using (Dialog d = Simple(owner, title, text))
            {
                int y = d.ClientSize.Height - 46, mid = d.ClientSize.Width / 2;
                d.AddButton(L.T("Confirmar"), DialogResult.OK, new Rectangle(mid - 126, y, 120, 30));
                d.AddButton(L.T("Cancelar"), DialogResult.Cancel, new Rectangle(mid + 6, y, 120, 30));
                return d.ShowDialog(owner) == DialogResult.OK;
            }
        }

        // Largura fixa; a altura cresce com o texto medido.
        private static Dialog Simple(IWin32Window owner, string title, string text)
        {
            const int W = 380;
            Size t;
            using (Font f = new Font("Arial", 9f))
                t = TextRenderer.MeasureText(text, f, new Size(W - 48, 0), TextFormatFlags.WordBreak);
            Dialog d = new Dialog(title, W, Top0 + t.Height + 70);
            d.AddText(text, new Rectangle(20, Top0 + 4, W - 40, t.Height + 8));
            if (owner == null) d.StartPosition = FormStartPosition.CenterScreen;
            return d;
        }
    }
}
