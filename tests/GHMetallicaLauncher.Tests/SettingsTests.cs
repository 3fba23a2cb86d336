/*
 * Checks how the settings form turns its controls into TOML and launcher ini values: which keys
 * are written, which ones depend on others (vsync), how out-of-range input stops a save, how the
 * interface language is confirmed and stored, and how key and joystick bindings survive a restart.
 * Each test builds a form over a temporary install, changes controls through Ui.Run and then reads
 * the files back. TomlFileTests checks the line-based TOML reader and writer on its own, with a
 * temporary file.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using GHWoRLauncherNative;
using Xunit;

namespace GHMetallicaLauncher.Tests
{
    public class SettingsTests
    {
        static bool Save(LauncherForm form) { return (bool)form.Call("SaveAll"); }

        [Fact]
        public void Save_writes_the_fields_the_keys_vsync_drives_and_the_renderer_settings()
        {
            // The TOML starts with a comment and vsync on, so the test checks both that unrelated
            // lines are kept and that turning vsync off rewrites the keys that depend on it.
            using (var install = new Install("# kept comment\nvsync = true\n"))
            {
                LauncherForm form = install.Form();
                Ui.Run(() =>
                {
                    form.Get<ComboBox>("outputRes").SelectedItem = "1920x1080";
                    form.Get<TextBox>("hz").Text = "59.94";
                    form.Get<CheckBox>("vsync").Checked = false;
                    form.Get<System.Collections.Generic.Dictionary<string, DarkTextBox>>("folderBoxes")["game_data_root"].Text = "/games/ghm";
                });
                Assert.True(Save(form));
                string toml = install.Toml;
                // With vsync off, the frame limit is turned off and tearing and immediate present
                // are allowed; the folder "/games/ghm" is saved with backslashes, each one doubled
                // inside the quoted TOML string, and the green key gets its default value 77.
                foreach (string line in new[] { "# kept comment", "video_mode_width = 1920", "video_mode_height = 1080", "video_mode_refresh_rate = 59.94",
                    "vsync = false", "frame_limit = false", "d3d12_allow_variable_refresh_rate_and_tearing = true", "vulkan_allow_present_mode_immediate = true",
                    "gpu_plugin = \"ghmvk\"", "draw_resolution_scale_x = 1", "draw_resolution_scale_y = 1", "game_data_root = \"\\\\games\\\\ghm\"", "ghm_key_guitar_green_vk = 77" })
                    Assert.Contains(line + "\n", toml.Replace("\r\n", "\n") + "\n");
                Assert.Contains("vulkan_internal_scale=1", File.ReadAllText(Path.Combine(install.Root, "GH Metallica Launcher.ini")));
            }
        }

        [Theory]
        [InlineData("hz", "20", "Guest Hz debe estar entre 30 y 360.")]
        [InlineData("width", "", "Ancho de salida inválido.")]
        [InlineData("height", "4321", "Alto de salida inválido.")]
        [InlineData("joyInstance", "-1", "Instancia de joystick inválida.")]
        [InlineData("joyThreshold", "999", "Umbral de eje inválido.")]
        public void Save_refuses_a_field_out_of_range_and_writes_nothing(string field, string value, string error)
        {
            // Each case sets one field out of range; the save must return false, show that field's
            // message and leave the TOML exactly as before, so checking happens before any write.
            using (var install = new Install())
            {
                LauncherForm form = install.Form();
                string before = install.Toml;
                Ui.Run(() => form.Get<TextBox>(field).Text = value);
                Assert.False(Save(form));
                Assert.Equal(error, Ui.LastBox);
                Assert.Equal(before, install.Toml);
            }
        }

        [Fact]
        public void Launcher_language_is_asked_first_and_the_ini_language_starts_the_launcher_in_it()
        {
            using (var install = new Install())
            {
                LauncherForm form = install.Form();
                // Choosing index 0 asks for confirmation; the No answer turns it down, so the
                // selection goes back to index 1 and no ini is written.
                Ui.Reply = DialogResult.No;
                ComboBox language = form.Get<ComboBox>("launcherLanguage");
                Ui.Run(() => language.SelectedIndex = 0);
                Ui.Reply = DialogResult.OK;
                Assert.Equal(1, Ui.Run(() => language.SelectedIndex));
                string ini = Path.Combine(install.Root, "GH Metallica Launcher.ini");
                Assert.False(File.Exists(ini));
                // Saving "en" writes ui_language to the launcher ini, and a form built afterwards
                // reads it at start, so its first tab is "Graphics".
                form.Call("SaveLauncherUiLanguage", "en");
                Assert.Contains("ui_language=en", File.ReadAllText(ini));
                LauncherForm english = install.Form();
                Assert.Equal("Graphics", Ui.Run(() => english.Get<TabControl>("tabs").TabPages[0].Text));
            }
        }

        [Fact]
        public void Controls_keep_a_remapped_key_and_an_edited_joystick_binding_across_save_and_restart()
        {
            // The TOML sets two joystick bindings, so the test can check that an edited binding is
            // saved and an unedited one is still listed later.
            using (var install = new Install("ghm_joy_pad_a = \"button 0\"\nghm_joy_drum_kick = \"button 4\"\n"))
            {
                LauncherForm form = install.Form();
                Button green = Ui.Run(() => form.Get<FlowLayoutPanel>("keyPanel").Controls.OfType<Panel>().First().Controls.OfType<Button>().First());
                Assert.Equal("ghm_key_guitar_green_vk", Ui.Run(() => (string)green.Tag));
                // OnKeyDown is protected and is called through reflection to act as if F5 were
                // pressed on the green key button; Keys.F5 is 116, the value expected in the TOML.
                Ui.Run(() => green.GetType().GetMethod("OnKeyDown", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(green, new object[] { new KeyEventArgs(Keys.F5) }));
                Ui.Run(() => form.Get<System.Collections.Generic.Dictionary<string, DarkTextBox>>("joyBindingBoxes")["ghm_joy_pad_a"].Text = "button 7");
                Assert.True(Save(form));
                Assert.Contains("ghm_key_guitar_green_vk = 116", install.Toml);
                Assert.Contains("ghm_joy_pad_a = \"button 7\"", install.Toml);

                LauncherForm again = install.Form();
                // After a restart the key button shows the key name, not the number.
                Assert.Equal("F5", Ui.Run(() => again.Get<FlowLayoutPanel>("keyPanel").Controls.OfType<Panel>().First().Controls.OfType<Button>().First().Text));
                Assert.Equal("button 7", Ui.Run(() => again.Get<System.Collections.Generic.Dictionary<string, DarkTextBox>>("joyBindingBoxes")["ghm_joy_pad_a"].Text));

                // Each instrument selector shows its own rows.
                Ui.Run(() => again.Get<ComboBox>("keyboardInstrument").SelectedIndex = 1);
                // Index 1 of the keyboard instrument list shows the drum kick key rows.
                Assert.Contains("ghm_key_drum_kick_vk", Ui.Run(() => again.Get<FlowLayoutPanel>("keyPanel").Controls.OfType<Panel>().Select(p => (string)p.Controls.OfType<Button>().First().Tag).ToArray()));
                Ui.Run(() => again.Get<ComboBox>("joyInstrument").SelectedIndex = 1);
                // With joystick instrument index 1, the binding boxes hold the drum kick and pad A
                // keys.
                Assert.Equal(new[] { "ghm_joy_drum_kick", "ghm_joy_pad_a" }, Ui.Run(() => again.Get<System.Collections.Generic.Dictionary<string, DarkTextBox>>("joyBindingBoxes").Keys.OrderBy(k => k).ToArray()));
            }
        }
    }

    public class TomlFileTests
    {
        [Fact]
        public void TomlFile_reads_quoted_and_bare_values_and_edits_only_the_lines_of_its_keys()
        {
            string path = Path.GetTempFileName();
            try
            {
                // The file has a comment, a quoted value with escaped backslash and quotes, a
                // duplicate key, a bare number, a bool, a value that is not a number, and a quoted
                // path containing '#' followed by a trailing comment.
                File.WriteAllText(path, "# comment\nname = \"a \\\\ b \\\"c\\\"\"\nhz = 60\nname = \"second\"\nflag = true\nbad = x\ndir = \"C:\\\\g#1\" # games\n");
                var toml = new TomlFile(path);
                // Keys match case-insensitively, and with the duplicate key the first "name" line
                // wins.
                Assert.Equal("a \\ b \"c\"", toml.Get("NAME", "-"));
                Assert.Equal("60", toml.Get("hz", "-"));
                Assert.Equal("-", toml.Get("missing", "-"));
                // A '#' inside quotes is part of the value, and the comment after the closing
                // quote is dropped.
                Assert.Equal("C:\\g#1", toml.Get("dir", "-"));
                Assert.Equal(60, toml.GetInt("hz", 0));
                // GetInt and GetBool return the given fallback when the text cannot be parsed, as
                // with "x".
                Assert.Equal(5, toml.GetInt("bad", 5));
                Assert.True(toml.GetBool("flag", false));
                Assert.True(toml.GetBool("bad", true));

                // Set rewrites an existing key in its own line, Quote escapes backslashes and
                // quotes, and a new key is added at the end of the file.
                toml.Set("hz", "75");
                toml.Set("path", TomlFile.Quote("C:\\x \"y\""));
                // Remove deletes every "name" line, both the first one and the duplicate.
                toml.Remove("name");
                toml.Save();
                Assert.Equal("# comment\nhz = 75\nflag = true\nbad = x\ndir = \"C:\\\\g#1\" # games\npath = \"C:\\\\x \\\"y\\\"\"\n", File.ReadAllText(path).Replace("\r\n", "\n"));
                Assert.Equal("C:\\x \"y\"", new TomlFile(path).Get("path", ""));
                // Matching runs the pattern over each line in file order and pairs group 1 with
                // group 2, so only "hz" and "bad" are returned.
                Assert.Equal(new[] { "hz=75", "bad=x" }, toml.Matching(@"^(hz|bad) = (\S+)$").Select(kv => kv.Key + "=" + kv.Value).ToArray());
                Assert.Equal("false", TomlFile.Bool(false));
            }
            finally { File.Delete(path); }
        }
    }
}
