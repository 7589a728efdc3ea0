using System;
using System.Runtime.InteropServices;

namespace BelbeFen
{
    /// <summary>
    /// Classe de janela própria do launcher, com a sombra do sistema (CS_DROPSHADOW).
    /// Registrada uma vez; null fora do Windows ou quando o registro falha.
    /// </summary>
    internal static class ClasseJanela
    {
        private const string Nome = "NorroDorJanela";
        private const uint CS_DROPSHADOW = 0x00020000;
        // Global: o WinForms procura a classe com GetClassInfo(NULL, nome) ao criar a janela.
        private const uint CS_GLOBALCLASS = 0x4000;

        private static bool _tentou;
        private static string _pronta;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WNDCLASSEX
        {
            public int cbSize;
            public uint style;
            public IntPtr lpfnWndProc;
            public int cbClsExtra, cbWndExtra;
            public IntPtr hInstance, hIcon, hCursor, hbrBackground;
            public string lpszMenuName, lpszClassName;
            public IntPtr hIconSm;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern ushort RegisterClassEx(ref WNDCLASSEX wc);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr GetModuleHandle(string name);

        [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
        private static extern IntPtr GetProcAddress(IntPtr module, string proc);

        public static string Pronta()
        {
            if (_tentou) return _pronta;
            _tentou = true;
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return null;
            try
            {
                WNDCLASSEX wc = new WNDCLASSEX
                {
                    cbSize = Marshal.SizeOf(typeof(WNDCLASSEX)),
                    style = CS_DROPSHADOW | CS_GLOBALCLASS,
                    lpfnWndProc = GetProcAddress(GetModuleHandle("user32.dll"), "DefWindowProcW"),
                    hInstance = GetModuleHandle(null),
                    lpszClassName = Nome,
                };
                if (wc.lpfnWndProc != IntPtr.Zero && RegisterClassEx(ref wc) != 0) _pronta = Nome;
            }
            catch (Exception) { }
            return _pronta;
        }
    }
}
