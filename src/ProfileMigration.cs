using System;
using System.IO;

namespace BelbeFen
{
    /// <summary>
    /// Pastas do navegador compartilhado e a mudança do perfil antigo (uma pasta WebView2 por
    /// conta em cliente_novo) para um perfil dentro do navegador compartilhado.
    /// </summary>
    internal static class ProfileMigration
    {
        static string Root()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NorroDor");
        }

        /// <summary>UserDataFolder do navegador compartilhado (baseDir null = %LOCALAPPDATA%\NorroDor\navegador).</summary>
        public static string SharedUserDataFolder(string baseDir)
        {
            return baseDir ?? Path.Combine(Root(), "navegador");
        }

        /// <summary>Perfil padrão do WebView2 na pasta antiga da conta: &lt;base&gt;\&lt;profile&gt;\EBWebView\Default
        /// (baseDir null = %LOCALAPPDATA%\NorroDor\cliente_novo).</summary>
        public static string OldDefaultProfile(string baseDir, string profile)
        {
            return Path.Combine(baseDir ?? Path.Combine(Root(), "cliente_novo"), profile, "EBWebView", "Default");
        }

        /// <summary>Nome do perfil da conta no navegador compartilhado (a sonda "fm__sonda" nunca coincide).</summary>
        public static string ProfileName(string profile)
        {
            return "fm_" + profile;
        }

        /// <summary>
        /// Move a pasta old para dst. Entre volumes diferentes o Move falha: copia arquivo a
        /// arquivo e apaga; um arquivo que falha vai para o log e fica na pasta antiga.
        /// Devolve um resumo curto para o log.
        /// </summary>
        public static string Migrate(string old, string dst, Action<string> log)
        {
            try
            {
                int total = Directory.GetFiles(old, "*", SearchOption.AllDirectories).Length;
                string parent = Path.GetDirectoryName(dst);
                if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);
                try
                {
                    Directory.Move(old, dst);
                    return "movido (" + total + " arquivos)";
                }
                catch (IOException e) { log("perfil: move falhou (" + e.Message + "), copiando"); }

                int moved = 0, failed = 0;
                foreach (string f in Directory.GetFiles(old, "*", SearchOption.AllDirectories))
                {
                    string to = Path.Combine(dst, f.Substring(old.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(to));
                        File.Copy(f, to, true);
                        File.Delete(f);
                        moved++;
                    }
                    catch (Exception e)
                    {
                        failed++;
                        log("perfil: não copiou " + f + ": " + e.Message);
                    }
                }
                if (failed > 0) return "copiado " + moved + " de " + total + " arquivos, " + failed + " falharam (ficaram na pasta antiga)";
                try { Directory.Delete(old, true); }   // só sobraram pastas vazias
                catch (Exception e) { log("perfil: pasta antiga ficou: " + e.Message); }
                return "copiado (" + moved + " arquivos)";
            }
            catch (Exception e)
            {
                return "erro: " + e.Message;
            }
        }
    }
}
