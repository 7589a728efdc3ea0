/*
 * Imports the last account saved by a 2.x install into fresh settings. It reads users.cache from
 * the roaming application data folder, decrypts it with Rijndael (ECB, PKCS7), and parses it as a
 * JSON list of entries. It copies the first entry's user name, and its password when marked
 * remembered, into the settings and then saves them. Any exception is caught and logged by its
 * type name only.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;

namespace BelbeFen
{
    internal static class Import2x
    {
        private const string Key2x = "REPLACE_WITH_32_BYTE_2X_KEY_HERE";

        public static void IfFirstRun(Settings settings)
        {
            // Only fresh settings are filled, so an existing user's choices are not overwritten.
            if (!settings.IsNew) return;
            try
            {
                var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Forja Garralia", "App", "Cache", "users.cache");
                // Files over 1 MiB (1024 * 1024 bytes) are skipped before being read into memory.
                if (!File.Exists(path) || new FileInfo(path).Length > 1024 * 1024) return;
                var encoded = File.ReadAllText(path).Trim();
                if (encoded.Length == 0) return;

                string json;
                using (var r = new RijndaelManaged { Key = Encoding.UTF8.GetBytes(Key2x), Mode = CipherMode.ECB, Padding = PaddingMode.PKCS7 })
                {
                    var b = Convert.FromBase64String(encoded);
                    json = Encoding.UTF8.GetString(r.CreateDecryptor().TransformFinalBlock(b, 0, b.Length));
                }

                List<Entry> entries;
                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                    entries = (List<Entry>)new DataContractJsonSerializer(typeof(List<Entry>)).ReadObject(ms);
                if (entries == null || entries.Count == 0 || string.IsNullOrEmpty(entries[0].Username)) return;

                var e = entries[0];
                // Entry fields are themselves Base64 text; a bad field decodes to "", which the
                // length check rejects, so a user name of 0 or over 32 characters leaves the
                // settings untouched.
                var user = UnB64(e.Username);
                if (user.Length == 0 || user.Length > 32) return;

                settings.LastUser = user;
                settings.RememberUser = true;
                // The password is kept only when the remember field decodes to exactly "true" and
                // the password has 1–64 characters; it is stored through SavedSecret.Protect.
                if (UnB64(e.Remember) == "true" && !string.IsNullOrEmpty(e.Pwd))
                {
                    var pwd = UnB64(e.Pwd);
                    if (pwd.Length > 0 && pwd.Length <= 64)
                    {
                        settings.RememberPassword = true;
                        settings.SavedPassword = SavedSecret.Protect(pwd);
                    }
                }
                settings.Save();
                Log.Write("imported the last 2.x account (password " + (settings.RememberPassword ? "remembered" : "not saved") + ")");
            }
            catch (Exception ex)
            {
                Log.Write("2.x account import skipped: " + ex.GetType().Name);
            }
        }

        /// <summary>
        /// Returns "" for null, empty or invalid Base64 instead of throwing, so one malformed field
        /// does not abort the import.
        /// </summary>
        private static string UnB64(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            try { return Encoding.Default.GetString(Convert.FromBase64String(s)); }
            catch (Exception) { return ""; }
        }

        /// <summary>
        /// Maps the cache's lowercase JSON keys onto these properties.
        /// </summary>
        [DataContract]
        private sealed class Entry
        {
            [DataMember(Name = "type")] public string Type { get; set; }
            [DataMember(Name = "username")] public string Username { get; set; }
            [DataMember(Name = "pwd")] public string Pwd { get; set; }
            [DataMember(Name = "remember")] public string Remember { get; set; }
        }
    }
}
