/*
 * Covers the settings menu of the game window, the Obs "auto" mode, and how AccountsPanel orders
 * its rows and brings back its empty text as Contas changes. The constructor gives each test an
 * empty account file in a temporary folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace BelbeFen.Tests
{
    public class SlipTests
    {
        public SlipTests()
        {
            Home.Fresh();
            L.Set("pt");
            Contas.FilePath = Path.Combine(Home.Temp("contas"), "contas.txt");
            Contas.Reload();
        }

        [Fact]
        public void Settings_menu_has_the_screenshot_item()
        {
            // The finally block restores "pt" even when an assertion fails.
            L.Set("en");
            try
            {
                using (var api = new ApiClient("http://127.0.0.1:1/"))
                using (var game = new GameForm(api, new GameSession { Username = "ana", Html5 = true }, Settings.Load()))
                {
                    var texts = new List<string>();
                    // Only ToolStripMenuItem texts are collected, so separators are skipped. The
                    // assertion then rejects any item whose text is empty.
                    foreach (ToolStripItem i in Ui.Get<ContextMenuStrip>(game, "_menu").Items)
                        if (i is ToolStripMenuItem) texts.Add(i.Text);
                    Assert.Contains(L.T("Printscreen"), texts);
                    Assert.DoesNotContain("", texts);
                }
            }
            finally { L.Set("pt"); }
        }

        [Fact]
        public void Obs_auto_follows_a_running_capture_program()
        {
            var s = new Settings { Obs = "auto" };
            // With no capture process running, "auto" adds no ObsArgs to BrowserArgs.
            Assert.DoesNotContain(Html5Host.ObsArgs, Html5Host.BrowserArgs(s));
            string obs = Path.Combine(Home.Temp("obs"), "obs");
            // Copies /bin/sleep under the name obs and makes it executable, so a process named obs
            // runs for 30 seconds. This needs a Unix-like host with chmod.
            File.Copy("/bin/sleep", obs);
            Process.Start("chmod", "+x " + obs).WaitForExit();
            using (Process p = Process.Start(obs, "30"))
            {
                try
                {
                    Assert.True(Html5Host.ObsLigado(s));
                    Assert.Contains(Html5Host.ObsArgs, Html5Host.BrowserArgs(s));
                    // "nunca" must report false even while the obs process runs.
                    Assert.False(Html5Host.ObsLigado(new Settings { Obs = "nunca" }));
                }
                finally { p.Kill(); }
            }
        }

        static string TopUser(AccountsPanel panel)
        {
            // Picks the AccountRow with the smallest Top, which is the one drawn highest, and
            // reads the user from its private _a field.
            Control top = null;
            foreach (Control c in Ui.Get<Panel>(panel, "_list").Controls)
                if (c is AccountRow && (top == null || c.Top < top.Top)) top = c;
            return Ui.Get<SavedAccount>(top, "_a").User;
        }

        [Fact]
        public void Accounts_panel_shows_the_last_used_on_top_and_the_empty_text_again()
        {
            using (var panel = new AccountsPanel { Size = new System.Drawing.Size(AccountsPanel.PanelW, 400) })
            {
                Label empty = Ui.Get<Label>(panel, "_empty");
                Control list = Ui.Get<Panel>(panel, "_list");
                // A new, empty panel shows _empty inside _list.
                Assert.Contains(empty, list.Controls.Cast<Control>());
                Contas.Upsert("velha", "", "novo", 1, "S1", "");
                Contas.Upsert("nova", "", "novo", 1, "S1", "");
                panel.PerformLayout();
                Assert.Equal("nova", TopUser(panel));
                // Upserting the existing "velha" with null and 0 arguments still moves it to the
                // top as the most recently used account.
                Contas.Upsert("velha", null, "novo", 0, null, null);
                panel.PerformLayout();
                Assert.Equal("velha", TopUser(panel));

                List<Control> rows = list.Controls.Cast<Control>().ToList();
                Contas.Remove("velha");
                // Every row in the snapshot must be disposed after a Remove, so the rows are
                // rebuilt rather than reused. _empty cannot be in this snapshot, because it stays
                // undisposed below.
                Assert.All(rows, delegate(Control r) { Assert.True(r.IsDisposed); });
                Contas.Remove("nova");
                // After the last account is removed, the same _empty label is back in the list as
                // its only control.
                Assert.False(empty.IsDisposed);
                Assert.Contains(empty, list.Controls.Cast<Control>());
                Assert.Single(list.Controls.Cast<Control>());
            }
        }
    }
}
