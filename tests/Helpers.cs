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

namespace BelbeFen.Tests
{
    /// <summary>Mexe nos controles do launcher como o usuário: campos privados, Enter num botão, diálogos modais.</summary>
    static class Ui
    {
        public static T Get<T>(object o, string field)
        {
            for (Type t = o.GetType(); t != null; t = t.BaseType)
            {
                var f = t.GetField(field, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                if (f != null) return (T)f.GetValue(o);
            }
            throw new MissingFieldException(o.GetType().Name, field);
        }

        /// <summary>Enter com o foco no controle (GoldButton: Pressed).</summary>
        public static void Press(System.Windows.Forms.Control c)
        {
            typeof(System.Windows.Forms.Control).GetMethod("OnKeyDown", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(c, new object[] { new System.Windows.Forms.KeyEventArgs(System.Windows.Forms.Keys.Return) });
        }

        /// <summary>Roda a fila de mensagens até a condição valer (false: tempo esgotado).</summary>
        public static bool Pump(Func<bool> until, int ms = 15000)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            while (!until())
            {
                if (sw.ElapsedMilliseconds > ms) return false;
                System.Windows.Forms.Application.DoEvents();
                Thread.Sleep(10);
            }
            return true;
        }

        /// <summary>Quando um diálogo modal abrir (ShowDialog roda a fila), entrega-o a act.</summary>
        public static void WhenDialog(Action<System.Windows.Forms.Form> act)
        {
            var t = new System.Windows.Forms.Timer { Interval = 100 };
            t.Tick += delegate
            {
                foreach (System.Windows.Forms.Form f in System.Windows.Forms.Application.OpenForms)
                    if (f.Modal && f.Visible)
                    {
                        t.Stop(); t.Dispose();
                        act(f);
                        return;
                    }
            };
            t.Start();
        }

        /// <summary>Os textos de todos os controles dentro de c.</summary>
        public static string Texts(System.Windows.Forms.Control c)
        {
            var sb = new StringBuilder(c.Text).Append('\n');
            foreach (System.Windows.Forms.Control k in c.Controls) sb.Append(Texts(k));
            return sb.ToString();
        }

        /// <summary>O botão dourado de texto dado dentro de c.</summary>
        public static GoldButton Button(System.Windows.Forms.Control c, string text)
        {
            foreach (System.Windows.Forms.Control k in c.Controls)
            {
                if (k is GoldButton && k.Text == text) return (GoldButton)k;
                GoldButton b = Button(k, text);
                if (b != null) return b;
            }
            return null;
        }
    }
}
