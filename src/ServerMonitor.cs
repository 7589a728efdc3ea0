using System;
using System.Diagnostics;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace BelbeFen
{
    /// <summary>
    /// Mede o ping (tempo de abrir uma conexão TCP) até host:port, na hora e depois a cada 5 s,
    /// fora da thread da UI. Host null = parado. Changed vem da thread do timer.
    /// </summary>
    internal sealed class ServerMonitor : IDisposable
    {
        private const int Period = 5000;
        private const int ConnectTimeout = 3000;   // sem resposta em 3 s = indisponível

        private readonly object _lock = new object();
        private readonly Timer _timer;
        private string _host;
        private int _port;
        private int _gen;           // muda a cada Retarget: medida do alvo antigo é descartada
        private bool _disposed;
        private long _ms = -1;
        private bool _measured;

        /// <summary>Chamado depois de cada medida (em outra thread).</summary>
        public event Action Changed;

        public ServerMonitor(string host, int port)
        {
            _timer = new Timer(delegate { Tick(); }, null, Timeout.Infinite, Timeout.Infinite);
            Retarget(host, port);
        }

        /// <summary>Última medida em ms; -1 quando a conexão falhou (ou antes da primeira).</summary>
        public long Ms { get { lock (_lock) return _ms; } }

        /// <summary>Já houve uma medida para o alvo atual.</summary>
        public bool Measured { get { lock (_lock) return _measured; } }

        /// <summary>Troca o alvo e mede na hora (host null para).</summary>
        public void Retarget(string host, int port)
        {
            lock (_lock)
            {
                if (_disposed) return;
                _host = host;
                _port = port;
                _gen++;
                _ms = -1;
                _measured = false;
                if (host == null) _timer.Change(Timeout.Infinite, Timeout.Infinite);
                else _timer.Change(0, Period);
            }
        }

        private void Tick()
        {
            string host;
            int port, gen;
            lock (_lock)
            {
                if (_disposed || _host == null) return;
                host = _host; port = _port; gen = _gen;
            }
            long ms = Measure(host, port);
            lock (_lock)
            {
                if (_disposed || gen != _gen) return;
                _ms = ms;
                _measured = true;
            }
            Action h = Changed;
            if (h != null) h();
        }

        private static long Measure(string host, int port)
        {
            try
            {
                using (TcpClient c = new TcpClient())
                {
                    Stopwatch sw = Stopwatch.StartNew();
                    Task t = c.ConnectAsync(host, port);
                    if (!t.Wait(ConnectTimeout)) return -1;
                    return sw.ElapsedMilliseconds;
                }
            }
            catch (Exception) { return -1; }
        }

        public void Dispose()
        {
            lock (_lock)
            {
                if (_disposed) return;
                _disposed = true;
                _timer.Dispose();
            }
        }
    }
}
