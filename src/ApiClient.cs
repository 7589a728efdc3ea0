/*
 * Talks to the game site over one HttpClient whose cookie container also carries the fm_lang
 * cookie. It covers sign-up, update checks, login with a server choice, opening a play session,
 * and heartbeat and logout calls. The constructor picks the handler: a RotaHandler when Rede.On,
 * otherwise a pinned HttpClientHandler that does not follow redirects. ApplyLang must run once
 * that container is known. Send is the common path for most calls: it encodes the form, maps
 * timeouts, HTTP errors and bad JSON to ApiException, and parses an ApiReply. LoginStep is shared
 * by LoginAndPlay and LoginOnly and leaves the picked server in _chosen, which each caller copies
 * right after it returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace BelbeFen
{
    public sealed class ApiClient : IDisposable
    {
        /// <summary>
        /// Sent as the "build" field in the Hello, Play, Beat and Bye calls.
        /// </summary>
        public const string Build = "5";
        /// <summary>
        /// Formatted into the update query and, with any '-' turned into '.', into the User-Agent
        /// header.
        /// </summary>
        public const string Version = "3.3.9";
        // Prefixo/canal do instalador desta versao.
        public const string UpdateVersion = "3.3.9";
        /// <summary>
        /// Replaces "channel=nativo" in the update query string built by CheckUpdate.
        /// </summary>
        public const string UpdateChannel = "html5";
        /// <summary>
        /// ParseUpdate accepts a download only when its file name starts with this prefix, compared
        /// case-insensitively.
        /// </summary>
        public const string UpdateFilePrefix = "NorroDor_HTML5_Update_";
        /// <summary>
        /// One client serves every call, so cookies set by one response go out with the next.
        /// </summary>
        private readonly HttpClient _http;
        /// <summary>
        /// The same container the handler uses; ApplyLang writes the fm_lang cookie into it.
        /// </summary>
        private readonly CookieContainer _cookies;
        /// <summary>
        /// Server id picked by the last LoginStep, or 0 for none; it is reset at the start of every
        /// LoginStep, so callers copy it right after the await.
        /// </summary>
        private long _chosen;

        /// <summary>
        /// WinINet import used to set the fm_lang cookie in the system cookie store as well as in
        /// the HttpClient container.
        /// </summary>
        [DllImport("wininet.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool InternetSetCookieW(string url, string name, string data);

        /// <summary>
        /// Writes L.Code as fm_lang into the client's container, into Rede.Lang and into the
        /// WinINet store, for the site origin and, when LocalProxy.Current is set, for its origin
        /// too. Each step swallows its own exception, so one failing store does not stop the
        /// others.
        /// </summary>
        public void ApplyLang()
        {
            try { _cookies.Add(Site, new Cookie("fm_lang", L.Code, "/")); } catch (Exception) { }
            Rede.Lang = L.Code;
            try { InternetSetCookieW(Site.GetLeftPart(UriPartial.Authority) + "/", "fm_lang", L.Code + "; Path=/; Max-Age=31536000"); } catch (Exception) { }
            try { if (LocalProxy.Current != null) InternetSetCookieW(LocalProxy.Current.Origin + "/", "fm_lang", L.Code + "; Path=/; Max-Age=31536000"); } catch (Exception) { }
        }
        public Uri Site { get; private set; }

        public ApiClient(string site = null)
        {
            // A null or empty site falls back to Sh.S("Base").
            if (string.IsNullOrEmpty(site)) site = Sh.S("Base");
            Site = new Uri(site.EndsWith("/") ? site : site + "/");
            // OR-ing adds TLS 1.2 and keeps any protocols already enabled; the setting is
            // process-wide.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            if (Rede.On)
            {
                // Routed mode reuses the handler's own cookie container and gets the longer 90 s
                // timeout.
                var ph = new RotaHandler(Sh.S("Register"));
                _cookies = ph.Cookies;
                // Must follow the _cookies assignment, since ApplyLang adds to that container.
                ApplyLang();
                _http = new HttpClient(ph) { Timeout = TimeSpan.FromSeconds(90) };
            }
            else
            {
                // Direct mode does not follow redirects, so Send sees a 3xx reply as a non-success
                // status and throws ApiException. The handler unpacks gzip and deflate bodies.
                var h = new HttpClientHandler
                {
                    CookieContainer = new CookieContainer(),
                    UseCookies = true,
                    AllowAutoRedirect = false,
                    AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
                };
                // certificate pinning
                Attest.Pin(h);
                _cookies = h.CookieContainer;
                ApplyLang();
                // A 20 s timeout surfaces as TaskCanceledException, which Send turns into
                // ApiException.
                _http = new HttpClient(h) { Timeout = TimeSpan.FromSeconds(20) };
            }
            // With Version "3.3.9" this yields "BelbeFen/3.3.9 (Windows; FlashActiveX)".
            _http.DefaultRequestHeaders.UserAgent.ParseAdd("BelbeFen/" + Version.Replace("-", ".") + " (Windows; FlashActiveX)");
            _http.DefaultRequestHeaders.Accept.ParseAdd("application/json");
        }

        /// <summary>
        /// Deserializes the body as UTF-8 JSON into ApiReply; a malformed body throws, and Send
        /// converts that.
        /// </summary>
        static ApiReply Parse(string json)
        {
            var serializer = new DataContractJsonSerializer(typeof(ApiReply));
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                return (ApiReply)serializer.ReadObject(ms);
        }

        /// <summary>
        /// Network, HTTP and parse failures reach callers only as ApiException, and callers must
        /// still check the reply's Ok themselves.
        /// </summary>
        async Task<ApiReply> Send(HttpMethod method, string path, IDictionary<string, string> form, CancellationToken ct)
        {
            HttpRequestMessage req;
            if (method == HttpMethod.Get)
            {
                // GET: campos na query-string
                var qs = new StringBuilder();
                // Keys and values are percent-escaped, e.g. {a=1, b="x y"} gives "?a=1&b=x%20y";
                // an empty form adds nothing, so the path is used as is.
                foreach (var kv in form)
                    qs.Append(qs.Length == 0 ? "?" : "&").Append(Uri.EscapeDataString(kv.Key)).Append('=').Append(Uri.EscapeDataString(kv.Value));
                req = new HttpRequestMessage(HttpMethod.Get, new Uri(Site, path + qs));
            }
            else
            {
                // Any method other than GET is sent as POST with a form-url-encoded body.
                req = new HttpRequestMessage(HttpMethod.Post, new Uri(Site, path))
                { Content = new FormUrlEncodedContent(form) };
            }
            using (req)
            {
                HttpResponseMessage resp;
                // HttpClient reports both its own timeout and cancellation through ct as
                // TaskCanceledException, so both get the "no response" message.
                try { resp = await _http.SendAsync(req, ct).ConfigureAwait(false); }
                catch (TaskCanceledException) { throw new ApiException(L.T("O servidor não respondeu. Verifique sua internet e tente de novo.")); }
                catch (HttpRequestException) { throw new ApiException(L.T("Não foi possível conectar ao servidor NorroDor.")); }
                using (resp)
                {
                    // The body is read before the status checks but is only parsed on success.
                    string json = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
                    // 429 is tested before the general success check so rate limiting gets its own
                    // message.
                    if ((int)resp.StatusCode == 429)
                        throw new ApiException(L.T("Muitas tentativas. Aguarde um minuto."));
                    if (!resp.IsSuccessStatusCode)
                        throw new ApiException(L.F("Servidor indisponível (HTTP {0}). Tente mais tarde.", (int)resp.StatusCode));
                    // Any deserialization failure, e.g. an HTML page served with status 200,
                    // becomes the "invalid response" error.
                    try { return Parse(json); }
                    catch (Exception) { throw new ApiException(L.T("Resposta inválida do servidor.")); }
                }
            }
        }

        /// <summary>
        /// Posts the sign-up form with username and email trimmed, null fields sent as empty
        /// strings, and terms always "1".
        /// </summary>
        public async Task<string> Register(string username, string password, string password2, string email, CancellationToken ct = default)
        {
            var r = await Send(HttpMethod.Post, Sh.S("Register"), new Dictionary<string, string> {
                { "username", (username ?? "").Trim() }, { "password", password ?? "" },
                { "password2", password2 ?? "" }, { "email", (email ?? "").Trim() }, { "terms", "1" }
            }, ct).ConfigureAwait(false);
            // Field is copied from the reply onto the exception so the caller can point at the
            // rejected input.
            if (!r.Ok) throw new ApiException(L.Server(string.IsNullOrEmpty(r.Error) ? "Não foi possível criar a conta." : r.Error)) { Field = r.Field };
            // The name the server returned wins over the trimmed input.
            return string.IsNullOrEmpty(r.Username) ? username.Trim() : r.Username;
        }

        /// <summary>
        /// This call uses _http.GetAsync directly instead of Send, so connection failures and
        /// timeouts propagate as HttpRequestException or TaskCanceledException, not ApiException.
        /// </summary>
        public async Task<UpdateInfo> CheckUpdate(CancellationToken ct = default)
        {
            // canal HTML5: reescreve o parametro channel da consulta de atualizacao.
            var uri = new Uri(Site, string.Format(Sh.S("Upgrade"), Version)
                                    .Replace("channel=nativo", "channel=" + UpdateChannel));
            string body;
            using (var resp = await _http.GetAsync(uri, ct).ConfigureAwait(false))
            {
                if (!resp.IsSuccessStatusCode) throw new ApiException(L.T("Erro de conexão, tente mais tarde"));
                body = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
            return ParseUpdate(body, Site);
        }

        /// <summary>
        /// Returns an UpdateInfo with Available false unless every check below passes; a reply that
        /// offers nothing does not throw.
        /// </summary>
        public static UpdateInfo ParseUpdate(string body, Uri site)
        {
            var result = new UpdateInfo();
            // A cheap ordinal pre-check before running the regex.
            if (body.IndexOf("\"status\"", StringComparison.Ordinal) < 0) return result;
            // Only a status written as the JSON string "0" counts; a numeric 0 does not match.
            if (!Regex.IsMatch(body, "\"status\"\\s*:\\s*\"0\"")) return result;
            int keyPos = body.IndexOf("\"message\"", StringComparison.Ordinal);
            // The message object is cut out by hand, from the first '{' after the "message" key to
            // the first '}' after that, so only a flat object without nested braces is read whole.
            int start = keyPos < 0 ? -1 : body.IndexOf('{', keyPos);
            int end = start < 0 ? -1 : body.IndexOf('}', start);
            if (start < 0 || end < 0) return result;

            var serializer = new DataContractJsonSerializer(typeof(UpdateMessage));
            UpdateMessage m;
            // Only that slice is deserialized, so the rest of the body need not fit any contract.
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(body.Substring(start, end - start + 1))))
                m = (UpdateMessage)serializer.ReadObject(ms);
            Uri url;
            // The download must be an absolute https URL on the same host as site, compared
            // case-insensitively; anything else counts as no update.
            if (m == null || string.IsNullOrEmpty(m.Version) || !Uri.TryCreate(m.DownloadUrl ?? "", UriKind.Absolute, out url)
                || url.Scheme != Uri.UriSchemeHttps || !string.Equals(url.Host, site.Host, StringComparison.OrdinalIgnoreCase))
                return result;
            // Atualiza so no canal HTML5: oferta de outro canal e ignorada.
            string fn = url.Segments.Length > 0 ? url.Segments[url.Segments.Length - 1] : "";
            // The last path segment must look like "NorroDor_HTML5_Update_3.4.0.exe", with prefix
            // and extension compared case-insensitively.
            if (!fn.StartsWith(UpdateFilePrefix, StringComparison.OrdinalIgnoreCase) || !fn.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                // The rejected file name and version are logged so a skipped offer stays visible.
                Log.Write("update: oferta ignorada, não é do canal html5 (" + fn + " " + m.Version + ")");
                return result;
            }

            result.Available = true;
            result.Version = m.Version;
            // The URL is stored in its normalized absolute form.
            result.DownloadUrl = url.AbsoluteUri;
            result.Required = m.Required;
            return result;
        }

        // expoe o HttpClient dono do CookieContainer, p/ downloads autenticados
        public HttpClient Http { get { return _http; } }

        /// <summary>Login + play: monta tudo para abrir o SWF, inclusive o servidor certo.</summary>
        /// <param name="chooser">pergunta o servidor quando for preciso escolher.</param>
        /// <param name="fixedServer">servidor salvo para esta conta.</param>
        public async Task<GameSession> LoginAndPlay(string username, string password, CancellationToken ct = default,
            Func<List<ServerInfo>, long, Task<long>> chooser = null, long fixedServer = 0)
        {
            // Trimming here means LoginStep's length checks see the trimmed name.
            username = (username ?? "").Trim();
            // With wantTicket true the login must return a Ticket, which is sent as the Play
            // "token".
            var login = await LoginStep(username, password, ct, chooser, fixedServer, true).ConfigureAwait(false);
            // Copied at once because any later LoginStep on this client overwrites _chosen.
            long chosen = _chosen;
            // Hello is a GET whose reply must carry a Challenge, which goes back with the ticket
            // in the Play call.
            var challenge = await Send(HttpMethod.Get, Sh.S("Hello"), LangExt.WithLang(new Dictionary<string, string>
            {
                { "build", Build }
            }), ct).ConfigureAwait(false);
            if (!challenge.Ok || string.IsNullOrEmpty(challenge.Challenge)) throw new ApiException(L.Server(string.IsNullOrEmpty(challenge.Error) ? "Não foi possível entrar." : challenge.Error));

            var playForm = new Dictionary<string, string>
            {
                { "build", Build }, { "challenge", challenge.Challenge }, { "token", login.Ticket }
            };
            // The servidor field is sent only when a server was picked; otherwise it is left out.
            if (chosen > 0) playForm["servidor"] = chosen.ToString();
            var play = await Send(HttpMethod.Post, Sh.S("Play"), LangExt.WithLang(playForm), ct).ConfigureAwait(false);
            // A usable session needs both FlashVars and Csid; missing either is a failure even
            // when Ok is true.
            if (!play.Ok || string.IsNullOrEmpty(play.FlashVars) || string.IsNullOrEmpty(play.Csid))
                throw new ApiException(L.Server(string.IsNullOrEmpty(play.Error) ? "Não foi possível abrir o jogo." : play.Error));

            Uri movie;
            // The movie URL is kept only if it is absolute https on the site host or on a TLS
            // route host. Otherwise the site's own Loading.swf is used, under "tr/" when L.Tr is
            // set.
            if (string.IsNullOrEmpty(play.Movie) || !Uri.TryCreate(play.Movie, UriKind.Absolute, out movie)
                || movie.Scheme != Uri.UriSchemeHttps || (!string.Equals(movie.Host, Site.Host, StringComparison.OrdinalIgnoreCase) && !RouteHost(movie.Host)))
                movie = new Uri(Site, L.Tr ? "tr/Loading.swf" : "Loading.swf");
            // The server named by the Play reply wins over the locally chosen one.
            long server = play.Server > 0 ? play.Server : chosen;
            // Online stays -1 when no matching server entry is found.
            long online = -1; string label = "", character = "";
            if (login.Servers != null && login.Servers.Count > 0)
            {
                // With no server known, login.Server picks the entry; a single-entry list matches
                // whatever its id.
                long want = server > 0 ? server : login.Server;
                foreach (var info in login.Servers)
                    if (info != null && (info.Id == want || login.Servers.Count == 1))
                    { online = info.Online; label = info.Label ?? ""; character = info.Character ?? ""; break; }
            }
            return new GameSession
            {
                Online = online, ServerLabel = label, Character = character,
                Username = string.IsNullOrEmpty(login.Username) ? username : login.Username,
                Csid = play.Csid, Movie = movie.AbsoluteUri,
                BaseUrl = new Uri(movie, "./").AbsoluteUri, // dir do movie
                FlashVars = play.FlashVars, Password = password, Server = server
            };
        }

        // login + escolha de servidor (compartilhado por LoginAndPlay e LoginOnly). Preenche _chosen.
        // preferred = lembrado deste PC. forceAsk = "Trocar conta".
        async Task<ApiReply> LoginStep(string username, string password, CancellationToken ct,
            Func<List<ServerInfo>, long, Task<long>> chooser, long fixedServer, bool wantTicket,
            long preferred = 0, bool forceAsk = false)
        {
            // Reset first so a failed login leaves no stale choice from an earlier call.
            _chosen = 0;
            if (username.Length == 0 || string.IsNullOrEmpty(password)) throw new ApiException(L.T("Digite usuário e senha."));
            // A 33-character name or a 65-character password fails here without any request.
            if (username.Length > 32 || password.Length > 64) throw new ApiException(L.T("Usuário ou senha inválidos."));
            // valida o servidor antes do login
            if (!await Attest.Verify(_http, Site, ct).ConfigureAwait(false)) throw new ApiException(L.T("Não foi possível validar o servidor NorroDor."));
            // Credentials are posted only after Attest.Verify has succeeded.
            var login = await Send(HttpMethod.Post, Sh.S("Login"), LangExt.WithLang(new Dictionary<string, string>
            {
                { "username", username }, { "password", password }, { "client", "android" }
            }), ct).ConfigureAwait(false);
            // With wantTicket false, as LoginOnly passes, a missing Ticket is accepted.
            if (!login.Ok || (wantTicket && string.IsNullOrEmpty(login.Ticket))) throw new ApiException(L.Server(string.IsNullOrEmpty(login.Error) ? "Usuário ou senha inválidos." : login.Error));
            long chosen = 0;
            var servers = login.Servers;
            // Null entries are removed from login.Servers itself, so both the chooser and the
            // callers' later scans get the cleaned list.
            if (servers != null) servers.RemoveAll(delegate(ServerInfo x) { return x == null; });
            long serverConta = 0;
            int n = servers == null ? 0 : servers.Count;
            // True only when an entry with that id is in the list and its CanPlay is set.
            Func<long, bool> porId = delegate(long id)
            {
                if (servers == null) return false;
                ServerInfo info = servers.Find(delegate (ServerInfo x) { return x.Id == id; });
                return info != null && info.CanPlay;
            };
            // Logged only when there is a real choice, i.e. more than one server.
            if (n > 1) Log.Write("servidores: " + n + " na lista (" + string.Join(", ", servers.ConvertAll(delegate(ServerInfo x) { return (x.Label ?? ("S" + x.Id)) + "=" + (x.State ?? "?"); })) + "), central marca S" + login.Server + (fixedServer > 0 ? ", conta S" + fixedServer : "") + (preferred > 0 ? ", lembrado S" + preferred : "") + (forceAsk ? ", trocar" : ""));
            // DecideServer fills chosen and serverConta; a true result means the user must be
            // asked, so chooser is awaited with the list and serverConta.
            if (Html5Script.DecideServer(n, porId, login.Server, fixedServer, preferred, forceAsk,
                                         chooser != null, out chosen, out serverConta))
            {
                chosen = await chooser(servers, serverConta).ConfigureAwait(false);
                // A result of 0 or less, such as a dismissed prompt, aborts the login.
                if (chosen <= 0) throw new ApiException(L.T("Escolha um servidor para entrar."));
                Log.Write("servidores: escolhido S" + chosen);
            }
            // Set only after both the login and the choice have succeeded.
            _chosen = chosen;
            return login;
        }

        /// <summary>So o login, sem abrir o SWF (cliente HTML5).</summary>
        public async Task<GameSession> LoginOnly(string username, string password, CancellationToken ct = default,
            Func<List<ServerInfo>, long, Task<long>> chooser = null, long fixedServer = 0, long preferred = 0, bool forceAsk = false)
        {
            username = (username ?? "").Trim();
            // Same login and choice as LoginAndPlay, but no ticket is required and no Hello or
            // Play call follows; the session comes from the login reply alone.
            var login = await LoginStep(username, password, ct, chooser, fixedServer, false, preferred, forceAsk).ConfigureAwait(false);
            long chosen = _chosen;
            long online = -1; string label = "", character = "";
            if (login.Servers != null && login.Servers.Count > 0)
            {
                // Uses the chosen server, else login.Server; when nothing was chosen, the matched
                // entry's Id is adopted, so a one-server list yields that server.
                long want = chosen > 0 ? chosen : login.Server;
                foreach (var info in login.Servers)
                    if (info != null && (info.Id == want || login.Servers.Count == 1))
                    {
                        online = info.Online; label = info.Label ?? ""; character = info.Character ?? "";
                        if (chosen <= 0) chosen = info.Id;
                        break;
                    }
            }
            // Html5 is set and every Flash-only field is an empty string.
            return new GameSession
            {
                Html5 = true, Online = online, ServerLabel = label, Character = character,
                Username = string.IsNullOrEmpty(login.Username) ? username : login.Username,
                Csid = "", Movie = "", BaseUrl = "", FlashVars = "",
                Password = password, Server = chosen
            };
        }

        // host eh uma rota TLS da rede
        static bool RouteHost(string host)
        {
            // Route hosts count only while Rede.On, and a match needs a TLS route with the same
            // host, compared case-insensitively.
            if (!Rede.On) return false;
            foreach (var r in Rede.Todas)
                if (r.Tls && string.Equals(r.Host, host, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>Heartbeat da sessao. true se aceito.</summary>
        public async Task<bool> Beat(string csid, CancellationToken ct = default)
        {
            try
            {
                // Any ApiException, including timeouts and cancellation that Send converts, comes
                // back as false instead of being thrown.
                var r = await Send(HttpMethod.Post, Sh.S("Beat"), new Dictionary<string, string> { { "build", Build }, { "csid", csid } }, ct).ConfigureAwait(false);
                return r.Ok;
            }
            catch (ApiException) { return false; }
        }

        /// <summary>Encerra a sessao. true se aceito.</summary>
        public async Task<bool> Bye(string csid, CancellationToken ct = default)
        {
            try
            {
                // Same contract as Beat: false on a refused reply or on any ApiException.
                var r = await Send(HttpMethod.Post, Sh.S("Bye"), new Dictionary<string, string> { { "build", Build }, { "csid", csid } }, ct).ConfigureAwait(false);
                return r.Ok;
            }
            catch (ApiException) { return false; }
        }

        public void Dispose() { _http.Dispose(); }
    }
}
