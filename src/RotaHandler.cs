using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace BelbeFen
{
    /// <summary>
    /// Manipulador do HttpClient do ApiClient quando a rede de rotas está ligada: cada pedido vai
    /// por Rede.Buscar, na rota atual e, se ela falhar, nas seguintes. O POST do caminho dado
    /// (cadastro) nunca é repetido em outra rota.
    /// </summary>
    public sealed class RotaHandler : HttpMessageHandler
    {
        readonly string _semRepetir;
        public readonly CookieContainer Cookies = new CookieContainer();

        public RotaHandler(string semRepetir)
        {
            _semRepetir = Caminho(semRepetir);
        }

        // sem a barra do começo e sem a query
        static string Caminho(string p)
        {
            p = p ?? "";
            int q = p.IndexOf('?');
            if (q >= 0) p = p.Substring(0, q);
            return p.TrimStart('/');
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Uri uri = request.RequestUri;
            var headers = new List<KeyValuePair<string, string>>();
            foreach (var h in request.Headers)
                headers.Add(new KeyValuePair<string, string>(h.Key, string.Join(h.Key == "User-Agent" ? " " : ", ", h.Value)));
            byte[] body = null;
            if (request.Content != null)
            {
                foreach (var h in request.Content.Headers)
                    headers.Add(new KeyValuePair<string, string>(h.Key, string.Join(", ", h.Value)));
                body = await request.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            }
            string cookie = Cookies.GetCookieHeader(uri);
            if (cookie.Length > 0) headers.Add(new KeyValuePair<string, string>("Cookie", cookie));
            bool repete = Caminho(uri.AbsolutePath) != _semRepetir;

            Rede.Resposta r;
            try
            {
                r = await Task.Run(delegate
                {
                    return Rede.Buscar(true, request.Method.Method, uri.PathAndQuery, headers, body, repete);
                }, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { throw new HttpRequestException(Rede.Msg(ex), ex); }

            var resp = new HttpResponseMessage((HttpStatusCode)r.Head.Status)
            {
                ReasonPhrase = r.Head.Reason,
                RequestMessage = request,
                Content = new ByteArrayContent(r.Body)
            };
            foreach (var h in r.Head.Headers)
            {
                // o corpo já chega descompactado e com o tamanho próprio
                if (h.Key.Equals("Content-Encoding", StringComparison.OrdinalIgnoreCase)
                    || h.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)
                    || h.Key.Equals("Transfer-Encoding", StringComparison.OrdinalIgnoreCase)) continue;
                if (h.Key.Equals("Set-Cookie", StringComparison.OrdinalIgnoreCase))
                {
                    try { Cookies.SetCookies(uri, h.Value); } catch (Exception) { }
                }
                if (!resp.Headers.TryAddWithoutValidation(h.Key, h.Value))
                    resp.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
            }
            return resp;
        }
    }
}
