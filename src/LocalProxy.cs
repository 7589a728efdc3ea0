/*
 * Runs a loopback HTTP proxy between the launcher and the public site. Start binds the first free
 * reserved port and starts AcceptLoop, which gives each connection its own Serve thread. Serve
 * parses each request, checks the Host header and calls Handle. Handle tries the routes in
 * Rede.Ordem order and moves on after connection errors or statuses that Rede.FalhaDeRota flags.
 * Text replies are buffered, decoded and passed through Rewrite so public URLs point at the local
 * origin; binary replies stream through and, if cut off, Resume continues them with Range
 * requests. HostsChanged builds the shared rewrite regexes and must run before Rewrite; Start does
 * this.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace BelbeFen
{
    // Proxy HTTP local por onde passa tudo que o launcher busca. E ele quem
    // troca o endereco publico pela origem local e refaz cada pedido nas
    // rotas conhecidas, na ordem atual.
    //
    // Se o resultado nao serve (erro de conexao ou status de falha de rota)
    // o proprio proxy tenta o mesmo pedido na proxima rota e o navegador nem
    // percebe.
    //
    // Um download que cai no meio so continua em outra rota com Range depois
    // que ela responde 206 com Content-Range confirmando a exata posicao do
    // arquivo e que a resposta nao esta comprimida.
    public sealed class LocalProxy : IDisposable
    {
        /// <summary>
        /// Set by Start only when a port is bound; it is left unchanged when every reserved port is
        /// busy.
        /// </summary>
        public static LocalProxy Current;

        private readonly TcpListener _listener;
        /// <summary>
        /// Read by the accept thread and every connection thread without a lock; volatile makes the
        /// flag that Dispose sets visible to all of them.
        /// </summary>
        private volatile bool _stop;
        public readonly int Port;

        /// <summary>
        /// Status page counters, updated with Interlocked from many connection threads and read
        /// with Interlocked.Read, so the 64-bit values are never torn.
        /// </summary>
        private long _reqs;
        private long _bytes;
        private long _fails;

        private LocalProxy(TcpListener l, int port) { _listener = l; Port = port; }

        /// <summary>
        /// Always the numeric loopback form. MapBack also accepts the localhost spelling, and Serve
        /// accepts both as Host.
        /// </summary>
        public string Origin { get { return "http://127.0.0.1:" + Port; } }

        // Primeira porta livre entre as 10 da reserva: se uma estiver ocupada,
        // tenta a proxima.
        public static readonly int[] Ports = { 47231, 47232, 47233, 47234, 47235, 47236, 47237, 47238, 47239, 47240 };

        /// <summary>
        /// Extensions that IsTextPath treats as text, so Handle asks for gzip on them; case is
        /// ignored when matching.
        /// </summary>
        private static readonly HashSet<string> TextExt = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".xml", ".json", ".txt", ".htm", ".html", ".php", ".js", ".css", ".csv", ".ini", ".cfg", ".lang"
        };

        // Cabecalhos do alvo que nao passam para o navegador.
        private static readonly HashSet<string> RespSkip = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Connection", "Keep-Alive", "Transfer-Encoding", "Content-Length", "Strict-Transport-Security",
            "Alt-Svc", "NEL", "Report-To", "Server-Timing", "Proxy-Connection"
        };

        /// <summary>
        /// Tries each reserved port in order, and a SocketException from a busy port moves on to
        /// the next. The listener binds only to loopback, with a backlog of 64. Returns null after
        /// logging the range when all ten ports fail.
        /// </summary>
        public static LocalProxy Start()
        {
            foreach (int p in Ports) {
                try {
                    TcpListener l = new TcpListener(IPAddress.Loopback, p);
                    l.Start(64);
                    LocalProxy lp = new LocalProxy(l, p);
                    // Must run before the accept thread starts, because Rewrite uses _rxPlain,
                    // _rxJson and _rxEnc without a null check.
                    lp.HostsChanged();
                    // A background thread, so it does not keep the process alive on exit.
                    new Thread(lp.AcceptLoop) { IsBackground = true, Name = "fm-proxy" }.Start();
                    Current = lp;
                    Rede.Log("proxy local " + lp.Origin + " pronto");
                    return lp;
                }
                catch (SocketException) { /* esta porta esta ocupada - tenta a proxima */ }
            }
            Rede.Log("proxy local: nenhuma porta livre em " + Ports[0] + "-" + Ports[Ports.Length - 1]);
            return null;
        }

        // Expressoes de reescrita. Reconstruidas quando a lista de rotas muda.
        private Regex _rxPlain, _rxJson, _rxEnc, _rxSock;

        /// <summary>
        /// Rebuilds the rewrite regexes from the site host, its www form and every route host,
        /// dropping duplicates. Call it again whenever the route list or the socket hosts change.
        /// </summary>
        public void HostsChanged()
        {
            List<string> hosts = new List<string>();
            hosts.Add(Rede.SiteHost);
            hosts.Add("www." + Rede.SiteHost);
            foreach (Rota r in Rede.Todas) if (!hosts.Contains(r.Host)) hosts.Add(r.Host);
            // Each host is regex-escaped before the alternation is joined, so a host such as x.y
            // becomes x\.y and its dot matches only a literal dot.
            string alt = string.Join("|", hosts.ConvertAll(Regex.Escape).ToArray());

            // Tres variantes: URL simples, escapada em JSON e codificada em URL,
            // todas com porta opcional.
            _rxPlain = new Regex("https?://(?:" + alt + ")(?::\\d{1,5})?(?=[/\"'?#<>\\s&\\\\)]|$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            // JSON-escaped variant, where each slash is written as backslash-slash. For example,
            // https:\/\/host:8443\/p has its scheme, host and port replaced by an origin escaped
            // the same way, so the JSON string stays valid.
            _rxJson = new Regex("https?:\\\\/\\\\/(?:" + alt + ")(?::\\d{1,5})?(?=\\\\/|[\"'?#<>\\s&)]|$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            // Percent-encoded variant for URLs inside query strings or form bodies. The
            // replacement is Origin passed through Uri.EscapeDataString, so the result stays
            // encoded.
            _rxEnc = new Regex("https?%3A%2F%2F(?:" + alt + ")(?:%3A\\d{1,5})?(?=%2F|[\"'&?#\\s]|$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

            // Host de socket - nome avulso, so casa numa fronteira de dominio
            // para nao mexer em nomes maiores que o contenham.
            Dictionary<string, string> sk = Rede.SocketHosts;
            // Null when there are no socket hosts, and Rewrite then skips that step. The
            // lookbehind rejects a match preceded by a letter, digit, dot or hyphen. The lookahead
            // rejects one followed by a letter, digit, hyphen, or a dot that starts another label.
            // As a result, a listed name inside a longer name is left alone, while a name ending a
            // sentence with a period still matches.
            _rxSock = sk.Count == 0 ? null : new Regex("(?<![A-Za-z0-9.\\-])(?:" + string.Join("|", new List<string>(sk.Keys).ConvertAll(Regex.Escape).ToArray()) + ")(?![A-Za-z0-9\\-]|\\.[A-Za-z0-9])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        // O jogo conecta no primeiro IP que o resolvedor devolve. Sem resposta,
        // cai no IP da reserva e, so entao, no nome do host.
        private string SockIp(string host)
        {
            string[] got = Rede.Resolver(host);
            if (got.Length > 0) return got[0];
            string fb;
            // With no resolver answer, this uses the reserve IP from SocketHosts if it is present
            // and non-empty, and otherwise the host name itself, so Rewrite always has something
            // to substitute.
            return Rede.SocketHosts.TryGetValue(host, out fb) && !string.IsNullOrEmpty(fb) ? fb : host;
        }

        // ================================================== reescrita de links

        // Troca o dominio publico pela origem local, sem tocar no restante da URL.
        public string Rewrite(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            // The plain pattern needs a delimiter or the end of text right after the host or port,
            // so a longer name that merely starts with a known host is not replaced; the path
            // after the host is kept.
            s = _rxPlain.Replace(s, Origin);
            s = _rxJson.Replace(s, Origin.Replace("/", "\\/"));
            s = _rxEnc.Replace(s, Uri.EscapeDataString(Origin));
            // Socket host names become an IP, not the local origin. Each match calls SockIp, which
            // queries the resolver again for every occurrence.
            if (_rxSock != null) s = _rxSock.Replace(s, m => SockIp(m.Value));
            return s;
        }

        // O caminho inverso: Referer/Origin que o navegador manda apontam para
        // a origem local. Devolve para o dominio publico antes de mandar.
        public string MapBack(string s)
        {
            if (string.IsNullOrEmpty(s)) return s;
            return s.Replace(Origin, "https://" + Rede.SiteHost)
                    .Replace("http://localhost:" + Port, "https://" + Rede.SiteHost);
        }

        // ================================================== loop de aceite

        private void AcceptLoop()
        {
            // Accept errors after Dispose end the loop. Other errors wait 100 ms and retry, so a
            // repeating failure does not spin the CPU.
            while (!_stop) {
                TcpClient c;
                try { c = _listener.AcceptTcpClient(); }
                catch (Exception) { if (_stop) break; Thread.Sleep(100); continue; }
                // One background thread per connection. The lambda captures this iteration's
                // client, and Serve disposes it.
                new Thread(() => Serve(c)) { IsBackground = true, Name = "fm-proxy-c" }.Start();
            }
        }

        /// <summary>
        /// Decides from the URL alone, before any response exists, whether to ask for gzip. The
        /// query is cut off first. If the last dot is not after the last slash, as in /api/ or
        /// /d.v2/file, there is no extension and the path counts as text; otherwise /a/b.JSON
        /// matches .json.
        /// </summary>
        private static bool IsTextPath(string path)
        {
            int q = path.IndexOf('?'); if (q >= 0) path = path.Substring(0, q);
            int slash = path.LastIndexOf('/'), dot = path.LastIndexOf('.');
            if (dot <= slash) return true; // diretorio - pode devolver html/json
            return TextExt.Contains(path.Substring(dot));
        }

        // XML/JSON/JS/texto passam pela regravacao de links; o resto e binario.
        private static bool IsTextType(string ct)
        {
            // An empty or missing Content-Type counts as binary, so such bodies are never
            // rewritten.
            if (string.IsNullOrEmpty(ct)) return false;
            ct = ct.ToLowerInvariant();
            // Substring checks on the lowered type, so application/xhtml+xml, application/json;
            // charset=utf-8 and text/javascript all qualify.
            return ct.StartsWith("text/") || ct.Contains("xml") || ct.Contains("json")
                || ct.Contains("javascript") || ct.Contains("x-www-form-urlencoded");
        }

        /// <summary>
        /// Returns the first header whose name matches, ignoring case, or null when there is none.
        /// </summary>
        private static string GetHeader(List<KeyValuePair<string, string>> hs, string name)
        {
            foreach (KeyValuePair<string, string> kv in hs)
                if (string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase)) return kv.Value;
            return null;
        }

        // ================================================== servindo o navegador

        private void Serve(TcpClient client)
        {
            // The using block closes the client however the loop ends, including returns from
            // inside it.
            using (client) {
                client.NoDelay = true;
                NetworkStream cs = client.GetStream();
                HttpConn inC = new HttpConn(client, cs);
                // 120-second read and write timeouts. An idle keep-alive client makes a read throw
                // an IOException, which ends Serve without a log entry.
                inC.SetTimeout(120000);
                try {
                    while (!_stop) {
                        // The request line is capped at 16384 characters, and anything longer
                        // throws. Null means the client closed; blank lines between requests are
                        // skipped.
                        string req = inC.ReadLine(16384);
                        if (req == null) return;
                        if (req.Length == 0) continue;

                        string[] parts = req.Split(' ');
                        // Anything other than method, target and version ends the connection
                        // without a reply.
                        if (parts.Length < 3) return;
                        string method = parts[0].ToUpperInvariant();
                        string target = parts[1];
                        string httpVer = parts[2];

                        List<KeyValuePair<string, string>> inHeaders = new List<KeyValuePair<string, string>>();
                        while (true) {
                            string h = inC.ReadLine(16384);
                            if (h == null) return;
                            if (h.Length == 0) break;
                            int k = h.IndexOf(':');
                            // Lines with no colon, or a colon in first position, are dropped; the
                            // name and value are trimmed.
                            if (k > 0) inHeaders.Add(new KeyValuePair<string, string>(h.Substring(0, k).Trim(), h.Substring(k + 1).Trim()));
                            // More than 100 headers ends the connection.
                            if (inHeaders.Count > 100) return;
                        }

                        // corpo do pedido (POST do launcher e dos pontos de API)
                        byte[] reqBody = null;
                        string cl = GetHeader(inHeaders, "Content-Length");
                        long bodyLen;
                        // Content-Length is checked before chunked encoding. A zero, negative or
                        // unparsable value yields no body from it.
                        if (cl != null && long.TryParse(cl, out bodyLen) && bodyLen > 0) {
                            // A body over 64 MiB closes the connection instead of being buffered.
                            if (bodyLen > 64L * 1024 * 1024) return;
                            reqBody = new byte[bodyLen];
                            int off = 0;
                            while (off < bodyLen) {
                                // Reads through HttpConn, so bytes already buffered while headers
                                // were read are consumed first. A zero read before the full length
                                // ends the connection.
                                int c = inC.Read(reqBody, off, (int)bodyLen - off);
                                if (c <= 0) return;
                                off += c;
                            }
                        }
                        else if ((GetHeader(inHeaders, "Transfer-Encoding") ?? "").IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0) {
                            MemoryStream ms = new MemoryStream();
                            long got = 0;
                            // reutiliza o leitor de chunked com um cabecalho montado aqui
                            RespHead fake = new RespHead { Status = 200, Chunked = true };
                            Rede.ReadBody(inC, fake, "POST", ms, ref got);
                            reqBody = ms.ToArray();
                        }

                        string connHdr = GetHeader(inHeaders, "Connection") ?? "";
                        // HTTP/1.1 stays open unless Connection contains close; older versions
                        // stay open only with an explicit keep-alive.
                        bool keepAlive = httpVer == "HTTP/1.1" ? connHdr.IndexOf("close", StringComparison.OrdinalIgnoreCase) < 0
                                                              : connHdr.IndexOf("keep-alive", StringComparison.OrdinalIgnoreCase) >= 0;

                        // so atende no proprio host local (DNS rebinding com
                        // outro nome nao chega ate a rede)
                        string host = (GetHeader(inHeaders, "Host") ?? "").ToLowerInvariant();
                        // Checked after the body is read. Any other Host, including one without
                        // this port, gets 403 and the connection closes.
                        if (host != "127.0.0.1:" + Port && host != "localhost:" + Port) {
                            Reply(cs, 403, "Forbidden", "text/plain", Encoding.ASCII.GetBytes("host"), false);
                            return;
                        }

                        // URI absoluta no primeiro pedido: vai do mesmo jeito
                        if (target.StartsWith("http://", StringComparison.OrdinalIgnoreCase)) {
                            // An absolute-form target is reduced to its path and query; its host
                            // is dropped, and the Host header was already checked.
                            Uri u = new Uri(target);
                            target = u.PathAndQuery;
                        }
                        // A target that is still not origin-form, such as an https absolute URI or
                        // *, gets 400 and the connection closes.
                        if (!target.StartsWith("/")) { Reply(cs, 400, "Bad Request", "text/plain", new byte[0], false); return; }

                        Interlocked.Increment(ref _reqs);

                        // Handle returns false when the client is gone or a streamed download
                        // failed after headers were sent; the connection then closes even with
                        // keep-alive.
                        bool ok = Handle(method, target, inHeaders, reqBody, cs, keepAlive);
                        if (!ok || !keepAlive) return;
                    }
                }
                catch (Exception x) {
                    // I/O and dispose errors are client disconnects and timeouts, so they are not
                    // logged.
                    if (!(x is IOException) && !(x is ObjectDisposedException)) Rede.Log("proxy: " + Rede.Msg(x));
                }
            }
        }

        // ================================================== repasse para as rotas

        private bool Handle(string method, string target, List<KeyValuePair<string, string>> hs, byte[] body, NetworkStream outS, bool keep)
        {
            // pagina de estado / troca manual de rota
            if (target == "/__rota" || target.StartsWith("/__rota?")) {
                // The i > 0 check only tests that usar= appears; everything after it up to the end
                // of the target is unescaped and passed to Rede.Usar.
                int i = target.IndexOf("usar=", StringComparison.Ordinal);
                if (i > 0) Rede.Usar(Uri.UnescapeDataString(target.Substring(i + 5)));
                // The page already shows any route change, because Status runs after Usar.
                Reply(outS, 200, "OK", "text/plain; charset=utf-8", Encoding.UTF8.GetBytes(Status()), keep);
                return true;
            }

            List<KeyValuePair<string, string>> up = new List<KeyValuePair<string, string>>();
            bool hasRange = false, hasLang = false;
            foreach (KeyValuePair<string, string> kv in hs) {
                // The browser's Accept-Encoding is dropped, and a new one is chosen below from the
                // path type.
                if (string.Equals(kv.Key, "Accept-Encoding", StringComparison.OrdinalIgnoreCase)) continue;
                string v = kv.Value;
                // Referer and Origin are mapped back, so the target sees its own public domain
                // rather than the loopback origin.
                if (string.Equals(kv.Key, "Referer", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(kv.Key, "Origin", StringComparison.OrdinalIgnoreCase)) v = MapBack(v);
                if (string.Equals(kv.Key, "Range", StringComparison.OrdinalIgnoreCase)) hasRange = true;
                // Only a Cookie header that already carries fm_lang stops one from being added.
                if (string.Equals(kv.Key, "Cookie", StringComparison.OrdinalIgnoreCase)
                    && v.IndexOf("fm_lang=", StringComparison.Ordinal) >= 0) hasLang = true;
                up.Add(new KeyValuePair<string, string>(kv.Key, v));
            }

            // idioma do launcher vai sempre no cookie
            if (!hasLang) {
                int ci = up.FindIndex(h => string.Equals(h.Key, "Cookie", StringComparison.OrdinalIgnoreCase));
                // Appends to the first Cookie header; with none, a new header carries only the
                // language.
                if (ci >= 0) up[ci] = new KeyValuePair<string, string>("Cookie", up[ci].Value + "; fm_lang=" + Rede.Lang);
                else up.Add(new KeyValuePair<string, string>("Cookie", "fm_lang=" + Rede.Lang));
            }

            // texto pode vir comprimido (e descomprimido aqui); binario vem cru
            bool text = IsTextPath(target);
            // Gzip is requested only for text paths, which are decoded anyway. Binary paths ask
            // for identity so they can stream byte for byte and be resumed by offset.
            up.Add(new KeyValuePair<string, string>("Accept-Encoding", text ? "gzip" : "identity"));
            // Only GET and HEAD may be retried once the request has already reached a route.
            bool idempotent = method == "GET" || method == "HEAD";

            // Each pass either returns, skips to the next route, or records the error in last and
            // moves on.
            List<Rota> order = Rede.Ordem(false);
            Exception last = null;
            for (int p = 0; p < order.Count; p++) {
                Rota rota = order[p];
                HttpConn conn = null;
                bool sent = false;
                try {
                    RespHead resp = Rede.Exchange(rota, method, target, up, body, out conn, out sent);
                    // A failure status moves on only while another route remains. The last route's
                    // response is passed through as is, even with a failure status.
                    if (Rede.FalhaDeRota(resp.Status) && p < order.Count - 1) {
                        // The body is left unread, so the connection is disposed rather than
                        // released for reuse.
                        conn.Dispose();
                        conn = null;
                        Rede.Falha(rota, "HTTP " + resp.Status + " em " + Rede.Short(target));
                        continue;
                    }

                    // Only text types with an unknown length or one under 8 MiB are rewritten;
                    // larger text streams through unchanged.
                    bool rewrite = IsTextType(resp.Get("Content-Type")) && (resp.Length < 0 || resp.Length < 8L * 1024 * 1024);
                    // Buffers whenever the body must change or its length is unknown (compressed,
                    // chunked or no Content-Length), because the reply's Content-Length is written
                    // before the body. For example, 5000 bytes of gzip text are read, decoded,
                    // rewritten and sent with the final length.
                    bool buffer = rewrite || !string.IsNullOrEmpty(resp.Get("Content-Encoding")) || resp.Length < 0 || resp.Chunked;

                    // Bodyless replies release the connection at once. HEAD keeps the target's
                    // length, while 204, 304 and 1xx replies get no Content-Length.
                    if (resp.NoBody(method)) {
                        Rede.Release(conn, resp);
                        conn = null;
                        WriteHead(outS, resp, method == "HEAD" ? resp.Length : -1, false, keep);
                        outS.Flush();
                        Rede.Sucesso(rota);
                        return true;
                    }

                    // corpo inteiro em memoria: descomprime e regrava os links
                    if (buffer) {
                        MemoryStream ms = new MemoryStream();
                        long read = 0;
                        // The whole body is read before any header is sent, so a failure here
                        // reaches the outer catch and the next route can still be tried.
                        Rede.ReadBody(conn, resp, method, ms, ref read);
                        Rede.Release(conn, resp);
                        conn = null;
                        byte[] data = Rede.Decode(resp, ms.ToArray());
                        if (rewrite) data = Encoding.UTF8.GetBytes(Rewrite(Encoding.UTF8.GetString(data)));
                        // With decoded set, the target's Content-Encoding is dropped and
                        // Content-Length is the size after decoding and rewriting.
                        WriteHead(outS, resp, data.Length, true, keep);
                        try {
                            outS.Write(data, 0, data.Length);
                            outS.Flush();
                        }
                        catch (Exception x) { throw new ClientGoneException(x); }
                        Interlocked.Add(ref _bytes, data.Length);
                        Rede.Sucesso(rota);
                        return true;
                    }

                    // binario com tamanho conhecido: passa direto
                    WriteHead(outS, resp, resp.Length, false, keep);
                    long got = 0;
                    try {
                        // got counts the bytes delivered to the client and becomes the resume
                        // offset if this read fails.
                        Rede.ReadBody(conn, resp, method, outS, ref got);
                        Rede.Release(conn, resp);
                        conn = null;
                        Interlocked.Add(ref _bytes, got);
                        Rede.Sucesso(rota);
                        return true;
                    }
                    catch (ClientGoneException) { throw; }
                    catch (Exception x) {
                        if (conn != null) { conn.Dispose(); conn = null; }
                        Rede.Falha(rota, "parou em " + got + "/" + resp.Length + " de " + Rede.Short(target) + ": " + Rede.Msg(x));
                        // o cabecalho ja foi: so resta continuar de onde parou
                        if (resp.Status == 200 && !hasRange && idempotent && Resume(order, p + 1, target, up, resp.Length, ref got, outS)) {
                            Interlocked.Add(ref _bytes, got);
                            return true;
                        }
                        Interlocked.Increment(ref _fails);
                        return false;
                    }
                }
                catch (ClientGoneException) {
                    if (conn != null) conn.Dispose();
                    return false;
                }
                catch (Exception x) {
                    if (conn != null) conn.Dispose();
                    last = x;
                    Rede.Falha(rota, Rede.Msg(x) + " em " + Rede.Short(target));
                    // pedido que muda estado e ja foi enviado nao se repete
                    if (!idempotent && sent) break;
                }
            }

            Interlocked.Increment(ref _fails);
            Rede.Log("SEM ROTA para " + Rede.Short(target) + ": " + Rede.Msg(last));
            Reply(outS, 502, "Bad Gateway", "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("Forja Garralia: nenhuma rota respondeu."), keep);
            // Returns true, so a keep-alive connection stays open after the 502.
            return true;
        }

        // Continua um download interrompido nas rotas seguintes, pedindo o
        // restante com Range.
        private bool Resume(List<Rota> order, int from, string target, List<KeyValuePair<string, string>> up, long total, ref long got, Stream outS)
        {
            // Starts at the route after the failed one and wraps around, so each route is tried at
            // most once and the failed one comes last. With 3 routes and a break on route 0, the
            // order is 1, 2, 0. Stops early once got reaches total.
            for (int a = 0; a < order.Count && got < total; a++) {
                Rota rota = order[(from + a) % order.Count];
                HttpConn conn = null;
                try {
                    List<KeyValuePair<string, string>> hs = new List<KeyValuePair<string, string>>(up);
                    // Validators are removed so the target cannot answer 304 instead of the
                    // remaining bytes.
                    hs.RemoveAll(kv => string.Equals(kv.Key, "If-None-Match", StringComparison.OrdinalIgnoreCase)
                                    || string.Equals(kv.Key, "If-Modified-Since", StringComparison.OrdinalIgnoreCase));
                    // An open-ended range from the current offset, for example bytes=1048576-
                    // after 1 MiB was sent.
                    hs.Add(new KeyValuePair<string, string>("Range", "bytes=" + got + "-"));
                    bool sent;
                    RespHead resp = Rede.Exchange(rota, "GET", target, hs, null, out conn, out sent);
                    string cr = resp.Get("Content-Range") ?? "";
                    // Accepted only if the target confirms the exact start, the same total and no
                    // content encoding. For example, with got 1000 and total 5000, Content-Range
                    // must start with bytes 1000- and end with /5000. Anything else would splice
                    // the wrong bytes into a stream the client already has.
                    if (resp.Status != 206 || !cr.StartsWith("bytes " + got + "-") || !cr.EndsWith("/" + total)
                        || !string.IsNullOrEmpty(resp.Get("Content-Encoding"))) {
                        conn.Dispose();
                        conn = null;
                        Rede.Log("continuar " + Rede.Short(target) + " na rota " + rota.Id + ": HTTP " + resp.Status + " " + cr);
                        continue;
                    }
                    // Appends straight to the client stream and advances got. If this fails part
                    // way, the next route resumes from the new offset.
                    Rede.ReadBody(conn, resp, "GET", outS, ref got);
                    Rede.Release(conn, resp);
                    conn = null;
                    Rede.Log("arquivo continuado na rota " + rota.Id + ": " + Rede.Short(target));
                    Rede.Sucesso(rota);
                    return true;
                }
                catch (ClientGoneException) {
                    if (conn != null) conn.Dispose();
                    // A client that has left ends resuming at once.
                    return false;
                }
                catch (Exception x) {
                    if (conn != null) conn.Dispose();
                    Rede.Falha(rota, "continuar: " + Rede.Msg(x));
                }
            }
            return false;
        }

        // ================================================== pagina de estado

        public string Status()
        {
            // Plain-text page served at /__rota. It reads shared state without a lock, except the
            // counters, which use Interlocked.Read.
            StringBuilder b = new StringBuilder();
            b.Append("Forja Garralia - rede do launcher\n");
            b.Append("proxy ").Append(Origin)
             .Append("  pedidos ").Append(Interlocked.Read(ref _reqs))
             .Append("  bytes ").Append(Interlocked.Read(ref _bytes))
             .Append("  falhas ").Append(Interlocked.Read(ref _fails)).Append('\n');
            Rota atual = Rede.Atual;
            b.Append("rota atual: ").Append(atual == null ? "-" : atual.ToString())
             .Append("   (parado = ").Append(Rede.ParadoMs / 1000).Append(" s)\n");
            if (!string.IsNullOrEmpty(Rede.TesteParada))
                b.Append("TESTE: rota '").Append(Rede.TesteParada).Append("' simulando travamento\n");
            b.Append("\nrotas (ordem):\n");
            foreach (Rota r in Rede.Todas) {
                // The current route gets an asterisk, and routes with fixed IPs show fixo instead
                // of resolver info.
                b.Append(r == atual ? " * " : "   ").Append(r)
                 .Append("  dns: ").Append(r.Ips.Length > 0 ? "fixo" : Rede.DnsInfo(r.Host))
                 .Append(r.GoodIp != null ? "  ultimo ip ok: " + r.GoodIp : "").Append('\n');
            }
            b.Append("\nsocket do jogo:\n");
            foreach (KeyValuePair<string, string> kv in Rede.SocketHosts)
                b.Append("   ").Append(kv.Key).Append(" -> ").Append(Rede.DnsInfo(kv.Key)).Append("  (reserva ").Append(kv.Value).Append(")\n");
            // Shows the URL form that Handle accepts for switching routes by id.
            b.Append("\ntrocar de rota (teste): ").Append(Origin).Append("/__rota?usar=<id>\n");
            return b.ToString();
        }

        // ================================================== resposta simples

        private static void Reply(Stream s, int st, string reason, string ct, byte[] body, bool keep)
        {
            // Always HTTP/1.1 with an explicit Content-Length and no-store. The head is
            // ASCII-encoded, so non-ASCII characters in reason or ct would turn into question
            // marks.
            string head = "HTTP/1.1 " + st + " " + reason + "\r\n"
                        + "Content-Type: " + ct + "\r\n"
                        + "Content-Length: " + body.Length + "\r\n"
                        + "Cache-Control: no-store\r\n"
                        + "Connection: " + (keep ? "keep-alive" : "close") + "\r\n\r\n";
            byte[] h = Encoding.ASCII.GetBytes(head);
            s.Write(h, 0, h.Length);
            s.Write(body, 0, body.Length);
            s.Flush();
        }

        // Repassa a resposta do alvo. Content-Length vai sempre que conhecido:
        // o cliente local fica com keep-alive e le ate o fim certo.
        private void WriteHead(Stream s, RespHead h, long length, bool decoded, bool keep)
        {
            StringBuilder b = new StringBuilder();
            // Falls back to OK as the reason phrase when the target sent none, whatever the
            // status.
            b.Append("HTTP/1.1 ").Append(h.Status).Append(' ').Append(string.IsNullOrEmpty(h.Reason) ? "OK" : h.Reason).Append("\r\n");
            foreach (KeyValuePair<string, string> kv in h.Headers) {
                // Hop-by-hop, length and HSTS-style headers are skipped. The length written below
                // comes from the caller, not from the target.
                if (RespSkip.Contains(kv.Key)) continue;
                if (decoded && string.Equals(kv.Key, "Content-Encoding", StringComparison.OrdinalIgnoreCase)) continue;
                string v = kv.Value;
                // Redirect targets are rewritten so the browser follows them back through the
                // proxy.
                if (string.Equals(kv.Key, "Location", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(kv.Key, "Content-Location", StringComparison.OrdinalIgnoreCase)) v = Rewrite(v);
                // cookies do site nao podem carregar dominio estranho (some do navegador)
                if (string.Equals(kv.Key, "Set-Cookie", StringComparison.OrdinalIgnoreCase))
                    v = Regex.Replace(v, ";\\s*(Domain=[^;]*|Secure|SameSite=None)(?=;|$)", "", RegexOptions.IgnoreCase);
                b.Append(kv.Key).Append(": ").Append(v).Append("\r\n");
            }
            // Omitted only for bodyless replies with no known length. Streamed bodies always have
            // one, since unknown lengths are buffered first.
            if (length >= 0) b.Append("Content-Length: ").Append(length).Append("\r\n");
            b.Append("Connection: ").Append(keep ? "keep-alive" : "close").Append("\r\n\r\n");
            byte[] hb = Encoding.UTF8.GetBytes(b.ToString());
            // A failed header write counts as the client leaving, not as a route failure.
            try { s.Write(hb, 0, hb.Length); }
            catch (Exception x) { throw new ClientGoneException(x); }
        }

        /// <summary>
        /// Sets the stop flag before stopping the listener, so AcceptLoop ends on the resulting
        /// accept error instead of sleeping and retrying.
        /// </summary>
        public void Dispose()
        {
            _stop = true;
            try { _listener.Stop(); } catch (Exception) { }
        }
    }

    /// <summary>
    /// Data contract for the route list document; each JSON field name is its DataMember name. The
    /// nullable flags let an absent field be told apart from false.
    /// </summary>
    [DataContract]
    internal sealed class RotasDoc
    {
        [DataMember(Name = "versao")] public int Versao;
        [DataMember(Name = "parado_s")] public int ParadoS;
        [DataMember(Name = "conectar_s")] public int ConectarS;
        [DataMember(Name = "socket_hosts")] public List<string> SocketHosts;
        [DataMember(Name = "rotas")] public List<RotaDoc> Rotas;
    }
    [DataContract]
    internal sealed class RotaDoc
    {
        [DataMember(Name = "id")] public string Id;
        [DataMember(Name = "host")] public string Host;
        [DataMember(Name = "porta")] public int Porta;
        [DataMember(Name = "tls")] public bool? Tls;
        [DataMember(Name = "ips")] public List<string> Ips;
        [DataMember(Name = "ips_reserva")] public List<string> IpsReserva;
        [DataMember(Name = "api")] public bool? Api;
        /// <summary>
        /// The JSON field desligada maps to Off.
        /// </summary>
        [DataMember(Name = "desligada")] public bool? Off;
    }

    // ================================================================
    // UMA ROTA = onde conecta + o nome que vai no Host + o certificado
    // ================================================================
    public sealed class Rota
    {
        public string Id = "";
        public string Host = "";   // Host / SNI / lado do certificado
        public int Port = 443;
        public bool Tls = true;
        public string[] Ips = new string[0]; // IPs fixos; vazio = DNS
        public string[] IpsReserva = new string[0];
        public bool Api = true;

        internal string GoodIp;    // ultimo IP que realmente abriu socket

        public string Origin
        {
            get
            {
                bool std = Tls ? Port == 443 : Port == 80;
                return (Tls ? "https://" : "http://") + Host + (std ? "" : ":" + Port);
            }
        }

        public override string ToString()
        {
            // Lists fixed IPs after @ only when there are some.
            return Id + " (" + Origin + (Ips.Length > 0 ? " @" + string.Join(",", Ips) : "") + ")";
        }
    }

    // ================================================================
    // CABECALHO DE RESPOSTA
    // ================================================================
    public sealed class RespHead
    {
        public int Status;
        public string Reason = "";
        public readonly List<KeyValuePair<string, string>> Headers = new List<KeyValuePair<string, string>>();
        public long Length = -1; // -1 = sem Content-Length
        public bool Chunked;
        public bool Close;

        /// <summary>
        /// Returns the first header with that name, ignoring case. Repeated headers such as
        /// Set-Cookie yield only the first here, while WriteHead walks the whole list.
        /// </summary>
        public string Get(string name)
        {
            foreach (KeyValuePair<string, string> kv in Headers)
                if (string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase)) return kv.Value;
            return null;
        }

        // HEAD, 1xx, 204, 304 nao trazem corpo
        public bool NoBody(string method)
        {
            if (string.Equals(method, "HEAD", StringComparison.OrdinalIgnoreCase)) return true;
            // && binds tighter than ||, so this reads as 1xx, or 204, or 304.
            return Status >= 100 && Status < 200 || Status == 204 || Status == 304;
        }
    }

    // Conexao com leitura bufferizada (cabecalho nao vira uma chamada de
    // Read por byte). As leituras de corpo passam pelo buffer primeiro.
    public sealed class HttpConn : IDisposable
    {
        public readonly TcpClient Tcp;
        public readonly Stream Stream;
        public string Ip = "";
        /// <summary>
        /// 32 KiB read buffer. _pos is the next unread byte and _len is the fill count, so the
        /// bytes from _pos up to _len are still unread.
        /// </summary>
        private readonly byte[] _buf = new byte[32768];
        private int _pos, _len;
        public string PoolKey;
        public bool Reused;
        public long IdleSince;

        public HttpConn(TcpClient tcp, Stream s) { Tcp = tcp; Stream = s; }

        public void SetTimeout(int ms)
        {
            // Each setter is tried separately and its failure ignored, since streams without
            // timeout support throw on these properties.
            try { Tcp.ReceiveTimeout = ms; Tcp.SendTimeout = ms; } catch (Exception) { }
            try { Stream.ReadTimeout = ms; Stream.WriteTimeout = ms; } catch (Exception) { }
        }

        public bool HasBuffered { get { return _pos < _len; } }

        /// <summary>
        /// Discards the buffer before reading, so it must be called only once everything buffered
        /// has been consumed. A negative count is stored as an empty buffer.
        /// </summary>
        private int Fill()
        {
            _pos = 0; _len = 0;
            int c = Stream.Read(_buf, 0, _buf.Length);
            _len = Math.Max(0, c);
            return c;
        }

        public string ReadLine(int max = 65536)
        {
            StringBuilder sb = new StringBuilder();
            while (true) {
                // At end of stream, a partial line with no newline is still returned; null means
                // nothing at all was read.
                if (_pos >= _len) { if (Fill() <= 0) return sb.Length > 0 ? sb.ToString() : null; }
                byte b = _buf[_pos++];
                if (b == '\n') {
                    // Accepts both CRLF and bare LF line endings.
                    if (sb.Length > 0 && sb[sb.Length - 1] == '\r') sb.Length--;
                    return sb.ToString();
                }
                // Each byte becomes one char, which is exact for ASCII and maps other bytes to
                // Latin-1 code points.
                sb.Append((char)b);
                // Throws once a line passes max, so ReadLine(16384) rejects a line of 16385
                // characters.
                if (sb.Length > max) throw new IOException("linha grande demais");
            }
        }

        public int Read(byte[] d, int o, int c)
        {
            // Buffered bytes are served first and never mixed with a stream read in the same call,
            // so a return can be shorter than requested.
            if (_pos < _len) {
                int n = Math.Min(c, _len - _pos);
                Buffer.BlockCopy(_buf, _pos, d, o, n);
                _pos += n;
                return n;
            }
            return Stream.Read(d, o, c);
        }

        /// <summary>
        /// Writes bypass the buffer, which only ever holds read data.
        /// </summary>
        public void Write(byte[] d, int o, int c) { Stream.Write(d, o, c); }

        public void Dispose()
        {
            // Both steps swallow errors, so Dispose works on a half-closed or already disposed
            // connection.
            try { Stream.Dispose(); } catch (Exception) { }
            try { Tcp.Close(); } catch (Exception) { }
        }
    }

    // O cliente do launcher pode fechar a aba no meio do download - nao e erro
    // do alvo e nao conta como falha de rota.
    public sealed class ClientGoneException : IOException
    {
        /// <summary>
        /// Derives from IOException, so Serve's catch treats it as a normal disconnect and does not
        /// log it.
        /// </summary>
        public ClientGoneException(Exception inner) : base("cliente fechou", inner) { }
    }

}
