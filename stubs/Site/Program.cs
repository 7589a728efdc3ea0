// STAND-IN: the site, its API and the game server (jogar.norrodor.com), only for running the
// launcher here. Loopback only, accounts in memory. It is not the real service.
//   dotnet run --project stubs/Site -- --config <sh.config> [--account user:pass]... [--update <v>] [--required] [--rotas <pasta>]
// https://127.0.0.1:8443 site + API (+ game pages when Host is jogar.norrodor.com),
// http://127.0.0.1:8080 the same site (the route of rotas.json), tcp 127.0.0.1:8843 game socket.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;

const string Base = "https://127.0.0.1:8443/";
const string GameHost = "jogar.norrodor.com";
const string Bad = "Usuário ou senha inválidos.";

string configPath = null, update = null, rotasDir = null;
bool required = false;
var seeds = new List<string>();
for (int i = 0; i < args.Length; i++)
{
    string next = i + 1 < args.Length ? args[i + 1] : null;
    switch (args[i])
    {
        case "--config": configPath = next; i++; break;
        case "--account": seeds.Add(next); i++; break;
        case "--update": update = next; i++; break;
        case "--rotas": rotasDir = next; i++; break;
        case "--required": required = true; break;
        default: Console.Error.WriteLine("argumento desconhecido: " + args[i]); return 2;
    }
}
if (string.IsNullOrEmpty(configPath))
{
    Console.Error.WriteLine("uso: --config <sh.config> [--account user:pass]... [--update <v>] [--required] [--rotas <pasta>]");
    return 2;
}
foreach (string s in seeds)
{
    int c = s == null ? -1 : s.IndexOf(':');
    if (c <= 0) { Console.Error.WriteLine("--account user:pass"); return 2; }
    Loja.Contas[s.Substring(0, c)] = new Conta { Nome = s.Substring(0, c), Senha = s.Substring(c + 1), Email = "" };
}

// certificado autoassinado (RSA 2048) para 127.0.0.1, localhost e o host do jogo
X509Certificate2 cert;
using (RSA key = RSA.Create(2048))
{
    var req = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var san = new SubjectAlternativeNameBuilder();
    san.AddIpAddress(IPAddress.Loopback);
    san.AddDnsName("localhost");
    san.AddDnsName(GameHost);
    req.CertificateExtensions.Add(san.Build());
    req.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
    req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
    using (X509Certificate2 tmp = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1)))
        cert = X509CertificateLoader.LoadPkcs12(tmp.Export(X509ContentType.Pfx), null);
}

