using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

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
    /// <summary>Continuações voltam pela fila desta thread, como na UI do launcher (o contexto WinForms
    /// do Mono fica na thread que o criou primeiro, e o xunit troca de thread).</summary>
    sealed class UiContext : SynchronizationContext, IDisposable
    {
        readonly Control _c = new Control();
        readonly SynchronizationContext _old = Current;
        public UiContext() { IntPtr h = _c.Handle; SetSynchronizationContext(this); }
        public override void Post(SendOrPostCallback d, object state) { _c.BeginInvoke(d, state); }
        public void Dispose() { SetSynchronizationContext(_old); _c.Dispose(); }
    }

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
        public static void Press(Control c)
        {
            typeof(Control).GetMethod("OnKeyDown", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(c, new object[] { new KeyEventArgs(Keys.Return) });
        }

        /// <summary>Roda a fila de mensagens até a condição valer (false: tempo esgotado).</summary>
        public static bool Pump(Func<bool> until, int ms = 15000)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            while (!until())
            {
                if (sw.ElapsedMilliseconds > ms) return false;
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return true;
        }

        /// <summary>
        /// Quando um diálogo modal abrir (ShowDialog roda a fila), entrega-o a act; pula o de baixo (over)
        /// e fecha o que ficar aberto (um inesperado após 5 s), para um teste quebrado não travar a execução.
        /// </summary>
        public static System.Windows.Forms.Timer WhenDialog(Form over, Action<Form> act)
        {
            var t = new System.Windows.Forms.Timer { Interval = 100 };
            t.Tick += delegate
            {
                foreach (Form f in Application.OpenForms)
                    if (f.Modal && f.Visible && f != over)
                    {
                        t.Stop();
                        var stray = new System.Windows.Forms.Timer { Interval = 5000 };
                        stray.Tick += delegate
                        {
                            foreach (Form g in Application.OpenForms)
                                if (g.Modal && g.Visible && g != f && g != over) g.DialogResult = DialogResult.Abort;
                        };
                        stray.Start();
                        using (stray)
                        using (new UiContext())
                            try { act(f); } catch (Exception) { }
                        if (f.DialogResult == DialogResult.None) f.DialogResult = DialogResult.Abort;
                        return;
                    }
            };
            t.Start();
            return t;
        }

        /// <summary>Roda start com as continuações nesta thread e espera a tarefa acabar.</summary>
        public static bool OnUi(Func<Task> start)
        {
            using (new UiContext())
            {
                Task t = start();
                return Pump(delegate { return t.IsCompleted; }, 20000);
            }
        }

        /// <summary>Os textos de todos os controles dentro de c.</summary>
        public static string Texts(Control c)
        {
            var sb = new StringBuilder(c.Text).Append('\n');
            foreach (Control k in c.Controls) sb.Append(Texts(k));
            return sb.ToString();
        }

        /// <summary>O botão dourado de texto dado dentro de c.</summary>
        public static GoldButton Button(Control c, string text)
        {
            foreach (Control k in c.Controls)
            {
                if (k is GoldButton && k.Text == text) return (GoldButton)k;
                GoldButton b = Button(k, text);
                if (b != null) return b;
            }
            return null;
        }
    }
}
