/*
 * Checks the launcher as it starts: the skinned tab set, the exit codes of --selftest, the profile
 * name rules on the Perfil tab, and the DLC context menu that opens Explorer on a package. Most
 * tests share one started form through the "window" collection fixture, so what one test writes to
 * its TOML or user folder can still be there for the next test.
 */
using System;
using System.IO;
using System.Linq;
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
            // The Perfil tab takes the last place, and no ReXGlue tab is listed.
            Assert.Equal(new[] { "Gráficos", "Controles", "Carpetas", "DLC / Customs", "Perfil" }, window.Tabs);
            Assert.Equal("Guitar Hero: Metallica", Ui.Run(() => window.Form.Text));
        }

        [Fact]
        public void Selftest_exits_0_and_a_root_without_toml_exits_10()
        {
            using (var install = new Install())
                Assert.Equal(0, install.Launcher("--selftest"));
            // An install with no TOML makes the self-test exit with 10 instead of 0.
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
            // An empty name and eight 'é' characters, which take 16 bytes in UTF-8, are both
            // outside 1 to 15 bytes; each one must raise exactly one message box and leave "Kirk"
            // saved.
            foreach (string bad in new[] { "", new string('é', 8) })
            {
                int boxes = Ui.Boxes.Count;
                Ui.Run(() => { name.Text = bad; save.PerformClick(); });
                Assert.Equal(boxes + 1, Ui.Boxes.Count);
                Assert.Contains("user_profile_name = \"Kirk\"", File.ReadAllText(window.TomlPath));
            }
            // The name shown on the tab comes without a trailing comment.
            string commented = Path.Combine(window.User, "commented.toml");
            File.WriteAllText(commented, "user_profile_name = \"Lars\" # drums\n");
            // GetNameFromToml is called directly on a separate file to check that the trailing
            // comment is stripped.
            Assert.Equal("Lars", typeof(GHWoRProfileR3.ProfileExtension).CallStatic("GetNameFromToml", commented));
        }
    
        [Fact]
        public void Go_to_file_opens_explorer_with_the_package_selected()
        {
            string package = Packages.Write(Path.Combine(window.User, "Content", "0000000000000000", "41560830", "00000002", "song_ghwor"), 0x41560830u, "Song");
            string log = Path.Combine(window.User, "opened.log");
            // The stubs folder is found by going five levels up from the test binaries and is put
            // first on PATH, and GHM_STUB_OPEN_LOG names the file that the assertion reads; both
            // changes apply to the whole test process.
            string stubs = Path.GetFullPath(Path.Combine(Install.Bin, "..", "..", "..", "..", "..", "stubs", "bin"));
            Environment.SetEnvironmentVariable("GHM_STUB_OPEN_LOG", log);
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            window.Page("DLC / Customs");
            window.Form.Call("RefreshDlc");
            Ui.Run(() =>
            {
                DataGridView grid = window.Form.Get<DataGridView>("dlcGrid");
                grid.CurrentCell = grid.Rows[0].Cells["Display"];
                // The first context-menu item on the row's Display cell is the go-to-file action.
                grid.ContextMenuStrip.Items[0].PerformClick();
            });
            for (int i = 0; i < 100 && !File.Exists(log); i++) System.Threading.Thread.Sleep(100);
            // Polls for up to about ten seconds for the log, then expects the Explorer command
            // that selects the package file.
            Assert.Equal("explorer.exe /select," + package, File.ReadAllText(log).Trim().Replace('\\', '/'));
        }
}
}
