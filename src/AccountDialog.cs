using System;
using System.Drawing;
using System.Windows.Forms;

namespace BelbeFen
{
    /// <summary>Outra metade do AccountDialog (AccountsPanel.cs): monta os campos e confirma.</summary>
    internal sealed partial class AccountDialog
    {
        private readonly bool _adding;

        /// <summary>
        /// a null = adicionar (usuário, senha, apelido); rename = só o apelido; senão editar
        /// (usuário fixo, nova senha, apelido).
        /// </summary>
        public AccountDialog(SavedAccount a, bool rename)
            : base(TitleFor(a, rename), 380, a != null && rename ? 160 : 232)
        {
            _adding = a == null;
            _user = new InputBox(L.T("Usuário"), false, 32) { Bounds = new Rectangle(20, Top0, 340, 28) };
            _pass = new InputBox(_adding ? L.T("Senha (guardada cifrada pelo Windows)") : L.T("Nova senha (vazio = manter a guardada)"), true, 64)
            { Bounds = new Rectangle(20, Top0 + 36, 340, 28) };
            _alias = new InputBox(L.T("Apelido (vazio = usuário)"), false, 32) { Bounds = new Rectangle(20, Top0 + 72, 340, 28) };
            if (a != null)
            {
                _user.Text = a.User;
                _user.Box.ReadOnly = true;
                _alias.Text = a.Alias;
            }
            if (rename)
            {
                // só o apelido; usuário e senha ficam escondidos (User continua valendo a.User)
                _user.Visible = false;
                _pass.Visible = false;
                _alias.Top = Top0;
            }
            _msg = new Label
            {
                ForeColor = Theme.Error,
                BackColor = Color.Transparent,
                AutoSize = false,
                Bounds = new Rectangle(20, _alias.Bottom + 6, 340, 20),
            };
            Controls.Add(_user);
            Controls.Add(_pass);
            Controls.Add(_alias);
            Controls.Add(_msg);

            int y = _msg.Bottom + 8;
            GoldButton ok = AddButton(L.T("Confirmar"), DialogResult.None, new Rectangle(65, y, 120, 30));
            ok.Pressed += delegate { Confirm(); };
            AddButton(L.T("Cancelar"), DialogResult.Cancel, new Rectangle(195, y, 120, 30));
            // Enter em qualquer campo confirma
            foreach (InputBox b in new[] { _user, _pass, _alias })
                b.Box.KeyDown += delegate(object s, KeyEventArgs e)
                {
                    if (e.KeyCode != Keys.Enter) return;
                    e.SuppressKeyPress = true;
                    Confirm();
                };
            Shown += delegate { (_adding ? _user : rename ? _alias : _pass).Box.Focus(); };
        }

        private static string TitleFor(SavedAccount a, bool rename)
        {
            if (a == null) return L.T("Adicionar conta");
            return rename ? L.T("Renomear (apelido)...") : L.T("Editar conta");
        }

        private void Confirm()
        {
            if (_adding && User.Length == 0)
            {
                Say(L.T("Digite o usuário da conta."));
                _user.Bad = true;
                _user.Box.Focus();
                return;
            }
            if (_adding && Password.Length == 0 &&
                !Dialog.Ask(this, Text, L.T("Sem senha guardada: a senha será pedida a cada abertura. Salvar assim mesmo?")))
                return;
            DialogResult = DialogResult.OK;
        }
    }
}
