// Stand-in for the WebView2 runtime: the Chrome DevTools Protocol connection to Debian's chromium.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>Um WebSocket para o endpoint do navegador; sessões achatadas (sessionId) por página.</summary>
    internal sealed class Cdp
    {
        static readonly JsonSerializerSettings Raw = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };
        readonly ClientWebSocket _ws = new ClientWebSocket();
        readonly SemaphoreSlim _send = new SemaphoreSlim(1);
        readonly ConcurrentDictionary<int, TaskCompletionSource<JObject>> _calls = new ConcurrentDictionary<int, TaskCompletionSource<JObject>>();
        int _id;
        volatile bool _closed;

        /// <summary>evento (sessionId ou null, método, params), na thread de leitura</summary>
        public event Action<string, string, JObject> Event;

        public static async Task<Cdp> Connect(string url)
        {
            var c = new Cdp();
            await c._ws.ConnectAsync(new Uri(url), CancellationToken.None);
            Task.Run(c.Loop).Forget();
            return c;
        }

        public async Task<JObject> Call(string method, object prms = null, string session = null)
        {
            int id = Interlocked.Increment(ref _id);
            var tcs = new TaskCompletionSource<JObject>(TaskCreationOptions.RunContinuationsAsynchronously);
            _calls[id] = tcs;
            if (_closed) throw new IOException("DevTools fechou");
            var msg = new JObject { ["id"] = id, ["method"] = method, ["params"] = prms == null ? new JObject() : JObject.FromObject(prms) };
            if (session != null) msg["sessionId"] = session;
            byte[] b = Encoding.UTF8.GetBytes(msg.ToString(Formatting.None));
            await _send.WaitAsync();
            try { await _ws.SendAsync(new ArraySegment<byte>(b), WebSocketMessageType.Text, true, CancellationToken.None); }
            catch { _calls.TryRemove(id, out tcs); throw; }
            finally { _send.Release(); }
            return await tcs.Task;
        }

        async Task Loop()
        {
            var buf = new byte[65536];
            var ms = new MemoryStream();
            try
            {
                for (;;)
                {
                    var r = await _ws.ReceiveAsync(new ArraySegment<byte>(buf), CancellationToken.None);
                    if (r.MessageType == WebSocketMessageType.Close) break;
                    ms.Write(buf, 0, r.Count);
                    if (!r.EndOfMessage) continue;
                    var m = JsonConvert.DeserializeObject<JObject>(Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length), Raw);
                    ms.SetLength(0);
                    TaskCompletionSource<JObject> tcs;
                    if (m["id"] == null)
                    {
                        var h = Event;
                        if (h != null) h((string)m["sessionId"], (string)m["method"], (JObject)m["params"]);
                    }
                    else if (_calls.TryRemove((int)m["id"], out tcs))
                    {
                        if (m["error"] != null) tcs.TrySetException(new InvalidOperationException((string)m["error"]["message"]));
                        else tcs.TrySetResult((JObject)m["result"]);
                    }
                }
            }
            catch { }
            // navegador fechou: ninguém fica esperando resposta
            _closed = true;
            foreach (var c in _calls.Values) c.TrySetException(new IOException("DevTools fechou"));
        }
    }

    internal static class TaskExt
    {
        /// <summary>dispara e esquece, sem exceção não observada</summary>
        public static void Forget(this Task t)
        {
            t.ContinueWith(x => { var e = x.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
