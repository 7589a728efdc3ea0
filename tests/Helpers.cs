using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace BelbeFen.Tests
{
    /// <summary>Uma pasta de dados descartável para a execução inteira (config.ini, launcher.log, contas.txt...).</summary>
    static class Home
    {
        static readonly string Dir = Path.Combine(Path.GetTempPath(), "belbefen-tests-" + Guid.NewGuid().ToString("N"));

        static Home()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Dir, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Dir, "data"));
        }

        /// <summary>%APPDATA%\NorroDor, vazia.</summary>
        public static string Fresh()
        {
            string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NorroDor");
            if (!d.StartsWith(Dir)) throw new InvalidOperationException("HOME de teste não pegou: " + d);
            if (Directory.Exists(d)) Directory.Delete(d, true);
            Directory.CreateDirectory(d);
            return d;
        }

        public static string Temp(string name)
        {
            string d = Path.Combine(Dir, name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(d);
            return d;
        }

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }
    }

    /// <summary>Site de teste em http://127.0.0.1:porta/: responde com Answer(caminho, campos) e guarda os pedidos.</summary>
    sealed class TestSite : IDisposable
    {
        readonly HttpListener _l = new HttpListener();
        public readonly string Url;
        public readonly List<string> Hits = new List<string>();
        public Func<string, Dictionary<string, string>, Tuple<int, string>> Answer;

        public TestSite(Func<string, Dictionary<string, string>, Tuple<int, string>> answer)
        {
            Answer = answer;
            Url = "http://127.0.0.1:" + Home.FreePort() + "/";
            _l.Prefixes.Add(Url);
            _l.Start();
            new Thread(Loop) { IsBackground = true }.Start();
        }

        void Loop()
        {
            while (_l.IsListening)
            {
                HttpListenerContext c;
                try { c = _l.GetContext(); } catch (Exception) { return; }
                string body = new StreamReader(c.Request.InputStream).ReadToEnd();
                var form = Form(c.Request.Url.Query.TrimStart('?'));
                foreach (var kv in Form(body)) form[kv.Key] = kv.Value;
                string path = c.Request.Url.AbsolutePath.TrimStart('/');
                lock (Hits) Hits.Add(c.Request.HttpMethod + " " + path);
                Tuple<int, string> r = Answer(path, form);
                byte[] b = Encoding.UTF8.GetBytes(r.Item2);
                c.Response.StatusCode = r.Item1;
                c.Response.ContentType = "application/json";
                c.Response.ContentLength64 = b.Length;
                c.Response.OutputStream.Write(b, 0, b.Length);
                c.Response.Close();
            }
        }

        static Dictionary<string, string> Form(string s)
        {
            var d = new Dictionary<string, string>();
            foreach (string p in s.Split('&'))
            {
                int eq = p.IndexOf('=');
                if (eq > 0) d[Uri.UnescapeDataString(p.Substring(0, eq))] = Uri.UnescapeDataString(p.Substring(eq + 1).Replace('+', ' '));
            }
            return d;
        }

        public static Tuple<int, string> Ok(string json) { return Tuple.Create(200, json); }

        public void Dispose() { try { _l.Stop(); _l.Close(); } catch (Exception) { } }
    }
}
