using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace BelbeFen
{
    /// <summary>Chamadas do Windows (user32, winmm). Só existem no Windows;
    /// fora dele as de user32 só escrevem uma linha no log.</summary>
    internal static class Native
    {
        private const int WM_NCLBUTTONDOWN = 0x00A1;
        private const int HTCAPTION = 2;

        private static bool Windows { get { return Environment.OSVersion.Platform == PlatformID.Win32NT; } }

        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", EntryPoint = "RegisterHotKey")]
        private static extern bool RegisterHotKeyWin(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll", EntryPoint = "UnregisterHotKey")]
        private static extern bool UnregisterHotKeyWin(IntPtr hWnd, int id);

        [DllImport("winmm.dll")]
        public static extern uint waveOutGetVolume(IntPtr hwo, out uint dwVolume);

        [DllImport("winmm.dll")]
        public static extern uint waveOutSetVolume(IntPtr hwo, uint dwVolume);

        public static bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk)
        {
            if (Windows) return RegisterHotKeyWin(hWnd, id, fsModifiers, vk);
            Log.Write("hotkey: RegisterHotKey só existe no Windows");
            return false;
        }

        public static bool UnregisterHotKey(IntPtr hWnd, int id)
        {
            if (Windows) return UnregisterHotKeyWin(hWnd, id);
            Log.Write("hotkey: UnregisterHotKey só existe no Windows");
            return false;
        }

        /// <summary>Arrasta a janela como se fosse pela barra de título.</summary>
        public static void DragWindow(Form f)
        {
            if (!Windows) { Log.Write("arrastar janela: só existe no Windows"); return; }
            ReleaseCapture();
            SendMessage(f.Handle, WM_NCLBUTTONDOWN, (IntPtr)HTCAPTION, IntPtr.Zero);
        }
    }
}
