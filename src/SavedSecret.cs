using System;
using System.Security.Cryptography;
using System.Text;

namespace BelbeFen
{
    /// <summary>
    /// Senhas guardadas cifradas pelo DPAPI do usuário do Windows (texto base64). Protect/Unprotect
    /// para a senha da tela de login (Settings), ProtectConta/UnprotectConta para o contas.txt; cada
    /// par com a sua entropia, então um não abre o do outro.
    /// </summary>
    public static class SavedSecret
    {
        static readonly byte[] Entropia = Encoding.UTF8.GetBytes("BelbeFen|login");
        static readonly byte[] EntropiaConta = Encoding.UTF8.GetBytes("BelbeFen|contas");

        public static string Protect(string plain) { return Cifra(plain, Entropia); }
        public static string Unprotect(string b64) { return Decifra(b64, Entropia); }
        public static string ProtectConta(string plain) { return Cifra(plain, EntropiaConta); }
        public static string UnprotectConta(string b64) { return Decifra(b64, EntropiaConta); }

        static string Cifra(string plain, byte[] entropy)
        {
            byte[] b = ProtectedData.Protect(Encoding.UTF8.GetBytes(plain ?? ""), entropy, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(b);
        }

        // "" para vazio, de outro usuário/PC ou quebrado
        static string Decifra(string b64, byte[] entropy)
        {
            if (string.IsNullOrEmpty(b64)) return "";
            try
            {
                byte[] b = ProtectedData.Unprotect(Convert.FromBase64String(b64), entropy, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(b);
            }
            catch (Exception) { return ""; }
        }
    }
}
