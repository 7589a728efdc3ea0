using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace BelbeFen
{
    /// <summary>
    /// Uma resposta da API auth.php.
    /// </summary>
    [DataContract]
    public sealed class ApiReply
    {
        /// <summary>
        /// Members missing from the JSON keep their defaults (false, null, 0), so Servers may be
        /// null and Server 0.
        /// </summary>
        [DataMember(Name = "ok")] public bool Ok { get; set; }
        [DataMember(Name = "error")] public string Error { get; set; }
        [DataMember(Name = "username")] public string Username { get; set; }
        [DataMember(Name = "ticket")] public string Ticket { get; set; }
        [DataMember(Name = "challenge")] public string Challenge { get; set; }
        [DataMember(Name = "csid")] public string Csid { get; set; }
        [DataMember(Name = "movie")] public string Movie { get; set; }
        [DataMember(Name = "flashvars")] public string FlashVars { get; set; }
        [DataMember(Name = "field")] public string Field { get; set; }
        [DataMember(Name = "created")] public bool Created { get; set; }
        [DataMember(Name = "servidores")] public List<ServerInfo> Servers { get; set; }
        [DataMember(Name = "servidor")] public long Server { get; set; }
    }

    [DataContract]
    public sealed class ServerInfo
    {
        [DataMember(Name = "id")] public long Id { get; set; }
        [DataMember(Name = "rotulo")] public string Label { get; set; }
        [DataMember(Name = "nome")] public string Name { get; set; }
        [DataMember(Name = "estado")] public string State { get; set; }
        [DataMember(Name = "online")] public long Online { get; set; }
        [DataMember(Name = "jogavel")] public bool Playable { get; set; }
        [DataMember(Name = "personagem")] public string Character { get; set; }
        [DataMember(Name = "nivel")] public long Level { get; set; }
        [DataMember(Name = "recomendado")] public bool Recommended { get; set; }
        [DataMember(Name = "abre_em")] public long OpensAt { get; set; }
        [DataMember(Name = "agora")] public long ServerNow { get; set; }
        [DataMember(Name = "abre_texto")] public string OpensText { get; set; }
        [DataMember(Name = "abre_textos")] public OpensTexts OpensTexts { get; set; }
        /// <summary>Diferença entre o relógio do servidor e o do PC, para a contagem não depender do relógio (errado) do PC.</summary>
        public double ClockOffset = double.NaN;
        // O desserializador não roda o inicializador acima: sem isto ClockOffset viria 0 e o "agora" do servidor nunca valeria.
        [OnDeserializing]
        private void AntesDeLer(StreamingContext c) { ClockOffset = double.NaN; }
        public long SecondsToOpen()
        {
            // Only servers in state "agendado" with a positive opening time count down. All others
            // give 0.
            if (State != "agendado" || OpensAt <= 0) return 0;
            double now = (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            // Example: agora=1000 while the PC reads 990 gives offset 10. With abre_em=1060 the
            // result is 1060-(990+10)=50 seconds, and it keeps falling as the PC clock advances.
            // Without agora, the PC clock is used as is.
            if (double.IsNaN(ClockOffset)) ClockOffset = ServerNow > 0 ? ServerNow - now : 0;
            // Rounded down and never negative.
            return Math.Max(0, (long)Math.Floor(OpensAt - (now + ClockOffset)));
        }
        /// <summary>
        /// A scheduled server becomes playable once its countdown reaches 0, even while jogavel is
        /// still false.
        /// </summary>
        public bool CanPlay { get { return Playable || (State == "agendado" && OpensAt > 0 && SecondsToOpen() <= 0); } }
        public string OpensLabel()
        {
            string textLang = null;
            if (OpensTexts != null)
                textLang = L.Code == "tr" ? OpensTexts.Tr : L.Code == "en" ? OpensTexts.En : L.Code == "es" ? OpensTexts.Es : OpensTexts.Pt;
            return !String.IsNullOrEmpty(textLang) ? textLang : (OpensText ?? "");
        }
    }

    [DataContract]
    public sealed class OpensTexts
    {
        [DataMember(Name = "pt")] public string Pt { get; set; }
        [DataMember(Name = "tr")] public string Tr { get; set; }
        [DataMember(Name = "en")] public string En { get; set; }
        [DataMember(Name = "es")] public string Es { get; set; }
    }

    [DataContract]
    public sealed class UpdateMessage
    {
        [DataMember(Name = "version")] public string Version { get; set; }
        [DataMember(Name = "download_url")] public string DownloadUrl { get; set; }
        [DataMember(Name = "required")] public bool Required { get; set; }
    }

    /// <summary>Resultado da consulta de atualização.</summary>
    public sealed class UpdateInfo
    {
        public bool Available;
        public string Version;
        public string DownloadUrl;
        public bool Required;
    }

    /// <summary>Sessão entregue pelo backend para abrir o jogo.</summary>
    public sealed class GameSession
    {
        public string Username;   // nome da CONTA
        public string Csid;
        public string Movie;
        public string BaseUrl;
        public string Password;   // senha da conta na hora de abrir
        /// <summary>FlashVars da conta/personagem do jogo.</summary>
        public string FlashVars;
        /// <summary>
        /// Servidor escolhido.
        /// </summary>
        public long Server;
        /// <summary>true quando aberto pelo cliente HTML5 ("novo").</summary>
        public bool Html5;
        /// <summary>"flash" ou "novo"</summary>
        public string ClientName { get { return Html5 ? "novo" : "flash"; } }
        /// <summary>
        /// Password and FlashVars are not included.
        /// </summary>
        public override string ToString() { return "GameSession(user=" + Username + (Html5 ? ", cliente=novo, servidor=" + Server : ", movie=" + Movie) + ")"; }
        /// <summary>Pessoas online no servidor da conta (-1 se desconhecido).</summary>
        public long Online = -1;
        /// <summary>Nome do servidor da conta (rotulo, pronto para exibir).</summary>
        public string ServerLabel = "";
        /// <summary>Personagem criado na conta.</summary>
        public string Character = "";
    }

    /// <summary>
    /// Falha de login/registro/captura com o campo que a teve.
    /// </summary>
    public sealed class ApiException : Exception
    {
        public ApiException(string message) : base(message) { }
        /// <summary>
        /// Set after construction, so it can be null.
        /// </summary>
        public string Field { get; set; }
    }

    internal static class LangExt
    {
        /// <summary>Acrescenta o idioma escolhido ao dicionário de parâmetros quando não é pt.</summary>
        public static IDictionary<string, string> WithLang(this Dictionary<string, string> d)
        {
            // Modifies and returns the same dictionary. For pt nothing is added.
            if (L.Code != "pt") d["lang"] = L.Code;
            return d;
        }
    }
}
