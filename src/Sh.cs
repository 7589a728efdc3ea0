using System.Configuration;

namespace BelbeFen
{
    /// <summary>Endereços e chaves do site: vêm do sh.config ao lado do exe (App.config: appSettings file="sh.config").</summary>
    public static class Sh
    {
        public static string S(string name) { return ConfigurationManager.AppSettings[name]; }
    }
}
