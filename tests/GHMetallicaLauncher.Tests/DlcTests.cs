/*
 * Exercises the DLC / Customs tab of the launcher form against temporary installs built by Install
 * and filled with packages from Packages.Write. Most tests follow the same order: lay out package
 * files and header folders on disk, build the form, call its non-public methods through Call, then
 * check the grid rows, the summary text and the files that were moved, copied or deleted. The Rows
 * and Select helpers read and drive the dlcGrid control through Ui.Run. Package gives every
 * package an embedded title built from its file name, and the grid and the title readers are
 * checked against that title.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using GHWoRLauncherNative;
using Xunit;

namespace GHMetallicaLauncher.Tests
{
    public class DlcTests
    {
        /// <summary>
        /// Returns each grid row as its cell texts in column order (display name, type, package,
        /// title ID, header flag), sorted by title ID and then package name so the assertions do
        /// not depend on scan order.
        /// </summary>
        static string[][] Rows(LauncherForm form)
        {
            return Ui.Run(() => form.Get<DataGridView>("dlcGrid").Rows.Cast<DataGridViewRow>()
                .Select(r => r.Cells.Cast<DataGridViewCell>().Select(c => Convert.ToString(c.Value)).ToArray()).OrderBy(r => r[3] + r[2]).ToArray());
        }

        /// <summary>
        /// Marks as selected exactly the rows whose Package cell is one of the given names, and
        /// clears every other row; names with no row are skipped.
        /// </summary>
        static void Select(LauncherForm form, params string[] packages)
        {
            Ui.Run(() =>
            {
                DataGridView grid = form.Get<DataGridView>("dlcGrid");
                grid.ClearSelection();
                foreach (DataGridViewRow row in grid.Rows) row.Selected = packages.Contains(Convert.ToString(row.Cells["Package"].Value));
            });
        }

        /// <summary>
        /// Writes a package named name into dir with the given title ID and an embedded title of
        /// the name with underscores turned to spaces plus " (Metallica)", for example "song_one"
        /// becomes "song one (Metallica)", and returns the path Packages.Write gives back.
        /// </summary>
        static string Package(string dir, string name, uint titleId, params KeyValuePair<string, byte[]>[] files)
        {
            return Packages.Write(Path.Combine(dir, name), titleId, name.Replace('_', ' ') + " (Metallica)", files);
        }

        [Fact]
        public void Grid_lists_content_with_title_type_header_and_name_and_Refresh_reloads_it()
        {
            using (var install = new Install())
            {
                // The 41560830 package is a file with no header, and the 41560840 entry is an
                // extracted folder with a matching .header file, so the two rows cover both types
                // and both header states.
                Package(install.Content("41560830", "00000002"), "one", 0x41560830u);
                Directory.CreateDirectory(install.Content("41560840", "00000002", "extracted_folder"));
                Directory.CreateDirectory(install.Content("41560840", "Headers", "00000002"));
                File.WriteAllText(install.Content("41560840", "Headers", "00000002", "extracted_folder.header"), "");
                // A folder that is not a hex title ID must not add a row, which is why only two
                // rows are expected.
                Directory.CreateDirectory(install.Content("not_a_title", "00000002", "ignored"));
                LauncherForm form = install.Form();
                // The file row shows its embedded title with " (Metallica)" turned into " -
                // Metallica", and the folder row shows its name with underscores as spaces;
                // "Archivo" and "Carpeta" tell file from folder, and the last column reports the
                // header.
                Assert.Equal(new[] { new[] { "one - Metallica", "Archivo", "one", "41560830", "No" }, new[] { "extracted folder", "Carpeta", "extracted_folder", "41560840", "Sí" } }, Rows(form));

                // The second package is added after the form is built, so it is listed only once
                // RefreshDlc has scanned again.
                Package(install.Content("41560830", "00000002"), "two", 0x41560830u);
                form.Call("RefreshDlc");
                Assert.Equal(3, Rows(form).Length);
            }
        }

        [Fact]
        public void Selected_packages_install_through_GHM_with_their_header_and_a_non_STFS_pick_is_refused()
        {
            using (var install = new Install())
            {
                string drop = Path.Combine(install.Root, "drop");
                // The three packages carry different embedded title IDs, so installing them shows
                // whether each one is filed by the title inside the package and not by the folder
                // it came from.
                string one = Package(drop, "song_one", 0x41560830u), two = Package(drop, "song_two", 0x41560840u), three = Package(drop, "song_three", 0x41560830u);
                string notes = Path.Combine(drop, "notes.txt");
                File.WriteAllText(notes, "not a package");
                LauncherForm form = install.Form();
                Assert.Equal("Instalado", form.Call("QueueSelectedDlcFilesForRexGlue", new List<string> { one, two }));
                form.Call("RefreshDlc");
                // Each installed package ends up under its own title ID with a header ("Sí"), and
                // its embedded title is still readable at the destination.
                Assert.Equal(new[] { "41560830 song_one Sí", "41560840 song_two Sí" }, Rows(form).Select(r => r[3] + " " + r[2] + " " + r[4]).ToArray());
                Assert.Equal("song one (Metallica)", CustomCacheV31.ReadStfsPackageTitle(install.Content("41560830", "00000002", "song_one")));

                // The second batch mixes a valid package with a text file; the whole call throws,
                // and song_three is not installed either, so the batch is checked before anything
                // is copied.
                var ex = Assert.Throws<InvalidDataException>(() => form.Call("QueueSelectedDlcFilesForRexGlue", new List<string> { three, notes }));
                Assert.Equal("El archivo seleccionado no es un LIVE/STFS válido.", ex.Message);
                Assert.False(File.Exists(install.Content("41560830", "00000002", "song_three")));
            }
        }

        [Fact]
        public void Repair_IDs_moves_a_misfiled_package_with_its_header_and_registry_entry_and_handles_duplicates()
        {
            using (var install = new Install())
            {
                string wrong = install.Content("41560830", "00000002"), right = install.Content("41560840", "00000002");
                // "moved" carries title 41560840 but sits under 41560830 with a header and a
                // registry entry, so all three must follow it to the right title.
                Package(wrong, "moved", 0x41560840u);
                Directory.CreateDirectory(install.Content("41560830", "Headers", "00000002"));
                File.WriteAllText(install.Content("41560830", "Headers", "00000002", "moved.header"), "header");
                // "differs" exists at both places with different contents (the copy at the
                // destination holds an extra file), so it must stay where it is and be reported
                // instead of overwriting the destination.
                Package(wrong, "differs", 0x41560840u);
                Package(right, "differs", 0x41560840u, Packages.File("other.txt", new byte[1]));
                // "same" is a byte-identical copy at both places, so the misfiled one is deleted
                // as a duplicate; "healthy" already matches its folder and must not be counted.
                Package(wrong, "same", 0x41560840u);
                File.Copy(Path.Combine(wrong, "same"), Path.Combine(right, "same"));
                Package(wrong, "healthy", 0x41560830u);
                LauncherForm form = install.Form();
                Assert.True((bool)form.Call("RegisterCustom", "41560830", "moved"));

                string summary = (string)form.Call("RepairInstalledTitleIdsCore");
                // Expected counts: one title ID repaired ("moved") and one duplicate removed
                // ("same"); "differs" appears only as a note in the summary.
                Assert.StartsWith("Title IDs reparados: 1\r\nDuplicados eliminados: 1\r\n", summary);
                Assert.Contains("differs: 41560830 -> 41560840 tiene un archivo distinto en destino", summary);
                Assert.True(File.Exists(Path.Combine(right, "moved")));
                Assert.True(File.Exists(install.Content("41560840", "Headers", "00000002", "moved.header")));
                Assert.False(File.Exists(Path.Combine(wrong, "same")));
                Assert.True(File.Exists(Path.Combine(wrong, "differs")));
                // The custom registry entry is moved to the new title ID, not duplicated, so
                // afterwards only the 41560840 entry is registered.
                Assert.True((bool)form.Call("IsRegisteredCustom", "41560840", "moved"));
                Assert.False((bool)form.Call("IsRegisteredCustom", "41560830", "moved"));
            }
        }

        [Fact]
        public void Repair_exports_restores_support_from_a_backup_and_otherwise_offers_manual_selection()
        {
            using (var install = new Install())
            {
                // A package under 41560840 needs the "GH5 BH Missing Exports" support package, and
                // at first there is neither a copy nor a backup of it.
                Package(install.Content("41560840", "00000002"), "gh5_song", 0x41560840u);
                LauncherForm form = install.Form();
                // The No answer turns down manual selection; the message checked afterwards
                // reports the support package as not found in backups or quarantine.
                Ui.Reply = DialogResult.No;
                form.Call("RepairExportSupportInteractive");
                Ui.Reply = DialogResult.OK;
                Assert.Contains("41560840 -> GH5 BH Missing Exports: no encontrado en backups/cuarentena.", Ui.LastBox);
                Assert.Contains("¿Querés seleccionar manualmente", Ui.LastBox);

                // A backup with the wrong embedded title is refused; the right one is restored.
                string backup = Path.Combine(install.User, "_Launcher_Backups", "20260101_000000");
                Packages.Write(Path.Combine(backup, "GH5 BH Missing Exports"), 0x41560840u, "GH5 BH Missing Exports");
                // TryRecoverNeededExportSupport is private and is called by reflection; its second
                // parameter is written back into args[1], which then holds the refusal reason.
                object[] args = { true, null };
                Assert.False(Ui.Run(() => (bool)typeof(LauncherForm).GetMethod("TryRecoverNeededExportSupport", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(form, args)));
                // The backup is refused because its embedded title is 41560840 while support
                // packages are expected under 41560830.
                Assert.Contains("tiene Title ID interno 41560840, esperaba 41560830", (string)args[1]);

                Packages.Write(Path.Combine(backup, "GH5 BH Missing Exports"), 0x41560830u, "GH5 BH Missing Exports");
                form.Call("RepairExportSupportInteractive");
                Assert.StartsWith("GH5 BH Missing Exports restaurado desde:", Ui.LastBox);
                // The restored support package goes under 41560830, whatever the title of the
                // content that needed it.
                Assert.True(File.Exists(install.Content("41560830", "00000002", "GH5 BH Missing Exports")));
                Assert.True((bool)form.Call("MissingExportsPresent"));
            }
        }
    
        [Fact]
        public void Add_selected_customs_builds_the_cache_and_Remove_rebuilds_it_then_moves_it_aside()
        {
            using (var install = new Install())
            {
                string dir = install.Content("41560830", "00000002");
                // Packages.Song adds song data to each package, so both can be registered as
                // customs.
                Package(dir, "one_ghwor", 0x41560830u, Packages.Song(2000000001));
                Package(dir, "two_ghwor", 0x41560830u, Packages.Song(2000000002));
                LauncherForm form = install.Form();
                Ui.Reply = DialogResult.Yes;
                Select(form, "one_ghwor");
                form.Call("RegisterSelectedAsCustom");
                // The second pass selects one package that is already registered, one new one, and
                // ghm_custom_cache, which after the first pass is listed in the grid and must be
                // skipped as support/cache.
                Select(form, "one_ghwor", "two_ghwor", "ghm_custom_cache");
                form.Call("RegisterSelectedAsCustom");
                Ui.Reply = DialogResult.OK;
                // One added, one already registered and one ignored match the three names selected
                // in the second pass.
                Assert.Contains("Customs agregadas: 1\r\nYa registradas: 1\r\nSoporte/cache ignorados: 1", Ui.LastBox);
                Assert.Equal(new[] { "41560830|one_ghwor", "41560830|two_ghwor" }, ((System.Collections.IEnumerable)form.Call("ReadCustomRegistry")).Cast<object>().Select(e => e.Get<string>("TitleId") + "|" + e.Get<string>("PackageName")).ToArray());
                Assert.True((bool)form.Call("IsUsableGeneratedCustomCache"));
                Assert.EndsWith("Cache: customs v32 / LIVE actualizado.", Ui.Run(() => form.Get<Label>("customStatus").Text));
                // Registered customs show "CUSTOM / Archivo" in the type column instead of plain
                // "Archivo".
                Assert.Equal(new[] { "CUSTOM / Archivo", "CUSTOM / Archivo" }, Rows(form).Where(r => r[2].EndsWith("_ghwor")).Select(r => r[1]).ToArray());

                Select(form, "one_ghwor");
                form.Call("UnregisterSelectedCustom");
                // Removing one of two customs rebuilds the cache from the one that is left.
                Assert.Contains("Customs con metadata: 1", Ui.LastBox);
                Select(form, "two_ghwor");
                form.Call("UnregisterSelectedCustom");
                // Once the last custom is removed, the cache file leaves the content folder and
                // exactly one copy of it is found under the CustomCacheDisabled backups.
                Assert.False(File.Exists(Path.Combine(dir, "ghm_custom_cache")));
                Assert.Single(Directory.GetFiles(Path.Combine(install.User, "_Launcher_Backups", "CustomCacheDisabled"), "ghm_custom_cache", SearchOption.AllDirectories));
            }
        }

        [Fact]
        public void WTDE_compiler_starts_with_the_root_or_reports_that_it_is_missing()
        {
            using (var install = new Install())
            {
                LauncherForm form = install.Form();
                form.Call("RunNativeWtdeCompiler");
                // With no compiler under Tools, the call reports that it is missing instead of
                // starting anything.
                Assert.StartsWith("No encontré el compilador nativo en Tools.", Ui.LastBox);

                string tools = Path.Combine(install.Root, "Tools", "NativeWTDECompiler");
                Directory.CreateDirectory(tools);
                // The compiler copied in from the test build output writes its root argument and
                // working directory to a log, which lets the test check how it was started.
                File.Copy(Path.Combine(Install.Bin, "GHWoRNativeWTDECompiler.exe"), Path.Combine(tools, "GHWoRNativeWTDECompiler.exe"));
                form.Call("RunNativeWtdeCompiler");
                string log = Path.Combine(install.Root, "logs", "GHWoRNativeWTDECompiler.log");
                // The compiler is started without waiting for it, so the log is polled for up to
                // about ten seconds (100 tries of 100 ms).
                for (int i = 0; i < 100 && !File.Exists(log); i++) Thread.Sleep(100);
                // Log lines are normalised to "\n" before the compare; the compiler must get the
                // install root and run from its own Tools folder.
                Assert.Equal("root=" + install.Root + "\ncwd=" + tools, File.ReadAllText(log).Trim().Replace(Environment.NewLine, "\n"));
            }
        }
}
}
