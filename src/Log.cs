using System;
using System.IO;
using System.Text;

namespace BelbeFen
{
    /// <summary>launcher.log em %APPDATA%\NorroDor: uma linha com data/hora por chamada, de qualquer thread; nunca lança.</summary>
    public static class Log
    {
        static readonly object Gate = new object();

        public static void Write(string text)
        {
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NorroDor");
                lock (Gate)
                {
                    Directory.CreateDirectory(dir);
                    File.AppendAllText(Path.Combine(dir, "launcher.log"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + text + "\r\n", Encoding.UTF8);
                }
            }
            catch (Exception) { }
        }
    }
}
