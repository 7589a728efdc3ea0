/*
 * Loads and saves launcher preferences as key=value lines in a UTF-8 file under the user's
 * application data folder. Load starts from the field defaults, applies each line through Set,
 * then forces fps, obs and language back to known values. A missing file is reported through
 * IsNew, and read or write errors are only logged, never thrown. Save writes every field in a
 * fixed order, using the same key names and the 1/0 booleans that Load accepts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BelbeFen
{
    /// <summary>
    /// Preferências do launcher em %APPDATA%\NorroDor\config.ini, uma "chave=valor" por linha (UTF-8).
    /// Chave desconhecida é ignorada; valor ruim mantém o padrão.
    /// </summary>
    public sealed class Settings
    {
        public string Lang = "pt";
        public string LastUser = "";
        public bool RememberUser;
        public bool RememberPassword;
        /// <summary>
        /// Load and Save store this string as-is, with no conversion of their own.
        /// </summary>
        public string SavedPassword = "";   // cifrada pelo SavedSecret
        public int Fps = 30;
        public bool FpsLivre;
        public string Quality = "high";     // high | medium | low
        public string Obs = "auto";         // auto | sempre | nunca
        public bool Muted;
        public bool StatusBar = true;
        public bool PainelContas = true;
        public bool DontConfirmClose;
        /// <summary>
        /// Width and Height only accept positive integers from the file. Zero or a negative value
        /// keeps 1000 × 600.
        /// </summary>
        public int Width = 1000;            // área do jogo
        public int Height = 600;
        public bool Maximized;
        public bool GpuAlta = true;
        public bool Rede;
        public string RotaTesteParada = "";

        /// <summary>true quando o config.ini não existia no Load (primeira execução).</summary>
        public bool IsNew { get; private set; }

        /// <summary>Os presets de fps que Html5Script.MapFps conhece.</summary>
        public static readonly int[] FpsChoices = { 30, 35, 45, 60, 120 };

        /// <summary>
        /// Requires an exact preset: 40 is rejected and Load resets it to 30.
        /// </summary>
        public static bool FpsOk(int fps) { return Array.IndexOf(FpsChoices, fps) >= 0; }
        public static bool ObsOk(string o) { return o == "auto" || o == "sempre" || o == "nunca"; }

        static string FilePath
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NorroDor", "config.ini"); }
        }

        public static Settings Load()
        {
            var s = new Settings();
            string p = FilePath;
            s.IsNew = !File.Exists(p);
            // On first run the defaults are returned unvalidated, since they are already valid.
            if (s.IsNew) return s;
            try
            {
                // Lines without '=' or starting with '=' are skipped. Only the first '=' splits
                // the line, so a value may itself contain '='. A repeated key overwrites the
                // earlier one.
                foreach (string line in File.ReadAllLines(p, Encoding.UTF8))
                {
                    int eq = line.IndexOf('=');
                    if (eq <= 0) continue;
                    // Key and value are trimmed, so surrounding spaces in a string value do not
                    // survive a save and load.
                    s.Set(line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim());
                }
            }
            catch (Exception ex) { Log.Write("config.ini: " + ex.Message); }
            // fps, obs e idioma só dentro do que o launcher conhece
            if (!FpsOk(s.Fps)) s.Fps = 30;
            // Runs after the try, so a read that fails partway still gets validated, with the keys
            // read so far applied.
            if (!ObsOk(s.Obs)) s.Obs = "auto";
            if (!L.Valid(s.Lang)) s.Lang = "pt";
            return s;
        }

        /// <summary>
        /// Keys are matched case-sensitively and unknown keys fall through. Quality is checked
        /// here, while fps, obs and lang are checked afterwards in Load.
        /// </summary>
        void Set(string k, string v)
        {
            switch (k)
            {
                case "lang": Lang = v; break;
                case "last_user": LastUser = v; break;
                case "remember_user": Bool(v, ref RememberUser); break;
                case "remember_password": Bool(v, ref RememberPassword); break;
                case "saved_password": SavedPassword = v; break;
                case "fps": Int(v, ref Fps); break;
                case "fps_livre": Bool(v, ref FpsLivre); break;
                case "quality": if (v == "high" || v == "medium" || v == "low") Quality = v; break;
                case "obs": Obs = v; break;
                case "muted": Bool(v, ref Muted); break;
                case "status_bar": Bool(v, ref StatusBar); break;
                case "painel_contas": Bool(v, ref PainelContas); break;
                case "dont_confirm_close": Bool(v, ref DontConfirmClose); break;
                case "width": Int(v, ref Width); break;
                case "height": Int(v, ref Height); break;
                case "maximized": Bool(v, ref Maximized); break;
                case "gpu_alta": Bool(v, ref GpuAlta); break;
                case "rede": Bool(v, ref Rede); break;
                case "rota_teste_parada": RotaTesteParada = v; break;
            }
        }

        static void Bool(string v, ref bool b)
        {
            // Only "1", "true", "0" and "false" are recognized. Anything else, such as "True" or
            // "yes", leaves the current value.
            if (v == "1" || v == "true") b = true;
            else if (v == "0" || v == "false") b = false;
        }

        static void Int(string v, ref int i)
        {
            int n;
            // Parsing uses invariant culture and rejects zero and negatives, so "-5", "0" or "abc"
            // keep the previous value.
            if (int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out n) && n > 0) i = n;
        }

        public void Save()
        {
            var sb = new StringBuilder();
            Action<string, object> kv = delegate(string k, object v)
            {
                // Booleans are written as 1/0 to match Bool, and other values go through
                // invariant-culture formatting. Each line ends with CRLF.
                sb.Append(k).Append('=').Append(v is bool ? ((bool)v ? "1" : "0") : Convert.ToString(v, CultureInfo.InvariantCulture)).Append("\r\n");
            };
            kv("lang", Lang); kv("last_user", LastUser); kv("remember_user", RememberUser);
            kv("remember_password", RememberPassword); kv("saved_password", SavedPassword);
            kv("fps", Fps); kv("fps_livre", FpsLivre); kv("quality", Quality); kv("obs", Obs);
            kv("muted", Muted); kv("status_bar", StatusBar); kv("painel_contas", PainelContas);
            kv("dont_confirm_close", DontConfirmClose); kv("width", Width); kv("height", Height);
            kv("maximized", Maximized); kv("gpu_alta", GpuAlta); kv("rede", Rede);
            kv("rota_teste_parada", RotaTesteParada);
            try
            {
                // The folder does not exist on first run, so it is created before the write.
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
                // Uses UTF-8 without a byte order mark, and a failed write is only logged.
                File.WriteAllText(FilePath, sb.ToString(), new UTF8Encoding(false));
            }
            catch (Exception ex) { Log.Write("config.ini save failed: " + ex.Message); }
        }
    }
}
