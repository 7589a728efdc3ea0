/*
 * Checks the login window: settings that carry over into LoginFrame, language switching,
 * registration validation together with a field error returned by the server, the fallback for the
 * terms link, and the private password and regex rules, which are read through reflection. Each
 * test starts from Home.Fresh() with L.Set("pt").
 */
using System;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace BelbeFen.Tests
{
    public class LookTests
    {
        public LookTests() { Home.Fresh(); L.Set("pt"); }

        /// <summary>
        /// Reads the private _page field of the frame.
        /// </summary>
        static LoginPage Page(LoginFrame f) { return Ui.Get<LoginPage>(f, "_page"); }

        [Fact]
        public void Login_window_opens_in_the_saved_language_with_the_remembered_user()
        {
            Settings s = Settings.Load();
            s.Lang = "es"; s.RememberUser = true; s.LastUser = "ana";
            // The password is saved protected, and the page must show the plain "certa1".
            s.RememberPassword = true; s.SavedPassword = SavedSecret.Protect("certa1");
            s.Save();
            // Loading the settings again proves that the saved values round-trip. "Usuario" is the
            // placeholder expected in the loaded "es" language.
            Settings again = Settings.Load();
            L.Set(again.Lang);
            using (var api = new ApiClient("http://127.0.0.1:1/"))
            using (var frame = new LoginFrame(again, api, null))
            {
                LoginPage page = Page(frame);
                Assert.Equal(new[] { "ana", "certa1", "Usuario" }, new[] {
                    Ui.Get<InputBox>(page, "_user").Text, Ui.Get<InputBox>(page, "_pass").Text, Ui.Get<InputBox>(page, "_user").Placeholder });
                Assert.Equal(Program.AppIcon, frame.Icon);
            }
        }

        [Fact]
        public void Language_buttons_relabel_the_page_and_are_saved()
        {
            Settings s = Settings.Load();
            using (var api = new ApiClient("http://127.0.0.1:1/"))
            using (var frame = new LoginFrame(s, api, null))
            {
                LoginPage page = Page(frame);
                // Pressing _langEn relabels the existing controls and marks _langPt as Off. After
                // the frame is disposed, Settings.Load reads "en", so the choice was saved.
                Ui.Press(Ui.Get<GoldButton>(page, "_langEn"));
                Assert.Equal("Create account", Ui.Get<GoldButton>(page, "_rgo").Text);
                Assert.Equal("Username", Ui.Get<InputBox>(page, "_user").Placeholder);
                Assert.True(Ui.Get<GoldButton>(page, "_langPt").Off);
            }
            Assert.Equal("en", Settings.Load().Lang);
        }

        [Fact]
        public void Registration_checks_mark_the_bad_box_and_show_the_server_field_error()
        {
            using (var site = new TestSite(delegate(string path, System.Collections.Generic.Dictionary<string, string> f)
            {
                // Every request gets a failure reply that names the username field.
                return TestSite.Ok("{\"ok\":false,\"error\":\"Este nome de usuário já está em uso.\",\"field\":\"username\"}");
            }))
            using (var api = new ApiClient(site.Url))
            using (var frame = new LoginFrame(Settings.Load(), api, null))
            {
                LoginPage page = Page(frame);
                InputBox ru = Ui.Get<InputBox>(page, "_ru"), re = Ui.Get<InputBox>(page, "_re");
                Label msg = Ui.Get<Label>(page, "_rmsg");
                ru.Text = "novo_1"; Ui.Get<InputBox>(page, "_rp").Text = "senha12"; Ui.Get<InputBox>(page, "_rp2").Text = "senha12";
                // An invalid e-mail is rejected before any request is made, and only that box is
                // marked Bad.
                re.Text = "sem-arroba";
                Ui.Press(Ui.Get<GoldButton>(page, "_rgo"));
                Assert.Equal("Digite um e-mail válido.", msg.Text);
                Assert.True(re.Bad);
                Assert.False(ru.Bad);

                // The checks run in order: once the e-mail is valid, the Terms of Use acceptance
                // is checked next.
                re.Text = "novo@exemplo.com";
                Ui.Press(Ui.Get<GoldButton>(page, "_rgo"));
                Assert.Equal("Aceite os Termos de Uso para continuar.", msg.Text);
                Ui.Get<CheckBox>(page, "_rt").Checked = true;
                using (new UiContext())
                {
                    // Only after the terms are accepted does the form post to api/register. The
                    // server's field error marks ru Bad and shows its message in _rmsg.
                    Ui.Press(Ui.Get<GoldButton>(page, "_rgo"));
                    Assert.True(Ui.Pump(delegate { return ru.Bad; }));
                }
                Assert.Equal("Este nome de usuário já está em uso.", msg.Text);
                Assert.Contains("POST api/register", site.Hits);
            }
        }

        [Fact]
        public void Terms_link_offers_the_address_when_no_browser_opens()
        {
            string shown = null;
            // The test expects OpenUrl to show a dialog that contains the address.
            using (Ui.WhenDialog(null, delegate(Form d) { shown = Ui.Texts(d); Ui.Press(Ui.Button(d, "Confirmar")); }))
                LoginFrame.OpenUrl(LoginFrame.TermsUrl);
            Assert.Contains("Abra no navegador: " + LoginFrame.TermsUrl, shown);
        }

        [Fact]
        public void Registration_rules()
        {
            Func<string, bool> pass = delegate(string p)
            {
                // Invokes the private static PassOk. The cases show a 9-character password with a
                // space and an accented letter passing, while 5 characters, "|", "€" or 33
                // characters each fail.
                return (bool)typeof(LoginPage).GetMethod("PassOk", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { p });
            };
            Func<string, Regex> re = delegate(string n)
            {
                return (Regex)typeof(LoginPage).GetField(n, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            };
            Assert.True(pass("senha é 1"));
            Assert.False(pass("curta"));
            Assert.False(pass("senha|12"));
            Assert.False(pass("senha€12"));
            Assert.False(pass(new string('a', 33)));
            // UserRe accepts letters, digits and underscore, and rejects "an" and names with a
            // space.
            Assert.Matches(re("UserRe"), "Ana_09");
            Assert.DoesNotMatch(re("UserRe"), "an");
            Assert.DoesNotMatch(re("UserRe"), "ana silva");
            // EmailRe accepts "+", "-" and multi-part domains, and rejects a domain that starts
            // with "-" or a one-letter last label.
            Assert.Matches(re("EmailRe"), "a.b+c@mail-x.com.br");
            Assert.DoesNotMatch(re("EmailRe"), "a@-mail.com");
            Assert.DoesNotMatch(re("EmailRe"), "a@mail.c");
        }
    }
}
