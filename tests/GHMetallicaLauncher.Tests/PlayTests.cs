/*
 * Covers the path from the form's "Guardar y jugar" button to a running game: settings are saved,
 * checks run for the game executable and for the export support packages, and the game is started
 * with the settings as arguments. The game started here writes a log under the install's logs
 * folder, and GameLog polls for that log so the tests can read back which arguments arrived. The
 * tests also cover reading the joystick back from that log and the first-run shader pack build
 * that feeds the renderer card on the skinned form.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using GHWoRLauncherNative;
using Xunit;

namespace GHMetallicaLauncher.Tests
{
    public class PlayTests
    {
        /// <summary>
        /// The form is shown before the Play button is clicked.
        /// </summary>
        static LauncherForm Shown(Install install)
        {
            LauncherForm form = install.Form();
            Ui.Run(() => form.Show());
            return form;
        }

        /// <summary>
        /// Finds the play button by its caption and clicks it.
        /// </summary>
        static void Play(LauncherForm form) { Ui.Run(() => form.Controls.OfType<Button>().First(b => b.Text == "Guardar y jugar").PerformClick()); }

        static string GameLog(Install install)
        {
            string logs = Path.Combine(install.Root, "logs");
            // Waits up to about ten seconds (100 × 100 ms) until the logs folder holds a non-empty
            // game log, because the game is started without the launcher waiting for it.
            for (int i = 0; i < 100 && !(Directory.Exists(logs) && Directory.GetFiles(logs, "guitar_hero_warriors_of_rock_*.log").Any(f => new FileInfo(f).Length > 0)); i++) Thread.Sleep(100);
            // Returns null when no logs folder exists, which is how a test can tell that the game
            // was never started.
            return Directory.Exists(logs) ? Directory.GetFiles(logs, "guitar_hero_warriors_of_rock_*.log").Select(File.ReadAllText).FirstOrDefault() : null;
        }

        [Fact]
        public void Save_and_Play_starts_GHM_with_one_argument_per_setting_and_closes_the_launcher()
        {
            // The TOML holds an empty game_data_root and an xuid with a trailing comment, to check
            // that empty values are left out and comments are not passed to the game.
            using (var install = new Install("game_data_root = \"\"\nghm_joystick_name = \"Pad X\"\nuser_profile_xuid = \"E000012345678901\" # kept by Perfil\n"))
            {
                LauncherForm form = Shown(install);
                Play(form);
                string log = GameLog(install);
                Assert.Contains("ghm_joystick_name = Pad X\n", log.Replace("\r\n", "\n"));
                // gpu_plugin and video_mode_width are not in this TOML, yet they appear in the
                // game log, so the values the form saves are passed along too.
                Assert.Contains("gpu_plugin = ghmvk\n", log.Replace("\r\n", "\n"));
                Assert.Contains("video_mode_width = 1280\n", log.Replace("\r\n", "\n"));
                Assert.Contains("user_profile_xuid = E000012345678901\n", log.Replace("\r\n", "\n"));
                Assert.DoesNotContain("game_data_root", log);
                // A successful launch closes and disposes the launcher form.
                Assert.True(Ui.Run(() => form.IsDisposed));
            }
        }

        [Fact]
        public void Save_and_Play_stops_without_GHM_or_export_support_and_restores_support_from_a_backup()
        {
            // With no game executable installed, Play stops with a message before saving, so the
            // TOML text is left exactly as it was.
            using (var install = new Install(game: false))
            {
                string before = install.Toml;
                Play(Shown(install));
                Assert.Equal("Falta GHM.exe en la instalación del juego.", Ui.LastBox);
                Assert.Equal(before, install.Toml);
            }
            using (var install = new Install())
            {
                // Content under 4156081A needs a support package under 41560830, and at first none
                // is installed or backed up.
                Packages.Write(install.Content("4156081A", "00000002", "ghm_song"), 0x4156081Au, "GHM song");
                LauncherForm form = Shown(install);
                Play(form);
                Assert.StartsWith("Hay contenido de otro Guitar Hero instalado, pero falta su paquete de soporte para WoR.", Ui.LastBox);
                // Play stops with the message and the game is not started, so no logs folder is
                // created.
                Assert.False(Directory.Exists(Path.Combine(install.Root, "logs")));

                // A matching support package in any backup folder is enough; the second Play
                // restores it into 41560830 and then starts the game.
                Packages.Write(Path.Combine(install.User, "_Launcher_Backups", "old", "GHM Missing Exports"), 0x41560830u, "GHM Missing Exports");
                Play(form);
                Assert.True(File.Exists(install.Content("41560830", "00000002", "GHM Missing Exports")));
                Assert.NotNull(GameLog(install));
            }
        }

        [Fact]
        public void Reload_selection_takes_the_joystick_from_the_latest_game_log()
        {
            using (var install = new Install())
            {
                LauncherForm form = install.Form();
                form.Call("ReloadJoystickFromLog");
                // Before the game has run there is no log to read, so the call only reports that
                // no recent log was found.
                Assert.Equal("No encontré logs recientes.", Ui.LastBox);

                // The quoted first argument keeps the space in "Guitar Pad"; running the game to
                // completion with these arguments leaves a log that ReloadJoystickFromLog can
                // read.
                var game = new ProcessStartInfo(Path.Combine(install.Root, "GHM.exe"), "\"--ghm_joystick_name=Guitar Pad\" --ghm_joystick_guid=030000005e040000") { WorkingDirectory = install.Root, UseShellExecute = false };
                using (Process p = Process.Start(game)) p.WaitForExit();
                form.Call("ReloadJoystickFromLog");
                Assert.Equal("Guitar Pad", Ui.Run(() => form.Get<TextBox>("joyName").Text));
                Assert.Equal("030000005e040000", Ui.Run(() => form.Get<TextBox>("joyGuid").Text));
            }
        }

        [Fact]
        public void First_run_builds_the_shader_packs_and_the_renderer_card_shows_the_chosen_pack()
        {
            using (var install = new Install())
            {
                string shaders = Path.Combine(install.Root, "shaders");
                Directory.CreateDirectory(Path.Combine(shaders, "cache"));
                File.Copy(Path.Combine(Install.Bin, "ghmvk_bake.exe"), Path.Combine(shaders, "ghmvk_bake.exe"));
                // Three shader records (dword counts 2, 0 and 5) after an 8-byte header, and two
                // 72-byte material records after a 12-byte header.
                var xsh = new MemoryStream();
                xsh.Write(new byte[8], 0, 8);
                foreach (int count in new[] { 2, 0, 5 })
                {
                    // Each record is an 8-byte value of count + 1, a 4-byte count, then count zero
                    // dwords, so the three records take 20, 12 and 32 bytes and the whole file is
                    // 72 bytes.
                    xsh.Write(BitConverter.GetBytes((long)count + 1), 0, 8);
                    xsh.Write(BitConverter.GetBytes(count), 0, 4);
                    xsh.Write(new byte[count * 4], 0, count * 4);
                }
                File.WriteAllBytes(Path.Combine(shaders, "cache", "41560830.xsh"), xsh.ToArray());
                // The material file is a 12-byte header and then 144 bytes; i / 72 + 1 fills the
                // first 72-byte record with 1s and the second with 2s.
                File.WriteAllBytes(Path.Combine(shaders, "cache", "41560830.rtv.d3d12.xpso"), new byte[12].Concat(Enumerable.Range(0, 144).Select(i => (byte)(i / 72 + 1))).ToArray());

                // FirstRun bakes the packs with the ghmvk_bake.exe copied into the shaders folder
                // and writes its result to GHM_Launcher.log.
                GHWoRWorSkin.FirstRun.Run(install.Root);
                Assert.True(File.Exists(Path.Combine(shaders, "ghmvk_shaders.pack")));
                Assert.Contains("Shaders: ghmvk_shaders_2x.pack armado, salida 0", File.ReadAllText(Path.Combine(install.Root, "GHM_Launcher.log")));

                LauncherForm form = install.Form();
                Ui.Run(() => GHWoRWarriorsLauncher.Skin.Attach(form));
                // The renderer status label is found by walking the controls one level inside the
                // first tab of the skinned form and taking the first label that starts with
                // "Renderer".
                Label status = Ui.Run(() => form.Get<TabControl>("tabs").TabPages[0].Controls.OfType<Control>().SelectMany(c => c.Controls.OfType<Label>()).First(l => l.Text.StartsWith("Renderer")));
                // 3 shaders and 2 variants match the records written into the .xsh and .xpso files
                // above.
                Assert.Equal("Renderer instalado  ·  3 shaders  ·  2 variantes  ·  paquete 1x", Ui.Run(() => status.Text));
                // The scale combo is found next to the card, as the combo among the children of
                // the label's grandparent that offers "2x".
                ComboBox scale = Ui.Run(() => status.Parent.Parent.Controls.OfType<Control>().SelectMany(c => c.Controls.OfType<ComboBox>()).First(c => c.Items.Contains("2x")));
                Ui.Run(() => scale.SelectedItem = "2x");
                // Changing the scale updates the pack named on the card at once, before anything
                // is saved.
                Assert.Equal("Renderer instalado  ·  3 shaders  ·  2 variantes  ·  paquete 2x", Ui.Run(() => status.Text));
                Assert.True((bool)form.Call("SaveAll"));
                Assert.Contains("draw_resolution_scale_x = 2", install.Toml);
                // The scale is saved in two places: the TOML draw scale and the launcher ini's
                // vulkan_internal_scale.
                Assert.Contains("vulkan_internal_scale=2", File.ReadAllText(Path.Combine(install.Root, "GH Metallica Launcher.ini")));

                // Going back to 1x over a saved 2x saves 1x.
                Ui.Run(() => scale.SelectedItem = "1x");
                Assert.True((bool)form.Call("SaveAll"));
                Assert.Contains("draw_resolution_scale_x = 1", install.Toml);
                Assert.Contains("vulkan_internal_scale=1", File.ReadAllText(Path.Combine(install.Root, "GH Metallica Launcher.ini")));
            }
        }
    }
}
