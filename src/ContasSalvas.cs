/*
 * Keeps up to 30 remembered logins in a tab-separated text file, with an in-memory cache read from
 * disk on first use. Every read and change takes the Gate lock. Each change edits the cached
 * SavedAccount, rewrites the whole file, then raises Changed outside the lock so open views can
 * redraw. Position means recency: the most recently used account sits last in the cache and file,
 * and All returns it first. The password field is stored exactly as the caller passes it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BelbeFen
{
    /// <summary>Conta salva neste PC — a senha fica cifrada pelo DPAPI (Windows cifra/decifra
    /// com a chave do usuário logado; o arquivo é inútil em outra máquina ou outro usuário).</summary>
    public sealed class SavedAccount
    {
        /// <summary>
        /// The key of the store; every lookup compares it case-insensitively.
        /// </summary>
        public string User = "";
        public string Alias = "";
        /// <summary>
        /// Kept and written as given; an empty string means no saved password.
        /// </summary>
        public string PassDpapi = "";
        public long Server;              // último servidor escolhido (0 = nenhum)
        public string ServerLabel = "";
        public string Client = "flash";  // "flash" | "novo"
        public string Character = "";
        /// <summary>
        /// Seconds since the Unix epoch in UTC, set by Upsert; a larger value means more recent.
        /// </summary>
        public long LastUsed;

        public string Display
        {
            // Falls back to User when no alias is set.
            get { return string.IsNullOrEmpty(Alias) ? User : Alias; }
        }
        public bool HasPassword { get { return !string.IsNullOrEmpty(PassDpapi); } }
        public string ClientLabel { get { return "NorroDor"; } }

        public override string ToString()
        {
            return "SavedAccount(" + User + ", " + Client + ", S" + Server + ")";
        }
    }

    /// <summary>Contas salvas (até 30) em contas.txt, uma por linha:
    /// "v1<TAB>user<TAB>B64(alias)<TAB>pass@DPAPI<TAB>server<TAB>B64(label)<TAB>client<TAB>B64(personagem)<TAB>lastUsed".</summary>
    public static class Contas
    {
        /// <summary>
        /// When the list is full, Upsert drops the least recently used account to make room for a
        /// new one.
        /// </summary>
        public const int Max = 30;
        /// <summary>
        /// A Monitor lock is re-entrant on the same thread, so methods holding it can call the
        /// public Find.
        /// </summary>
        static readonly object Gate = new object();
        /// <summary>
        /// Null until first use and after Reload; holds accounts in file order, oldest first.
        /// </summary>
        static List<SavedAccount> _cache;

        /// <summary>%APPDATA%\NorroDor\contas.txt</summary>
        static string DefaultPath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NorroDor", "contas.txt"); }
        }
        /// <summary>Caminho alternativo do arquivo (null = padrão).</summary>
        public static string FilePath = null;
        /// <summary>
        /// A FilePath set after the cache has loaded takes effect only after Reload.
        /// </summary>
        static string PathNow
        {
            get { return FilePath ?? DefaultPath; }
        }

        /// <summary>
        /// Text fields are Base64 of UTF-8, so tabs or line breaks inside them cannot break the
        /// line format.
        /// </summary>
        static string B64(string s) { return Convert.ToBase64String(Encoding.UTF8.GetBytes(s ?? "")); }
        static string UnB64(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // Bad Base64 reads as an empty string instead of rejecting the line.
            try { return Encoding.UTF8.GetString(Convert.FromBase64String(s)); }
            catch (Exception) { return ""; }
        }

        /// <summary>
        /// Returns a new list holding the cached objects themselves, so changing them alters the
        /// cache without a file write.
        /// </summary>
        public static List<SavedAccount> All()
        {
            lock (Gate)
            {
                if (_cache == null) _cache = Read();
                // a página exibe o MAIS RECENTE primeiro
                var desc = new List<SavedAccount>(_cache);
                // OrderByDescending is a stable sort, so accounts with equal LastUsed keep this
                // reversed order, latest in the file first.
                desc.Reverse();
                return desc.OrderByDescending(x => x.LastUsed).ToList();
            }
        }

        public static SavedAccount Find(string user)
        {
            if (string.IsNullOrEmpty(user)) return null;
            lock (Gate)
            {
                if (_cache == null) _cache = Read();
                foreach (var a in _cache)
                    if (string.Equals(a.User, user, StringComparison.OrdinalIgnoreCase)) return a;
            }
            return null;
        }

        static List<SavedAccount> Read()
        {
            var list = new List<SavedAccount>();
            try
            {
                string p = PathNow;
                if (!File.Exists(p)) return list;
                // Lines are parsed independently: a bad line is skipped, and for users repeated
                // case-insensitively only the first is kept.
                foreach (string line in File.ReadAllLines(p, Encoding.UTF8))
                {
                    var a = Parse(line);
                    if (a != null && Find(list, a.User) == null) list.Add(a);
                }
            }
            catch (Exception ex) { Log.Write("contas load failed: " + ex.Message); }
            // If reading fails midway, the accounts parsed so far are kept and the error is only
            // logged.
            return list;
        }

        static SavedAccount Find(List<SavedAccount> l, string user)
        {
            foreach (var a in l)
                if (string.Equals(a.User, user, StringComparison.OrdinalIgnoreCase)) return a;
            return null;
        }

        /// <summary>Converte UMA linha do formato texto em SavedAccount (null se inválida).</summary>
        public static SavedAccount Parse(string line)
        {
            // Lines starting with '#' are skipped, including the header line that Write puts
            // first.
            if (string.IsNullOrEmpty(line) || line.StartsWith("#")) return null;
            string[] f = line.Split('\t');
            // Fields past the ninth are ignored.
            if (f.Length < 9 || f[0] != "v1") return null;
            string user = f[1].Trim();
            if (user.Length == 0 || user.Length > 32) return null;
            // Unparsable numbers become 0, and a negative server is raised to 0.
            long sv = 0; long.TryParse(f[4], out sv);
            long lu = 0; long.TryParse(f[8], out lu);
            // Alias is cut to 24, label to 12 and character to 40 characters; a password field of
            // 4096 characters or more is dropped.
            return new SavedAccount
            {
                User = user, Alias = Trunc(UnB64(f[2]), 24), PassDpapi = f[3].Length < 4096 ? f[3] : "",
                Server = Math.Max(0, sv), ServerLabel = Trunc(UnB64(f[5]), 12),
                Client = f[6] == "novo" ? "novo" : "flash", Character = Trunc(UnB64(f[7]), 40), LastUsed = lu
            };
        }

        /// <summary>
        /// Inverse of Parse; User and PassDpapi are written raw, so a tab or line break in them
        /// would shift the fields.
        /// </summary>
        public static string Format(SavedAccount a)
        {
            return string.Join("\t", new[] {
                "v1", a.User, B64(a.Alias), a.PassDpapi ?? "", a.Server.ToString(),
                B64(a.ServerLabel), a.Client == "novo" ? "novo" : "flash", B64(a.Character), a.LastUsed.ToString()
            });
        }

        static string Trunc(string s, int n)
        {
            // Line breaks and tabs become spaces before cutting, e.g. Trunc("a\tbc", 2) gives "a
            // ".
            s = (s ?? "").Replace("\t", " ").Replace("\r", " ").Replace("\n", " ");
            return s.Length > n ? s.Substring(0, n) : s;
        }

        /// <summary>
        /// The caller must hold Gate with _cache loaded. Failures are logged, not thrown, so the
        /// cache can differ from the file until a later write succeeds.
        /// </summary>
        static void Write()
        {
            try
            {
                string p = PathNow;
                Directory.CreateDirectory(Path.GetDirectoryName(p));
                var sb = new StringBuilder();
                sb.Append("# NorroDor - contas salvas (senha cifrada pelo Windows/DPAPI, só este usuário deste PC abre). Apagar este arquivo = esquecer todas.\r\n");
                foreach (var a in _cache) sb.Append(Format(a)).Append("\r\n");
                // UTF-8 c/ BOM
                File.WriteAllText(p, sb.ToString(), Encoding.UTF8);
            }
            catch (Exception ex) { Log.Write("contas save failed: " + ex.Message); }
        }

        /// <summary>Avisa quem mostra as contas em tela p/ redesenhar.</summary>
        public static event Action Changed;
        static void Raise()
        {
            // The local copy keeps a handler removed on another thread from turning into a null
            // call; a handler's exception is swallowed.
            var e = Changed;
            if (e != null) { try { e(); } catch (Exception) { } }
        }

        /// <summary>Cria/atualiza a conta (sempre sobe p/ o topo). Senha: passa null para não mexer no que já salvou.</summary>
        public static SavedAccount Upsert(string user, string passDpapi, string client, long server, string serverLabel, string character)
        {
            // An empty user is ignored and nothing is written.
            if (string.IsNullOrEmpty(user)) return null;
            SavedAccount a;
            lock (Gate)
            {
                if (_cache == null) _cache = Read();
                a = Find(_cache, user);
                if (a == null)
                {
                    if (_cache.Count >= Max)
                    {   // remove a conta usada há mais tempo
                        // Sorting oldest first also reorders the remaining accounts, and so the
                        // file, by LastUsed.
                        _cache.Sort(delegate (SavedAccount x, SavedAccount y) { return x.LastUsed.CompareTo(y.LastUsed); });
                        _cache.RemoveAt(0);
                    }
                    a = new SavedAccount { User = user };
                    _cache.Add(a);
                }
                else
                {
                    _cache.Remove(a);
                    _cache.Add(a);          // mais recente no fim do arquivo (= topo na página)
                }
                // Null keeps the saved password, while an empty string clears it.
                if (passDpapi != null) a.PassDpapi = passDpapi;
                if (!string.IsNullOrEmpty(client)) a.Client = client == "novo" ? "novo" : "flash";
                if (server > 0)
                {   // trocou de servidor: o personagem antigo não vale mais
                    // The old character is cleared only on a real change of server; a character
                    // passed in the same call is applied afterwards and survives.
                    if (a.Server > 0 && a.Server != server) a.Character = "";
                    a.Server = server;
                }
                if (!string.IsNullOrEmpty(serverLabel)) a.ServerLabel = Trunc(serverLabel, 12);
                if (!string.IsNullOrEmpty(character)) a.Character = Trunc(character, 40);
                // Every upsert refreshes LastUsed, which moves the account to the top of All.
                a.LastUsed = Now();
                Write();
            }
            // Raised outside the lock so handlers can call back into Contas without Gate being
            // held.
            Raise();
            return a;
        }

        public static void Rename(string user, string alias)
        {
            lock (Gate)
            {
                var a = Find(user);
                if (a == null) return;
                // Trimmed after cutting, so 24 characters ending in a space become 23; an empty
                // alias makes Display show User.
                a.Alias = Trunc(alias ?? "", 24).Trim();
                Write();
            }
            Raise();
        }

        public static void SetClient(string user, string client)
        {
            lock (Gate)
            {
                var a = Find(user);
                if (a == null) return;
                a.Client = client == "novo" ? "novo" : "flash";
                Write();
            }
            Raise();
        }

        public static void Remove(string user)
        {
            lock (Gate)
            {
                if (_cache == null) _cache = Read();
                var a = Find(_cache, user);
                // An unknown user leaves the file untouched and raises nothing.
                if (a == null) return;
                _cache.Remove(a);
                Write();
            }
            Raise();
        }

        public static void ForgetPassword(string user)
        {
            lock (Gate)
            {
                var a = Find(user);
                if (a == null) return;
                // Only the saved password string is cleared; the account itself stays.
                a.PassDpapi = "";
                Write();
            }
            Raise();
        }

        /// <summary>Descarta o cache (relê do disco no próximo uso) e avisa quem estiver aberto.</summary>
        public static void Reload()
        {
            // The next access rereads the file from PathNow.
            lock (Gate) { _cache = null; }
            Raise();
        }

        static long Now()
        {
            // Whole seconds; the cast drops the fraction.
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
        }
    }
}
