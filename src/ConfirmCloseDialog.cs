using System;
using System.Drawing;
using System.Windows.Forms;

namespace BelbeFen
{
    /// <summary>Confirma fechar o jogo, com "Não lembrar de novo".</summary>
    internal sealed class ConfirmCloseDialog : Dialog
    {
        private readonly CheckBox _dont;

        public ConfirmCloseDialog() : base(L.T("Confirmar"), 380, 170)
        {
            AddText(L.T("Fechando o jogo termina, quer mesmo fechar?"), new Rectangle(20, Top0, 340, 40));
            _dont = new CheckBox
            {
                Text = L.T("Não lembrar de novo"),
                ForeColor = Theme.Muted,
                BackColor = Color.Transparent,
                AutoSize = true,
                Location = new Point(20, Top0 + 44),
            };
            Controls.Add(_dont);
            AddButton(L.T("Confirmar"), DialogResult.OK, new Rectangle(65, 124, 120, 30));
            AddButton(L.T("Cancelar"), DialogResult.Cancel, new Rectangle(195, 124, 120, 30));
        }

        /// <summary>Não perguntar mais (GameForm salva em Settings).</summary>
        public bool DontAskAgain { get { return _dont.Checked; } }
    }
}
