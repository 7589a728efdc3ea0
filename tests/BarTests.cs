/*
 * xUnit tests for the status bar widgets and the browser profile move. A ServerMonitor pings a
 * loopback TcpListener and feeds the StatusPill. ProfileMigration is run on temporary folders,
 * with and without a failing destination. The pill and ZoomButton are driven by synthetic
 * mouse-ups, and their private fields are read through Ui.Get. Each test starts from a fresh Home
 * and Portuguese texts, so expected strings can be built with L.T and L.F.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace BelbeFen.Tests
{
    public class BarTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so this reset runs before each one. Expected
        /// texts then follow the pt table.
        /// </summary>
        public BarTests() { Home.Fresh(); L.Set("pt"); }

        /// <summary>
        /// OnMouseUp is protected, so it is invoked by reflection. The click uses one click count
        /// and no wheel delta, at horizontal position x and the control's vertical middle.
        /// </summary>
        static void Up(Control c, MouseButtons b, int x)
        {
            typeof(Control).GetMethod("OnMouseUp", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(c, new object[] { new MouseEventArgs(b, 1, x, c.Height / 2, 0) });
        }

        [Fact]
        public void Ping_to_the_game_server_shows_in_the_pill_then_unreachable()
        {
            // Port 0 lets the OS pick a free port. The listener never accepts, but connections
            // still complete into its backlog, which is enough for a TCP ping.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int changes = 0;
            try
            {
                using (var tips = new ToolTip())
                using (var pill = new StatusPill(tips))
                using (var m = new ServerMonitor(null, 0))
                {
                    // Changed can fire off the test thread, hence the Interlocked counter and the
                    // SpinUntil waits with a 5 second limit.
                    m.Changed += delegate { Interlocked.Increment(ref changes); };
                    pill.Monitor = m;
                    // The pill reads the monitor only when Measured is called. Before any Retarget
                    // it shows the connecting text.
                    pill.Measured();
                    Assert.Equal(L.T("Conectando…"), Ui.Get<string>(pill, "_ping"));

                    m.Retarget("127.0.0.1", ((IPEndPoint)l.LocalEndpoint).Port);
                    Assert.True(SpinWait.SpinUntil(delegate { return changes == 1; }, 5000));
                    Assert.InRange(m.Ms, 0, 3000);
                    pill.Measured();
                    Assert.Equal(L.F("Online  ·  {0} ms", m.Ms), Ui.Get<string>(pill, "_ping"));

                    // Nothing listens on a FreePort, so the connect fails. The second change
                    // reports -1, which the pill shows as unavailable.
                    m.Retarget("127.0.0.1", Home.FreePort());
                    Assert.True(SpinWait.SpinUntil(delegate { return changes == 2; }, 5000));
                    Assert.Equal(-1, m.Ms);
                    pill.Measured();
                    Assert.Equal(L.T("Servidor indisponível"), Ui.Get<string>(pill, "_ping"));
                }
            }
            finally { l.Stop(); }
        }

        [Fact]
        public void Old_profile_moves_into_the_shared_browser()
        {
            // The old profile holds one file at the top and one inside a subfolder. All of it must
            // end up under the shared EBWebView folder for the same user, and the old folder must
            // be gone.
            string old = ProfileMigration.OldDefaultProfile(Home.Temp("cliente_novo"), "ana");
            Directory.CreateDirectory(Path.Combine(old, "Local Storage"));
            File.WriteAllText(Path.Combine(old, "Cookies"), "c");
            File.WriteAllText(Path.Combine(old, "Local Storage", "000003.log"), "ls");
            string dst = Path.Combine(Home.Temp("navegador"), "EBWebView", ProfileMigration.ProfileName("ana"));
            var log = new List<string>();

            string summary = ProfileMigration.Migrate(old, dst, log.Add);
            Assert.Equal("c", File.ReadAllText(Path.Combine(dst, "Cookies")));
            Assert.Equal("ls", File.ReadAllText(Path.Combine(dst, "Local Storage", "000003.log")));
            Assert.False(Directory.Exists(old));
            // The summary counts files, so the nested file counts toward the two.
            Assert.Contains("2 arquivos", summary);
        }

        [Fact]
        public void Migrate_copies_when_the_move_fails_and_leaves_the_file_that_fails()
        {
            string old = Home.Temp("velho"), dst = Home.Temp("novo");   // destino existente: o Move falha
            Directory.CreateDirectory(Path.Combine(old, "Local Storage"));
            File.WriteAllText(Path.Combine(old, "Cookies"), "c");
            File.WriteAllText(Path.Combine(old, "Local Storage", "000003.log"), "ls");
            File.WriteAllText(Path.Combine(dst, "Local Storage"), "");   // um arquivo no lugar da pasta: este não copia
            var log = new List<string>();

            // Because the whole-folder move fails, the migration falls back to file-by-file
            // copies. A copied file is removed from the source, and a file that cannot be copied
            // stays in place, is counted as failed and is named in the log.
            string summary = ProfileMigration.Migrate(old, dst, log.Add);
            Assert.Equal("c", File.ReadAllText(Path.Combine(dst, "Cookies")));
            Assert.False(File.Exists(Path.Combine(old, "Cookies")));
            Assert.True(File.Exists(Path.Combine(old, "Local Storage", "000003.log")));
            Assert.Contains("1 falharam", summary);
            Assert.Contains(log, delegate(string s) { return s.Contains("000003.log"); });
        }

        [Fact]
        public void Status_pill_players_arrow_and_sound()
        {
            using (var tips = new ToolTip())
            using (var pill = new StatusPill(tips))
            {
                int toggles = 0, mutes = 0, widths = 0;
                pill.ToggleClicked += delegate { toggles++; };
                pill.MuteClicked += delegate { mutes++; };
                pill.WidthChanged += delegate { widths++; };
                // The players text is a placeholder until Players is set and Refresh2 rebuilds the
                // texts.
                Assert.Equal("- - -", Ui.Get<string>(pill, "_players"));
                pill.Players = 12;
                pill.Refresh2();
                Assert.Equal(L.F("{0} jogadores", 12), Ui.Get<string>(pill, "_players"));

                // Five pixels inside the sound area mutes. Five pixels from the right edge hits
                // the arrow, which raises ToggleClicked.
                Up(pill, MouseButtons.Left, Ui.Get<Rectangle>(pill, "_soundR").X + 5);
                Assert.Equal(new[] { 0, 1 }, new[] { toggles, mutes });
                Up(pill, MouseButtons.Left, pill.Width - 5);
                Assert.Equal(new[] { 1, 1 }, new[] { toggles, mutes });

                int open = pill.Width;
                // Closing shrinks the pill and raises WidthChanged. The arrow is still at the
                // right edge, so the same click toggles again.
                pill.Open = false;   // fechada: só a setinha, que continua clicável
                Assert.True(pill.Width < open && widths > 0);
                Up(pill, MouseButtons.Left, pill.Width - 5);
                Assert.Equal(2, toggles);
            }
        }

        [Fact]
        public void Zoom_button_ends_step_right_click_resets_and_percent_rounds()
        {
            using (var z = new ZoomButton())
            {
                var got = new List<int>();
                z.ZoomClicked += got.Add;
                // Five clicks give four events. The left ends step -1 and +1, the left click in
                // the middle raises nothing, and each right click gives 0 wherever it lands.
                Up(z, MouseButtons.Left, 3);
                Up(z, MouseButtons.Left, z.Width - 3);
                Up(z, MouseButtons.Left, z.Width / 2);
                Up(z, MouseButtons.Right, z.Width / 2);
                Up(z, MouseButtons.Right, 3);
                Assert.Equal(new[] { -1, 1, 0, 0 }, got);

                // 0.29 * 100 is 28.999999999999996 as a double, so "29%" shows that the percent is
                // rounded, not truncated. NaN gives empty text.
                z.Factor = 0.29;
                Assert.Equal("29%", z.PercentText);
                z.Factor = double.NaN;
                Assert.Equal("", z.PercentText);
            }
        }
    }
}
