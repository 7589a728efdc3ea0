using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace BelbeFen
{
    /// <summary>
    /// Janela de login: sem borda, na barra de tarefas, com a LoginPage dentro na escala da tela
    /// e os botões fechar/minimizar sobre a faixa do título.
    /// </summary>
    internal sealed class LoginFrame : Form
    {
        public const string TermsUrl = "https://norrodor.example/termos";

        private readonly LoginPage _page;

        /// <summary>A sessão aberta; null quando a janela foi fechada sem login.</summary>
        public GameSession Session { get; private set; }

        public LoginFrame(Settings settings, ApiClient api, string message)
        {
            FormBorderStyle = FormBorderStyle.None;
            AutoScaleMode = AutoScaleMode.None;
            Icon = Program.AppIcon;
            Text = "NorroDor";
            ShowInTaskbar = true;
            StartPosition = FormStartPosition.CenterScreen;

            float scale = Escala();
            _page = new LoginPage(settings, api, message, scale) { TopLevel = false, Location = Point.Empty };
            ClientSize = _page.Size;

            // Fechar e minimizar no canto direito da faixa do título (43 px na escala 1).
            int y = ((int)Math.Round(43 * scale) - 33) / 2;
            ImageButton close = new ImageButton("navi_close");
            ImageButton mini = new ImageButton("navi_mini");
            close.Location = new Point(_page.Width - 6 - close.Width, y);
            mini.Location = new Point(close.Left - mini.Width, y);
            close.Click += delegate { Close(); };
            mini.Click += delegate { WindowState = FormWindowState.Minimized; };
            _page.Controls.Add(close);
            _page.Controls.Add(mini);

            _page.DragFrame += delegate { Native.DragWindow(this); };
            _page.MinimizeFrame += delegate { WindowState = FormWindowState.Minimized; };
            _page.Done += delegate(bool ok)
            {
                if (ok) Session = _page.Session;
                Close();
            };
            Controls.Add(_page);
            _page.Show();

            Shown += delegate
            {
                _page.FocusStart();
                _page.CheckUpdatesAtStart();
            };
        }

        // DeviceDpi / 96; o Mono não tem DeviceDpi e fica na escala 1.
        private float Escala()
        {
            try { return DeviceDpi96(); }
            catch (MissingMethodException) { return 1f; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private float DeviceDpi96() { return DeviceDpi / 96f; }

        /// <summary>Abre no navegador do sistema; se falhar, mostra o endereço.</summary>
        public static void OpenUrl(string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception)
            {
                Dialog.Info(null, "NorroDor", L.T("Abra no navegador: ") + url);
            }
        }
    }
}
