using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace BelbeFen
{
    static class Program
    {
        /// <summary>Ícone das janelas do launcher (recurso embutido).</summary>
        public static Icon AppIcon = new Icon(typeof(Program).Assembly.GetManifestResourceStream("BelbeFen.img.app.ico"));

        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Settings settings = Settings.Load();
            L.Set(settings.Lang);
            Log.Write("NorroDor " + ApiClient.Version + " iniciando (" + L.Code + (settings.Rede ? ", rede de rotas" : "") + ")");
            Import2x.IfFirstRun(settings);
            Gpu.RegisterAll(settings);
            if (settings.Rede)
            {
                Rede.LogFn = Log.Write;
                Rede.VerifySig = Attest.VerifySig;
                Rede.TesteParada = settings.RotaTesteParada;
                Rede.SiteHost = new Uri(Sh.S("Base")).Host;
                Rede.Iniciar(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NorroDor"),
                    "BelbeFen/" + ApiClient.Version, L.Code);
                LocalProxy.Start();
            }

            using (ApiClient api = new ApiClient())
            {
                string message = null;
                while (true)
                {
                    GameSession session;
                    using (LoginFrame login = new LoginFrame(settings, api, message))
                    {
                        Application.Run(login);
                        session = login.Session;
                    }
                    if (session == null) return;
                    using (GameForm game = new GameForm(api, session, settings))
                    {
                        Application.Run(game);
                        if (!game.BackToLogin) return;
                        message = game.LoginMessage;
                    }
                }
            }
        }
    }
}
