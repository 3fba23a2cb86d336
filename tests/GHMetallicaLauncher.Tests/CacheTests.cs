/*
 * xUnit checks for the STFS writer and reader round trip, the cache name rules,
 * CustomCacheV31.Build's merge, skip and collision paths, and the launcher's preflight and
 * performance import. Each test writes packages into a temp path or a disposable Install and
 * removes them afterwards. Packages and Install supply the files, and Call reaches launcher
 * members by name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using GHWoRLauncherNative;
using Xunit;

namespace GHMetallicaLauncher.Tests
{
    public class StfsTests
    {
        [Fact]
        public void Written_package_reads_back_its_title_name_and_metadata_from_any_folder_and_block_chain()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            try
            {
                // 9000 bytes span three 0x1000-byte blocks, so this file needs a chain of blocks.
                byte[] big = Enumerable.Range(0, 9000).Select(i => (byte)i).ToArray();
                Packages.Write(path, 0x41560830u, "One (Metallica)",
                    Packages.File("cmanifest_1a2b.pak.xen", new byte[] { 1, 2, 3 }),
                    Packages.File("songs/cdl2000000001.pak.xen", big),
                    Packages.File("songs/deep/CDL2000000001_text.pak.xen", new byte[] { 4 }),
                    Packages.File("songs/cdl2000000001_song.pak.xen", new byte[] { 5 }));
                // Clears the consecutive flag of the 9000-byte file (entry 4 of the file table
                // after its two folders), so its blocks are found through the hash entries.
                byte[] bytes = File.ReadAllBytes(path);
                // 0xB000 is the 0xA000 header plus the hash table block; index 2 follows cmanifest
                // and the songs folder in the file table.
                int entry = 0xB000 + 2 * 0x40;
                Assert.Equal("cdl2000000001.pak.xen", Encoding.ASCII.GetString(bytes, entry, 21));
                bytes[entry + 0x28] &= 0xBF;
                File.WriteAllBytes(path, bytes);

                Assert.True(WoRStfsCacheReader.HasStfsMagic(path));
                Assert.Equal("One (Metallica)", CustomCacheV31.ReadStfsPackageTitle(path));
                using (var reader = new WoRStfsCacheReader(path))
                {
                    Assert.Equal(0x41560830u, reader.TitleId);
                    Dictionary<string, byte[]> metadata = reader.ExtractCacheMetadata();
                    // Folder paths are dropped and the _song file is not metadata, so three names
                    // remain, each keeping its case.
                    Assert.Equal(new[] { "cdl2000000001.pak.xen", "CDL2000000001_text.pak.xen", "cmanifest_1a2b.pak.xen" }, metadata.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToArray());
                    // A lookup in a different case still finds the file.
                    Assert.Equal(big, metadata["CDL2000000001.PAK.XEN"]);
                    Assert.True(WoRStfsCacheReader.HasCustomCdl(metadata));
                }
            }
            finally { File.Delete(path); }
        }

        [Fact]
        public void Name_rules_and_magic_tell_cache_metadata_and_packages_apart()
        {
            // cmanifest_a6844ca7 is accepted while cmanifest_xyz is refused; cdl names need
            // .pak.xen and pass with or without _text in any case.
            foreach (string name in new[] { "cmanifest_a6844ca7.pak.xen", "CDL12.PAK.XEN", "cdl2000000000_text.pak.xen" })
                Assert.True(WoRStfsCacheReader.IsCacheMetadataName(name), name);
            foreach (string name in new[] { "cdl2000000000_song.pak.xen", "cmanifest_xyz.pak.xen", "cdl12.pak", "bdlc12_song.pak.xen" })
                Assert.False(WoRStfsCacheReader.IsCacheMetadataName(name), name);
            // 1999999999 sits just below 2000000000, and the test expects it not to count as
            // custom.
            var official = new Dictionary<string, byte[]> { { "cdl1999999999.pak.xen", new byte[0] } };
            Assert.False(WoRStfsCacheReader.HasCustomCdl(official));

            string path = Path.GetTempFileName();
            try
            {
                // A missing file or a three-byte file fails the magic check, while any file
                // starting with LIVE passes it even though the reader then rejects the header.
                Assert.False(WoRStfsCacheReader.HasStfsMagic(path + ".missing"));
                File.WriteAllText(path, "LIV");
                Assert.False(WoRStfsCacheReader.HasStfsMagic(path));
                File.WriteAllText(path, "LIVE but no header");
                Assert.True(WoRStfsCacheReader.HasStfsMagic(path));
                Assert.Throws<InvalidDataException>(() => new WoRStfsCacheReader(path));
            }
            finally { File.Delete(path); }
        }
    }

    public class CustomCacheTests
    {
        /// <summary>
        /// Writes a package named name into the install's content folder for the cache title and
        /// returns its path.
        /// </summary>
        static string Custom(Install install, string name, params KeyValuePair<string, byte[]>[] files)
        {
            return Packages.Write(install.Content("41560830", "00000002", name), 0x41560830u, name, files);
        }

        [Fact]
        public void Build_merges_two_customs_into_one_cache_of_three_metadata_files()
        {
            using (var install = new Install())
            {
                LauncherForm form = install.Form();
                // Build writes to the launcher's own cache path, so IsUsableGeneratedCustomCache
                // can judge the result at the end.
                string cache = (string)form.Call("CustomCachePath");
                var sources = new List<string> { Custom(install, "a_ghwor", Packages.Song(2000000001)), Custom(install, "b_ghwor", Packages.Song(2000000002)) };
                CustomCacheV31.BuildResult r = CustomCacheV31.Build(install.Root, install.User, cache, sources, false);
                Assert.True(r.Built);
                Assert.Equal(2, r.MetadataPackages);
                Assert.Equal(2, r.Songs);
                using (var reader = new WoRStfsCacheReader(cache))
                {
                    Dictionary<string, byte[]> metadata = reader.ExtractCacheMetadata();
                    // Only the first source's file names survive, in lower case, even though the
                    // second song is merged into them.
                    Assert.Equal(new[] { "cdl2000000001.pak.xen", "cdl2000000001_text.pak.xen", "cmanifest_a6844ca7.pak.xen" }, metadata.Keys.OrderBy(k => k, StringComparer.Ordinal).ToArray());
                    // Both songs' entries are in the merged manifest, the shared one once.
                    string manifest = Encoding.ASCII.GetString(metadata["cmanifest_a6844ca7.pak.xen"]);
                    Assert.Contains("manifest 2000000001", manifest);
                    Assert.Contains("manifest 2000000002", manifest);
                    Assert.Equal(1, manifest.Split(new[] { "shared" }, StringSplitOptions.None).Length - 1);
                    // The fourth directory entry (offset 3×32) carries LastEntryKey in big-endian
                    // order, so exactly three entries were merged.
                    Assert.Equal(new byte[] { 0x2C, 0xB3, 0xEF, 0x3B }, metadata["cmanifest_a6844ca7.pak.xen"].Skip(3 * 32).Take(4).ToArray());
                }
                Assert.True((bool)form.Call("IsUsableGeneratedCustomCache"));
            }
        }

        [Fact]
        public void Build_skips_a_source_with_official_metadata_only_and_writes_nothing()
        {
            using (var install = new Install())
            {
                string cache = Path.Combine(install.Root, "cache");
                // Song 100 is below the custom range, so Build returns Skipped before writing,
                // with one warning for the source.
                string official = Custom(install, "dlc100", Packages.Song(100));
                CustomCacheV31.BuildResult r = CustomCacheV31.Build(install.Root, install.User, cache, new[] { official }, false);
                Assert.True(r.Skipped);
                Assert.False(r.Built);
                Assert.Single(r.Warnings);
                Assert.False(File.Exists(cache));
            }
        }

        [Fact]
        public void Build_refuses_colliding_entries_and_leaves_the_old_cache()
        {
            using (var install = new Install())
            {
                string cache = Path.Combine(install.Root, "cache");
                File.WriteAllText(cache, "old cache");
                // The same song number with different bytes gives a full-name key whose bodies
                // differ.
                var sources = new[] { Custom(install, "a_ghwor", Packages.Song(2000000001)), Custom(install, "b_ghwor", Packages.Song(2000000001, "other bytes")) };
                var ex = Assert.Throws<InvalidDataException>(() => CustomCacheV31.Build(install.Root, install.User, cache, sources, false));
                Assert.Contains("a_ghwor", ex.Message);
                Assert.Contains("b_ghwor", ex.Message);
                Assert.Equal("old cache", File.ReadAllText(cache));
                // Only the old file matches cache*, so the temporary package was deleted.
                Assert.Single(Directory.GetFiles(install.Root, "cache*"));
            }
        }

        [Fact]
        public void Baseline_preflight_counts_the_export_base_songs_and_fails_on_an_empty_user_root()
        {
            using (var install = new Install())
            {
                string report = Path.Combine(install.User, "_Launcher_Cache", "compatibility_seed_preflight_last.txt");
                // With no export base and no cache, preflight fails and the launcher exits with
                // 21, reporting ok=False.
                Assert.Equal(21, install.Launcher("--baseline-preflight"));
                Assert.Contains("ok=False", File.ReadAllText(report));

                // A package whose name holds Missing Exports becomes the seed; cdl100, cdl101 and
                // cdl101_text give two distinct numbers, with no custom-range floor.
                Custom(install, "GH5 BH Missing Exports", Packages.File("cdl100.pak.xen", new byte[1]), Packages.File("cdl101_text.pak.xen", new byte[1]), Packages.File("cdl101.pak.xen", new byte[1]));
                Assert.Equal(0, install.Launcher("--baseline-preflight"));
                string text = File.ReadAllText(report);
                Assert.Contains("ok=True", text);
                Assert.Contains("compatibility_seed_songs=2", text);
                Assert.Matches(@"(?m)^source=.*GH5 BH Missing Exports\r?$", text);
            }
        }

        [Fact]
        public void Performance_import_takes_only_a_41560830_package_and_checks_its_file_table()
        {
            using (var install = new Install())
            {
                string song = Packages.Write(Path.Combine(install.Root, "out", "song"), 0x41560830u, "Song", Packages.File("cmanifest_1.pak.xen", new byte[1]));
                string other = Packages.Write(Path.Combine(install.Root, "out", "other"), 0x41560840u, "Other", Packages.Song(12));
                // Only the package with the cache title is chosen as the build candidate.
                Assert.Equal(song, typeof(LauncherForm).CallStatic("FindWoRBuildCandidate", install.Root));
                // Validation for song 12 expects cdl12.pak.xen and the cache title, and each
                // failure names its cause in the message.
                Assert.Contains("missing cdl12.pak.xen", Assert.Throws<InvalidDataException>(() => typeof(LauncherForm).CallStatic("ValidatePerformanceStfs", song, "onyx", install.Root, install.Root, 12, "", "")).Message);
                Assert.Contains("wrong Title ID: 41560840", Assert.Throws<InvalidDataException>(() => typeof(LauncherForm).CallStatic("ValidatePerformanceStfs", other, "onyx", install.Root, install.Root, 12, "", "")).Message);
            }
        }
    }
}
