/*
 * Maintains the launcher's custom-song cache package and the support packages it depends on.
 * Registered custom packages are resolved to paths under the content root and hashed into a
 * SHA-256 fingerprint of their file names, sizes and write times, plus whether Missing Exports
 * support is present. A state file under the user root records the fingerprint of the last
 * validated build, and a separate manual file pins a hand-placed cache to a fingerprint.
 * RebuildCustomCacheCore runs under a lock, skips work when the state still matches, calls
 * CustomCacheV31.Build, re-reads the result as an STFS package and writes state only after that
 * check passes. MarkCustomCacheDirty deletes both marker files so the next non-forced build cannot
 * skip. The rest locates Missing Exports packages in backup and sibling folders, checks their
 * embedded title and installs them.
 */
using System;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using GHWoRWorSkin;
using System.Web.Script.Serialization;

namespace GHWoRLauncherNative
{
    internal sealed partial class LauncherForm : Form
    {
        /// <summary>
        /// Re-points registry entries that match both the old title and the package name, compared
        /// case-insensitively, to the new title stored in upper case. The registry is written and
        /// the cache marked dirty only when at least one entry matched. Marking dirty matters
        /// because source paths, and so the fingerprint, are built from TitleId.
        /// </summary>
        private void UpdateRegisteredCustomLocation(string oldTitleId, string newTitleId, string packageName)
        {
            var entries = ReadCustomRegistry();
            bool changed = false;
            foreach (var entry in entries)
            {
                if (string.Equals(entry.TitleId, oldTitleId, StringComparison.OrdinalIgnoreCase) && string.Equals(entry.PackageName, packageName, StringComparison.OrdinalIgnoreCase))
                {
                    entry.TitleId = newTitleId.ToUpperInvariant();
                    changed = true;
                }
            }
            if (changed)
            {
                WriteCustomRegistry(entries);
                MarkCustomCacheDirty();
            }
        }

        /// <summary>
        /// Returns "" when there is no cache file or folder, or when a manual override file exists.
        /// Otherwise it moves the cache, whether file or folder, into a new timestamped backup
        /// folder and returns the moved path. The state file is deleted so it cannot later vouch
        /// for a cache that is no longer there.
        /// </summary>
        private string DeactivateUnregisteredCustomCache()
        {
            var cache = CustomCachePath();
            if (!File.Exists(cache) && !Directory.Exists(cache)) return "";

            // A manual override keeps the current cache in place.
            if (File.Exists(CustomCacheManualOverridePath()))
            {
                return "";
            }

            // The timestamp includes milliseconds, so two deactivations within the same second
            // still get separate folders, and the names sort in time order.
            string backupDir = Path.Combine(UserRoot(), "_Launcher_Backups", "CustomCacheDisabled", DateTime.Now.ToString("yyyyMMdd_HHmmss_fff"));
            Directory.CreateDirectory(backupDir);
            string backupPath = Path.Combine(backupDir, "ghm_custom_cache");
            // Once the file has been moved, the Directory.Exists check below is false, so only one
            // of the two moves runs.
            if (File.Exists(cache)) File.Move(cache, backupPath);
            if (Directory.Exists(cache)) Directory.Move(cache, backupPath);
            string state = CustomCacheStatePath();
            if (File.Exists(state)) File.Delete(state);
            return backupPath;
        }

        /// <summary>
        /// This is the same title folder that MissingExportsPresent scans and that
        /// ActiveExportSupportPath installs into, so the cache sits beside the export support
        /// packages.
        /// </summary>
        private string CustomCacheParent()
        {
            return Path.Combine(ContentRoot(), "41560830", "00000002");
        }

        private string CustomCachePath()
        {
            return Path.Combine(CustomCacheParent(), "ghm_custom_cache");
        }

        /// <summary>
        /// The state and manual marker files live under the user root rather than next to the
        /// cache, so moving the cache away leaves them behind. For that reason callers delete them
        /// explicitly.
        /// </summary>
        private string CustomCacheStatePath()
        {
            return Path.Combine(UserRoot(), "_Launcher_Cache", "ghm_custom_cache.state");
        }

        private string CustomCacheManualOverridePath()
        {
            return Path.Combine(UserRoot(), "_Launcher_Cache", "ghm_custom_cache.manual");
        }

        /// <summary>
        /// Pins the cache now on disk to the current source fingerprint. The state file is deleted
        /// so CacheStateMatches returns false, leaving ManualCacheOverrideMatches as the only way
        /// this cache is accepted as current.
        /// </summary>
        private void SetManualCacheOverride()
        {
            string path = CustomCacheManualOverridePath();
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, ComputeCustomSourceFingerprint() + Environment.NewLine, new UTF8Encoding(false));
            string state = CustomCacheStatePath();
            if (File.Exists(state)) File.Delete(state);
        }

