using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using GHWoRLauncherNative;
using Xunit;

namespace GHMetallicaLauncher.Tests
{
    [Collection("window")]
    public class StartTests
    {
        readonly Window window;
        public StartTests(Window window) { this.window = window; }

        [Fact]
        public void Start_shows_the_skinned_tabs_with_Perfil_in_place_of_ReXGlue()
        {
            Assert.Equal(new[] { "Gráficos", "Controles", "Carpetas", "Perfil" }, window.Tabs);
            Assert.Equal("Guitar Hero: Metallica", Ui.Run(() => window.Form.Text));
        }

        [Fact]
        public void Selftest_exits_0_and_a_root_without_toml_exits_10()
        {
            using (var install = new Install())
                Assert.Equal(0, install.Launcher("--selftest"));
            using (var empty = new Install(toml: null))
                Assert.Equal(10, empty.Launcher("--selftest"));
        }

        [Fact]
        public void Profile_saves_a_name_of_1_to_15_bytes_and_refuses_others()
        {
            TabPage page = window.Page("Perfil");
            TextBox name = Ui.Run(() => page.Controls[0].Controls.OfType<TextBox>().First());
            Button save = Ui.Run(() => page.Controls[0].Controls.OfType<Button>().First());
            Ui.Run(() => { name.Text = "Kirk"; save.PerformClick(); });
            Assert.Contains("user_profile_name = \"Kirk\"", File.ReadAllText(window.TomlPath));
            foreach (string bad in new[] { "", new string('é', 8) })
            {
                int boxes = Ui.Boxes.Count;
                Ui.Run(() => { name.Text = bad; save.PerformClick(); });
                Assert.Equal(boxes + 1, Ui.Boxes.Count);
                Assert.Contains("user_profile_name = \"Kirk\"", File.ReadAllText(window.TomlPath));
            }
        }
    }
}
