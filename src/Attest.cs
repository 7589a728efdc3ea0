using System;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace BelbeFen
{
    /// <summary>Confere o servidor: pino do certificado, o site respondendo e a assinatura do rotas.json.</summary>
    public static class Attest
    {
        /// <summary>
        /// Aceita o certificado quando o SHA-256 (base64) da sua chave pública é um dos de Sh.S("Pin");
        /// sem pino configurado, vale a validação normal da cadeia.
        /// </summary>
        public static void Pin(HttpClientHandler h)
        {
            string pins = Sh.S("Pin") ?? "";
            h.ServerCertificateCustomValidationCallback = delegate(HttpRequestMessage req, X509Certificate2 cert, X509Chain chain, SslPolicyErrors err)
            {
                if (pins.Trim().Length == 0) return err == SslPolicyErrors.None;
                if (cert == null) return false;
                string hash;
                using (var sha = SHA256.Create()) hash = Convert.ToBase64String(sha.ComputeHash(cert.GetPublicKey()));
                foreach (string p in pins.Split(','))
                    if (p.Trim() == hash) return true;
                return false;
            };
        }

        /// <summary>GET na raiz do site pelo cliente dado: true só com resposta 2xx.</summary>
        public static async Task<bool> Verify(HttpClient http, Uri site, CancellationToken ct)
        {
            try
            {
                using (var resp = await http.GetAsync(site, ct).ConfigureAwait(false))
                    return resp.IsSuccessStatusCode;
            }
            catch (Exception) { return false; }
        }

        /// <summary>Assinatura do rotas.json: RSA PKCS#1 v1.5 / SHA-256 com a chave de Sh.S("RotasKey"), sig em base64.</summary>
        public static bool VerifySig(byte[] data, string sig)
        {
            try
            {
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(Sh.S("RotasKey"));
                    return rsa.VerifyData(data, Convert.FromBase64String(sig.Trim()), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            catch (Exception) { return false; }
        }
    }
}
