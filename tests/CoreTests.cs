/*
 * Tests for the launcher core. They cover importing an older client's account, how settings
 * persist and which values they accept, the two password protection pairs, and ApiClient's login,
 * play, beat and bye calls against a local TestSite. They also check that the signed route list
 * (Rede) controls where requests go and that certificate pinning refuses unknown certificates.
 * Route lists are written to temporary folders and signed with the test key from the data folder.
 * Rede and LocalProxy hold static state, so the tests that change it put it back in finally
 * blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace BelbeFen.Tests
{
    public class CoreTests
    {
        /// <summary>
        /// Two servers. Only the first carries a character and a level, so the chain test can tell
        /// which server a session came from.
        /// </summary>
        const string Servers = "[{\"id\":1,\"rotulo\":\"S1\",\"estado\":\"aberto\",\"online\":7,\"jogavel\":true,\"personagem\":\"Heroi\",\"nivel\":3}," +
                               "{\"id\":2,\"rotulo\":\"S2\",\"estado\":\"novo\",\"online\":2,\"jogavel\":true}]";

        public CoreTests() { Home.Fresh(); L.Set("pt"); }

        // o site de teste: raiz 200, login de ana/certa com dois servidores, Hello, Play, Beat e Bye
        static Tuple<int, string> Site(string path, Dictionary<string, string> f)
        {
            switch (path)
            {
                case "": return TestSite.Ok("ok");
                case "api/login":
                    if (f["username"] == "lento") return Tuple.Create(429, "{}");
                    return TestSite.Ok(f["username"] == "ana" && f["password"] == "certa"
                        ? "{\"ok\":true,\"username\":\"Ana\",\"ticket\":\"t1\",\"servidor\":1,\"servidores\":" + Servers + "}"
                        : "{\"ok\":false,\"error\":\"Usuário ou senha inválidos.\"}");
                case "api/hello": return TestSite.Ok("{\"ok\":true,\"challenge\":\"c1\"}");
                case "api/play":
                    return TestSite.Ok(f["challenge"] == "c1" && f["token"] == "t1"
                        ? "{\"ok\":true,\"csid\":\"sess\",\"flashvars\":\"config=x\",\"movie\":\"http://outro.example/Loading.swf\",\"servidor\":" + f["servidor"] + "}"
                        : "{\"ok\":false}");
                case "api/beat": case "api/bye": return TestSite.Ok("{\"ok\":" + (f["csid"] == "sess" ? "true" : "false") + "}");
                case "api/register": return TestSite.Ok("{\"ok\":true,\"username\":\"" + f["username"] + "\",\"created\":true}");
            }
            return Tuple.Create(404, "");
        }

        [Fact]
        public void Start_imports_the_2x_account_and_registers_the_gpu()
        {
            string cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Forja Garralia", "App", "Cache");
            Directory.CreateDirectory(cache);
            Func<string, string> b64 = delegate(string s) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(s)); };
            // The user name, password and remember flag are each base64 inside the JSON. The whole
            // JSON is then AES-encrypted (ECB, PKCS7) with the Key2x constant, which is read by
            // reflection, and base64 encoded into users.cache.
            byte[] json = Encoding.UTF8.GetBytes("[{\"type\":\"1\",\"username\":\"" + b64("velho") + "\",\"pwd\":\"" + b64("segredo1") + "\",\"remember\":\"" + b64("true") + "\"}]");
            string key = (string)typeof(Import2x).GetField("Key2x", BindingFlags.NonPublic | BindingFlags.Static).GetRawConstantValue();
            using (var aes = new RijndaelManaged { Key = Encoding.UTF8.GetBytes(key), Mode = CipherMode.ECB, Padding = PaddingMode.PKCS7 })
                File.WriteAllText(Path.Combine(cache, "users.cache"), Convert.ToBase64String(aes.CreateEncryptor().TransformFinalBlock(json, 0, json.Length)));

            Settings s = Settings.Load();
            // After Home.Fresh no config exists yet, so the settings are new and the import treats
            // this as a first run.
            Assert.True(s.IsNew);
            Import2x.IfFirstRun(s);
            Gpu.RegisterAll(s);

            // Loading again proves that the import and the GPU registration were both written to
            // disk.
            Settings again = Settings.Load();
            Assert.Equal("velho", again.LastUser);
            Assert.True(again.RememberPassword);
            Assert.Equal("segredo1", SavedSecret.Unprotect(again.SavedPassword));
            Assert.Equal("GpuPreference=2;", Gpu.Current());
        }

        [Fact]
        public void Settings_are_remembered_across_starts()
        {
            Settings s = Settings.Load();
            // Every field gets a value that differs from its default, so a field that is not saved
            // would show up in the comparison.
            s.Lang = "en"; s.Fps = 60; s.Muted = true; s.StatusBar = false; s.Width = 1500; s.Obs = "nunca"; s.LastUser = "ana";
            s.Save();
            Settings t = Settings.Load();
            Assert.False(t.IsNew);
            Assert.Equal(new object[] { "en", 60, true, false, 1500, "nunca", "ana" },
                         new object[] { t.Lang, t.Fps, t.Muted, t.StatusBar, t.Width, t.Obs, t.LastUser });
        }

        [Fact]
        public void Settings_bad_values_keep_the_defaults()
        {
            // Out-of-range fps, unknown obs, lang and quality words, a non-numeric width and a
            // non-boolean muted each fall back to their defaults. Unknown keys such as nada are
            // ignored without failing the load.
            File.WriteAllText(Path.Combine(Home.Fresh(), "config.ini"), "fps=50\nobs=talvez\nlang=de\nwidth=largo\nmuted=talvez\nquality=ultra\nnada=1\nrede=1\n");
            Settings s = Settings.Load();
            Assert.Equal(new object[] { 30, "auto", "pt", 1000, false, "high", true },
                         new object[] { s.Fps, s.Obs, s.Lang, s.Width, s.Muted, s.Quality, s.Rede });
        }

        [Fact]
        public void Saved_passwords_open_only_in_their_own_pair()
        {
            // Protect and ProtectConta are separate pairs: a login secret does not open through
            // UnprotectConta. Text that is not base64, 40 zero bytes and empty input all give ""
            // instead of throwing.
            string login = SavedSecret.Protect("s3nha é");
            Assert.Equal("s3nha é", SavedSecret.Unprotect(login));
            Assert.Equal("outra", SavedSecret.UnprotectConta(SavedSecret.ProtectConta("outra")));
            Assert.Equal("", SavedSecret.UnprotectConta(login));
            Assert.Equal("", SavedSecret.Unprotect("não é base64"));
            Assert.Equal("", SavedSecret.Unprotect(Convert.ToBase64String(new byte[40])));
            Assert.Equal("", SavedSecret.Unprotect(""));
        }

        [Fact]
        public async Task Login_against_the_site_asks_for_the_server()
        {
            using (var site = new TestSite(Site))
            using (var api = new ApiClient(site.Url))
            {
                long pre = -1;
                // The site only accepts "ana", so the padded name has to be trimmed before it is
                // sent. The chooser receives the server the site preselected (1) and returns 2, so
                // the session takes S2's label and online count while keeping the typed password.
                GameSession s = await api.LoginOnly(" ana ", "certa", default(CancellationToken),
                    delegate(List<ServerInfo> list, long p) { pre = p; return Task.FromResult(2L); });
                Assert.Equal(1, pre);
                Assert.Equal(new object[] { "Ana", 2L, "S2", 2L, true, "certa" },
                             new object[] { s.Username, s.Server, s.ServerLabel, s.Online, s.Html5, s.Password });
            }
        }

        [Fact]
        public async Task Login_failures_give_their_own_messages()
        {
            using (var site = new TestSite(Site))
            using (var api = new ApiClient(site.Url))
            {
                // Returns the ApiException message, or null if the login unexpectedly succeeds.
                Func<string, Task<string>> erro = async delegate(string user)
                {
                    try { await api.LoginOnly(user, "errada"); return null; }
                    catch (ApiException ex) { return ex.Message; }
                };
                Assert.Equal("Usuário ou senha inválidos.", await erro("ana"));
                // A 429 reply has its own message rather than the generic failure text.
                Assert.Equal("Muitas tentativas. Aguarde um minuto.", await erro("lento"));
                // o escolhedor devolve 0: sem servidor não entra
                await Assert.ThrowsAsync<ApiException>(() => api.LoginOnly("ana", "certa", default(CancellationToken),
                    delegate { return Task.FromResult(0L); }));
            }
            // Nothing listens on this port, so the request fails and is reported as not being able
            // to validate the server.
            using (var api = new ApiClient("http://127.0.0.1:" + Home.FreePort() + "/"))
            {
                var ex = await Assert.ThrowsAsync<ApiException>(() => api.LoginOnly("ana", "certa"));
                Assert.Equal("Não foi possível validar o servidor NorroDor.", ex.Message);
            }
        }

        [Fact]
        public async Task Flash_era_calls_play_beat_and_bye()
        {
            using (var site = new TestSite(Site))
            using (var api = new ApiClient(site.Url))
            {
                GameSession s = await api.LoginAndPlay("ana", "certa", default(CancellationToken), null, 2);
                Assert.Equal(new object[] { "sess", 2L, site.Url + "Loading.swf", site.Url, "config=x" },
                             new object[] { s.Csid, s.Server, s.Movie, s.BaseUrl, s.FlashVars });
                // The site answers true only for csid "sess".
                Assert.True(await api.Beat("sess"));
                Assert.False(await api.Beat("outra"));
                Assert.True(await api.Bye("sess"));
                Assert.Contains("POST api/play", site.Hits);
            }
        }

        // rotas.json assinado com a chave de teste (a pública está no App.config, RotasKey)
        static string SignedChain(string json)
        {
            string dir = Home.Temp("rede");
            byte[] body = Encoding.UTF8.GetBytes(json);
            byte[] signed = Encoding.ASCII.GetBytes("FM3-ROTAS|" + json);
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "rotas-key.xml")));
                File.WriteAllBytes(Path.Combine(dir, "rotas.json"), body);
                File.WriteAllText(Path.Combine(dir, "rotas.json.sig"), Convert.ToBase64String(rsa.SignData(signed, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)));
            }
            return dir;
        }

        static string Route(string id, int port)
        {
            // A plain-HTTP route to loopback that is allowed to carry API calls.
            return "{\"id\":\"" + id + "\",\"host\":\"127.0.0.1\",\"porta\":" + port + ",\"tls\":false,\"api\":true,\"ips\":[\"127.0.0.1\"]}";
        }

        // Só a cadeia assinada (loopback) vale; a embutida aponta para endereços públicos.
        static void UseChain(string dir, params string[] ids)
        {
            Rede.DataDir = dir;
            Rede.VerifySig = Attest.VerifySig;
            Rede.Carregar();
            // The loaded route ids must match ids exactly and in order.
            Assert.Equal(ids, Rede.Todas.ConvertAll(delegate(Rota r) { return r.Id; }).ToArray());
            Assert.All(Rede.Todas, delegate(Rota r) { Assert.Equal("127.0.0.1", r.Ips[0]); });
        }

        [Fact]
        public async Task Route_chain_carries_the_api_and_never_repeats_a_register()
        {
            // "mudo" aceita, lê o pedido e fecha sem responder
            var mudo = new TcpListener(IPAddress.Loopback, 0);
            mudo.Start();
            new Thread(delegate()
            {
                try { while (true) using (var c = mudo.AcceptTcpClient()) c.GetStream().Read(new byte[8192], 0, 8192); }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
            using (var site = new TestSite(Site))
            {
                int port = new Uri(site.Url).Port;
                // mudo comes first in the chain, so requests try it before reaching teste, which
                // points at the site's port.
                UseChain(SignedChain("{\"versao\":2,\"rotas\":[" + Route("mudo", ((IPEndPoint)mudo.LocalEndpoint).Port) + "," + Route("teste", port) + "]}"), "mudo", "teste");
                Rede.On = true;
                try
                {
                    using (var api = new ApiClient(site.Url))
                    {
                        // The register request goes to mudo, which reads it and closes. It is not
                        // retried on teste, so the site never sees it and no second account can be
                        // created.
                        await Assert.ThrowsAsync<ApiException>(() => api.Register("novo", "senha1", "senha1", "a@b.com"));
                        Assert.DoesNotContain("POST api/register", site.Hits);
                        Rede.Usar("mudo");
                        Assert.False(await api.Beat("x"));
                        Assert.Contains("POST api/beat", site.Hits);   // outro POST vai à rota seguinte
                        // Login also passes mudo on to teste. "Heroi" comes from server 1, and
                        // teste remains the current route afterwards.
                        GameSession s = await api.LoginOnly("ana", "certa", default(CancellationToken), delegate { return Task.FromResult(1L); });
                        Assert.Equal("Heroi", s.Character);
                        Assert.Equal("teste", Rede.Atual.Id);
                    }
                    using (LocalProxy proxy = LocalProxy.Start())
                    using (var http = new HttpClient())
                    {
                        // Through the local proxy, the /__rota page switches the route and reports
                        // the one now in use.
                        string page = await http.GetStringAsync(proxy.Origin + "/__rota?usar=mudo");
                        Assert.Contains("rota atual: mudo", page);
                    }
                }
                finally { Rede.On = false; LocalProxy.Current = null; mudo.Stop(); }
            }

            // "meia" responde ao primeiro pedido e fecha sem resposta no seguinte: o POST na conexão
            // reaproveitada não vai de novo numa conexão nova
            var meia = new TcpListener(IPAddress.Loopback, 0);
            meia.Start();
            int pedidos = 0, posts = 0;
            new Thread(delegate()
            {
                try
                {
                    while (true)
                        using (var c = meia.AcceptTcpClient())
                        {
                            var buf = new byte[8192];
                            int n;
                            while ((n = c.GetStream().Read(buf, 0, buf.Length)) > 0)
                            {
                                if (Encoding.ASCII.GetString(buf, 0, n).StartsWith("POST")) posts++;
                                // The second read on a connection is its second request. Breaking
                                // out closes the socket without an answer.
                                if (++pedidos > 1) break;
                                c.GetStream().Write(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 2\r\n\r\n{}"), 0, 40);
                            }
                        }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
            try
            {
                UseChain(SignedChain("{\"versao\":2,\"rotas\":[" + Route("meia", ((IPEndPoint)meia.LocalEndpoint).Port) + "]}"), "meia");
                // The GET is answered on the first connection. The POST reuses that connection and
                // hits the close. It must surface as an IOException, and posts staying at 1 shows
                // it was not sent again on a new connection.
                Assert.Equal(200, Rede.Buscar(true, "GET", "/a", null, null).Head.Status);
                Assert.Throws<IOException>(() => Rede.Buscar(true, "POST", "/b", null, new byte[0]));
                Assert.Equal(1, posts);
            }
            finally { meia.Stop(); }
        }

        [Fact]
        public void A_route_list_with_a_bad_signature_is_refused()
        {
            string dir = SignedChain("{\"versao\":2,\"rotas\":[" + Route("forjada", 1) + "]}");
            // One extra byte breaks the signature, so the loaded list keeps none of the signed
            // file's routes.
            File.AppendAllText(Path.Combine(dir, "rotas.json"), " ");
            Rede.DataDir = dir;
            Rede.VerifySig = Attest.VerifySig;
            Rede.Carregar();
            Assert.DoesNotContain(Rede.Todas, delegate(Rota r) { return r.Id == "forjada"; });
        }

        [Fact]
        public void A_certificate_outside_the_pins_is_refused()
        {
            var h = new HttpClientHandler();
            // Pin installs the certificate callback. The test calls it directly with no request
            // and no chain.
            Attest.Pin(h);
            Func<string, SslPolicyErrors, bool> ok = delegate(string file, SslPolicyErrors err)
            {
                var cert = new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", file));
                return h.ServerCertificateCustomValidationCallback(null, cert, null, err);
            };
            // The pinned certificate passes even with chain errors, while another certificate
            // fails even when the OS reports no error.
            Assert.True(ok("pinned.cer", SslPolicyErrors.RemoteCertificateChainErrors));
            Assert.False(ok("other.cer", SslPolicyErrors.None));
        }
    }
}
