using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace BelbeFen
{
    /// <summary>WM_DPICHANGED: a janela mantém o tamanho e só vai para o retângulo sugerido.</summary>
    internal static class Dpi
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct RECT { public int Left, Top, Right, Bottom; }

        public static void Keep(Form f, ref Message m)
        {
            RECT r = (RECT)Marshal.PtrToStructure(m.LParam, typeof(RECT));
            f.Location = new Point(r.Left, r.Top);
            m.Result = System.IntPtr.Zero;
        }
    }
}