        /// <summary>
        /// True only when the cache file exists, passes IsUsableGeneratedCustomCache, the manual
        /// file exists and its trimmed text equals the fingerprint. The trim removes the newline
        /// SetManualCacheOverride appends. Any I/O error gives false.
        /// </summary>
        private bool ManualCacheOverrideMatches(string fingerprint)
        {
            try
            {
                string path = CustomCacheManualOverridePath();
                return File.Exists(CustomCachePath()) && IsUsableGeneratedCustomCache()
                    && File.Exists(path)
                    && string.Equals(File.ReadAllText(path).Trim(), fingerprint, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// With both markers gone, neither CacheStateMatches nor ManualCacheOverrideMatches can
        /// succeed, so the next non-forced rebuild runs in full. Delete failures are ignored.
        /// </summary>
        private void MarkCustomCacheDirty()
        {
            try
            {
                string state = CustomCacheStatePath(); if (File.Exists(state)) File.Delete(state);
                string manual = CustomCacheManualOverridePath(); if (File.Exists(manual)) File.Delete(manual);
            }
            catch { }
        }
        /// <summary>
        /// Two upper-case hex digits per byte, so {0x0A, 0xFF} becomes "0AFF" and a SHA-256 digest
        /// becomes 64 characters.
        /// </summary>
        private static string Hex(byte[] bytes)
        {
            var sb = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes) sb.Append(b.ToString("X2"));
            return sb.ToString();
        }

        private static string Sha256Bytes(byte[] data)
        {
            using (var sha = SHA256.Create()) return Hex(sha.ComputeHash(data));
        }

        /// <summary>
        /// FileShare.ReadWrite lets the hash be taken even while another handle has the file open
        /// for writing.
        /// </summary>
        private static string Sha256File(string path)
        {
            using (var sha = SHA256.Create())
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                return Hex(sha.ComputeHash(fs));
        }

        /// <summary>
        /// Maps each registry entry to ContentRoot/TitleId/00000002/PackageName. It keeps only
        /// paths that exist, and skips any entry named ghm_custom_cache so the generated cache is
        /// never treated as its own source. Sorting makes the fingerprint independent of registry
        /// order.
        /// </summary>
        private List<string> CustomSourceEntries()
        {
            var list = new List<string>();
            foreach (var e in ReadCustomRegistry())
            {
                string src = Path.Combine(ContentRoot(), e.TitleId, "00000002", e.PackageName);
                if ((File.Exists(src) || Directory.Exists(src)) && !string.Equals(e.PackageName, "ghm_custom_cache", StringComparison.OrdinalIgnoreCase))
                    list.Add(src);
            }
            list.Sort(StringComparer.OrdinalIgnoreCase);
            return list;
        }


        /// <summary>
        /// Case-insensitive after trimming: accepts names ending in "_ghwor", "-ghwor" or ".ghwor",
        /// or containing "_ghwor_". So "song_ghwor" and "song_ghwor_v2" match, while "songghwor"
        /// does not.
        /// </summary>
        private static bool LooksLikeOnyxWoRCustomPackageName(string packageName)
        {
            // A null/empty value must NEVER be treated as a compatible Onyx package.
            if (string.IsNullOrWhiteSpace(packageName)) return false;

            string p = packageName.Trim();
            return p.EndsWith("_ghwor", StringComparison.OrdinalIgnoreCase)
                || p.IndexOf("_ghwor_", StringComparison.OrdinalIgnoreCase) >= 0
                || p.EndsWith("-ghwor", StringComparison.OrdinalIgnoreCase)
                || p.EndsWith(".ghwor", StringComparison.OrdinalIgnoreCase);
        }

        private int AutoRegisterDetectedOnyxCustoms()
        {
            // Customs are deliberately NOT auto-registered; only explicitly
            // registered content goes into the cache.
            return 0;
        }

        /// <summary>
        /// A file source adds "F|NAME|length|ticks". A directory source adds one
        /// "D|DIRNAME|RELPATH|length|ticks" line per file it contains. The lines are joined with
        /// "\n", encoded as UTF-8 and hashed. A change in size, write time, file set or export
        /// support changes the result; an edit that keeps both size and write time does not.
        /// </summary>
        private string ComputeCustomSourceFingerprint()
        {
            var parts = new List<string>();
            foreach (string src in CustomSourceEntries())
            {
                if (File.Exists(src))
                {
                    FileInfo fi = new FileInfo(src);
                    parts.Add("F|" + fi.Name.ToUpperInvariant() + "|" + fi.Length.ToString() + "|" + fi.LastWriteTimeUtc.Ticks.ToString());
                }
                else if (Directory.Exists(src))
                {
                    // Trailing separators are stripped so the Substring below cuts exactly at the
                    // folder boundary. With src "pkg\" and file "pkg\a\b.bin", the prefix is "pkg"
                    // and rel becomes "a\b.bin".
                    string prefix = src.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    // Sorted so the line order does not depend on how the file system enumerates
                    // entries.
                    foreach (string file in Directory.GetFiles(src, "*", SearchOption.AllDirectories).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                    {
                        FileInfo fi = new FileInfo(file);
                        string rel = file.Substring(prefix.Length).TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                        parts.Add("D|" + Path.GetFileName(src).ToUpperInvariant() + "|" + rel.ToUpperInvariant() + "|" + fi.Length.ToString() + "|" + fi.LastWriteTimeUtc.Ticks.ToString());
                    }
                }
            }
            // Build also receives this flag, so installing or removing Missing Exports must
            // invalidate the stored state even when no custom changed.
            parts.Add("EXPORT_COMPAT|" + (MissingExportsPresent() ? "1" : "0"));
            return Sha256Bytes(Encoding.UTF8.GetBytes(string.Join("\n", parts.ToArray())));
        }

        /// <summary>
        /// Reads key=value lines. A line with no '=' or a leading '=' is ignored, keys are matched
        /// case-insensitively, and a repeated key keeps its last value. The version must equal
        /// CustomCacheStateVersion exactly, while the fingerprint compares case-insensitively.
        /// </summary>
        private bool CacheStateMatches(string fingerprint)
        {
            try
            {
                string state = CustomCacheStatePath();
                if (!File.Exists(CustomCachePath()) || !File.Exists(state)) return false;

                // A matching state is not enough: if the cache itself became empty,
                // corrupt, or otherwise invalid, it must be rebuilt.
                if (!IsUsableGeneratedCustomCache()) return false;

                string version = "";
                string savedFingerprint = "";
                // A missing version or fingerprint key leaves "" here, which fails the comparison
                // below and forces a rebuild.
                foreach (string line in File.ReadAllLines(state))
                {
                    int idx = line.IndexOf('=');
                    if (idx <= 0) continue;
                    string k = line.Substring(0, idx).Trim();
                    string v = line.Substring(idx + 1).Trim();
                    if (string.Equals(k, "version", StringComparison.OrdinalIgnoreCase)) version = v;
                    if (string.Equals(k, "fingerprint", StringComparison.OrdinalIgnoreCase)) savedFingerprint = v;
                }
                return version == CustomCacheStateVersion && string.Equals(savedFingerprint, fingerprint, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// Writes the state to a uniquely named temp file, then swaps it into place.
        /// CacheStateMatches only reads the exact state name, so a half-written temp file is never
        /// parsed; a missing state simply triggers a rebuild.
        /// </summary>
        private void WriteCacheState(string fingerprint, int packages, int manifests, int metadata)
        {
            string state = CustomCacheStatePath();
            Directory.CreateDirectory(Path.GetDirectoryName(state));
            string temp = state + ".tmp." + Guid.NewGuid().ToString("N");
            string text = "version=" + CustomCacheStateVersion + Environment.NewLine
                + "fingerprint=" + fingerprint + Environment.NewLine
                + "packages=" + packages.ToString() + Environment.NewLine
                + "manifests=" + manifests.ToString() + Environment.NewLine
                + "metadata=" + metadata.ToString() + Environment.NewLine
                + "generated_utc=" + DateTime.UtcNow.ToString("o") + Environment.NewLine;
            File.WriteAllText(temp, text, new UTF8Encoding(false));
            if (File.Exists(state)) File.Delete(state);
            File.Move(temp, state);

            // A generated cache from the registry is no longer a manual override.
            string manual = CustomCacheManualOverridePath();
            if (File.Exists(manual)) File.Delete(manual);
        }

        /// <summary>
        /// Matches "cdl&lt;digits&gt;.pak.xen" and "cdl&lt;digits&gt;_text.pak.xen"
        /// case-insensitively, and is true if any number is at least 2000000000. For example,
        /// "cdl2000000123_text.pak.xen" gives true and "cdl1234.pak.xen" gives false. Parsing as
        /// long accepts values above int.MaxValue; digit runs too long for long fail TryParse and
        /// are skipped.
        /// </summary>
        internal static bool HasCustomCdlNames(IEnumerable<string> names)
        {
            foreach (string name in names)
            {
                Match m = Regex.Match(Path.GetFileName(name), @"^cdl([0-9]+)(?:_text)?\.pak\.xen$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                long part;
                if (m.Success && long.TryParse(m.Groups[1].Value, out part) && part >= 2000000000L) return true;
            }
            return false;
        }

        /// <summary>
        /// Files are keyed by bare file name, so equal names in different subfolders overwrite each
        /// other and the last one enumerated wins. The whole set is discarded unless at least one
        /// name is in the custom cdl range.
        /// </summary>
        private Dictionary<string, byte[]> ReadLooseCustomMetadata(string directory)
        {
            var files = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            foreach (string file in Directory.GetFiles(directory, "*", SearchOption.AllDirectories))
            {
                string name = Path.GetFileName(file);
                if (WoRStfsCacheReader.IsCacheMetadataName(name)) files[name] = File.ReadAllBytes(file);
            }
            if (!HasCustomCdlNames(files.Keys)) files.Clear();
            return files;
        }


        /// <summary>
        /// Stores data under its bare file name in the temp folder. If that name already exists
        /// with identical bytes, nothing changes and the first origin is kept. If the bytes differ,
        /// it throws an exception naming both packages.
        /// </summary>
        private void PutCacheFile(string temp, string name, byte[] data, string origin, Dictionary<string, string> origins)
        {
            string safeName = Path.GetFileName(name);
            string dest = Path.Combine(temp, safeName);
            if (File.Exists(dest))
            {
                string existingHash = Sha256File(dest);
                string newHash = Sha256Bytes(data);
                if (!string.Equals(existingHash, newHash, StringComparison.OrdinalIgnoreCase))
                {
                    string previous = origins.ContainsKey(safeName) ? origins[safeName] : T("otro paquete", "another package");
                    throw new InvalidDataException(T("Colisión de metadata de custom: ", "Custom metadata collision: ") + safeName + "\r\n\r\n"
                        + T("Paquete anterior: ", "Previous package: ") + previous + "\r\n"
                        + T("Paquete actual: ", "Current package: ") + origin + "\r\n\r\n"
                        + T("No se instaló ningún cache nuevo. El cache existente, si había uno, no fue modificado.", "No new cache was installed. The existing cache, if any, was not modified."));
                }
            }
            else
            {
                File.WriteAllBytes(dest, data);
                origins[safeName] = origin;
            }
        }

        /// <summary>
        /// Returns a new list of the entries whose source path exists and counts the dropped ones.
        /// The input list is left unchanged.
        /// </summary>
        private List<RegisteredCustom> RegistryWithoutMissing(List<RegisteredCustom> entries, out int stalePruned)
        {
            var active = new List<RegisteredCustom>();
            stalePruned = 0;
            foreach (var entry in entries)
            {
                string src = Path.Combine(ContentRoot(), entry.TitleId, "00000002", entry.PackageName);
                if (!File.Exists(src) && !Directory.Exists(src))
                {
                    stalePruned++;
                    continue;
                }
                active.Add(entry);
            }
            return active;
        }

        /// <summary>
        /// Duplicates are detected by CustomRegistryKey compared case-insensitively, returning
        /// false without adding. A new entry stores an upper-case title and turns null into "",
        /// while the package name keeps its case.
        /// </summary>
        private bool EnsureRegistryEntry(List<RegisteredCustom> entries, string titleId, string packageName)
        {
            string key = CustomRegistryKey(titleId, packageName);
            foreach (var existing in entries)
            {
                if (string.Equals(CustomRegistryKey(existing.TitleId, existing.PackageName), key, StringComparison.OrdinalIgnoreCase))
                    return false;
            }
            RegisteredCustom e = new RegisteredCustom();
            e.TitleId = (titleId ?? "").ToUpperInvariant();
            e.PackageName = packageName ?? "";
            entries.Add(e);
            return true;
        }

        private CustomCacheBuildResult RebuildCustomCacheCore(bool force)
        {
            // customCacheGate serialises rebuilds, so two callers cannot build or write state for
            // the same output path at once.
            lock (customCacheGate)
            {
                CustomCacheBuildResult r = new CustomCacheBuildResult();
                string parent = CustomCacheParent();
                string outPath = CustomCachePath();
                Directory.CreateDirectory(parent);

                int autoDetected = AutoRegisterDetectedOnyxCustoms();
                List<RegisteredCustom> entries = ReadCustomRegistry();
                List<string> sourceEntries = CustomSourceEntries();
                r.SourcePackages = sourceEntries.Count;
                r.Fingerprint = ComputeCustomSourceFingerprint();
                bool missingSupport = MissingExportsPresent();

                // A cache is only relevant while at least one custom is registered.
                // If the user removed the last custom, deactivate any old cache instead
                // of leaving stale songs live in Custom Songs.
                if (entries.Count == 0 && !missingSupport)
                {
                    string disabledBackup = DeactivateUnregisteredCustomCache();
                    r.Skipped = true;
                    r.Message = T("No hay customs registradas ni soporte Missing Exports instalado. No hace falta ghwor_custom_cache.", "There are no registered customs and no Missing Exports support is installed. ghwor_custom_cache is not needed.");
                    if (!string.IsNullOrWhiteSpace(disabledBackup)) r.Message += T("\r\n\r\nCache anterior apartado en:\r\n", "\r\n\r\nPrevious cache moved to:\r\n") + disabledBackup;
                    return r;
                }

                // Any registered entry that is missing on disk, or that is named ghm_custom_cache,
                // is absent from sourceEntries. Either case makes the counts differ and aborts the
                // build.
                if (sourceEntries.Count != entries.Count)
                    throw new FileNotFoundException(T("Hay customs registradas, pero una o más ya no están en su ruta registrada. No puedo reconstruir un cache completo.", "Customs are registered, but one or more are missing from their registered path. I cannot rebuild a complete cache."));

                // force skips the up-to-date check; the interactive rebuild always passes true.
                if (!force && CacheStateMatches(r.Fingerprint))
                {
                    r.Skipped = true;
                    r.Message = T("El cache de customs v32 ya está actualizado.", "The v32 customs cache is already up to date.");
                    return r;
                }

                var built = CustomCacheV31.Build(root, UserRoot(), outPath, sourceEntries, missingSupport);
                r.CustomPackages = built.MetadataPackages;
                r.SongCount = built.Songs;
                // These derived counts, 1 manifest and 2 cdl files when any song exists, match the
                // exact layout IsUsableGeneratedCustomCache requires.
                r.ManifestCount = built.Songs > 0 ? 1 : 0;
                r.MetadataCount = built.Songs > 0 ? 2 : 0;
                r.Backend = built.Backend;
                foreach (string warning in built.Warnings) r.Warnings.Add(warning);
                if (built.Skipped || built.Songs == 0)
                {
                    // A custom cache must contain real custom metadata. If registered customs
                    // could not be extracted, the launcher must never fall back to the official
                    // DLC metadata and present that mixed cache as a custom song.
                    throw new InvalidDataException(T("Hay customs registradas, pero no pude extraer metadata compatible para construir ghwor_custom_cache. Los DLC oficiales no fueron usados. ", "Customs are registered, but compatible metadata could not be extracted to build ghwor_custom_cache. Official DLC were not used. ") + CustomCacheFailureStatus());
                }
                // The output is re-validated from disk rather than trusting built.Built alone.
                if (!built.Built || !File.Exists(outPath) || !IsUsableGeneratedCustomCache())
                {
                    throw new InvalidDataException(T("La generación terminó sin dejar un ghwor_custom_cache LIVE/STFS válido. ", "Generation finished without a valid ghwor_custom_cache LIVE/STFS file. ") + CustomCacheFailureStatus());
                }

                // State is written only after every check has passed, so a failed build records no
                // fingerprint and the next call tries again.
                WriteCacheState(r.Fingerprint, r.CustomPackages, r.ManifestCount, r.MetadataCount);
                r.Built = true;

                StringBuilder msg = new StringBuilder();
                msg.Append(T("Cache de customs v32 generado e instalado.", "v32 customs cache generated and installed."));
                // autoDetected comes from AutoRegisterDetectedOnyxCustoms, so this line is added
                // only when that count is positive.
                if (autoDetected > 0)
                {
                    msg.Append("\r\n");
                    msg.Append(T("Customs Onyx autodetectadas: ", "Auto-detected Onyx customs: "));
                    msg.Append(autoDetected.ToString());
                }
                msg.Append("\r\n\r\n");
                msg.Append(T("Customs con metadata: ", "Customs with metadata: "));
                msg.Append(r.CustomPackages.ToString());
                msg.Append("\r\n");
                msg.Append(T("Canciones combinadas: ", "Combined songs: "));
                msg.Append(r.SongCount.ToString());
                msg.Append("\r\n");
                msg.Append("cmanifest=1  cdl=2");

                if (!string.IsNullOrWhiteSpace(r.Backend)) msg.Append("\r\nBackend: " + r.Backend);
                if (r.Warnings.Count > 0)
                {
                    msg.Append("\r\n\r\n");
                    msg.Append(T("Advertencias omitidas: ", "Skipped warnings: "));
                    msg.Append(r.Warnings.Count.ToString());
                }
                r.Message = msg.ToString();
                return r;
            }
        }


        /// <summary>
        /// Requires STFS magic, a title equal to CustomCacheV31.CacheTitleId and exactly three
        /// metadata entries: one cmanifest_&lt;hex&gt;, one cdl&lt;n&gt; and one cdl&lt;n&gt;_text
        /// .pak.xen. HasCustomCdl must also accept the set. Any exception counts as unusable.
        /// </summary>
        private bool IsUsableGeneratedCustomCache()
        {
            try
            {
                string path = CustomCachePath();
                if (!File.Exists(path) || !WoRStfsCacheReader.HasStfsMagic(path)) return false;

                using (var reader = new WoRStfsCacheReader(path))
                {
                    if (reader.TitleId != CustomCacheV31.CacheTitleId) return false;
                    var metadata = reader.ExtractCacheMetadata();

                    // A custom HAS to show its actual fragments inside Custom Songs.
                    // A silent official-DLC fallback would look successful while adding
                    // no custom content, so it must be rejected here.
                    if (metadata.Count != 3) return false;

                    int manifests = 0;
                    int cdls = 0;
                    int cdlTexts = 0;
                    foreach (string name in metadata.Keys)
                    {
                        string local = Path.GetFileName(name);
                        // The cmanifest name is matched case-sensitively, unlike the two cdl
                        // patterns below.
                        if (Regex.IsMatch(local, @"^cmanifest_[0-9A-Fa-f]+\.pak\.xen$", RegexOptions.CultureInvariant)) manifests++;
                        if (Regex.IsMatch(local, @"^cdl[0-9]+\.pak\.xen$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) cdls++;
                        if (Regex.IsMatch(local, @"^cdl[0-9]+_text\.pak\.xen$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)) cdlTexts++;
                    }

                    return manifests == 1 && cdls == 1 && cdlTexts == 1 && WoRStfsCacheReader.HasCustomCdl(metadata);
                }
            }
            catch { return false; }
        }

        /// <summary>
        /// The wording depends only on whether something exists at the cache path at the moment of
        /// the call.
        /// </summary>
        private string CustomCacheFailureStatus()
        {
            string cache = CustomCachePath();
            if (File.Exists(cache) || Directory.Exists(cache)) return T("El cache existente no fue modificado.", "The existing cache was not modified.");
            return T("No se creó ningún cache.", "No cache was created.");
        }

        /// <summary>
        /// Returns 0 when the title folder is absent and -1 when enumeration throws. Otherwise it
        /// returns the number of files and folders directly inside it.
        /// </summary>
        private int CountInstalledPackagesForTitle(string titleId)
        {
            try
            {
                string dir = Path.Combine(ContentRoot(), titleId, "00000002");
                if (!Directory.Exists(dir)) return 0;
                return Directory.GetFileSystemEntries(dir).Length;
            }
            catch { return -1; }
        }

        /// <summary>
        /// True if any entry in the cache's title folder has "Missing Exports" anywhere in its
        /// name, ignoring case. Errors give false.
        /// </summary>
        private bool MissingExportsPresent()
        {
            try
            {
                string dir = Path.Combine(ContentRoot(), "41560830", "00000002");
                if (!Directory.Exists(dir)) return false;
                foreach (string path in Directory.GetFileSystemEntries(dir))
                {
                    string name = Path.GetFileName(path);
                    if (name.IndexOf("Missing Exports", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Overwrites one fixed file on each call and returns its path, or "" if writing fails. It
        /// also opens the cache to report its validity.
        /// </summary>
        private string WriteAutoCacheGateDiagnostic(int registeredCount, int sourceCount, int autoDetectedCount, int gh5Before, int gh5After, bool exportsBefore, bool exportsAfter, string stage, string detail)
        {
            try
            {
                string dir = Path.Combine(UserRoot(), "_Launcher_Cache");
                Directory.CreateDirectory(dir);
                string path = Path.Combine(dir, "autocache_gate_last.txt");
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("GH Metallica Launcher Alpha 8 - Portable Cache Gate");
                sb.AppendLine("UTC=" + DateTime.UtcNow.ToString("o"));
                sb.AppendLine("stage=" + stage);
                sb.AppendLine("registered_customs=" + registeredCount.ToString());
                sb.AppendLine("present_sources=" + sourceCount.ToString());
                sb.AppendLine("auto_detected_customs=" + autoDetectedCount.ToString());
                sb.AppendLine("cache_exists=" + File.Exists(CustomCachePath()).ToString());
                sb.AppendLine("cache_valid=" + IsUsableGeneratedCustomCache().ToString());
                sb.AppendLine("gh5_before=" + gh5Before.ToString());
                sb.AppendLine("gh5_after=" + gh5After.ToString());
                sb.AppendLine("missing_exports_before=" + exportsBefore.ToString());
                sb.AppendLine("missing_exports_after=" + exportsAfter.ToString());
                sb.AppendLine("detail=" + detail);
                File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
                return path;
            }
            catch { return ""; }
        }

        /// <summary>
        /// Takes a snapshot of the registry first. Missing sources are pruned and saved before the
        /// forced rebuild, because RebuildCustomCacheCore throws when registered and present counts
        /// differ. On any failure the snapshot is restored and the cache marked dirty, so a failed
        /// rebuild does not leave the registry pruned.
        /// </summary>
        private void RebuildCustomCacheInteractive()
        {
            var before = ReadCustomRegistry();
            int stalePruned = 0;
            try
            {
                var active = RegistryWithoutMissing(before, out stalePruned);
                if (stalePruned > 0)
                {
                    WriteCustomRegistry(active);
                    MarkCustomCacheDirty();
                }
                CustomCacheBuildResult r = RebuildCustomCacheCore(true);
                // A result that was skipped rather than built is shown with a warning icon.
                WorBox.Show(this, r.Message + (stalePruned > 0 ? T("\r\n\r\nRegistros viejos limpiados: ", "\r\n\r\nStale registrations removed: ") + stalePruned.ToString(CultureInfo.InvariantCulture) : ""), "Custom cache", MessageBoxButtons.OK, r.Built ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                RefreshDlc(); RefreshCustom();
            }
            catch (Exception ex)
            {
                WriteCustomRegistry(before);
                MarkCustomCacheDirty();
                WorBox.Show(this, ex.Message, T("Error generando custom cache", "Error generating custom cache"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                RefreshCustom();
            }
        }

        /// <summary>
        /// Pairs each source title folder with the name of the support package it needs in the
        /// 41560830 folder.
        /// </summary>
        private ExportSupportSpec[] ExportSupportSpecs()
        {
            return new ExportSupportSpec[]
            {
                new ExportSupportSpec("41560840", "GH5 BH Missing Exports"),
                new ExportSupportSpec("4156081A", "GHM Missing Exports"),
                new ExportSupportSpec("415607F7", "GHWT Missing Exports")
            };
        }

        /// <summary>
        /// True as soon as any entry with a non-blank name exists in the title's 00000002 folder.
        /// </summary>
        private bool HasMarketplaceContent(string titleId)
        {
            string dir = Path.Combine(ContentRoot(), titleId, "00000002");
            if (!Directory.Exists(dir)) return false;
            foreach (string path in Directory.GetFileSystemEntries(dir))
            {
                string name = Path.GetFileName(path);
                if (string.IsNullOrWhiteSpace(name)) continue;
                if (File.Exists(path) || Directory.Exists(path)) return true;
            }
            return false;
        }

        private string ActiveExportSupportPath(string packageName)
        {
            return Path.Combine(ContentRoot(), "41560830", "00000002", packageName);
        }

        private bool ExportSupportInstalled(string packageName)
        {
            string path = ActiveExportSupportPath(packageName);
            return File.Exists(path) || Directory.Exists(path);
        }

        /// <summary>
        /// The order matters because the recovery searches return their first hit. Distinct drops a
        /// sibling folder that turns out to be the user root itself.
        /// </summary>
        private List<string> ExportRecoveryRoots()
        {
            List<string> list = new List<string>();
            string userRoot = UserRoot();
            if (Directory.Exists(userRoot)) list.Add(userRoot);

            string launcherBackups = Path.Combine(userRoot, "_Launcher_Backups");
            if (Directory.Exists(launcherBackups)) list.Add(launcherBackups);

            // Sibling user folders of other installs are searched as a fallback.
            string dlcRoot = Path.GetDirectoryName(userRoot);
            if (!string.IsNullOrWhiteSpace(dlcRoot))
            {
                string activeDlcUser = Path.Combine(dlcRoot, "guitar_hero_warriors_of_rock");
                if (Directory.Exists(activeDlcUser)) list.Add(activeDlcUser);

                string legacyDlcUser = Path.Combine(dlcRoot, "Guitar Hero - Metallica");
                if (Directory.Exists(legacyDlcUser)) list.Add(legacyDlcUser);
            }

            return list.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Checks the fixed quarantine location first. Then, for each recovery root, it searches
        /// recursively for a file and then a folder with the exact name. An exception during one
        /// root's search abandons only that search, and "" means nothing was found.
        /// </summary>
        private string FindRecoveryEntry(string exactName)
        {
            List<string> directCandidates = new List<string>();
            string dlcRoot = Path.GetDirectoryName(UserRoot());
            if (!string.IsNullOrWhiteSpace(dlcRoot))
            {
                directCandidates.Add(Path.Combine(dlcRoot, "guitar_hero_warriors_of_rock", "0000000000000000", "41560830", "DLC_TEST_QUARANTINE", "Content", exactName));
            }

            foreach (string candidate in directCandidates)
            {
                if (File.Exists(candidate) || Directory.Exists(candidate)) return candidate;
            }

            foreach (string root in ExportRecoveryRoots())
            {
                try
                {
                    foreach (string file in Directory.GetFiles(root, exactName, SearchOption.AllDirectories))
                    {
                        if (File.Exists(file)) return file;
                    }
                }
                catch { }

                try
                {
                    foreach (string dir in Directory.GetDirectories(root, exactName, SearchOption.AllDirectories))
                    {
                        if (Directory.Exists(dir)) return dir;
                    }
                }
                catch { }
            }

            return "";
        }

        /// <summary>
        /// Search order: "&lt;package&gt;.header" beside the package; for a package inside
        /// "Content", the parent's Headers/&lt;name&gt;.header; for one inside "00000002", the
        /// parent's Headers/00000002/&lt;name&gt;.header; finally the first recursive match under
        /// any recovery root. For example, X\Content\GHM Missing Exports leads to X\Headers\GHM
        /// Missing Exports.header.
        /// </summary>
        private string FindRecoveryHeader(string packagePath, string packageName)
        {
            if (string.IsNullOrWhiteSpace(packagePath)) return "";

            string adjacent = packagePath + ".header";
            if (File.Exists(adjacent)) return adjacent;

            string parent = Path.GetDirectoryName(packagePath);
            if (!string.IsNullOrWhiteSpace(parent))
            {
                var di = new DirectoryInfo(parent);

                if (string.Equals(di.Name, "Content", StringComparison.OrdinalIgnoreCase))
                {
                    string contentHeader = Path.Combine(di.Parent == null ? "" : di.Parent.FullName, "Headers", packageName + ".header");
                    if (File.Exists(contentHeader)) return contentHeader;
                }

                if (string.Equals(di.Name, "00000002", StringComparison.OrdinalIgnoreCase) && di.Parent != null)
                {
                    string headerFolder = Path.Combine(di.Parent.FullName, "Headers", "00000002", packageName + ".header");
                    if (File.Exists(headerFolder)) return headerFolder;
                }
            }

            foreach (string root in ExportRecoveryRoots())
            {
                try
                {
                    string[] matches = Directory.GetFiles(root, packageName + ".header", SearchOption.AllDirectories);
                    if (matches.Length > 0) return matches[0];
                }
                catch { }
            }

            return "";
        }

        /// <summary>
        /// Accepts only an existing STFS file, not a folder, whose embedded title reads as
        /// 41560830. On failure, error holds the reason; on success it is "".
        /// </summary>
        private bool ValidateExportSupportPackage(string source, string expectedName, out string error)
        {
            error = "";
            if (Directory.Exists(source))
            {
                error = T("El soporte encontrado es una carpeta, pero esperaba un paquete STFS: ", "The recovered support is a directory, but an STFS package was expected: ") + source;
                return false;
            }

            if (!File.Exists(source))
            {
                error = T("No existe: ", "Does not exist: ") + source;
                return false;
            }

            if (!WoRStfsCacheReader.HasStfsMagic(source))
            {
                error = T("El archivo de soporte no es LIVE/CON/PIRS: ", "The support file is not LIVE/CON/PIRS: ") + source;
                return false;
            }

            string embeddedTitle;
            string readError;
            if (!TryReadEmbeddedStfsTitleId(source, out embeddedTitle, out readError))
            {
                error = readError;
                return false;
            }

            if (!string.Equals(embeddedTitle, "41560830", StringComparison.OrdinalIgnoreCase))
            {
                error = expectedName + T(" tiene Title ID interno ", " has embedded Title ID ") + embeddedTitle + T(", esperaba 41560830.", ", expected 41560830.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// An empty result from FindRecoveryHeader fails File.Exists, so the candidate is installed
        /// with a null header path.
        /// </summary>
        private bool InstallRecoveredExportSupport(ExportSupportSpec spec, string source, out string detail)
        {
            detail = "";
            string error;
            if (!ValidateExportSupportPackage(source, spec.SupportPackageName, out error))
            {
                detail = error;
                return false;
            }

            DlcCandidate c = new DlcCandidate();
            c.TitleId = "41560830";
            c.PackageName = spec.SupportPackageName;
            c.PackagePath = source;
            string header = FindRecoveryHeader(source, spec.SupportPackageName);
            c.HeaderPath = File.Exists(header) ? header : null;

            InstallCandidates(new List<DlcCandidate>() { c });
            detail = spec.SupportPackageName + T(" restaurado desde:\r\n", " restored from:\r\n") + source;
            return true;
        }

        /// <summary>
        /// A spec is needed when its source title has content installed but its support package is
        /// not in the active 41560830 folder.
        /// </summary>
        private List<ExportSupportSpec> NeededExportSupport()
        {
            List<ExportSupportSpec> needed = new List<ExportSupportSpec>();
            foreach (ExportSupportSpec spec in ExportSupportSpecs())
            {
                if (HasMarketplaceContent(spec.SourceTitleId) && !ExportSupportInstalled(spec.SupportPackageName))
                    needed.Add(spec);
            }
            return needed;
        }
    }
}
