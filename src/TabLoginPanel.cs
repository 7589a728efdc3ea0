/*
 * Shows a login form for a new tab and hands the typed credentials to whoever handles Submit.
 * Pressing Enter in either text box, or clicking the enter button, runs Go. Go checks that both
 * fields have text and then raises Submit with the trimmed user name, the password as typed, and
 * the remember flag. The owner calls Busy while a login runs, to lock the form and show progress
 * or error text. Prefill and FocusStart let the owner restore the previous user and put the caret
 * where typing should continue.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace BelbeFen
{
    /// <summary>
    /// Formulário de login de uma aba nova: entrega usuário, senha e "lembrar" a quem assina Submit.
    /// </summary>
    internal sealed class TabLoginPanel : Panel
    {
        private readonly InputBox _user;
        private readonly InputBox _pass;
        private readonly GoldButton _go;
        private readonly GoldButton _cancel;
        private readonly CheckBox _rem;
        private readonly Label _msg;
        /// <summary>
        /// Set only through Busy. Disabling the buttons does not stop the Enter key in the text
        /// boxes, so Go checks this flag to avoid raising Submit twice during one login.
        /// </summary>
        private bool _busy;

        public event Action<string, string, bool> Submit;   // user, senha, lembrar
        public event Action Cancel;

        public TabLoginPanel(bool rememberDefault)
        {
            Size = new Size(400, 282);
            BackColor = Theme.BgMid;

            var title = new Label
            {
                Text = L.T("Entrar com outra conta"),
                ForeColor = Theme.Gold, BackColor = Color.Transparent,
                Font = new Font("Georgia", 14f, FontStyle.Bold), AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                Bounds = new Rectangle(10, 14, 380, 30),
            };
            var sub = new Label
            {
                Text = L.T("Cada aba é uma conta separada, com a sua própria sessão."),
                ForeColor = Theme.Muted, BackColor = Color.Transparent,
                Font = new Font("Arial", 8.25f), AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                Bounds = new Rectangle(10, 44, 380, 18),
            };
            _user = new InputBox(L.T("Usuário"), false, 32) { Bounds = new Rectangle(40, 74, 320, 28) };
            _pass = new InputBox(L.T("Senha"), true, 64) { Bounds = new Rectangle(40, 110, 320, 28) };
            _rem = new CheckBox
            {
                Text = L.T("Lembrar senha neste computador"),
                ForeColor = ColorTranslator.FromHtml("#c6d1bf"), BackColor = Color.Transparent,
                Font = new Font("Arial", 8.25f), AutoSize = true,
                Location = new Point(40, 146), Cursor = Cursors.Hand,
                Checked = rememberDefault,
            };
            _go = new GoldButton(L.T("Entrar")) { Bounds = new Rectangle(40, 174, 155, 32) };
            _cancel = new GoldButton(L.T("Cancelar")) { Bounds = new Rectangle(205, 174, 155, 32), Off = true };
            _msg = new Label
            {
                ForeColor = Theme.Error, BackColor = Color.Transparent,
                Font = new Font("Arial", 8.25f), TextAlign = ContentAlignment.TopCenter,
                Bounds = new Rectangle(20, 216, 360, 56),
            };

            _go.Pressed += delegate { Go(); };
            _cancel.Pressed += delegate { if (Cancel != null) Cancel(); };
            foreach (InputBox b in new[] { _user, _pass })
                b.Box.KeyDown += delegate(object s, KeyEventArgs e)
                {
                    // Suppressing the key press keeps Return from reaching the text box itself, so
                    // it is used only to submit.
                    if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Go(); }
                };

            Controls.AddRange(new Control[] { title, sub, _user, _pass, _rem, _go, _cancel, _msg });
            // Draws a one-pixel border. Width - 1 and Height - 1 keep the right and bottom edges
            // inside the 400x282 client area, at pixels 399 and 281.
            Paint += delegate(object s, PaintEventArgs e)
            {
                using (var p = new Pen(Theme.GoldDark))
                    e.Graphics.DrawRectangle(p, 0, 0, Width - 1, Height - 1);
            };
        }

        /// <summary>Preenche o usuário anterior (conveniência); a senha fica em branco por segurança.</summary>
        public void Prefill(string user, bool hasPassword)
        {
            _user.Text = user ?? "";
            // Overrides the constructor's rememberDefault, so the checkbox follows whether a
            // password is already stored.
            _rem.Checked = hasPassword;
        }

        private void Go()
        {
            if (_busy) return;
            // Only the user name is trimmed. Spaces in the password are kept and sent as typed.
            string u = _user.Text.Trim(), p = _pass.Text;
            // A user name made only of spaces trims to an empty string and is rejected here.
            if (u.Length == 0 || p.Length == 0) { Say(L.T("Digite usuário e senha."), false); return; }
            if (Submit != null) Submit(u, p, _rem.Checked);
        }

        private void Say(string text, bool ok)
        {
            // Busy passes its on flag as ok, so text shown while locked uses the Ok colour and
            // text shown on unlock uses the Error colour.
            _msg.ForeColor = ok ? Theme.Ok : Theme.Error;
            _msg.Text = text;
        }

        public void Busy(bool on, string msg)
        {
            _busy = on;
            _go.Enabled = _cancel.Enabled = !on;
            // A null msg clears the label.
            Say(msg ?? "", on);
        }

        public void FocusStart()
        {
            // When Prefill has filled the user name, focus goes straight to the password box.
            if (_user.Text.Length == 0) _user.Box.Focus(); else _pass.Box.Focus();
        }
    }
}