// rotas.json assinado: "FM3-ROTAS|" + os bytes exatos, RSA PKCS#1 v1.5 SHA-256, base64 no .sig
RSA rotasKey = RSA.Create(2048);
byte[] rotas = JsonSerializer.SerializeToUtf8Bytes(new
{
    versao = 2,
    rotas = new[] { new { id = "local", host = "127.0.0.1", porta = 8080, tls = false, api = true, ips = new[] { "127.0.0.1" } } }
}, new JsonSerializerOptions { WriteIndented = true });
string rotasSig = Convert.ToBase64String(rotasKey.SignData(Encoding.ASCII.GetBytes("FM3-ROTAS|").Concat(rotas).ToArray(),
    HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
if (rotasDir != null)
{
    Directory.CreateDirectory(rotasDir);
    File.WriteAllBytes(Path.Combine(rotasDir, "rotas.json"), rotas);
    File.WriteAllText(Path.Combine(rotasDir, "rotas.json.sig"), rotasSig);
}

// sh.config: endpoints, pin do certificado, chave publica das rotas
var settings = new Dictionary<string, string>
{
    ["Base"] = Base, ["Login"] = "api/login", ["Register"] = "api/register", ["Hello"] = "api/hello",
    ["Play"] = "api/play", ["Beat"] = "api/beat", ["Bye"] = "api/bye",
    ["Upgrade"] = "api/upgrade?v={0}&channel=nativo",
    ["Pin"] = Convert.ToBase64String(SHA256.HashData(cert.GetPublicKey())),
    ["RotasKey"] = rotasKey.ToXmlString(false)
};
new XDocument(new XElement("appSettings",
    new XComment(" written by stubs/Site, the stand-in site (loopback only) "),
    settings.Select(kv => new XElement("add", new XAttribute("key", kv.Key), new XAttribute("value", kv.Value))))).Save(configPath);

// instalador da atualização: bytes feitos agora
byte[] pacote = RandomNumberGenerator.GetBytes(300 * 1024);
long inicio = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

// socket do jogo: aceita e fecha (o que o ServerMonitor mede)
var sock = new TcpListener(IPAddress.Loopback, 8843);
sock.Start();
_ = Task.Run(async () =>
{
    while (true)
    {
        using (TcpClient c = await sock.AcceptTcpClientAsync()) { }
    }
});

var builder = WebApplication.CreateBuilder();
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(k =>
{
    k.Listen(IPAddress.Loopback, 8443, l => l.UseHttps(cert));
    k.Listen(IPAddress.Loopback, 8080);
});
var app = builder.Build();

bool Jogo(HttpRequest r) => string.Equals(r.Host.Host, GameHost, StringComparison.OrdinalIgnoreCase);

app.MapGet("/", (HttpRequest r) => Jogo(r)
    ? Results.Content(Paginas.Portao(), "text/html; charset=utf-8")
    : Results.Text("NorroDor stand-in site\n"));

app.MapPost("/api/register", async (HttpRequest r) =>
{
    var f = await r.ReadFormAsync();
    string u = f["username"].ToString(), p = f["password"].ToString(), p2 = f["password2"].ToString(), e = f["email"].ToString();
    object Err(string error, string field) => new { ok = false, error, field };
    lock (Loja.Gate)
    {
        if (!Regex.IsMatch(u, "^[A-Za-z0-9_]{3,16}$")) return Results.Json(Err("Usuário: 3 a 16 letras, números ou _ (sem espaços ou acentos).", "username"));
        if (p.Length < 6 || p.Length > 32 || p.Contains('|')) return Results.Json(Err("Senha: 6 a 32 caracteres, sem o símbolo |.", "password"));
        if (p != p2) return Results.Json(Err("Dados inválidos. Tente novamente.", "password2"));
        if (!Regex.IsMatch(e, @"^[^@\s]+@[^@\s]+\.[^@\s]+$") || e.Length > 100) return Results.Json(Err("Dados inválidos. Tente novamente.", "email"));
        if (f["terms"] != "1") return Results.Json(Err("Dados inválidos. Tente novamente.", null));
        if (Loja.Contas.ContainsKey(u)) return Results.Json(Err("Este nome de usuário já está em uso.", "username"));
        if (Loja.Contas.Values.Any(c => string.Equals(c.Email, e, StringComparison.OrdinalIgnoreCase))) return Results.Json(Err("Este e-mail já está cadastrado.", "email"));
        Loja.Contas[u] = new Conta { Nome = u, Senha = p, Email = e };
        return Results.Json(new { ok = true, username = u, created = true });
    }
});

app.MapPost("/api/login", async (HttpRequest r) =>
{
    var f = await r.ReadFormAsync();
    string u = f["username"].ToString();
    lock (Loja.Gate)
    {
        Conta c = Loja.Achar(u, f["password"]);
        if (c == null)
        {
            // a sexta tentativa errada do mesmo usuário em um minuto
            var agora = DateTime.UtcNow;
            string k = u.ToLowerInvariant();
            if (!Loja.Erros.TryGetValue(k, out var l)) Loja.Erros[k] = l = new List<DateTime>();
            l.RemoveAll(t => agora - t > TimeSpan.FromMinutes(1));
            l.Add(agora);
            return l.Count >= 6
                ? Results.Json(new { ok = false, error = "Muitas tentativas. Aguarde um minuto." }, statusCode: 429)
                : Results.Json(new { ok = false, error = Bad });
        }
        string ticket = RandomNumberGenerator.GetHexString(32, true);
        Loja.Tickets[ticket] = c.Nome;
        return Results.Json(new { ok = true, username = c.Nome, ticket, servidor = c.Ultimo, servidores = Loja.Servidores(c, inicio + 90) });
    }
});

app.MapGet("/api/hello", (HttpRequest r) =>
{
    string ch = RandomNumberGenerator.GetHexString(32, true);
    lock (Loja.Gate) Loja.Challenges.Add(ch);
    return Results.Json(new { ok = true, challenge = ch });
});

app.MapPost("/api/play", async (HttpRequest r) =>
{
    var f = await r.ReadFormAsync();
    lock (Loja.Gate)
    {
        if (!Loja.Challenges.Remove(f["challenge"].ToString()) || !Loja.Tickets.TryGetValue(f["token"].ToString(), out string nome))
            return Results.Json(new { ok = false, error = "Sessão expirada. Entre novamente." });
        Conta c = Loja.Contas[nome];
        long.TryParse(f["servidor"], out long n);
        if (n <= 0) n = c.Ultimo > 0 ? c.Ultimo : 1;
        string csid = RandomNumberGenerator.GetHexString(32, true);
        Loja.Csids.Add(csid);
        return Results.Json(new
        {
            ok = true, csid, servidor = n, movie = Base + "Loading.swf",
            flashvars = "config=" + Base + "config.xml&usuario=" + Uri.EscapeDataString(c.Nome) + "&servidor=" + n + "&csid=" + csid
        });
    }
});

app.MapPost("/api/beat", async (HttpRequest r) =>
{
    var f = await r.ReadFormAsync();
    lock (Loja.Gate) return Loja.Csids.Contains(f["csid"].ToString())
        ? Results.Json(new { ok = true })
        : Results.Json(new { ok = false, error = "Sessão expirada. Entre novamente." });
});

app.MapPost("/api/bye", async (HttpRequest r) =>
{
    var f = await r.ReadFormAsync();
    lock (Loja.Gate) return Loja.Csids.Remove(f["csid"].ToString())
        ? Results.Json(new { ok = true })
        : Results.Json(new { ok = false, error = "Sessão expirada. Entre novamente." });
});

app.MapGet("/api/upgrade", (HttpRequest r) =>
{
    // oferta só quando --update é mais nova que a versão pedida, no canal html5
    if (update != null && r.Query["channel"] == "html5" && Version.TryParse(r.Query["v"], out Version pedida)
        && Version.TryParse(update, out Version nova) && nova > pedida)
        return Results.Json(new
        {
            status = "0",
            message = new { version = update, download_url = Base + "download/NorroDor_HTML5_Update_" + update + ".exe", required }
        });
    return Results.Json(new { status = "1" });
});

app.MapGet("/download/{arquivo}", (string arquivo) =>
    update != null && arquivo == "NorroDor_HTML5_Update_" + update + ".exe"
        ? Results.Bytes(pacote, "application/octet-stream")
        : Results.NotFound());

app.MapGet("/config.xml", () => Results.Content(
    "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<config>\n  <SocktPath value=\"localhost\"/>\n  <Policy value=\"xmlsocket://localhost:8843\"/>\n</config>\n",
    "text/xml; charset=utf-8"));

app.MapGet("/download/online.json", () =>
{
    lock (Loja.Gate) return Results.Json(new { online = Loja.Ids.Sum(Loja.Online) });
});

app.MapGet("/download/online_servidores.json", () =>
{
    lock (Loja.Gate) return Results.Json(Loja.Ids.ToDictionary(id => id.ToString(), Loja.Online));
});

app.MapGet("/download/rotas.json", () => Results.Bytes(rotas, "application/json"));
app.MapGet("/download/rotas.json.sig", () => Results.Text(rotasSig));

// servidor do jogo (Host jogar.norrodor.com)
app.MapPost("/portao/entrar", async (HttpContext ctx) =>
{
    if (!Jogo(ctx.Request)) return Results.NotFound();
    var f = await ctx.Request.ReadFormAsync();
    lock (Loja.Gate)
    {
        Conta c = Loja.Achar(f["username"], f["password"]);
        if (c == null) return Results.Json(new { ok = false, error = Bad });
        long.TryParse(f["servidor"], out long n);
        if (n <= 0) n = c.Ultimo;
        if (!Loja.Ids.Contains(n)) return Results.Json(new { ok = false, escolher = true });
        c.Ultimo = n;
        if (!c.Personagens.ContainsKey(n)) c.Personagens[n] = 1;
        Loja.Entradas[(c.Nome, n)] = DateTime.UtcNow;
        string sess = RandomNumberGenerator.GetHexString(32, true);
        Loja.Portao[sess] = c.Nome;
        ctx.Response.Cookies.Append("portao", sess, new CookieOptions { Path = "/", Secure = true, HttpOnly = true, SameSite = SameSiteMode.Lax });
        return Results.Json(new { ok = true, servidor = n });
    }
});

app.MapGet("/s{n:long}", (HttpRequest r, long n) =>
{
    if (!Jogo(r)) return Results.NotFound();
    string personagem = "";
    lock (Loja.Gate)
        if (Loja.Portao.TryGetValue(r.Cookies["portao"] ?? "", out string nome) && Loja.Contas[nome].Personagens.ContainsKey(n))
            personagem = nome;
    return Results.Content(Paginas.Jogo(n, personagem), "text/html; charset=utf-8");
});

Console.WriteLine("stand-in site: https://127.0.0.1:8443 http://127.0.0.1:8080 tcp 127.0.0.1:8843; sh.config " + Path.GetFullPath(configPath));
app.Run();
return 0;

sealed class Conta
{
    public string Nome, Senha, Email;
    public long Ultimo;
    public readonly Dictionary<long, int> Personagens = new Dictionary<long, int>(); // servidor -> nível
}

static class Loja
{
    public static readonly object Gate = new object();
    public static readonly long[] Ids = { 1, 2, 3, 4 };
    public static readonly Dictionary<string, Conta> Contas = new Dictionary<string, Conta>(StringComparer.OrdinalIgnoreCase);
    public static readonly Dictionary<string, List<DateTime>> Erros = new Dictionary<string, List<DateTime>>();
    public static readonly Dictionary<string, string> Tickets = new Dictionary<string, string>();
    public static readonly HashSet<string> Challenges = new HashSet<string>();
    public static readonly HashSet<string> Csids = new HashSet<string>();
    public static readonly Dictionary<string, string> Portao = new Dictionary<string, string>();
    // (conta, servidor) -> quando entrou no jogo
    public static readonly Dictionary<(string, long), DateTime> Entradas = new Dictionary<(string, long), DateTime>();

    public static Conta Achar(string u, string p)
    {
        return Contas.TryGetValue(u ?? "", out Conta c) && c.Senha == p ? c : null;
    }

    // jogadores que entraram no servidor nos últimos dez minutos
    public static long Online(long id)
    {
        DateTime lim = DateTime.UtcNow.AddMinutes(-10);
        return Entradas.Count(kv => kv.Key.Item2 == id && kv.Value > lim);
    }

    public static List<Dictionary<string, object>> Servidores(Conta c, long abreEm)
    {
        var l = new List<Dictionary<string, object>>();
        foreach (long id in Ids)
        {
            string estado = id == 1 ? "aberto" : id == 2 ? "novo" : id == 3 ? "manutencao" : "agendado";
            var s = new Dictionary<string, object>
            {
                ["id"] = id, ["rotulo"] = "S" + id, ["nome"] = "Servidor " + id, ["estado"] = estado,
                ["online"] = Online(id), ["jogavel"] = id <= 2, ["recomendado"] = id == 1,
                ["personagem"] = c.Personagens.ContainsKey(id) ? c.Nome : "",
                ["nivel"] = c.Personagens.TryGetValue(id, out int nivel) ? nivel : 0
            };
            if (estado == "agendado")
            {
                string h = DateTimeOffset.FromUnixTimeSeconds(abreEm).ToString("HH:mm");
                s["abre_em"] = abreEm;
                s["agora"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                s["abre_texto"] = "Abre às " + h + " (UTC)";
                s["abre_textos"] = new Dictionary<string, string>
                {
                    ["pt"] = "Abre às " + h + " (UTC)", ["tr"] = h + " (UTC) açılıyor",
                    ["en"] = "Opens at " + h + " (UTC)", ["es"] = "Abre a las " + h + " (UTC)"
                };
            }
            l.Add(s);
        }
        return l;
    }
}

static class Paginas
{
    // o portão: entrada manual, faz o mesmo que o script de login do launcher
    public static string Portao()
    {
        string opcoes = string.Concat(Loja.Ids.Select(id => "<option value=\"" + id + "\">S" + id + "</option>"));
        return """
<!DOCTYPE html>
<!-- stand-in game server (stubs/Site): gate page -->
<html><head><meta charset="utf-8"><title>NorroDor - portão (stand-in)</title></head>
<body style="font-family:sans-serif;background:#222;color:#eee">
<h1>NorroDor (stand-in)</h1>
<p id="msg"></p>
<p><input id="user" placeholder="usuário"> <input id="pass" type="password" placeholder="senha">
<select id="srv"><option value="">-</option>
""" + opcoes + """
</select> <button id="entrar">Entrar</button></p>
<script>
(function(){
var q=new URLSearchParams(location.search),srv=document.getElementById('srv'),m=document.getElementById('msg');
if(q.get('s'))srv.value=q.get('s');
document.getElementById('entrar').onclick=function(){
m.textContent='Aguarde...';
var b=new URLSearchParams();b.set('username',document.getElementById('user').value);b.set('password',document.getElementById('pass').value);
if(srv.value)b.set('servidor',srv.value);
fetch('/portao/entrar',{method:'POST',headers:{'Content-Type':'application/x-www-form-urlencoded'},body:b.toString(),credentials:'same-origin'})
.then(function(r){return r.json()}).then(function(r){
if(r&&r.ok&&!r.escolher){location.replace('/s'+((r.servidor|0)||srv.value||1));return}
m.textContent=(r&&r.error)||(r&&r.escolher?'Escolha o servidor.':'Login recusado.')})
.catch(function(){m.textContent='Sem conexão com o servidor.'})};
})();
</script></body></html>
""";
    }

    // a página do jogo: servidor, personagem e os ganchos que o launcher chama
    public static string Jogo(long n, string personagem)
    {
        return """
<!DOCTYPE html>
<!-- stand-in game server (stubs/Site): game page -->
<html><head><meta charset="utf-8"><title>NorroDor - S
""" + n + """
 (stand-in)</title></head>
<body style="font-family:sans-serif;background:#123;color:#eee">
<h1>Servidor S
""" + n + "</h1>\n<p>Personagem: <b id=\"personagem\">" + WebUtility.HtmlEncode(personagem == "" ? "(nenhum)" : personagem + " (nível 1)") + """
</b></p>
<p>fps: <b id="fps"></b> · fundo: <b id="fundo"></b> · zoom: <b id="zoom"></b></p>
<p>localStorage forja_fps: <b id="ls_fps"></b> · forja_nitidez3: <b id="ls_nit"></b></p>
<script>
(function(){
var ls=function(k){try{return localStorage.getItem(k)}catch(e){return null}};
var fps=parseInt(ls('forja_fps')||'60',10),fundo=!!window.__forjaFpsFundoPedido,zoom=1;
var show=function(){
document.getElementById('fps').textContent=fps;document.getElementById('fundo').textContent=fundo;
document.getElementById('zoom').textContent=zoom.toFixed(1);document.body.style.zoom=zoom;
document.getElementById('ls_fps').textContent=ls('forja_fps');document.getElementById('ls_nit').textContent=ls('forja_nitidez3')};
window.__forjaFps=function(v){fps=v;show();return true};
window.__forjaFpsFundo=function(b){fundo=!!b;show()};
window.__forjaZoom=function(step){zoom=step==0?1:Math.min(2,Math.max(0.5,Math.round((zoom+(step>0?0.1:-0.1))*10)/10));show();return zoom};
window.__forjaZoomAtual=function(){return zoom};
show();
})();
</script></body></html>
""";
    }
}
