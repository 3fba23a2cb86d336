/*
 * Converts one picked song package into a GH:WoR content package with generated camera and
 * lighting data, installs it, and maintains the list of registered customs. ImportAnimatedCustom
 * runs external tools through numbered stages in its own work folder. Onyx imports and builds the
 * song, and Honeycomb turns a directed MIDI plus silent audio into a performance PAK and a DLC id.
 * Onyx then rebuilds with that id, and its song PAK is swapped for Honeycomb's before the package
 * is repacked and checked by ValidatePerformanceStfs. Install copies the package under a
 * hash-based name, updates the registry, rebuilds the cache and archives older packages for the
 * same id, restoring a registry snapshot if a later step throws. The register and unregister
 * commands follow the same pattern: snapshot the registry, write the edited list, rebuild the
 * cache once and write back the snapshot on failure.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace GHWoRLauncherNative
{
    internal sealed partial class LauncherForm : Form
    {
        /// <summary>
        /// Checks the repacked package twice: once by reading its file table in place, and once by
        /// extracting it again to prove the PAK inside is byte-identical to the one injected.
        /// Throws on the first failed check. The extraction output is appended to logText before
        /// the later checks can throw, but the summary lines are only added once every check has
        /// passed.
        /// </summary>
        private static void ValidatePerformanceStfs(string candidate, string onyx, string onyxWork, string work, int dlcId, string expectedPakSha256, ref string logText)
        {
            if (!File.Exists(candidate)) throw new FileNotFoundException("Final performance STFS was not created.", candidate);
            // The reader is disposed at the end of this block, before Onyx extracts the same file
            // below.
            using (WoRStfsCacheReader reader = new WoRStfsCacheReader(candidate))
            {
                // The title id comes from the package header and is compared with the cache
                // constant; X8 formatting puts an eight-digit hex value into the error text.
                if (reader.TitleId != CustomCacheV31.CacheTitleId) throw new InvalidDataException("Final performance STFS has the wrong Title ID: " + reader.TitleId.ToString("X8"));
                // Only the file-table names are used below; the bytes behind them are not checked
                // here.
                Dictionary<string, byte[]> metadata = reader.ExtractCacheMetadata();
                // For dlcId 12 the expected entry is "cdl12.pak.xen", matched without regard to
                // case.
                string expectedCdl = "cdl" + dlcId.ToString(CultureInfo.InvariantCulture) + ".pak.xen";
                bool hasCdl = metadata.Keys.Any(x => string.Equals(x, expectedCdl, StringComparison.OrdinalIgnoreCase));
                // Any entry of the form cmanifest_<hex>.pak.xen passes, e.g.
                // "cmanifest_1A2b.pak.xen"; the hex part is not tied to dlcId.
                bool hasCmanifest = metadata.Keys.Any(x => Regex.IsMatch(x, @"^cmanifest_[0-9A-Fa-f]+\.pak\.xen$", RegexOptions.CultureInvariant));
                if (!hasCdl) throw new InvalidDataException("Final STFS file table is invalid or missing " + expectedCdl + ".");
                if (!hasCmanifest) throw new InvalidDataException("Final STFS file table is invalid or missing cmanifest_<id>.pak.xen.");
            }
            // Deleting a leftover folder first keeps files from an earlier run out of the hash and
            // backup checks below.
            string roundTrip = Path.Combine(work, "roundtrip-verify");
            if (Directory.Exists(roundTrip)) Directory.Delete(roundTrip, true);
            Directory.CreateDirectory(roundTrip);
            logText += "=== STAGE 8B: STFS ROUND-TRIP VALIDATION ===" + "\r\n";
            // Re-extracts the finished package with Onyx, so the checks below look at what
            // actually comes back out of it.
            logText += CustomCacheV31.RunOnyx(onyx, "extract " + CustomCacheV31.QuoteArg(candidate) + " --to " + CustomCacheV31.QuoteArg(roundTrip), onyxWork);
            logText += "\r\n";
            // Same name check that ran on the extracted tree before repack, now applied to what
            // the package yields.
            ValidateStfsRepackInputNames(roundTrip);
            // Compared with the SHA256 taken right after injection in stage 7, so any change to
            // the PAK during repack fails here.
            string actualPakSha = Sha256File(FindExtractedSongPak(roundTrip, dlcId));
            if (!string.Equals(actualPakSha, expectedPakSha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Final STFS round-trip changed the injected performance PAK. Expected " + expectedPakSha256 + " but got " + actualPakSha + ".");
            // The replaced PAK is backed up to a diagnostics folder under a name that matches this
            // pattern; finding such a file anywhere in the extracted tree means it was packed in.
            if (Directory.GetFiles(roundTrip, "*.onyx-original*", SearchOption.AllDirectories).Length != 0) throw new InvalidDataException("Diagnostic backup leaked into the final STFS package.");
            logText += "Title ID: 41560830" + "\r\n";
            logText += "File-table metadata: cdl + cmanifest OK" + "\r\n";
            logText += "Injected performance PAK round-trip SHA256: " + actualPakSha + "\r\n";
            logText += "No diagnostic backup inside STFS: OK" + "\r\n\r\n";
        }
        /// <summary>
        /// Returns other packages in destDir for the same DLC id, identified by the title stored
        /// inside each package, not by file name. Returns an empty list when the folder does not
        /// exist.
        /// </summary>
        private List<string> FindOlderPerformancePackagesForDlc(string destDir, string currentDestination, int dlcId)
        {
            List<string> olderPaths = new List<string>();
            if (!Directory.Exists(destDir)) return olderPaths;
            // The lookarounds stop partial matches: for dlcId 12, the title "Song (CDL12)"
            // matches, while "cdl123" and "xcdl12" do not.
            string cdlRegex = @"(?i)(?<![A-Za-z0-9])cdl" + dlcId.ToString(CultureInfo.InvariantCulture) + @"(?![0-9])";
            foreach (string existing in Directory.GetFiles(destDir, "ghm_perf_*_ghwor", SearchOption.TopDirectoryOnly))
            {
                // The package just installed would also match, so it is skipped by comparing full
                // paths.
                if (string.Equals(Path.GetFullPath(existing), Path.GetFullPath(currentDestination), StringComparison.OrdinalIgnoreCase)) continue;
                string existingTitle = "";
                // A file whose title can't be read is left out rather than failing the whole scan.
                try { existingTitle = CustomCacheV31.ReadStfsPackageTitle(existing); } catch { continue; }
                if (Regex.IsMatch(existingTitle ?? "", cdlRegex, RegexOptions.CultureInvariant)) olderPaths.Add(existing);
            }
            return olderPaths;
        }

        /// <summary>
        /// Moves each listed package into a new timestamped folder under the user backups. A
        /// failure on one file is logged as a warning and the loop goes on, so the returned list
        /// can be shorter than oldPaths. Nothing is created when the list is null or empty.
        /// </summary>
        private List<string> ArchiveOlderPerformancePackages(List<string> oldPaths, string userRoot, ref string logText)
        {
            List<string> archived = new List<string>();
            if (oldPaths == null || oldPaths.Count == 0) return archived;
            // Milliseconds in the folder name keep two runs within the same second apart.
            string archiveDir = Path.Combine(userRoot, "_Launcher_Backups", "AutoCustomImport", "ReplacedPerformance_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff"));
            Directory.CreateDirectory(archiveDir);
            foreach (string oldPath in oldPaths)
            {
                try
                {
                    if (File.Exists(oldPath))
                    {
                        string destination = Path.Combine(archiveDir, Path.GetFileName(oldPath));
                        // A name clash gets an eight-hex-character suffix, e.g.
                        // "ghm_perf_x_ghwor.3f9a0c1e", so no archived file is overwritten.
                        if (File.Exists(destination)) destination = destination + "." + Guid.NewGuid().ToString("N").Substring(0, 8);
                        // A move rather than a copy, so the old package leaves the content folder
                        // and no longer appears next to the new one.
                        File.Move(oldPath, destination);
                        archived.Add(destination);
                        logText += "Archived superseded performance package: " + oldPath + " -> " + destination + "\r\n";
                    }
                }
                catch (Exception ex)
                {
                    logText += "WARNING: could not archive superseded performance package '" + oldPath + "': " + ex.Message + "\r\n";
                }
            }
            return archived;
        }
        /// <summary>
        /// Runs the whole conversion synchronously on the UI thread. Every tool's output is
        /// appended to logText, which is written to the auto-import log on both success and
        /// failure. A failure before the registry step leaves installed content untouched; a
        /// failure after it restores the registry snapshot and the previous package.
        /// </summary>
        private void ImportAnimatedCustom()
        {
            using (OpenFileDialog open = new OpenFileDialog())
            {
                open.Title = T("Elegí una custom de RB3 / CON / LIVE para convertir a GH:WoR con performance",
                               "Choose an RB3 / CON / LIVE custom to convert to GH:WoR with performance");
                open.Filter = T("Paquetes de canción (*.*)|*.*", "Song packages (*.*)|*.*");
                open.Multiselect = false;
                if (open.ShowDialog(this) != DialogResult.OK) return;

                string sourcePath = open.FileName;
                string userRoot = UserRoot();
                // Each run gets a timestamp plus a random suffix, so repeated imports never share
                // intermediate files; this is also the folder the error dialog points to.
                string work = Path.Combine(CustomCacheV31.LauncherLocalRoot("AutoCustomImport"),
                    DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + Guid.NewGuid().ToString("N").Substring(0, 8));
                string logText = "";
                Cursor oldCursor = Cursor;
                string oldTitle = Text;
                Cursor = Cursors.WaitCursor;
                // Lets the wait cursor paint before the long blocking work starts.
                Application.DoEvents();
                try
                {
                    if (!File.Exists(sourcePath)) throw new FileNotFoundException("The selected custom does not exist.", sourcePath);
                    Directory.CreateDirectory(work);
                    string project = Path.Combine(work, "project");
                    string baseline = Path.Combine(work, "baseline");
                    string rich = Path.Combine(work, "rich");
                    string honeycombWork = Path.Combine(work, "honeycomb-song");
                    string extracted = Path.Combine(work, "stfs-extracted");
                    // project and stfs-extracted are not created here; Onyx's import and extract
                    // commands create them.
                    string final = Path.Combine(work, "final");
                    Directory.CreateDirectory(baseline);
                    Directory.CreateDirectory(rich);
                    Directory.CreateDirectory(honeycombWork);
                    Directory.CreateDirectory(final);

                    string buildBase = Path.Combine(baseline, "ghworlive");
                    string buildRich = Path.Combine(rich, "ghworlive");
                    string buildFinal = Path.Combine(final, "ghworlive");
                    // Both tools are prepared under the user root before any stage runs, and their
                    // folders serve as working directories for every command.
                    string onyx = CustomCacheV31.PrepareInternalOnyx(userRoot);
                    string onyxDir = Path.GetDirectoryName(onyx);
                    string honeycomb = CustomCacheV31.PrepareInternalHoneycomb(userRoot);
                    string toolkitDir = Path.GetDirectoryName(honeycomb);
                    // Hashed before any tool runs; the value goes into the Honeycomb song.ini and
                    // the log.
                    string sourceHash = Sha256File(sourcePath);

                    SetPerformanceImportStage(oldTitle, "[1/9] Importando canción...");
                    logText += "=== STAGE 1: ONYX IMPORT + VENUEGEN ===\r\n";
                    // Import creates the project folder from which song.yml, the MIDI and the
                    // audio below are taken.
                    logText += CustomCacheV31.RunOnyx(onyx, "import " + CustomCacheV31.QuoteArg(sourcePath) + " --to " + CustomCacheV31.QuoteArg(project) + " --venuegen", onyxDir);
                    logText += "\r\n";

                    string importedYml = FindImportedSongYml(project);
                    // The returned target name is used for every later Onyx build.
                    string worTarget = EnsureWoRYamlTarget(importedYml);
                    logText += "=== PROJECT ===\r\n";
                    logText += "song.yml: " + importedYml + "\r\n";
                    logText += "GH:WoR target: " + worTarget + "\r\n";
                    logText += "Source SHA256: " + sourceHash + "\r\n\r\n";

                    SetPerformanceImportStage(oldTitle, "[2/9] Preparando archivos...");
                    logText += "=== STAGE 2: ONYX BASELINE BUILD ===\r\n";
                    logText += CustomCacheV31.RunOnyx(onyx, "build " + CustomCacheV31.QuoteArg(importedYml) + " --target " + CustomCacheV31.QuoteArg(worTarget) + " --to " + CustomCacheV31.QuoteArg(buildBase), onyxDir);
                    logText += "\r\n";
                    // The result is ignored; this only confirms the baseline build produced a
                    // package, failing early before the slower stages.
                    FindWoRBuildCandidate(baseline);

                    string midiPath = FindPerformanceMidi(project);
                    string noteScript = Path.Combine(honeycombWork, "notes.mid");
                    // Writes the directed MIDI to notes.mid in the Honeycomb folder; the project
                    // MIDI is only read.
                    NormalizeVenueTracksForHoneycomb(midiPath, noteScript, ref logText);
                    // Silent audio is enough because only the PAK from the Honeycomb pass is kept;
                    // the final package's audio comes from the Onyx build.
                    WriteSilentPerformanceWav(Path.Combine(honeycombWork, "song.wav"));
                    string vocalGender = DetectVocalGender(importedYml);
                    WriteHoneycombSongIni(honeycombWork, sourceHash, vocalGender);

                    // Cameras and lights stay active; WoR body loops remain disabled while the camera remap is validated.
                    int durationMs = GetWavDurationMilliseconds(FindEverythingWav(project));
                    // Left null, so the validation below is given no custom performance override.
                    string customPerfOverride = null;
                    logText += "=== NATIVE DIRECTOR A/B ISOLATION ===\r\n";
                    logText += "CAMERAS + LIGHTSHOW: ENABLED\r\n";
                    logText += "WoR Band_PlayLoop / perf_override.q: DISABLED WHILE CAMERA MAPPING IS VALIDATED\r\n";
                    logText += "Song duration guide: " + durationMs.ToString(CultureInfo.InvariantCulture) + " ms\r\n\r\n";
                    SetPerformanceImportStage(oldTitle, "[3/9] Generando cámaras y luces...");
                    logText += "=== STAGE 3: NATIVE DIRECTOR + HONEYCOMB / GH-TOOLKIT ===" + "\r\n";
                    logText += "Source MIDI: " + midiPath + "\r\n";
                    logText += "Directed MIDI: " + noteScript + "\r\n";
                    logText += "Audio guide: 1-second synthetic silence (PAK-only Honeycomb pass; final audio remains Onyx)" + "\r\n";
                    logText += "Vocal gender: " + vocalGender + "\r\n";

                    // Honeycomb builds from honeycombWork, which now holds notes.mid, song.wav and
                    // song.ini; its text output is kept for the validation that follows.
                    string honeycombOutput = CustomCacheV31.RunHoneycomb(honeycomb, "makesong " + CustomCacheV31.QuoteArg(honeycombWork) + " -g GHWOR -c 360", toolkitDir);
                    logText += honeycombOutput;
                    logText += "\r\n";
                    // Runs before the PAK is looked up, so a rejected Honeycomb result stops the
                    // import before any build uses its DLC id.
                    ValidateNativeDirectorHoneycombOutput(honeycombOutput, customPerfOverride);
                    logText += "Native Director FIX4 validation: safe-remapped CAMERAS + LIGHTSHOW processed, no generic venue fallback; custom WoR body loops intentionally disabled." + "\r\n\r\n";
                    int dlcId;
                    // The DLC id read here becomes the id for the rest of the run: stage 4 writes
                    // it into the yml, stage 6 finds the PAK by it, and the round-trip check and
                    // the stale-package scan depend on it.
                    string performancePak = FindHoneycombSongPak(honeycombWork, out dlcId);
                    logText += "Honeycomb performance PAK: " + performancePak + "\r\n";
                    logText += "Honeycomb DLC ID: " + dlcId.ToString(CultureInfo.InvariantCulture) + "\r\n\r\n";

                    SetPerformanceImportStage(oldTitle, "[4/9] Preparando canción para WoR...");
                    logText += "=== STAGE 4: ALIGN ONYX song-id/cdl ===\r\n";
                    // Stage 2 built from the yml as imported; the stage 5 build runs after this
                    // rewrite, so its package carries the Honeycomb id and its song PAK can be
                    // swapped.
                    SetWoRYamlSongId(importedYml, worTarget, dlcId);
                    logText += "song-id: " + dlcId.ToString(CultureInfo.InvariantCulture) + "\r\n";
                    logText += "cdl: " + dlcId.ToString(CultureInfo.InvariantCulture) + "\r\n\r\n";

                    SetPerformanceImportStage(oldTitle, "[5/9] Compilando contenido...");
                    logText += "=== STAGE 5: ONYX RICH-BASE BUILD ===" + "\r\n";
                    logText += CustomCacheV31.RunOnyx(onyx, "build " + CustomCacheV31.QuoteArg(importedYml) + " --target " + CustomCacheV31.QuoteArg(worTarget) + " --to " + CustomCacheV31.QuoteArg(buildRich), onyxDir);
                    logText += "\r\n";
                    // This build is the one extracted and patched below; the baseline build is not
                    // used again.
                    string baseCandidate = FindWoRBuildCandidate(rich);

                    SetPerformanceImportStage(oldTitle, "[6/9] Preparando paquete...");
                    logText += "=== STAGE 6: STFS EXTRACT ===" + "\r\n";
                    logText += CustomCacheV31.RunOnyx(onyx, "extract " + CustomCacheV31.QuoteArg(baseCandidate) + " --to " + CustomCacheV31.QuoteArg(extracted), onyxDir);
                    logText += "\r\n";
                    // Found by the same dlcId, so stage 4 must already have run for the PAK name
                    // to line up.
                    string onyxPak = FindExtractedSongPak(extracted, dlcId);
                    string diagnosticsDir = Path.Combine(work, "diagnostics");
                    Directory.CreateDirectory(diagnosticsDir);
                    // The backup sits outside the extracted tree so it can't be repacked;
                    // ValidatePerformanceStfs later confirms no such file leaked in.
                    string backupPak = Path.Combine(diagnosticsDir, "onyx-original-song.pak.xen");
                    File.Copy(onyxPak, backupPak, true);

                    SetPerformanceImportStage(oldTitle, "[7/9] Integrando performance...");
                    logText += "=== STAGE 7: PERFORMANCE PAK INJECT ===\r\n";
                    logText += "Onyx PAK: " + onyxPak + "\r\n";
                    logText += "Onyx PAK backup (outside STFS tree): " + backupPak + "\r\n";
                    logText += "Honeycomb PAK: " + performancePak + "\r\n";
                    // Overwrites Onyx's song PAK in place with the Honeycomb PAK, keeping Onyx's
                    // file name and position in the tree.
                    File.Copy(performancePak, onyxPak, true);
                    // Hash of the injected PAK, the value the round trip must reproduce.
                    string finalPakSha = Sha256File(onyxPak);
                    logText += "Injected SHA256: " + finalPakSha + "\r\n\r\n";
                    // Checked before repack, so a bad name stops the run here rather than ending
                    // up inside the package.
                    ValidateStfsRepackInputNames(extracted);

                    SetPerformanceImportStage(oldTitle, "[8/9] Validando paquete...");
                    logText += "=== STAGE 8: STFS REPACK ===" + "\r\n";
                    logText += CustomCacheV31.RunOnyx(onyx, "stfs " + CustomCacheV31.QuoteArg(extracted) + " --to " + CustomCacheV31.QuoteArg(buildFinal), onyxDir);
                    logText += "\r\n";
                    string stfsCandidate = FindWoRBuildCandidate(final);
                    // onyxDir is passed as the working folder for the round-trip extract.
                    ValidatePerformanceStfs(stfsCandidate, onyx, onyxDir, work, dlcId, finalPakSha, ref logText);
                    string packageHash = Sha256File(stfsCandidate);
                    // Naming by package hash means an identical rebuild lands on the same file: a
                    // hash starting "ABCDEF012345" gives "ghm_perf_abcdef012345_ghwor".
                    string destinationName = "ghm_perf_" + packageHash.Substring(0, 12).ToLowerInvariant() + "_ghwor";
                    // Installs into the 00000002 folder under title folder "41560830", the same
                    // title id later written to the registry.
                    string destDir = Path.Combine(ContentRoot(), "41560830", "00000002");
                    string destination = Path.Combine(destDir, destinationName);

                    Directory.CreateDirectory(destDir);
                    string packageTitle = "";
                    // An unreadable title only blanks the display line; installation continues.
                    try { packageTitle = CustomCacheV31.ReadStfsPackageTitle(stfsCandidate); } catch { }
                    string backup = "";
                    // The same name means the same hash, but the existing file is still copied out
                    // so it can be put back if a later step fails.
                    bool hadPrevious = File.Exists(destination);
                    if (hadPrevious)
                    {
                        string backupDir = Path.Combine(userRoot, "_Launcher_Backups", "AutoCustomImport", DateTime.Now.ToString("yyyyMMdd_HHmmss_fff"));
                        Directory.CreateDirectory(backupDir);
                        backup = Path.Combine(backupDir, destinationName);
                        File.Copy(destination, backup, true);
                    }
                    // Copied under a temporary name first, so the destination is replaced only
                    // after the copy has passed its hash check.
                    string incoming = destination + ".incoming." + Guid.NewGuid().ToString("N");
                    File.Copy(stfsCandidate, incoming, true);
                    // The source is hashed again rather than reusing packageHash; on a mismatch
                    // the temporary copy is deleted and the exception is thrown before the
                    // destination is touched.
                    if (!string.Equals(Sha256File(stfsCandidate), Sha256File(incoming), StringComparison.OrdinalIgnoreCase))
                    {
                        File.Delete(incoming);
                        throw new IOException("The GH:WoR performance package failed the post-copy SHA256 check.");
                    }
                    // File.Move fails when the target exists, hence the delete first.
                    if (File.Exists(destination)) File.Delete(destination);
                    File.Move(incoming, destination);
                    // Scanned after the new package is in place, and excluded from the results by
                    // its path.
                    List<string> replacedOld = FindOlderPerformancePackagesForDlc(destDir, destination, dlcId);
                    // File names of the superseded packages, matched against registry entries
                    // without regard to case.
                    HashSet<string> supersededPackageNames = new HashSet<string>(replacedOld.Select(Path.GetFileName), StringComparer.OrdinalIgnoreCase);

                    // This snapshot is kept unchanged so the catch below can write it back.
                    var beforeRegister = ReadCustomRegistry();
                    int removedMissingBeforeThis = 0;
                    var updatedRegistry = RegistryWithoutMissing(beforeRegister, out removedMissingBeforeThis);
                    // Registry entries for superseded packages are dropped now, but their files
                    // are moved out only after the cache rebuild succeeds.
                    updatedRegistry.RemoveAll(item => string.Equals(item.TitleId, "41560830", StringComparison.OrdinalIgnoreCase)
                        && supersededPackageNames.Contains(item.PackageName ?? ""));
                    // Registers the new package under the same title id used for its folder.
                    EnsureRegistryEntry(updatedRegistry, "41560830", destinationName);
                    WriteCustomRegistry(updatedRegistry);
                    // The cache is flagged dirty before the rebuild, and again in the catch after
                    // a rollback.
                    MarkCustomCacheDirty();
                    try
                    {
                        SetPerformanceImportStage(oldTitle, "[9/9] Actualizando biblioteca y cache...");
                        // Everything from here to the end of this try, the rebuild included, is
                        // undone by the catch below if it throws.
                        CustomCacheBuildResult cacheResult = RebuildCustomCacheCore(true);
                        logText += "=== STAGE 9: INSTALLED ===" + "\r\n";
                        logText += "Package: " + destination + "\r\n";
                        logText += "SHA256: " + packageHash + "\r\n";
                        logText += "Display title: " + packageTitle + "\r\n";
                        logText += "DLC ID aligned to Honeycomb: " + dlcId.ToString(CultureInfo.InvariantCulture) + "\r\n";
                        logText += "Cache: " + cacheResult.Message + "\r\n";
                        logText += "Stale registry entries removed before cache rebuild: " + removedMissingBeforeThis.ToString(CultureInfo.InvariantCulture) + "\r\n";
                        // Old packages are moved out only after the cache has been rebuilt without
                        // their registry entries.
                        List<string> archivedOld = ArchiveOlderPerformancePackages(replacedOld, userRoot, ref logText);
                        logText += "Superseded same-song performance packages archived: " + archivedOld.Count.ToString(CultureInfo.InvariantCulture) + "\r\n";
                        logText += "\r\n";
                        logText += "PERFORMANCE v36 FIX4: RB3 camera CUT TIMING preserved, note IDs remapped to GH-Toolkit's safe WoR camera cycle; LIGHTSHOW active; custom WoR Band_PlayLoop body pools still disabled." + "\r\n";
                        logText += "Exact phoneme-by-phoneme lipsync requires compatible facial/SKA data and is not fabricated from vocal pitch notes alone." + "\r\n";
                        WriteAutoImportLog(userRoot, sourcePath, work, logText);
                        GHWoRWorSkin.WorBox.Show(this,
                            T("Listo. La custom fue convertida e instalada con performance, cámaras y luces, y el cache quedó actualizado.\r\n\r\n",
                              "Done. The custom was converted and installed with performance, cameras and lighting, and the cache was updated.\r\n\r\n") +
                            (string.IsNullOrWhiteSpace(packageTitle) ? "" : packageTitle + "\r\n") +
                            destinationName + "\r\n\r\n" + cacheResult.Message +
                            (removedMissingBeforeThis > 0 ? T("\r\n\r\nTambién limpié " + removedMissingBeforeThis.ToString(CultureInfo.InvariantCulture) + " registro(s) viejo(s) cuyo archivo ya no existía.", "\r\n\r\nI also removed " + removedMissingBeforeThis.ToString(CultureInfo.InvariantCulture) + " stale registration(s) whose content file no longer existed.") : ""),
                            T("Custom con performance instalada", "Performance custom installed"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                        // The work folder is removed only on success; on failure it stays as the
                        // diagnostic folder named in the error dialog.
                        try { Directory.Delete(work, true); } catch { }
                    }
                    catch
                    {
                        // Writes back the registry as it was before the import, including any
                        // stale entries that had been removed.
                        WriteCustomRegistry(beforeRegister);
                        MarkCustomCacheDirty();
                        try
                        {
                            // Deletes the new package and, when one already existed under that
                            // name, puts the saved copy back; errors here are swallowed so the
                            // original exception is the one rethrown.
                            if (File.Exists(destination)) File.Delete(destination);
                            if (hadPrevious && !string.IsNullOrWhiteSpace(backup) && File.Exists(backup)) File.Copy(backup, destination, true);
                        }
                        catch { }
                        // Rethrown so the outer catch logs it and reports it to the user.
                        throw;
                    }
                }
                catch (Exception ex)
                {
                    // The full exception text, stack trace included, goes to the log; the dialog
                    // shows only the message.
                    logText += "\r\n=== ERROR ===\r\n" + ex.ToString() + "\r\n";
                    WriteAutoImportLog(userRoot, sourcePath, work, logText);
                    GHWoRWorSkin.WorBox.Show(this,
                        T("No pude completar RB3 -> GH:WoR PERFORMANCE. No toqué Save/Play ni Reparar exports. Si ya había un paquete/cache válido, se conserva o se restaura.\r\n\r\nCarpeta de diagnóstico:\r\n",
                          "I could not complete RB3 -> GH:WoR PERFORMANCE. Save/Play and Repair exports were not touched. If a valid package/cache already existed, it is preserved or restored.\r\n\r\nDiagnostic folder:\r\n") + work + "\r\n\r\n" + ex.Message,
                        T("Error creando performance", "Performance generation error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
                finally
                {
                    // UI state is restored and both lists are reloaded whether the import
                    // succeeded or failed.
                    Text = oldTitle;
                    Cursor = oldCursor;
                    RefreshDlc();
                    RefreshCustom();
                    // Either control may be null, hence the checks.
                    if (conversionStatus != null) conversionStatus.Text = "";
                    if (conversionProgress != null) conversionProgress.Value = 0;
                }
            }
        }
        /// <summary>
        /// Adds the selected content-list items to the custom registry as one batch, with a single
        /// cache rebuild at the end. Items are sorted into skipped support packages, missing files,
        /// already registered entries and pending ones before the user confirms.
        /// </summary>
        private void RegisterSelectedAsCustom()
        {
            List<DlcCandidate> selectedItems = GetSelectedContents();
            if (selectedItems.Count == 0)
            {
                GHWoRWorSkin.WorBox.Show(this,
                    T("Seleccioná una o varias canciones custom en la lista de contenido. Usá Ctrl/Shift para selección múltiple.",
                      "Select one or more custom songs in the content list. Use Ctrl/Shift for multiple selection."),
                    T("Registrar customs", "Register customs"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            List<DlcCandidate> pending = new List<DlcCandidate>();
            int alreadyCount = 0;
            int supportCount = 0;
            int missingCount = 0;
            foreach (DlcCandidate item in selectedItems)
            {
                string packageName = item.PackageName;
                // The cache package itself and any package whose name contains "Missing Exports"
                // count as support content and are skipped.
                if (string.Equals(packageName, "ghm_custom_cache", StringComparison.OrdinalIgnoreCase) ||
                    packageName.IndexOf("Missing Exports", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    supportCount++;
                    continue;
                }
                // A package may be a file or a folder; either one counts as present.
                if (!File.Exists(item.PackagePath) && !Directory.Exists(item.PackagePath))
                {
                    missingCount++;
                    continue;
                }
                if (IsRegisteredCustom(item.TitleId, packageName))
                {
                    alreadyCount++;
                    continue;
                }
                pending.Add(item);
            }

            if (pending.Count == 0)
            {
                GHWoRWorSkin.WorBox.Show(this, T("No hay customs nuevas para registrar entre las seleccionadas.", "There are no new customs to register among the selected items."), T("Registrar customs", "Register customs"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                RefreshDlc();
                RefreshCustom();
                return;
            }

            StringBuilder preview = new StringBuilder();
            // At most 12 names are listed: with 15 pending, 12 lines appear, followed by "• ...
            // +3".
            int previewCount = Math.Min(12, pending.Count);
            for (int i = 0; i < previewCount; i++)
            {
                DlcCandidate candidate = pending[i];
                preview.Append("\r\n• ");
                preview.Append(GetContentDisplayName(candidate.PackagePath, candidate.PackageName));
            }
            if (pending.Count > previewCount) preview.Append("\r\n• ... +" + (pending.Count - previewCount).ToString(CultureInfo.InvariantCulture));

            if (GHWoRWorSkin.WorBox.Show(this,
                T("¿Registrar " + pending.Count.ToString(CultureInfo.InvariantCulture) + " CUSTOM(S)?\r\n" +
                  preview.ToString() + "\r\n\r\n" +
                  "El cache se genera UNA sola vez al terminar el lote. Seleccioná únicamente canciones custom; los DLC oficiales NO deben registrarse.",
                  "Register " + pending.Count.ToString(CultureInfo.InvariantCulture) + " CUSTOM(S)?\r\n" +
                  preview.ToString() + "\r\n\r\n" +
                  "The cache is rebuilt ONCE after the whole batch. Select custom songs only; official DLC must NOT be registered."),
                T("Registrar customs en lote", "Batch register customs"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }

            List<DlcCandidate> added = new List<DlcCandidate>();
            var before = ReadCustomRegistry();
            int removedMissing = 0;
            try
            {
                // Entries whose file is gone are dropped from the copy; before is left untouched
                // for rollback.
                var updated = RegistryWithoutMissing(before, out removedMissing);
                foreach (DlcCandidate item in pending)
                {
                    // Only items for which EnsureRegistryEntry returns true are counted as added.
                    if (EnsureRegistryEntry(updated, item.TitleId, item.PackageName)) added.Add(item);
                }
                // Throwing here reuses the rollback below, so the registry is rewritten from
                // before.
                if (added.Count == 0) throw new InvalidOperationException(T("Ninguna custom nueva pudo registrarse.", "No new custom could be registered."));

                WriteCustomRegistry(updated);
                MarkCustomCacheDirty();
                CustomCacheBuildResult result = RebuildCustomCacheCore(true);
                StringBuilder msg = new StringBuilder();
                msg.Append(T("Customs agregadas: ", "Customs added: "));
                msg.Append(added.Count.ToString(CultureInfo.InvariantCulture));
                if (alreadyCount > 0) msg.Append(T("\r\nYa registradas: ", "\r\nAlready registered: ") + alreadyCount.ToString(CultureInfo.InvariantCulture));
                if (supportCount > 0) msg.Append(T("\r\nSoporte/cache ignorados: ", "\r\nSupport/cache skipped: ") + supportCount.ToString(CultureInfo.InvariantCulture));
                if (missingCount > 0) msg.Append(T("\r\nNo encontrados: ", "\r\nMissing: ") + missingCount.ToString(CultureInfo.InvariantCulture));
                if (removedMissing > 0) msg.Append(T("\r\nRegistros viejos limpiados: ", "\r\nStale registrations removed: ") + removedMissing.ToString(CultureInfo.InvariantCulture));
                msg.Append(T("\r\n\r\nCache generado una sola vez para todo el lote.\r\n\r\n", "\r\n\r\nCache rebuilt once for the entire batch.\r\n\r\n"));
                msg.Append(result.Message);
                GHWoRWorSkin.WorBox.Show(this, msg.ToString(), T("Customs registradas", "Customs registered"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // Restores the registry as it was before the batch, undoing both the added entries
                // and the stale-entry cleanup.
                WriteCustomRegistry(before);
                MarkCustomCacheDirty();
                GHWoRWorSkin.WorBox.Show(this, T("No pude generar el cache del lote. Revertí las customs agregadas en esta operación y no modifiqué el cache anterior.\r\n\r\n", "I could not generate the batch cache. Customs added by this operation were rolled back and the previous cache was not modified.\r\n\r\n") + ex.Message, T("Error registrando customs", "Error registering customs"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            // Reached on both success and failure; the cancel and nothing-pending paths return
            // earlier.
            RefreshDlc();
            RefreshCustom();
        }

        /// <summary>
        /// Removes the selected package from the registry and also drops every other entry whose
        /// content no longer exists, then rebuilds the cache. The content file itself is left in
        /// place.
        /// </summary>
        private void UnregisterSelectedCustom()
        {
            string selectedTitle;
            string selectedPackage;
            if (!TryGetSelectedContent(out selectedTitle, out selectedPackage))
            {
                GHWoRWorSkin.WorBox.Show(this, T("Seleccioná primero una custom registrada.", "Select a registered custom first."), T("Quitar registro custom", "Unregister custom"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            var registry = ReadCustomRegistry();
            var updated = new List<RegisteredCustom>();
            // Entries are matched by the combined key of title and package name, compared without
            // regard to case.
            string selectedKey = CustomRegistryKey(selectedTitle, selectedPackage);
            bool removed = false;
            int staleMissingRemoved = 0;
            foreach (var item in registry)
            {
                if (string.Equals(CustomRegistryKey(item.TitleId, item.PackageName), selectedKey, StringComparison.OrdinalIgnoreCase))
                {
                    removed = true;
                    continue;
                }
                // Presence is checked under ContentRoot/<title>/00000002/<package>, as either a
                // file or a folder.
                string itemPath = Path.Combine(ContentRoot(), item.TitleId, "00000002", item.PackageName);
                if (!File.Exists(itemPath) && !Directory.Exists(itemPath))
                {
                    staleMissingRemoved++;
                    continue;
                }
                updated.Add(item);
            }

            // When nothing matched, nothing is written, even if stale entries were found.
            if (!removed)
            {
                GHWoRWorSkin.WorBox.Show(this, T("Ese paquete no estaba registrado como custom.", "That package was not registered as a custom."), T("Quitar registro custom", "Unregister custom"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                RefreshDlc();
                RefreshCustom();
                return;
            }

            try
            {
                WriteCustomRegistry(updated);
                MarkCustomCacheDirty();
                CustomCacheBuildResult result = RebuildCustomCacheCore(true);
                string staleMsg = staleMissingRemoved > 0 ?
                    T("\r\n\r\nAdemás limpié " + staleMissingRemoved.ToString(CultureInfo.InvariantCulture) + " registro(s) viejo(s) cuyo archivo ya no existía.",
                      "\r\n\r\nI also removed " + staleMissingRemoved.ToString(CultureInfo.InvariantCulture) + " stale registration(s) whose content file no longer existed.") : "";
                GHWoRWorSkin.WorBox.Show(this,
                    T("Custom quitada del registro. El archivo/DLC NO fue borrado.\r\n\r\n", "Custom removed from the registry. The content file was NOT deleted.\r\n\r\n") + result.Message + staleMsg,
                    T("Quitar registro custom", "Unregister custom"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                // Writes back the registry exactly as it was read, stale entries included.
                WriteCustomRegistry(registry);
                MarkCustomCacheDirty();
                GHWoRWorSkin.WorBox.Show(this, T("No pude actualizar el cache. Restauré el registro completo anterior y no modifiqué el cache anterior.\r\n\r\n", "I could not update the cache. I restored the complete previous registry and did not modify the previous cache.\r\n\r\n") + ex.Message, T("Error quitando custom", "Error unregistering custom"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            RefreshDlc();
            RefreshCustom();
        }

        /// <summary>
        /// Creates an empty registry first when none exists, so there is a file to open. Notepad is
        /// started without waiting, so edits made there are not read back by this method.
        /// </summary>
        private void OpenCustomRegistry()
        {
            string registry = CustomRegistryPath();
            if (!File.Exists(registry)) WriteCustomRegistry(new List<RegisteredCustom>());
            System.Diagnostics.Process.Start("notepad.exe", registry);
        }
    }
}
