/*
 * Checks for a launcher update and, if one exists, shows a modal offer that downloads the
 * installer and then runs it. Offer does the check, shows the dialog and exits the application
 * when a required update was not installed. Inside the dialog one button first starts Download,
 * which streams the file into the temp folder with a progress bar, and then runs Install, which
 * starts the file and exits. Closing the window cancels a running download through the shared
 * token source.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BelbeFen
{
    /// <summary>
    /// Consulta de atualização e a janela da oferta: baixa o instalador para a pasta temporária
    /// (com barra de progresso) e "Instalar" o inicia e fecha o launcher. Oferta obrigatória
    /// fechada sem instalar também fecha o launcher.
    /// </summary>
    internal sealed class UpdateDialog : Dialog
    {
        private readonly ApiClient _api;
        private readonly UpdateInfo _u;
        private readonly Label _status;
        private readonly Panel _bar;
        private readonly GoldButton _go;
        /// <summary>
        /// Cancelled when the form closes, which aborts a running HTTP read or file write.
        /// </summary>
        private readonly CancellationTokenSource _cts = new CancellationTokenSource();
        private int _pct;
        /// <summary>
        /// Stays null until a download finishes, and decides whether the main button downloads or
        /// installs.
        /// </summary>
        private string _file;     // baixado e pronto para instalar
        /// <summary>
        /// Read by Offer after ShowDialog returns to decide whether a required update was refused.
        /// </summary>
        private bool _installed;

        /// <summary>manual = pedido pelo menu (avisa também "já é a mais recente" e as falhas).</summary>
        public static async Task Offer(IWin32Window owner, ApiClient api, bool manual)
        {
            UpdateInfo u;
            // A failed check returns silently unless the check was manual, in which case the
            // exception message is shown.
            try { u = await api.CheckUpdate(); }
            catch (Exception ex)
            {
                Log.Write("update: consulta falhou: " + ex.GetType().Name + " " + ex.Message);
                if (manual) Dialog.Info(owner, L.T("Dica"), ex.Message);
                return;
            }
            if (!u.Available)
            {
                if (manual) Dialog.Info(owner, L.T("Dica"), L.T("Já é a versão mais recente, não é necessário atualizar."));
                return;
            }
            Log.Write("update: oferta " + u.Version + (u.Required ? " (obrigatória)" : ""));
            bool installed;
            using (UpdateDialog d = new UpdateDialog(api, u))
            {
                d.ShowDialog(owner);
                // Read inside the using block, before the dialog is disposed.
                installed = d._installed;
            }
            // Closing, cancelling or a failed install leaves installed false, so a required update
            // then exits the application.
            if (u.Required && !installed)
            {
                Log.Write("update: obrigatória recusada, saindo");
                Application.Exit();
            }
        }

        private UpdateDialog(ApiClient api, UpdateInfo u)
            : base(L.T("Nova versão detectada"), 420, 204)
        {
            _api = api;
            _u = u;
            AddText(L.F("Nova versão detectada Forja Garralia {0}", u.Version) +
                (u.Required ? "\n" + L.T("Esta atualização é obrigatória para continuar jogando.") : ""),
                new Rectangle(20, Top0, 380, 40));
            _status = AddText("", new Rectangle(20, Top0 + 48, 380, 34));
            _bar = new Panel { Bounds = new Rectangle(20, Top0 + 86, 380, 10), Visible = false };
            _bar.Paint += delegate(object s, PaintEventArgs e)
            {
                e.Graphics.Clear(Theme.BgBottom);
                using (SolidBrush b = new SolidBrush(Theme.Gold))
                    e.Graphics.FillRectangle(b, 0, 0, _bar.Width * _pct / 100, _bar.Height);
                using (Pen p = new Pen(Theme.GoldDark))
                    e.Graphics.DrawRectangle(p, 0, 0, _bar.Width - 1, _bar.Height - 1);
            };
            Controls.Add(_bar);
            _go = AddButton(L.T("Baixar agora"), DialogResult.None, new Rectangle(75, 158, 130, 30));
            // The same button downloads first and installs once _file is set.
            _go.Pressed += delegate { if (_file == null) Download(); else Install(); };
            AddButton(L.T("Cancelar"), DialogResult.Cancel, new Rectangle(215, 158, 130, 30));
            FormClosed += delegate { _cts.Cancel(); };
        }

        /// <summary>
        /// Async void, so every failure must be handled in the catch below.
        /// </summary>
        private async void Download()
        {
            // Disabled during the download so a second click cannot start a parallel one.
            _go.Enabled = false;
            _status.Text = L.F("Baixando Forja Garralia {0}...", _u.Version);
            _pct = 0;
            _bar.Visible = true;
            _bar.Invalidate();
            try
            {
                Uri url = new Uri(_u.DownloadUrl);
                // The temp file name is the last segment of the URL path, and File.Create replaces
                // an existing file with that name.
                string file = Path.Combine(Path.GetTempPath(), Path.GetFileName(url.LocalPath));
                // ResponseHeadersRead returns as soon as headers arrive, so the body is streamed
                // in chunks and progress can be reported.
                using (HttpResponseMessage resp = await _api.Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, _cts.Token))
                {
                    resp.EnsureSuccessStatusCode();
                    // Without a Content-Length, total is -1 and the bar stays at 0% until it jumps
                    // to 100% on completion.
                    long total = resp.Content.Headers.ContentLength ?? -1;
                    using (Stream src = await resp.Content.ReadAsStreamAsync())
                    using (FileStream dst = File.Create(file))
                    {
                        byte[] buf = new byte[81920];
                        long got = 0;
                        int n;
                        while ((n = await src.ReadAsync(buf, 0, buf.Length, _cts.Token)) > 0)
                        {
                            await dst.WriteAsync(buf, 0, n, _cts.Token);
                            got += n;
                            // Example: 5,000,000 of 20,000,000 bytes gives 25.
                            int pct = total > 0 ? (int)(got * 100 / total) : 0;
                            // The bar is repainted only when the whole percentage changes, not for
                            // each 80 KB chunk.
                            if (pct != _pct) { _pct = pct; _bar.Invalidate(); }
                        }
                    }
                }
                _file = file;
                _pct = 100;
                _bar.Invalidate();
                Log.Write("update: baixado " + file);
                _status.Text = L.T("Download concluído. Clique em Instalar.");
                _go.Text = L.T("Instalar");
                _go.Invalidate();
            }
            catch (Exception ex)
            {
                // After the window closes the exception comes from cancellation or disposal, so
                // nothing is shown and the controls are not touched.
                if (IsDisposed || _cts.IsCancellationRequested) return;   // janela fechada no meio
                Log.Write("update: download falhou: " + ex.GetType().Name + " " + ex.Message);
                _status.Text = L.T("Erro de conexão, tente mais tarde");
                _bar.Visible = false;
            }
            // Reached after success or an ordinary failure. On success the button now reads
            // Instalar.
            _go.Enabled = true;
        }

        private void Install()
        {
            // The path is passed to Process.Start, and any failure keeps the dialog open with the
            // message.
            try { Process.Start(_file); }
            catch (Exception ex)
            {
                Log.Write("update: instalador não iniciou: " + ex.Message);
                _status.Text = L.T("Não foi possível iniciar a instalação: ") + ex.Message;
                return;
            }
            Log.Write("update: instalador iniciado, saindo");
            // Set before exiting so Offer does not treat the update as refused.
            _installed = true;
            Application.Exit();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) _cts.Dispose();
            base.Dispose(disposing);
        }
    }
}
