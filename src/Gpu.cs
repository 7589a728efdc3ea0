using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;

namespace BelbeFen
{
    /// <summary>
    /// Pede ao Windows que rode estas apps na GPU de alto desempenho.
    ///
    /// A chave é HKCU\Software\Microsoft\DirectX\UserGpuPreferences e vale por executável,
    /// indicado pelo caminho. Por isso registramos o próprio exe e o msedgewebview2.exe
    /// (onde roda o WebView2) — registrar só este último não afeta o launcher.
    ///
    /// Isto é uma *preferência*, não garantia: num notebook de GPU dupla (iGPU + dGPU) o Windows
    /// atende, o que é o pretendido. Em desktop com uma GPU só é ignorado e não faz diferença.
    /// </summary>
    internal static class Gpu
    {
        private const string KeyPath = @"Software\Microsoft\DirectX\UserGpuPreferences";
        private const string High = "GpuPreference=2;";   // 2 = alto desempenho

        public static void RegisterAll(Settings settings)
        {
            // Missing settings count as the preference being off.
            if (settings == null || !settings.GpuAlta) {
                Log.Write("gpu: preferência alto desempenho desligada (gpu_alta=0)");
                return;
            }
            // Wrapped on its own so a failure for the launcher's exe still lets the WebView2 exes
            // be registered.
            try { Register(Application.ExecutablePath); } catch (Exception ex) { Log.Write("gpu: " + ex.Message); }
            foreach (string exe in WebView2Exes())
                Register(exe);
        }

        private static IEnumerable<string> WebView2Exes()
        {
            var roots = new List<string>();
            // In a 32-bit process ProgramFiles points to the x86 folder, so ProgramW6432 adds the
            // 64-bit one. LOCALAPPDATA covers a per-user install.
            foreach (string env in new[] { "ProgramFiles(x86)", "ProgramFiles", "ProgramW6432", "LOCALAPPDATA" }) {
                string v = Environment.GetEnvironmentVariable(env);
                if (!string.IsNullOrEmpty(v)) roots.Add(Path.Combine(v, "Microsoft", "EdgeWebView", "Application"));
            }
            // In a 64-bit process ProgramFiles and ProgramW6432 give the same root, and this set
            // drops the repeat. Each version folder under a root gives its own exe.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string root in roots) {
                string[] dirs;
                try { if (!Directory.Exists(root)) continue; dirs = Directory.GetDirectories(root); }
                catch (Exception) { continue; }
                foreach (string d in dirs) {
                    string exe = Path.Combine(d, "msedgewebview2.exe");
                    if (File.Exists(exe) && seen.Add(exe)) yield return exe;   // cobre versões múltiplas
                }
            }
        }

        /// <summary>Registra um processo pelo pid — pega também um aninhado que o launcher não tenha apontado.</summary>
        public static void RegisterProcess(uint pid)
        {
            try {
                // MainModule can throw for a process of another bitness or without access; the
                // catch below logs it.
                using (var p = Process.GetProcessById((int)pid)) {
                    string exe = p.MainModule != null ? p.MainModule.FileName : null;
                    if (!string.IsNullOrEmpty(exe)) Register(exe);
                }
            } catch (Exception ex) { Log.Write("gpu: processo " + pid + ": " + ex.Message); }
        }

        private static readonly HashSet<string> Done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <returns>true se escreveu agora; false se já estava certo ou falhou.</returns>
        public static bool Register(string exePath)
        {
            if (string.IsNullOrEmpty(exePath)) return false;
            // Each path is tried only once per run, even when it was skipped or the write failed.
            // The lock lets several threads call this.
            lock (Done) { if (!Done.Add(exePath)) return false; }
            try {
                // CreateSubKey abre a existente; não apaga nada dela.
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(KeyPath, RegistryKeyPermissionCheck.ReadWriteSubTree)) {
                    if (k == null) return false;
                    // The value name is the full exe path, so a change of install folder means a
                    // new entry.
                    string atual = k.GetValue(exePath) as string;
                    if (!string.IsNullOrEmpty(atual)) {          // já tem outra preferência: respeita
                        Log.Write("gpu: " + Path.GetFileName(exePath) + " já tem preferência (" + atual.Trim() + ")");
                        return false;
                    }
                    k.SetValue(exePath, High, RegistryValueKind.String);
                    Log.Write("gpu: alto desempenho registrado para " + exePath);
                    return true;
                }
            } catch (Exception ex) { Log.Write("gpu: registro falhou (" + Path.GetFileName(exePath) + "): " + ex.Message); return false; }
        }

        /// <summary>O que o Windows tem registrado para o launcher (diagnóstico).</summary>
        public static string Current()
        {
            try {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(KeyPath)) {
                    string v = k == null ? null : k.GetValue(Application.ExecutablePath) as string;
                    // "-" means no preference is set for the launcher, and "?" means the key could
                    // not be read.
                    return string.IsNullOrEmpty(v) ? "-" : v.Trim();
                }
            } catch (Exception) { return "?"; }
        }
    }
}
