/*
 * Builds real WinForms dialogs, drives each one from a delegate that receives the shown Form, and
 * then asserts on what the user saw and on the saved account store. The constructor calls
 * Home.Fresh and L.Set("pt"), points Contas at a file in a per-test temporary folder and reloads
 * it, so every test starts with an empty account list. The update tests run a local HTTPS listener
 * or a TestSite and point an ApiClient at it. The server timing tests compare OpensAt against
 * ServerNow, with Now() supplying the local clock in the same unit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace BelbeFen.Tests
{
    public class DialogTests
    {
        public DialogTests()
        {
            Home.Fresh();
            L.Set("pt");
            // FilePath has to be set before Reload so the reload reads this test's file; any
            // Upsert, Rename or Remove in the test then writes only there.
            Contas.FilePath = Path.Combine(Home.Temp("contas"), "contas.txt");
            Contas.Reload();
        }

        /// <summary>
        /// Returns whole seconds since the Unix epoch in UTC, the unit that OpensAt and ServerNow
        /// use. The cast drops the fractional part.
        /// </summary>
        static long Now() { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds; }

        static void Click(Control c)
        {
            // Calls the protected Control.OnClick through reflection to fire the Click handlers of
            // controls such as the server rows, which are reached only as plain Controls.
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(c, new object[] { EventArgs.Empty });
        }

        [Fact]
        public void Server_pick_chooses_a_scheduled_server_once_it_opens_and_never_an_unplayable_one()
        {
            long now = Now();
            // Server 1 is in "manutencao" and the tests never expect it to be playable. Server 2
            // is "agendado" and opens 2 seconds after ServerNow, so it starts out unplayable and
            // turns playable once that time passes.
            var list = new List<ServerInfo>
            {
                new ServerInfo { Id = 1, Label = "S1", State = "manutencao", Online = 3 },
                new ServerInfo { Id = 2, Name = "S2", State = "agendado", OpensAt = now + 2, ServerNow = now },
            };
            // Starts as true, so the assertion also fails if the delegate never runs.
            bool early = true;
            using (var d = new ServerPickDialog(list, 1))
            using (Ui.WhenDialog(null, delegate(Form f)
            {
                IList rows = Ui.Get<IList>(f, "_rows");
                GoldButton go = Ui.Button(f, L.T("Entrar"));
                // Selects the maintenance row and then the row that is not yet open. Pressing go
                // at this point must neither enable the button nor close the dialog.
                Click((Control)rows[0]);
                Click((Control)rows[1]);
                Ui.Press(go);
                // Records a failure if the button was enabled, or if the dialog had already set a
                // result, before server 2 opened.
                early = go.Enabled || f.DialogResult != DialogResult.None;
                // Waits up to 5000 ms for CanPlay to become true, which needs the 2 seconds in
                // OpensAt to elapse.
                Ui.Pump(delegate { return list[1].CanPlay; }, 5000);
                // The row is clicked again after it opens, so the selection is made while the
                // server is playable.
                Click((Control)rows[1]);
                Ui.Press(go);
            }))
            {
                Assert.Equal(DialogResult.OK, d.ShowDialog());
                Assert.False(early);
                // Chosen holds the Id of the selected server: 2 here, even though the dialog was
                // built with 1.
                Assert.Equal(2, d.Chosen);
            }
        }

        // site https de teste com o certificado de data/pinned.pfx (o Pin do App.config o aceita)
        static TcpListener TlsSite(Func<string, byte[]> answer)
        {
            var cert = new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "pinned.pfx"), "teste");
            // Port 0 lets the operating system pick a free port. Callers read the port back from
            // LocalEndpoint.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            // A background thread serves one connection at a time. It does a TLS 1.2 handshake
            // without a client certificate, answers 200 with the body or 404 when answer returns
            // null, and sends Connection: close so each request ends its connection.
            new Thread(delegate()
            {
                // Stopping the listener makes AcceptTcpClient throw SocketException or
                // ObjectDisposedException, which ends the thread. Any other error drops only that
                // connection, and the loop goes on accepting.
                while (true)
                    try
                    {
                        using (TcpClient c = l.AcceptTcpClient())
                        using (var s = new SslStream(c.GetStream()))
                        {
                            s.AuthenticateAsServer(cert, false, SslProtocols.Tls12, false);
                            var r = new StreamReader(s);
                            // Takes the second space-separated token of the request line: "GET /x
                            // HTTP/1.1" gives "/x".
                            string path = r.ReadLine().Split(' ')[1];
                            // Reads header lines until the blank line and discards them. Any
                            // request body is left unread.
                            while (r.ReadLine().Length > 0) { }
                            byte[] b = answer(path);
                            byte[] head = Encoding.ASCII.GetBytes((b == null ? "HTTP/1.1 404 Not Found" : "HTTP/1.1 200 OK") +
                                "\r\nContent-Length: " + (b == null ? 0 : b.Length) + "\r\nConnection: close\r\n\r\n");
                            s.Write(head, 0, head.Length);
                            if (b != null) s.Write(b, 0, b.Length);
                            s.Flush();
                        }
                    }
                    catch (SocketException) { return; }
                    catch (ObjectDisposedException) { return; }
                    catch (Exception) { }
            }) { IsBackground = true }.Start();
            return l;
        }

        [Fact]
        public void Update_offer_downloads_the_installer_and_closes_without_installing()
        {
            // The installer body is 300000 bytes, and the test checks that the downloaded file has
            // exactly this length.
            var exe = new byte[300000];
            string ver = "9.9." + Home.FreePort(), name = "NorroDor_HTML5_Update_" + ver + ".exe";
            // This is where the download is expected to land in the temp folder; the finally block
            // deletes it.
            string file = Path.Combine(Path.GetTempPath(), name);
            // site is declared before the delegate so the delegate can read its port. The delegate
            // runs only when a request arrives, and by then site has been assigned.
            TcpListener site = null;
            site = TlsSite(delegate(string path)
            {
                // The upgrade query gets status "0" with a download_url on the same host and port
                // and the path "/" + name. That path returns exe, and every other path gets a 404.
                if (path.StartsWith("/api/upgrade?v=" + ApiClient.Version + "&channel=html5"))
                    return Encoding.UTF8.GetBytes("{\"status\":\"0\",\"message\":{\"version\":\"" + ver + "\",\"download_url\":\"https://127.0.0.1:" +
                        ((IPEndPoint)site.LocalEndpoint).Port + "/" + name + "\",\"required\":false}}");
                return path == "/" + name ? exe : null;
            });
            string texts = null, status = null;
            long length = -1;
            bool install = false;
            try
            {
                using (var api = new ApiClient("https://127.0.0.1:" + ((IPEndPoint)site.LocalEndpoint).Port + "/"))
                using (Ui.WhenDialog(null, delegate(Form d)
                {
                    texts = Ui.Texts(d);
                    Ui.Press(Ui.Button(d, L.T("Baixar agora")));
                    Label st = Ui.Get<Label>(d, "_status");
                    // Waits up to 10000 ms for the status label to report that the download
                    // finished.
                    Ui.Pump(delegate { return st.Text == L.T("Download concluído. Clique em Instalar."); }, 10000);
                    status = st.Text;
                    install = Ui.Button(d, L.T("Instalar")) != null;
                    // The file length is read while the dialog is still open, before Cancelar is
                    // pressed. Offer is still expected to return true although nothing is
                    // installed.
                    length = new FileInfo(file).Length;
                    Ui.Press(Ui.Button(d, L.T("Cancelar")));
                }))
                    Assert.True(Ui.OnUi(delegate { return UpdateDialog.Offer(null, api, false); }));
            }
            finally { site.Stop(); File.Delete(file); }
            Assert.Contains(L.F("Nova versão detectada Forja Garralia {0}", ver), texts);
            Assert.Equal(L.T("Download concluído. Clique em Instalar."), status);
            Assert.True(install);
            Assert.Equal(exe.Length, length);
        }

        [Fact]
        public void Manual_update_check_says_when_nothing_is_newer()
        {
            string shown = null;
            // Status "1" with an empty message is the reply meaning nothing newer is available.
            using (var site = new TestSite(delegate { return TestSite.Ok("{\"status\":\"1\",\"message\":\"\"}"); }))
            using (var api = new ApiClient(site.Url))
            using (Ui.WhenDialog(null, delegate(Form d) { shown = Ui.Texts(d); Ui.Press(Ui.Button(d, L.T("Confirmar"))); }))
            {
                // Passing true to Offer makes it show the "already the latest version" message.
                // Hits records the request as "GET api/upgrade", without a leading slash.
                Assert.True(Ui.OnUi(delegate { return UpdateDialog.Offer(null, api, true); }));
                Assert.Contains("GET api/upgrade", site.Hits);
            }
            Assert.Contains(L.T("Já é a versão mais recente, não é necessário atualizar."), shown);
        }

        [Fact]
        public void Close_confirmation_returns_ok_and_dont_ask_again()
        {
            using (var d = new ConfirmCloseDialog())
            using (Ui.WhenDialog(null, delegate(Form f)
            {
                // DontAskAgain, read after ShowDialog returns OK, has to reflect the _dont
                // checkbox.
                Ui.Get<CheckBox>(f, "_dont").Checked = true;
                Ui.Press(Ui.Button(f, L.T("Confirmar")));
            }))
            {
                Assert.Equal(DialogResult.OK, d.ShowDialog());
                Assert.True(d.DontAskAgain);
            }
        }

        [Fact]
        public void Adding_an_account_needs_a_user_and_asks_before_saving_without_password()
        {
            string msg = null, ask = null;
            bool stayed = false;
            using (var panel = new AccountsPanel())
            using (Ui.WhenDialog(null, delegate(Form d)
            {
                GoldButton ok = Ui.Button(d, L.T("Confirmar"));
                // The first press, with every field empty, must set _msg to the prompt for a user
                // name.
                Ui.Press(ok);
                msg = Ui.Get<Label>(d, "_msg").Text;
                // The padded " ana " is later found by Find("ana"), so the saved user name is
                // trimmed.
                Ui.Get<InputBox>(d, "_user").Text = " ana ";
                Ui.Get<InputBox>(d, "_alias").Text = "Aninha";
                // The nested dialog, with d as its owner, asks whether to save without a password.
                // Cancelling it must leave the add dialog open with no result.
                using (Ui.WhenDialog(d, delegate(Form a) { ask = Ui.Texts(a); Ui.Press(Ui.Button(a, L.T("Cancelar"))); }))
                    Ui.Press(ok);
                stayed = d.Visible && d.DialogResult == DialogResult.None;
                // Once a password is set, the same press saves without asking.
                Ui.Get<InputBox>(d, "_pass").Text = "s3nha1";
                Ui.Press(ok);
            }))
                Ui.Press(Ui.Button(panel, "+ " + L.T("Adicionar conta")));
            Assert.Equal(L.T("Digite o usuário da conta."), msg);
            Assert.Contains(L.T("Sem senha guardada: a senha será pedida a cada abertura. Salvar assim mesmo?"), ask);
            Assert.True(stayed);
            Contas.Reload();
            SavedAccount a = Contas.Find("ana");
            // The stored password is protected, and UnprotectConta must give back "s3nha1".
            Assert.Equal(new[] { "Aninha", "s3nha1" }, new[] { a.Alias, SavedSecret.UnprotectConta(a.PassDpapi) });
        }

        [Fact]
        public void Account_menu_renames_edits_the_password_forgets_it_and_removes()
        {
            // Seeds "ana" with a protected password and the alias "Aninha".
            Contas.Upsert("ana", SavedSecret.ProtectConta("velha1"), "novo", 1, "S1", "");
            Contas.Rename("ana", "Aninha");
            using (var panel = new AccountsPanel())
            {
                // Looks up the single AccountRow again on every call. Single throws if the list
                // holds any other number of rows.
                Func<string, ToolStripItem> menu = delegate(string text)
                {
                    Control row = Ui.Get<Panel>(panel, "_list").Controls.OfType<AccountRow>().Single();
                    return row.ContextMenuStrip.Items.Cast<ToolStripItem>().First(delegate(ToolStripItem i) { return i.Text == text; });
                };
                string alias = null;
                using (Ui.WhenDialog(null, delegate(Form d)
                {
                    // The rename dialog must open with the current alias already filled in.
                    alias = Ui.Get<InputBox>(d, "_alias").Text;
                    Ui.Get<InputBox>(d, "_alias").Text = "Ana B";
                    Ui.Press(Ui.Button(d, L.T("Confirmar")));
                }))
                    menu(L.T("Renomear (apelido)...")).PerformClick();
                Assert.Equal("Aninha", alias);
                using (Ui.WhenDialog(null, delegate(Form d)
                {
                    Ui.Get<InputBox>(d, "_pass").Text = "nova22";
                    Ui.Press(Ui.Button(d, L.T("Confirmar")));
                }))
                    menu(L.T("Editar (senha)...")).PerformClick();
                Contas.Reload();
                SavedAccount a = Contas.Find("ana");
                Assert.Equal(new[] { "Ana B", "nova22" }, new[] { a.Alias, SavedSecret.UnprotectConta(a.PassDpapi) });

                // Forgetting the password shows no dialog; after a reload, HasPassword is false.
                menu(L.T("Esquecer a senha guardada")).PerformClick();
                Contas.Reload();
                Assert.False(Contas.Find("ana").HasPassword);

                // Removal asks for confirmation before the account leaves the list.
                using (Ui.WhenDialog(null, delegate(Form d) { Ui.Press(Ui.Button(d, L.T("Confirmar"))); }))
                    menu(L.T("Remover da lista")).PerformClick();
                Contas.Reload();
                Assert.Empty(Contas.All());
            }
        }

        [Fact]
        public void Update_offers_count_only_over_https_from_the_site_in_this_channel()
        {
            var site = new Uri("https://127.0.0.1:4443/");
            Func<string, UpdateInfo> parse = delegate(string url)
            {
                // Wraps url in a status "0" reply that has required set to true, and parses it
                // against site as the expected origin.
                return ApiClient.ParseUpdate("{\"status\":\"0\",\"message\":{\"version\":\"3.4.0\",\"download_url\":\"" + url + "\",\"required\":true}}", site);
            };
            // A different host, the http scheme, and a file name without the HTML5 update prefix
            // each leave Available false.
            Assert.False(parse("https://outro.example/NorroDor_HTML5_Update_3.4.0.exe").Available);
            Assert.False(parse("http://127.0.0.1:4443/NorroDor_HTML5_Update_3.4.0.exe").Available);
            Assert.False(parse("https://127.0.0.1:4443/NorroDor_Update_3.4.0.exe").Available);
            // A subfolder is accepted when the scheme, host, port and file name all match.
            UpdateInfo u = parse("https://127.0.0.1:4443/d/NorroDor_HTML5_Update_3.4.0.exe");
            Assert.Equal(new object[] { true, "3.4.0", true, "https://127.0.0.1:4443/d/NorroDor_HTML5_Update_3.4.0.exe" },
                         new object[] { u.Available, u.Version, u.Required, u.DownloadUrl });
        }

        [Fact]
        public void A_scheduled_server_opens_when_the_server_clock_reaches_its_time()
        {
            long pc = Now();
            // With ServerNow left at its default, an OpensAt 5 seconds behind the local clock is
            // already playable.
            Assert.True(new ServerInfo { State = "agendado", OpensAt = pc - 5 }.CanPlay);
            var later = new ServerInfo { State = "agendado", OpensAt = pc + 60, ServerNow = pc };
            Assert.False(later.CanPlay);
            // With OpensAt = pc + 60 and ServerNow = pc, the wait is 60 seconds. The range down to
            // 58 allows for time that passes before the call.
            Assert.InRange(later.SecondsToOpen(), 58, 60);
            // o relógio do PC atrasado 100 s: vale o "agora" do servidor
            Assert.True(new ServerInfo { State = "agendado", OpensAt = pc + 50, ServerNow = pc + 100 }.CanPlay);
            // The local clock is already past OpensAt, but the server clock is 50 seconds before
            // it, so the server is not playable.
            Assert.False(new ServerInfo { State = "agendado", OpensAt = pc - 50, ServerNow = pc - 100 }.CanPlay);
            // A server in maintenance is not playable even after its time has passed.
            Assert.False(new ServerInfo { State = "manutencao", OpensAt = pc - 5 }.CanPlay);
            // o mesmo vindo da resposta da API
            var reply = (ApiReply)typeof(ApiClient).GetMethod("Parse", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[]
                { "{\"ok\":true,\"servidores\":[{\"estado\":\"agendado\",\"abre_em\":" + (pc + 50) + ",\"agora\":" + (pc + 100) + "}]}" });
            Assert.True(reply.Servers[0].CanPlay);
        }
    }
}
