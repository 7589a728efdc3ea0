/*
 * Keeps an ordered chain of routes to one site and runs raw HTTP/1.1 exchanges over TCP or TLS
 * along that chain. The chain comes first from the built-in JSON, then from a signed copy on disk,
 * then from a signed copy downloaded through the chain itself. Buscar walks the routes starting at
 * the current one. For each route, Exchange takes a pooled keep-alive connection or calls Open,
 * which resolves the host through cached DoH races with a Windows DNS fallback; ReadHead and
 * ReadBody then parse the reply and Release returns the connection to a per-route pool. Shared
 * static state is guarded by Gate (chain, current index, version, timeouts, socket hosts), by
 * DnsGate plus per-host locks (DNS cache) and by the Pool dictionary's own lock. Iniciar must run
 * first: it sets DataDir and the user agent, calls Carregar, then starts background resolution and
 * the route update.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.Serialization.Json;
using System.Security.Authentication;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace BelbeFen
{
    // ----------------------------------------------------------------------
    // Cadeia de rotas: lista de caminhos até o site (rotas.json assinado),
    // resolução de DNS por DoH e troca HTTP/1.1 crua com pool de conexões.
    // ----------------------------------------------------------------------
    public static class Rede
    {
        /// <summary>
        /// Set to true by Iniciar once Carregar has built the chain, before the background DNS and
        /// update task finishes.
        /// </summary>
        public static bool On;
        /// <summary>
        /// Log prefixes each message and swallows any exception thrown here, so a failing log sink
        /// never breaks a request.
        /// </summary>
        public static Action<string> LogFn = s => { };
        /// <summary>
        /// The default rejects every signature, so until this is replaced only the built-in chain
        /// is used: saved and downloaded rotas.json files are ignored.
        /// </summary>
        public static Func<byte[], string, bool> VerifySig = (d, s) => false;
        /// <summary>
        /// With the default empty value, Path.Combine makes RotasFile and RotaOkFile plain relative
        /// names, resolved against the working directory.
        /// </summary>
        public static string DataDir = "";
        public static string SiteHost = "portal.example";
        public static string UserAgent = "BelbeFen";
        public static string Lang = "pt";
        // TESTE: rota com essa id abre a conexão e não responde
        public static string TesteParada = "";

        // cadeia embutida: vale até chegar um rotas.json assinado
        public const string Embutido =
            "{\n" +
            "  \"versao\": 1,\n" +
            "  \"parado_s\": 15,\n" +
            "  \"conectar_s\": 6,\n" +
            "  \"socket_hosts\": [\"socket.portal.example=203.0.113.51\"],\n" +
            "  \"rotas\": [\n" +
            "    {\"id\": \"cloudflare\", \"host\": \"portal.example\", \"ips_reserva\": [\"203.0.113.10\", \"203.0.113.11\"]},\n" +
            "    {\"id\": \"cloudflare-ip\", \"host\": \"portal.example\", \"ips\": [\"203.0.113.20\", \"203.0.113.21\", \"203.0.113.22\"]},\n" +
            "    {\"id\": \"origem\", \"host\": \"portal.example\", \"porta\": 8443, \"ips\": [\"203.0.113.51\"]}\n" +
            "  ]\n" +
            "}";

        /// <summary>
        /// Guards _rotas, _cur, _versao, _okId, both timeouts and _socketHosts; the public getters
        /// return copies taken under it.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Aplicar replaces this list as a whole and never changes it in place, so a list returned
        /// by Todas stays a stable snapshot.
        /// </summary>
        private static List<Rota> _rotas = new List<Rota>();
        /// <summary>
        /// Also used as the socket read/write timeout for route connections; Aplicar accepts only 5
        /// to 120 seconds from the JSON.
        /// </summary>
        private static int _paradoMs = 15000;   // relógio de resposta (timeout da rota)
        /// <summary>
        /// TCP connect timeout per IP in Open; Aplicar accepts only 2 to 60 seconds.
        /// </summary>
        private static int _conectarMs = 6000;
        // host do socket.php -> IP direto ("" = sem IP)
        private static readonly Dictionary<string, string> _socketHosts =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Ordem starts its rotation at this index; Falha, Sucesso, Usar, Carregar and Aplicar move
        /// it.
        /// </summary>
        private static int _cur;      // rota em uso agora
        /// <summary>
        /// Highest version applied so far; Aplicar rejects a lower version, and an equal version
        /// still replaces the chain.
        /// </summary>
        private static int _versao;
        /// <summary>
        /// Sucesso logs and rewrites RotaOkFile only when a success comes from a route whose id
        /// differs from this one.
        /// </summary>
        private static string _okId;  // em que estamos ligados (para avisar a troca)
        /// <summary>
        /// A monotonic clock: DNS expiry and pool idle checks use Tick milliseconds, so wall-clock
        /// changes do not affect them.
        /// </summary>
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        // DoH: duas rodadas, cada uma com dois servidores consultados juntos
        private static readonly DohSrv[][] DohOrder = new DohSrv[][]
        {
            new[] { new DohSrv { Ip = "1.1.1.1", Sni = "cloudflare-dns.com",
                                 Path = "/dns-query?type=A&name=" },
                    new DohSrv { Ip = "8.8.8.8", Sni = "dns.google",
                                 Path = "/resolve?type=A&name=" } },
            new[] { new DohSrv { Ip = "1.0.0.1", Sni = "cloudflare-dns.com",
                                 Path = "/dns-query?type=A&name=" },
                    new DohSrv { Ip = "8.8.4.4", Sni = "dns.google",
                                 Path = "/resolve?type=A&name=" } }
        };
        /// <summary>
        /// Ip is the address actually dialled, Sni is both the TLS server name and the Host header,
        /// and Path is the query prefix that the escaped host name is appended to.
        /// </summary>
        private sealed class DohSrv { public string Ip, Sni, Path; }
        /// <summary>
        /// Cache from host to resolved addresses; a failed lookup is cached too (empty Ips, 20 s),
        /// so the resolvers are not hammered.
        /// </summary>
        private static readonly Dictionary<string, DnsEntry> Dns =
            new Dictionary<string, DnsEntry>(StringComparer.OrdinalIgnoreCase);
        // trava POR HOST (double-checked): um host sem cache é consultado
        // uma vez só, mesmo com vários pedidos ao mesmo tempo
        private static readonly object DnsGate = new object();
        /// <summary>
        /// One lock object per host name, created on first lookup and never removed.
        /// </summary>
        private static readonly Dictionary<string, object> DnsLocks =
            new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        private sealed class DnsEntry
        {
            public string[] Ips;
            /// <summary>
            /// Expiry in Tick milliseconds; Resolver treats the entry as fresh only while Until is
            /// greater than Tick().
            /// </summary>
            public long Until;
            public string How;   // dns do windows / doh 1.1.1.1 / falhou
        }

        // conexões reaproveitáveis por rota (chave: id+host+porta)
        private static readonly Dictionary<string, Stack<HttpConn>> Pool =
            new Dictionary<string, Stack<HttpConn>>();

        // cabeçalhos que não passam adiante
        private static readonly HashSet<string> HopByHop =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "Host", "Connection", "Proxy-Connection", "Keep-Alive", "TE",
                "Trailer", "Upgrade", "Transfer-Encoding", "Content-Length",
                "Proxy-Authorization"
            };

        /// <summary>
        /// Milliseconds since the class was first used; only differences between these values are
        /// meaningful.
        /// </summary>
        public static long Tick() { return Clock.ElapsedMilliseconds; }
        public static int ParadoMs { get { return _paradoMs; } }

        public static void Log(string s)
        {
            try { LogFn("rede: " + s); }
            catch { }
        }

        // ------------------------------------------------------------------
        // rotas.json salvo ao lado dos dados, com a assinatura em .sig
        // ------------------------------------------------------------------
        private static string RotasFile { get { return Path.Combine(DataDir, "rotas.json"); } }
        /// <summary>
        /// Holds "id|unix seconds" for the route that last worked; Sucesso writes it and Carregar
        /// reads it.
        /// </summary>
        private static string RotaOkFile { get { return Path.Combine(DataDir, "rota_ok.txt"); } }

        /// <summary>
        /// Applies the built-in chain first so a chain always exists. A saved rotas.json then
        /// replaces it only if its signature verifies and Aplicar accepts its version. Finally the
        /// remembered route is selected if it is under three days old.
        /// </summary>
        public static void Carregar()
        {
            Aplicar(Encoding.UTF8.GetBytes(Embutido), "embutida");
            try
            {
                // Both the JSON and its .sig must exist; a file without its signature is silently
                // not considered.
                if (File.Exists(RotasFile) && File.Exists(RotasFile + ".sig"))
                {
                    byte[] salvo = File.ReadAllBytes(RotasFile);
                    // The signature is checked against the prefixed bytes from Rotulo, not against
                    // the raw file contents.
                    if (VerifySig(Rotulo(salvo), File.ReadAllText(RotasFile + ".sig")))
                        Aplicar(salvo, "salva");
                    else
                        Log("rotas.json salva com assinatura inválida - ignorada");
                }
            }
            catch (Exception e) { Log("rotas salva: " + e.Message); }
            // que caminho funcionou da ultima vez: parte dele em vez de
            // sondar tudo de novo
            try
            {
                if (File.Exists(RotaOkFile))
                {
                    // Expected format is exactly two parts, the route id and the Unix seconds of
                    // the last success.
                    string[] ok = File.ReadAllText(RotaOkFile).Trim().Split('|');
                    long t;
                    // 3 * 86400 is 259200 seconds; a record written at t=1000 and read at 200000
                    // is 199000 s old, so it is used.
                    if (ok.Length == 2 && long.TryParse(ok[1], out t) && Now() - t < 3 * 86400)
                        lock (Gate)
                        {
                            // Matched by id against whichever chain is loaded now; an id that no
                            // longer exists leaves _cur unchanged.
                            int i = _rotas.FindIndex(r => r.Id == ok[0]);
                            if (i >= 0) { _cur = i; Log("rota lembrada: " + _rotas[i]); }
                        }
                }
            }
            catch { }
            // Seeding _okId with the starting route means a first success on that same route does
            // not log a change or rewrite the file.
            lock (Gate) _okId = _rotas.Count > 0 ? _rotas[_cur].Id : null;
        }

        // rótulo que antecede o json na assinatura
        private static byte[] Rotulo(byte[] json)
        {
            // The signed bytes are this ASCII prefix followed by the exact JSON bytes; Carregar
            // and Atualizar both verify that same concatenation, so the signer must sign the
            // prefixed form.
            byte[] head = Encoding.ASCII.GetBytes("FM3-ROTAS|");
            byte[] o = new byte[head.Length + json.Length];
            Buffer.BlockCopy(head, 0, o, 0, head.Length);
            Buffer.BlockCopy(json, 0, o, head.Length, json.Length);
            return o;
        }

        /// <summary>
        /// Current UTC time as whole Unix seconds, used for the remembered-route age and the
        /// cache-busting query.
        /// </summary>
        private static long Now() { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds; }

        // aplica o rotas.json; ignora se for mais velho que o já carregado
        private static bool Aplicar(byte[] json, string de)
        {
            // Parses the JSON, builds new Route objects from the valid entries and then swaps the
            // chain under Gate. It returns false and keeps the old chain on a parse error, no
            // usable entries or an older version. Only on success does it tell the local proxy
            // that hosts changed.
            RotasDoc doc;
            try
            {
                // Any deserialization error is logged with the source label and rejects the whole
                // document.
                var cs = new DataContractJsonSerializer(typeof(RotasDoc));
                using (var ms = new MemoryStream(json)) doc = (RotasDoc)cs.ReadObject(ms);
            }
            catch (Exception e) { Log("rotas " + de + " inválida: " + e.Message); return false; }
            if (doc == null || doc.Rotas == null) return false;

            var novas = new List<Rota>();
            foreach (RotaDoc rd in doc.Rotas)
            {
                // Entries without a host are skipped one by one; the rest of the document still
                // applies.
                if (rd == null || string.IsNullOrEmpty(rd.Host)) continue;
                if (rd.Off == true) continue;                 // entrada desativada
                // host com caractere inválido: entrada ignorada
                if (!Regex.IsMatch(rd.Host, @"^[A-Za-z0-9.\-]{1,253}$")) continue;
                // The id falls back to the host, the host is lower-cased, and Tls is true unless
                // the JSON says false explicitly, so a missing value means HTTPS.
                Rota r = new Rota
                {
                    Id = string.IsNullOrEmpty(rd.Id) ? rd.Host : rd.Id,
                    Host = rd.Host.ToLowerInvariant(),
                    Tls = rd.Tls != false  // omitidas viram https
                };
                // Example: porta 8443 gives 8443; a missing value, 0 or 70000 falls back to 443
                // with TLS or 80 without.
                r.Port = rd.Porta > 0 && rd.Porta < 65536 ? rd.Porta : (r.Tls ? 443 : 80);
                // Only parseable IP literals survive, normalised by IPAddress.ToString, so bad
                // entries shrink the list and never fail the route.
                r.Ips = Ips(rd.Ips);
                r.IpsReserva = Ips(rd.IpsReserva);
                // When api is not given it follows Tls, so plain-HTTP routes are left out of
                // Ordem(true) unless the JSON marks them.
                r.Api = rd.Api ?? r.Tls;
                novas.Add(r);
            }
            // If every entry was skipped, the current chain stays as it is.
            if (novas.Count == 0) return false;

            lock (Gate)
            {
                if (doc.Versao < _versao) return false;
                // Keeps the same route selected across the swap by matching its id; if that id is
                // gone, FindIndex gives -1 and Math.Max turns it into 0.
                string curId = _cur < _rotas.Count ? _rotas[_cur].Id : null;
                _rotas = novas;
                _versao = doc.Versao;
                _cur = Math.Max(0, curId == null ? 0 : novas.FindIndex(r => r.Id == curId));
                // An out-of-range value keeps the previous timeout rather than resetting it to the
                // default.
                if (doc.ParadoS >= 5 && doc.ParadoS <= 120) _paradoMs = doc.ParadoS * 1000;
                if (doc.ConectarS >= 2 && doc.ConectarS <= 60) _conectarMs = doc.ConectarS * 1000;
                // Rebuilt on every accepted document, so a document without socket_hosts leaves
                // the map empty.
                _socketHosts.Clear();
                if (doc.SocketHosts != null)
                    foreach (string sc in doc.SocketHosts)
                    {
                        if (string.IsNullOrEmpty(sc)) continue;
                        // "host" ou "host=IP"; sem IP vale o caminho da rota
                        int e = sc.IndexOf('=');
                        // With e > 0 the part before '=' is the host; a leading '=' makes e 0, the
                        // whole string is then taken and fails the host regex below.
                        string h = (e > 0 ? sc.Substring(0, e) : sc).Trim().ToLowerInvariant();
                        string ip = e > 0 ? sc.Substring(e + 1).Trim() : "";
                        if (!Regex.IsMatch(h, @"^[a-z0-9.\-]{1,253}$")) continue;
                        IPAddress tst;
                        // An IP that does not parse is stored as "", which means no direct IP and
                        // the route's own path is used.
                        _socketHosts[h] = IPAddress.TryParse(ip, out tst) ? ip : "";
                    }
            }
            Log("rotas " + de + " v" + doc.Versao + ": " +
                string.Join(" | ", novas.ConvertAll(r => r.ToString()).ToArray()) +
                " parado " + (_paradoMs / 1000) + "s");
            // a conexão viva agora fica com IP que pode não existir mais
            if (LocalProxy.Current != null) LocalProxy.Current.HostsChanged();
            // The log line and the proxy notice run outside Gate.
            return true;
        }

        /// <summary>
        /// Trims each string, keeps only valid IP literals in normalised form, and returns an empty
        /// array for a null list.
        /// </summary>
        private static string[] Ips(List<string> l)
        {
            var o = new List<string>();
            if (l != null)
                foreach (string s in l)
                {
                    IPAddress a;
                    if (s != null && IPAddress.TryParse(s.Trim(), out a)) o.Add(a.ToString());
                }
            return o.ToArray();
        }

        // ------------------------------------------------------------------
        // cadeia
        // ------------------------------------------------------------------
        public static List<Rota> Todas
        {
            // A copy, so callers can iterate while Aplicar swaps the chain.
            get { lock (Gate) return new List<Rota>(_rotas); }
        }
        public static Rota Atual
        {
            // Null only when no chain has been loaded.
            get { lock (Gate) return _rotas.Count == 0 ? null : _rotas[_cur]; }
        }
        // host do socket.php -> IP direto ("" = sem IP)
        public static Dictionary<string, string> SocketHosts
        {
            // Copy with the same case-insensitive comparer, so lookups behave like the private
            // map.
            get { lock (Gate) return new Dictionary<string, string>(_socketHosts, StringComparer.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// Rotation of the chain starting at _cur. Example: with three routes and _cur = 1 the
        /// order is 1, 2, 0; with api set, routes whose Api is false are dropped and the order is
        /// otherwise kept.
        /// </summary>
        public static List<Rota> Ordem(bool api)
        {
            lock (Gate)
            {
                var o = new List<Rota>();
                for (int i = 0; i < _rotas.Count; i++)
                {
                    Rota r = _rotas[(_cur + i) % _rotas.Count];
                    if (api && !r.Api) continue;
                    o.Add(r);
                }
                return o;
            }
        }

        /// <summary>
        /// Makes the given route current. It matches by reference first, then by id, because r may
        /// come from a chain that Aplicar has since replaced. The remembered-route file is written
        /// only when the working route changes.
        /// </summary>
        public static void Sucesso(Rota r)
        {
            bool troca = false;
            lock (Gate)
            {
                int i = _rotas.IndexOf(r);
                if (i < 0) i = _rotas.FindIndex(x => x.Id == r.Id);
                if (i >= 0) _cur = i;
                if (r.Id != _okId) { _okId = r.Id; troca = true; }
            }
            if (!troca) return;
            Log("ROTA TROCADA -> " + r);
            // File errors are ignored; losing this record only means the next start begins at the
            // first route.
            try { Directory.CreateDirectory(DataDir); File.WriteAllText(RotaOkFile, r.Id + "|" + Now()); }
            catch { }
        }

        /// <summary>
        /// Advances _cur only when the failed route is the current one and there is more than one
        /// route. A failure on some other route therefore never skips past a working current route.
        /// Example: three routes, _cur = 2 fails, and _cur becomes 0.
        /// </summary>
        public static void Falha(Rota r, string why)
        {
            lock (Gate)
            {
                // Reference match only, so a route object from a replaced chain never moves _cur.
                int i = _rotas.IndexOf(r);
                if (i >= 0 && i == _cur && _rotas.Count > 1) _cur = (i + 1) % _rotas.Count;
            }
            Log("rota " + r.Id + " falhou: " + why);
        }

        /// <summary>
        /// Selects a route by exact, case-sensitive id; an unknown id returns false and changes
        /// nothing.
        /// </summary>
        public static bool Usar(string id)
        {
            lock (Gate)
            {
                int i = _rotas.FindIndex(r => r.Id == id);
                if (i < 0) return false;
                _cur = i;
            }
            Log("rota escolhida à mão: " + id);
            return true;
        }

        /// <summary>
        /// Only 502, 503, 504, 520 to 527 and 530 count as route failures; any other status, 500
        /// included, is treated as a firm answer from the site.
        /// </summary>
        public static bool FalhaDeRota(int status)
        {
            return status == 502 || status == 503 || status == 504 ||
                   (status >= 520 && status <= 527) || status == 530;
        }

        // ------------------------------------------------------------------
        // início da cadeia
        // ------------------------------------------------------------------
        private static Task _upd;

        /// <summary>
        /// Sets the globals, loads the chain synchronously and returns before any network activity
        /// finishes.
        /// </summary>
        public static void Iniciar(string dataDir, string ua, string lang)
        {
            DataDir = dataDir;
            UserAgent = ua;
            Lang = lang ?? "pt";
            // Adds TLS 1.2 to the process-wide flags used by the framework's HTTP stacks; Connect
            // requests TLS 1.2 itself.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            Carregar();
            On = true;
            // resolução de DNS e rotas.json novo em background
            _upd = Task.Run(delegate
            {
                // Warms the DNS cache for routes without fixed IPs and for every socket host; IP
                // literals return at once without caching.
                try
                {
                    foreach (Rota r in Todas) if (r.Ips.Length == 0) Resolver(r.Host);
                    foreach (string h in SocketHosts.Keys) Resolver(h);
                }
                catch { }
                // Runs even if resolution threw, since every route may still have fixed or reserve
                // IPs.
                Atualizar();
            });
        }

        /// <summary>
        /// Downloads rotas.json and its signature through the chain, over all routes rather than
        /// only API routes. The "?t=" suffix carries the current seconds. It applies the document
        /// only if both requests return 200 and the signature verifies, and saves both files only
        /// after Aplicar accepts them.
        /// </summary>
        public static void Atualizar()
        {
            try
            {
                string t = "?t=" + Now();
                Resposta r = Buscar(false, "GET", "/download/rotas.json" + t, null, null, false);
                // Buscar can hand back a route-failure response from the last route, so this
                // status check is what stops such a body from being treated as JSON.
                if (r.Head.Status != 200) { Log("rotas.json: HTTP " + r.Head.Status); return; }
                Resposta s = Buscar(false, "GET", "/download/rotas.json.sig" + t, null, null, false);
                if (s.Head.Status != 200) { Log("rotas.json.sig: HTTP " + s.Head.Status); return; }
                // The signature is treated as ASCII text and trimmed, the same form Carregar later
                // reads from the .sig file.
                string sig = Encoding.ASCII.GetString(s.Body).Trim();
                if (!VerifySig(Rotulo(r.Body), sig))
                {
                    Log("rotas.json baixada com assinatura INVÁLIDA - ignorada");
                    return;
                }
                int antes;
                lock (Gate) antes = _versao;
                // The files are written only when the download was applied, so the saved copy is
                // one that Carregar will accept on the next start.
                if (Aplicar(r.Body, "baixada") && _versao >= antes)
                {
                    Directory.CreateDirectory(DataDir);
                    File.WriteAllBytes(RotasFile, r.Body);
                    File.WriteAllText(RotasFile + ".sig", sig);
                }
            }
            catch (Exception e) { Log("rotas.json: " + e.Message); }
        }

        // IPs em cache de um host e de onde vieram
        public static string DnsInfo(string host)
        {
            // Shows cached addresses and their source even after the entry expires; "-" means the
            // host was never looked up.
            lock (DnsGate)
            {
                DnsEntry e;
                return Dns.TryGetValue(host, out e)
                    ? string.Join(",", e.Ips) + " (" + e.How + ")" : "-";
            }
        }
        /// <summary>
        /// Returns the cached addresses when fresh. Otherwise it takes a per-host lock and checks
        /// the cache again, so only one thread per host runs ResolverAgora; the others wait and
        /// then read its result. DnsGate is held only briefly, so different hosts resolve in
        /// parallel.
        /// </summary>
        public static string[] Resolver(string host)
        {
            IPAddress literal;
            if (IPAddress.TryParse(host, out literal)) return new[] { literal.ToString() };
            object hostLock;
            lock (DnsGate)                                // cache
            {
                DnsEntry e;
                if (Dns.TryGetValue(host, out e) && e.Until > Tick()) return e.Ips;
            }
            lock (DnsGate)                                // uma trava por host
            {
                // Lock objects are created under DnsGate, so two threads asking for the same new
                // host get the same object.
                if (!DnsLocks.TryGetValue(host, out hostLock))
                    DnsLocks[host] = hostLock = new object();
            }
            lock (hostLock)
            {
                lock (DnsGate)                            // quem travou esperando
                {
                    DnsEntry e;
                    // A thread that waited on hostLock finds the entry just written by the thread
                    // ahead of it.
                    if (Dns.TryGetValue(host, out e) && e.Until > Tick()) return e.Ips;
                }
                return ResolverAgora(host);
            }
        }
        /// <summary>
        /// Tries DoH round one, then round two, and falls back to the Windows resolver with a 120 s
        /// TTL. The result, even an empty one, is cached. Example TTL clamps: 30 gives 60, 300
        /// stays 300, and an empty result is cached for 20 s.
        /// </summary>
        private static string[] ResolverAgora(string host)
        {
            int ttl = 5 * 60;
            string how = "";
            string[] ips = null;
            foreach (DohSrv[] srvs in DohOrder)   // cada rodada: os dois servidores,
            {                                     // correndo juntos
                // Each round overwrites ttl and how, so only the round that delivered addresses
                // decides them.
                ips = DohRace(srvs, host, out ttl, out how);
                if (ips != null && ips.Length > 0) break;
            }
            // último recurso: o DNS do Windows
            if (ips == null || ips.Length == 0)
            {
                try
                {
                    var so = new List<string>();
                    // Fully qualified because this class has its own field named Dns.
                    foreach (IPAddress a in System.Net.Dns.GetHostAddresses(host))
                        if (a.AddressFamily == AddressFamily.InterNetwork) so.Add(a.ToString());
                    if (so.Count > 0) { ips = so.ToArray(); how = "dns do windows"; ttl = 120; }
                }
                catch (Exception e) { Log("dns do windows falhou para " + host + ": " + e.Message); }
            }
            // Callers always receive an array, never null.
            if (ips == null) ips = new string[0];
            // A success is clamped to 60 to 600 seconds; a failure is remembered for only 20
            // seconds so it is retried soon.
            ttl = ips.Length == 0 ? 20 : Math.Max(60, Math.Min(600, ttl));
            lock (DnsGate)
                Dns[host] = new DnsEntry { Ips = ips, Until = Tick() + ttl * 1000L,
                    How = ips.Length == 0 ? "falhou" : how };
            Log("dns " + host + " = " + (ips.Length == 0 ? "(nada)" : string.Join(",", ips)) +
                " via " + (ips.Length == 0 ? "-" : how));
            return ips;
        }
        // as DUAS perguntas a servidores diferentes, ao mesmo tempo - a
        // primeira resposta válida fecha a rodada
        private static string[] DohRace(DohSrv[] srvs, string host, out int ttl, out string how)
        {
            // Starts one query per server on the thread pool and waits within a shared 5000 ms
            // budget. The first non-empty answer wins; a failed or empty answer removes its task
            // and waits for the rest. It returns null on timeout or when every query failed, and
            // tasks still running are not awaited.
            ttl = 5 * 60; how = "";
            const int tmo = 5000;
            var tasks = new List<Task<Tuple<string[], int, string>>>();
            foreach (DohSrv s in srvs)
            {
                tasks.Add(Task.Run(delegate
                {
                    try
                    {
                        int t;
                        // Exceptions become a null result here, so reading Result below never
                        // throws.
                        return Tuple.Create(DohQuery(s, host, out t), t, "doh " + s.Ip);
                    }
                    catch (Exception e)
                    {
                        Log("doh " + s.Ip + " falhou: " + e.Message);
                        return Tuple.Create((string[])null, 0, "");
                    }
                }));
            }
            long espera = Tick() + tmo;
            while (tasks.Count > 0)
            {
                // The budget is shared: if the first server fails after 1200 ms, the second has
                // 3800 ms left.
                int falta = (int)Math.Max(0, espera - Tick());
                if (falta == 0) break;
                Task<Tuple<string[], int, string>>[] na = tasks.ToArray();
                // WaitAny returns -1 when the remaining time runs out.
                int i = Task.WaitAny(na, falta);
                if (i < 0) break;
                // na is a copy of tasks in the same order, so the index from WaitAny points at the
                // same task in tasks.
                Tuple<string[], int, string> res = tasks[i].Result;
                if (res.Item1 != null && res.Item1.Length > 0)
                {
                    ttl = res.Item2; how = res.Item3;
                    return res.Item1;
                }
                tasks.RemoveAt(i);                       // falhou: espera o outro
            }
            return null;                                 // nenhum entregou dentro do prazo
        }
        /// <summary>
        /// Opens a fresh TLS connection to the resolver's IP with its SNI and 4 s timeouts, sends
        /// one request with Connection: close and reads the body as framed by the headers. A
        /// non-200 status throws only after the body has been read.
        /// </summary>
        private static string[] DohQuery(DohSrv srv, string host, out int ttl)
        {
            ttl = 5 * 60;
            using (HttpConn c = Connect(IPAddress.Parse(srv.Ip), 443, true, srv.Sni, 4000, 4000))
            {
                // The host is percent-escaped so it cannot break the query string or the request
                // line.
                string head = "GET " + srv.Path + Uri.EscapeDataString(host) + " HTTP/1.1\r\n" +
                              "Host: " + srv.Sni + "\r\nAccept: application/dns-json\r\n" +
                              "User-Agent: " + UserAgent + "\r\nConnection: close\r\n\r\n";
                byte[] hb = Encoding.ASCII.GetBytes(head);
                c.Write(hb, 0, hb.Length);
                RespHead h = ReadHead(c);
                var ms = new MemoryStream();
                long n = 0;
                ReadBody(c, h, "GET", ms, ref n);
                if (h.Status != 200) throw new IOException("HTTP " + h.Status);
                string json = Encoding.UTF8.GetString(ms.ToArray());
                // só entram respostas do tipo A (type=1); o menor TTL vale
                var ips = new List<string>();
                // Matches type 1 answers whose fields appear in the order type, TTL, data, and
                // keeps the smallest TTL. Because ttl starts at 300, a DoH result never yields
                // more than 300 s; answers with TTL 300 and 120 give 120.
                foreach (Match m in Regex.Matches(json, "\"type\"\\s*:\\s*1\\s*,\\s*\"TTL\"\\s*:\\s*(\\d+)\\s*,\\s*\"data\"\\s*:\\s*\"(\\d{1,3}\\.\\d{1,3}\\.\\d{1,3}\\.\\d{1,3})\""))
                {
                    ips.Add(m.Groups[2].Value);
                    int t;
                    if (int.TryParse(m.Groups[1].Value, out t)) ttl = Math.Min(ttl, t);
                }
                // Fallback for replies whose fields are not in that order: any dotted-quad data
                // value is taken and ttl stays 300.
                if (ips.Count == 0)   // formato sem TTL
                    foreach (Match m in Regex.Matches(json, @"""data""\s*:\s*""(\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3})"""))
                        ips.Add(m.Groups[1].Value);
                return ips.ToArray();
            }
        }

        // uma conexão crua (TLS quando pedido) - usada também pelo proxy local
        public static HttpConn Connect(IPAddress ip, int port, bool tls,
                                       string sni, int connectMs, int ioMs)
        {
            // Connects with a timeout through BeginConnect, sets both socket timeouts and, when
            // asked, wraps the stream in TLS 1.2 with normal certificate and name checks against
            // sni, without a revocation check. On any failure the socket is closed and the
            // original exception rethrown.
            var tcp = new TcpClient(ip.AddressFamily) { NoDelay = true };
            try
            {
                IAsyncResult ar = tcp.BeginConnect(ip, port, null, null);
                // A connect that is still pending after connectMs becomes an IOException naming
                // the address and port.
                if (!ar.AsyncWaitHandle.WaitOne(connectMs))
                    throw new IOException("sem resposta ao conectar em " + ip + ":" + port);
                tcp.EndConnect(ar);
                tcp.ReceiveTimeout = ioMs;
                tcp.SendTimeout = ioMs;
                Stream s = tcp.GetStream();
                if (tls)
                {
                    var ssl = new SslStream(s, false,
                        (o, cert, chain, err) => err == SslPolicyErrors.None);
                    // sni is both the name sent in the handshake and the name the certificate must
                    // match.
                    ssl.AuthenticateAsClient(sni, null, SslProtocols.Tls12, false);
                    s = ssl;
                }
                var c = new HttpConn(tcp, s) { Ip = ip.ToString() };
                c.SetTimeout(ioMs);
                return c;
            }
            catch
            {
                try { tcp.Close(); }
                catch { }
                throw;
            }
        }

        // ------------------------------------------------------------------
        // pool de conexões keep-alive (chave id+host+porta)
        // ------------------------------------------------------------------
        private static string PoolKey(Rota r)
        {
            // The key includes the route id, so two routes with the same host and port keep
            // separate pools.
            return r.Id + "|" + r.Host + "|" + r.Port;
        }

        /// <summary>
        /// Pops the most recently returned connection. It discards any idle for more than 25 s, or
        /// whose socket is readable while idle, since that means the peer closed or sent data
        /// unasked. A connection handed out is marked Reused so Exchange may retry once.
        /// </summary>
        private static HttpConn Take(Rota r)
        {
            lock (Pool)
            {
                Stack<HttpConn> s;
                if (!Pool.TryGetValue(PoolKey(r), out s)) return null;
                while (s.Count > 0)
                {
                    HttpConn c = s.Pop();
                    bool velha = Tick() - c.IdleSince > 25000;
                    try { if (!velha && c.Tcp.Client.Poll(0, SelectMode.SelectRead)) velha = true; }
                    catch { velha = true; }
                    if (velha) { c.Dispose(); continue; }
                    c.Reused = true;
                    return c;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns a connection to its pool only if its response allows reuse. A missing head,
        /// Connection: close, leftover buffered bytes or a missing PoolKey (connections not made by
        /// Open, such as DoH ones) dispose it instead.
        /// </summary>
        public static void Release(HttpConn c, RespHead h)
        {
            if (c == null) return;
            if (h == null || h.Close || c.HasBuffered || c.PoolKey == null)
            { c.Dispose(); return; }
            c.IdleSince = Tick();
            lock (Pool)
            {
                Stack<HttpConn> s;
                if (!Pool.TryGetValue(c.PoolKey, out s))
                    Pool[c.PoolKey] = s = new Stack<HttpConn>();
                // At most 8 idle connections are kept per key; extras are closed.
                if (s.Count >= 8) { c.Dispose(); return; }
                s.Push(c);
            }
        }

        // ------------------------------------------------------------------
        // uma ROTA: conexão + uma troca de requisição/resposta
        // ------------------------------------------------------------------
        private static HttpConn Open(Rota r)
        {
            // When TesteParada matches this route id (ignoring case), the route sleeps for the
            // full response timeout and then fails.
            if (!string.IsNullOrEmpty(TesteParada) &&
                string.Equals(TesteParada, r.Id, StringComparison.OrdinalIgnoreCase))
            {
                // teste: consome o orçamento inteiro da rota
                Thread.Sleep(_paradoMs);
                throw new IOException("rota parada (teste rota_teste_parada=" + r.Id + ")");
            }
            // IPs da lista ou, sem eles, a resolução atual do host; os de
            // reserva só se nada resolver; o último IP bom vai na frente
            var ips = new List<string>(r.Ips.Length > 0 ? r.Ips : Resolver(r.Host));
            if (ips.Count == 0) ips.AddRange(r.IpsReserva);
            if (ips.Count == 0) throw new IOException("sem IP para " + r.Host);
            // The last good IP moves to the front only if it is still in the current list.
            if (r.GoodIp != null && ips.Remove(r.GoodIp)) ips.Insert(0, r.GoodIp);
            Exception last = null;
            for (int k = 0; k < ips.Count && k < 3; k++)
            {
                try
                {
                    // The route host serves as SNI and certificate name even when a fixed IP is
                    // dialled; reads use the route response timeout.
                    HttpConn c = Connect(IPAddress.Parse(ips[k]), r.Port, r.Tls, r.Host,
                                         _conectarMs, _paradoMs);
                    // Tagging the pool key here is what lets Release keep this connection for
                    // reuse.
                    c.PoolKey = PoolKey(r);
                    // Stored on the route object, so it survives between requests.
                    r.GoodIp = ips[k];
                    return c;
                }
                catch (Exception e)
                {
                    last = e;
                    Log("conectar " + r.Id + " " + ips[k] + ":" + r.Port +
                        " falhou: " + Msg(e));
                }
            }
            // last is never null here, because the list was non-empty and every attempt failed.
            throw new IOException("rota " + r.Id + ": " + Msg(last), last);
        }

        // texto com a exceção e a interna, limitado a 200 caracteres
        public static string Msg(Exception ex)
        {
            // Formats the exception type and message plus the inner message for logs, cut to 200
            // characters.
            if (ex == null) return "?";
            string s = ex.GetType().Name + ": " + ex.Message;
            if (ex.InnerException != null) s += " / " + ex.InnerException.Message;
            return s.Length > 200 ? s.Substring(0, 200) : s;
        }

        // pathq já começa com '/'; Host é acrescentado aqui
        public static RespHead Exchange(Rota r, string method, string pathQ,
                                        List<KeyValuePair<string, string>> headers,
                                        byte[] body, out HttpConn conn, out bool sent)
        {
            // Sends one request on a pooled or new connection and returns the parsed response
            // head, with the connection in conn for the caller to read the body. A second attempt
            // on a fresh connection happens only when a pooled connection failed and repeating is
            // harmless. sent tells the caller whether the request may have reached the server.
            sent = false;
            for (int tent = 0; ; tent++)
            {
                // reaproveitada do pool? se o servidor fechou a conexão
                // parada, tenta uma vez com conexão nova
                HttpConn c = tent == 0 ? Take(r) : null;
                if (c == null) c = Open(r);
                try
                {
                    c.SetTimeout(_paradoMs);
                    var sb = new StringBuilder();
                    sb.Append(method).Append(' ').Append(pathQ).Append(" HTTP/1.1\r\n");
                    sb.Append("Host: ").Append(r.Host);
                    // The port is added only for non-default ports: a TLS route on 8443 sends
                    // "Host: host:8443", one on 443 sends just the host.
                    if (r.Tls ? r.Port != 443 : r.Port != 80)
                        sb.Append(':').Append(r.Port);
                    sb.Append("\r\n");
                    bool temUa = false;
                    if (headers != null)
                        foreach (var h in headers)
                        {
                            // The caller's Host, Content-Length and connection-control headers are
                            // dropped because this method writes its own.
                            if (HopByHop.Contains(h.Key)) continue;
                            if (string.Equals(h.Key, "User-Agent", StringComparison.OrdinalIgnoreCase))
                                temUa = true;
                            sb.Append(h.Key).Append(": ").Append(h.Value).Append("\r\n");
                        }
                    if (!temUa) sb.Append("User-Agent: ").Append(UserAgent).Append("\r\n");
                    // A non-empty body always gets a length; an empty array gets "Content-Length:
                    // 0" except on GET, and a null body gets none.
                    if (body != null && (body.Length > 0 || method != "GET"))
                        sb.Append("Content-Length: ").Append(body.Length).Append("\r\n");
                    sb.Append("Connection: keep-alive\r\n\r\n");
                    byte[] head = Encoding.UTF8.GetBytes(sb.ToString());
                    c.Write(head, 0, head.Length);
                    if (body != null && body.Length > 0) c.Write(body, 0, body.Length);
                    c.Stream.Flush();
                    // From this point a failure may mean the server already received the request.
                    sent = true;
                    RespHead resp = ReadHead(c);
                    // The caller owns conn and must read the body, then Release or Dispose it.
                    conn = c;
                    return resp;
                }
                catch (Exception ex)
                {
                    c.Dispose();
                    // conexão do pool morreu antes da resposta: mesma rota,
                    // conexão nova; um pedido que muda estado e já foi enviado não se repete
                    if (c.Reused && tent == 0 && !(ex is ClientGoneException) &&
                        (!sent || method == "GET" || method == "HEAD"))
                    { sent = false; continue; }
                    throw;
                }
            }
        }

        // linha de status e cabeçalhos; respostas 100 são puladas
        public static RespHead ReadHead(HttpConn c)
        {
            // Reads the status line and headers, loops past 100 Continue responses, and derives
            // the chunked flag, the length and whether the connection must close.
            string[] stp;
            RespHead h;
            while (true)
            {
                string start = c.ReadLine(64 * 1024);
                if (start == null) throw new IOException("conexão fechada sem resposta");
                // A limit of three parts keeps spaces in the reason: "HTTP/1.1 404 Not Found"
                // becomes "HTTP/1.1", "404", "Not Found".
                stp = start.Split(new[] { ' ' }, 3);
                int status;
                if (stp.Length < 2 || !stp[0].StartsWith("HTTP/") ||
                    !int.TryParse(stp[1], out status)) throw new IOException("resposta inválida");
                h = new RespHead { Status = status, Reason = stp.Length > 2 ? stp[2] : "" };
                while (true)
                {
                    string line = c.ReadLine(64 * 1024);
                    if (line == null) throw new IOException("cabeçalho cortado");
                    if (line.Length == 0) break;
                    int p = line.IndexOf(':');
                    // Lines without a colon, or starting with one, are ignored; duplicates are
                    // kept in arrival order.
                    if (p > 0) h.Headers.Add(new KeyValuePair<string, string>(line.Substring(0, p).Trim(), line.Substring(p + 1).Trim()));
                }
                // Only 100 is skipped; any other status, including other 1xx codes, is returned.
                if (status != 100) break;
            }
            string te = h.Get("Transfer-Encoding");
            h.Chunked = te != null && te.IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0;
            long len;
            // Length is set only for non-chunked replies with a parseable Content-Length;
            // otherwise it is left unchanged.
            if (!h.Chunked && long.TryParse(h.Get("Content-Length") ?? "", out len)) h.Length = len;
            string cn = h.Get("Connection");
            h.Close = cn != null && cn.IndexOf("close", StringComparison.OrdinalIgnoreCase) >= 0;
            // An HTTP/1.0 reply closes by default unless it says keep-alive.
            if (stp[0] == "HTTP/1.0" &&
                (cn == null || cn.IndexOf("keep-alive", StringComparison.OrdinalIgnoreCase) < 0))
                h.Close = true;
            return h;
        }

        // le o corpo conforme o cabecalho, gravando em sink
        // got acumula o que de fato chegou
        public static void ReadBody(HttpConn c, RespHead h, string method,
                                    Stream sink, ref long got)
        {
            // Uses chunked framing first, then a known length, and otherwise reads until the
            // server closes. got counts raw bytes received before any decoding.
            if (h.NoBody(method)) return;
            byte[] buf = new byte[32 * 1024];
            if (h.Chunked)
            {
                while (true)
                {
                    string szl = c.ReadLine(64 * 1024);
                    if (szl == null) throw new IOException("chunk cortado");
                    int semi = szl.IndexOf(';');
                    if (semi >= 0) szl = szl.Substring(0, semi);
                    // Chunk extensions after ';' are dropped and the size is hex: "1a;x=y" gives
                    // 26; a malformed size throws.
                    long n = Convert.ToInt64(szl.Trim(), 16);
                    if (n == 0)
                    {
                        // trailers ate a linha em branco
                        while (true) { string tl = c.ReadLine(64 * 1024); if (string.IsNullOrEmpty(tl)) break; }
                        return;
                    }
                    Copy(c, sink, n, buf, ref got);
                    // Consumes the CRLF after each chunk's data so the next size line lines up.
                    c.ReadLine(64 * 1024);            // CRLF do fim do chunk
                }
            }
            if (h.Length >= 0)
            {
                Copy(c, sink, h.Length, buf, ref got);
                return;
            }
            // sem tamanho e sem chunked: lê até o servidor fechar
            h.Close = true;
            while (true)
            {
                int n = c.Read(buf, 0, buf.Length);
                if (n <= 0) break;
                Put(sink, buf, n);
                got += n;
            }
        }

        /// <summary>
        /// Reads exactly count bytes; a connection that ends early throws. got grows per read, so
        /// the caller sees how much arrived before a failure.
        /// </summary>
        private static void Copy(HttpConn c, Stream sink, long count, byte[] buf, ref long got)
        {
            while (count > 0)
            {
                int want = (int)Math.Min(buf.Length, count);
                int n = c.Read(buf, 0, want);
                if (n <= 0) throw new IOException("conexão caiu no meio do arquivo");
                Put(sink, buf, n);
                got += n;
                count -= n;
            }
        }

        // gravacao que cai = cliente fechou
        private static void Put(Stream sink, byte[] buf, int n)
        {
            // Write failures on the sink are rewrapped as ClientGoneException, so callers can tell
            // a failing receiver from a failing upstream.
            try { sink.Write(buf, 0, n); }
            catch (IOException ex) { throw new ClientGoneException(ex); }
            catch (ObjectDisposedException ex) { throw new ClientGoneException(ex); }
        }

        // gzip pedido e recebido: descompacta antes de entregar ao chamador
        public static byte[] Decode(RespHead h, byte[] body)
        {
            // An empty encoding or empty body passes through unchanged; any value containing gzip
            // is decompressed, and anything else, such as br, throws.
            string ce = h.Get("Content-Encoding");
            if (string.IsNullOrEmpty(ce) || body.Length == 0) return body;
            if (ce.IndexOf("gzip", StringComparison.OrdinalIgnoreCase) < 0)
                throw new IOException("Content-Encoding " + ce + " não suportado");
            using (var gz = new GZipStream(new MemoryStream(body), CompressionMode.Decompress))
            using (var o = new MemoryStream())
            {
                gz.CopyTo(o);
                return o.ToArray();
            }
        }

        // percorre as rotas ate obter uma resposta firme; falha de rota
        // (5xx da borda) ou de conexão passa para a proxima rota
        public sealed class Resposta
        {
            /// <summary>
            /// The route that produced this response, whether a firm answer or the last
            /// route-failure reply.
            /// </summary>
            public Rota Rota;
            public RespHead Head;
            public byte[] Body;
        }

        /// <summary>
        /// Tries each route in Ordem order and always asks for gzip. An edge 5xx from a route that
        /// is not last is recorded and the next route is tried; the last route's reply is returned
        /// whatever its status. After a connection error, a non-repeatable request that was already
        /// sent stops the loop. Example: the first route returns 503, the second refuses the
        /// connection and the third returns 200, so the third wins and Sucesso makes it current.
        /// </summary>
        public static Resposta Buscar(bool api, string method, string pathQ,
                                      List<KeyValuePair<string, string>> headers,
                                      byte[] body, bool repetePost = false)
        {
            List<Rota> ordem = Ordem(api);
            if (ordem.Count == 0) throw new IOException("nenhuma rota");
            Exception ultimo = null;
            Resposta respostaFalha = null;
            // repetePost lets a caller declare a POST safe to resend on the next route after it
            // was sent.
            bool idempotente = method == "GET" || method == "HEAD" || repetePost;
            // sempre pede gzip, no lugar do Accept-Encoding de quem chamou
            var h = new List<KeyValuePair<string, string>>();
            if (headers != null)
                foreach (var kv in headers)
                    if (!string.Equals(kv.Key, "Accept-Encoding",
                                       StringComparison.OrdinalIgnoreCase)) h.Add(kv);
            // Any Accept-Encoding from the caller was removed above, so exactly one gzip value is
            // sent and Decode can rely on it.
            h.Add(new KeyValuePair<string, string>("Accept-Encoding", "gzip"));
            for (int i = 0; i < ordem.Count; i++)
            {
                Rota r = ordem[i];
                HttpConn c = null;
                bool sent = false;
                try
                {
                    RespHead head = Exchange(r, method, pathQ, h, body, out c, out sent);
                    var bodyRaw = new MemoryStream();
                    long got = 0;
                    ReadBody(c, head, method, bodyRaw, ref got);
                    // Released before Decode, so a bad gzip body still returns a reusable
                    // connection.
                    Release(c, head);
                    c = null;
                    var resp = new Resposta { Rota = r, Head = head,
                                              Body = Decode(head, bodyRaw.ToArray()) };
                    // Route failures on the last route fall through to Sucesso and are returned as
                    // the answer.
                    if (FalhaDeRota(head.Status) && i < ordem.Count - 1)
                    {
                        respostaFalha = resp;
                        Falha(r, "HTTP " + head.Status + " em " + Short(pathQ));
                        continue;
                    }
                    Sucesso(r);
                    return resp;
                }
                catch (Exception ex)
                {
                    // Exchange hands over conn only on success, so a non-null c here means
                    // ReadBody failed and the connection is discarded.
                    if (c != null) c.Dispose();
                    ultimo = ex;
                    Falha(r, Msg(ex) + " em " + Short(pathQ));
                    // Stops when a request that is not safe to repeat may already have reached the
                    // server.
                    if (!idempotente && sent) break;
                }
            }
            // A recorded edge 5xx from an earlier route is preferred over throwing the last
            // exception.
            if (respostaFalha != null) return respostaFalha;
            throw new IOException("nenhuma rota respondeu: " + Msg(ultimo), ultimo);
        }

        /// <summary>
        /// Strips the query and caps the path at 80 characters for log messages.
        /// </summary>
        public static string Short(string p)
        {
            int q = p.IndexOf('?');
            if (q >= 0) p = p.Substring(0, q);
            return p.Length > 80 ? p.Substring(0, 80) : p;
        }
    }
}
