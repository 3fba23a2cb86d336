/*
 * Starts the launcher. It reads the game root from the arguments, runs first-run setup and
 * requires ghm-launcher.toml in that root. It then either shows the main LauncherForm or, for
 * --selftest and --baseline-preflight, builds the form without showing it and returns a numeric
 * exit code. The LauncherForm part here recovers missing export-support packages, reports the
 * latest missing cmanifest from the game log, fills the DLC grid and keeps its separate scrollbar
 * in step. It also summarises the custom cache state and runs the installer preflight, while
 * PathText normalises separators in path strings.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Collections.Concurrent;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace GHWoRLauncherNative
{
    static class Program
    {
        /// <summary>
        /// Returns the value of the first --root= argument with surrounding spaces and quotes
        /// removed, so --root="D:\GH" gives D:\GH. An empty value is skipped, and with no usable
        /// value the launcher's own directory is used.
        /// </summary>
        static string RootFromArgs(string[] args)
        {
            foreach (string a in args)
            {
                if (a.StartsWith("--root=", StringComparison.OrdinalIgnoreCase))
                {
                    string p = a.Substring(7).Trim().Trim('"');
                    if (!string.IsNullOrWhiteSpace(p)) return p;
                }
            }
            return AppDomain.CurrentDomain.BaseDirectory;
        }

        /// <summary>
        /// Exact, case-insensitive match: --SELFTEST counts, but --selftest=1 does not.
        /// </summary>
        static bool HasArg(string[] args, string wanted)
        {
            foreach (string a in args)
                if (string.Equals(a, wanted, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        [STAThread]
        static int Main(string[] args)
        {
            GHWoRWorSkin.Polish.Preload();
            GHWoRProfileR3.ProfileExtension.Bootstrap();
            // Both Application calls must come before any window is created, so nothing that
            // creates a control may move above them.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            string root = RootFromArgs(args);
            // The two headless modes suppress Main's dialogs, so a script sees only the exit code:
            // 10 means no config, 11 no window handle, 12–14 a failed cache-name check, 20 an
            // unhandled exception, 21 a failed preflight and 0 success.
            bool selfTest = HasArg(args, "--selftest");
            bool baselinePreflight = HasArg(args, "--baseline-preflight");
            try
            {
                GHWoRWorSkin.FirstRun.Run(root);
                if (!File.Exists(Path.Combine(root, "ghm-launcher.toml")))
                {
                    if (!selfTest && !baselinePreflight)
                        GHWoRWorSkin.WorBox.Show("ghm-launcher.toml was not found next to the launcher.\r\n\r\n" + root,
                            "GH Metallica Launcher", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return 10;
                }

                using (LauncherForm form = new LauncherForm(root))
                {
                    if (selfTest)
                    {
                        // CreateControl plus reading Handle forces the window handle to exist
                        // without showing the form. A zero handle means window creation failed.
                        form.CreateControl();
                        IntPtr handle = form.Handle;
                        // Manifest names and plain cdl package names must count as cache metadata,
                        // while the _song variant must not.
                        if (!WoRStfsCacheReader.IsCacheMetadataName("cmanifest_a6844ca7.pak.xen")) return 12;
                        if (!WoRStfsCacheReader.IsCacheMetadataName("cdl2000000000.pak.xen")) return 13;
                        if (WoRStfsCacheReader.IsCacheMetadataName("cdl2000000000_song.pak.xen")) return 14;
                        return handle == IntPtr.Zero ? 11 : 0;
                    }
                    if (baselinePreflight)
                    {
                        form.CreateControl();
                        if (form.Handle == IntPtr.Zero) return 11;
                        return form.CompatibilitySeedPreflightForInstaller();
                    }
                    // The skin is attached only for the interactive run, after both headless
                    // branches have returned.
                    GHWoRWarriorsLauncher.Skin.Attach(form);
                    Application.Run(form);
                }
                return 0;
            }
            catch (Exception ex)
            {
                // Writing the log is best-effort: a failure there is swallowed so the original
                // exception is still reported.
                try { File.WriteAllText(Path.Combine(root, "GHM_Launcher_Error.log"), ex.ToString(), Encoding.UTF8); } catch { }
                if (!selfTest && !baselinePreflight)
                    GHWoRWorSkin.WorBox.Show(ex.ToString(), "GH Metallica Launcher", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return 20;
            }
        }
    }

    sealed partial class LauncherForm : Form
    {
        
        /// <summary>
        /// Tries each needed support package in turn and keeps going after failures, so the report
        /// covers all of them. Returns false if any package could not be found or installed. With
        /// nothing needed the loop is empty, and it returns true with an empty report, which the
        /// interactive caller replaces with a message.
        /// </summary>
        bool TryRecoverNeededExportSupport(bool interactive, out string report)
        {
            StringBuilder sb = new StringBuilder();
            bool ok = true;
            foreach (ExportSupportSpec spec in NeededExportSupport())
            {
                string path = FindRecoveryEntry(spec.SupportPackageName);
                if (string.IsNullOrWhiteSpace(path))
                {
                    ok = false;
                    sb.AppendLine(spec.SourceTitleId + " -> " + spec.SupportPackageName + T(": no encontrado en backups/cuarentena.", ": not found in backups/quarantine."));
                    continue;
                }
                string one;
                // InstallRecoveredExportSupport supplies the report line for both outcomes; only
                // the flag differs.
                if (InstallRecoveredExportSupport(spec, path, out one)) sb.AppendLine(one);
                else { ok = false; sb.AppendLine(one); }
                sb.AppendLine();
            }
            report = sb.ToString().Trim();
            if (interactive && report == "") report = T("No hay soporte de exports faltante para el contenido instalado.", "No export support is missing for the installed content.");
            return ok;
        }

        /// <summary>
        /// Exits at once when nothing is needed. Otherwise it tries recovery silently and refreshes
        /// the DLC list on success. On failure it shows a warning with the report and returns
        /// false.
        /// </summary>
        bool EnsureExportSupportBeforeLaunch()
        {
            if (NeededExportSupport().Count == 0) return true;
            string report;
            if (TryRecoverNeededExportSupport(false, out report)) { RefreshDlc(); return true; }
            GHWoRWorSkin.WorBox.Show(this, T("Hay contenido de otro Guitar Hero instalado, pero falta su paquete de soporte para WoR.\r\n\r\n", "Content from another Guitar Hero is installed, but its WoR support package is missing.\r\n\r\n") + report + T("\r\n\r\nUsá 'Reparar exports'. Si el launcher no encuentra el backup, seleccioná manualmente el paquete Missing Exports correspondiente.", "\r\n\r\nUse 'Repair exports'. If the launcher cannot find the backup, manually select the corresponding Missing Exports package."), T("Soporte de exports faltante", "Missing export support"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        void RepairExportSupportInteractive()
        {
            // Any failure, including the validation throws below, ends as an error dialog showing
            // the exception message.
            try
            {
                string report;
                // When automatic recovery fails, the user may pick files by hand.
                if (TryRecoverNeededExportSupport(true, out report))
                {
                    GHWoRWorSkin.WorBox.Show(this, report, T("Soporte de exports", "Export support"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    RefreshDlc(); RefreshCustom();
                    return;
                }
                if (GHWoRWorSkin.WorBox.Show(this, report + T("\r\n\r\n¿Querés seleccionar manualmente uno o más paquetes Missing Exports?", "\r\n\r\nDo you want to manually select one or more Missing Exports packages?"), T("Soporte de exports", "Export support"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                    return;
                using (OpenFileDialog ofd = new OpenFileDialog())
                {
                    ofd.Title = T("Elegí paquete(s) Missing Exports", "Choose Missing Exports package(s)");
                    ofd.Filter = T("Todos los archivos (*.*)|*.*", "All files (*.*)|*.*");
                    ofd.Multiselect = true;
                    if (ofd.ShowDialog(this) != DialogResult.OK) return;
                    List<DlcCandidate> items = new List<DlcCandidate>();
                    foreach (string f in ofd.FileNames)
                    {
                        string titleId, error;
                        // Every picked file must carry embedded title ID 41560830. The first file
                        // that fails throws before InstallCandidates runs, so a mixed selection
                        // installs nothing.
                        if (!TryReadEmbeddedStfsTitleId(f, out titleId, out error)) throw new InvalidDataException(Path.GetFileName(f) + ": " + error);
                        if (!string.Equals(titleId, "41560830", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException(Path.GetFileName(f) + T(" no es un paquete de soporte WoR 41560830.", " is not a WoR 41560830 support package."));
                        // Manual picks have no separate header file, so HeaderPath stays null.
                        DlcCandidate d = new DlcCandidate(); d.TitleId = "41560830"; d.PackageName = Path.GetFileName(f); d.PackagePath = f; d.HeaderPath = null; items.Add(d);
                    }
                    GHWoRWorSkin.WorBox.Show(this, InstallCandidates(items), T("Soporte instalado", "Support installed"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    RefreshDlc(); RefreshCustom();
                }
            }
            catch (Exception ex) { GHWoRWorSkin.WorBox.Show(this, ex.Message, T("Error reparando exports", "Error repairing exports"), MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        /// <summary>
        /// Returns the file name from the last CONT0:\cmanifest_&lt;hex&gt;.pak.xen reference in
        /// the newest log, such as cmanifest_a6844ca7.pak.xen. It returns an empty string if there
        /// is no log or no match, and reads the whole log on every call.
        /// </summary>
        string LastMissingManifest()
        {
            string log = LatestLog();
            if (log == null) return "";
            MatchCollection matches = Regex.Matches(File.ReadAllText(log), @"CONT0:\\(cmanifest_[0-9A-Fa-f]+\.pak\.xen)");
            if (matches.Count == 0) return "";
            return matches[matches.Count - 1].Groups[1].Value;
        }

        void AnalyzeManifest()
        {
            string name = LastMissingManifest();
            if (name == "") { GHWoRWorSkin.WorBox.Show(this, T("No encontré un cmanifest faltante en el último log.", "No missing cmanifest was found in the latest log."), "Custom cache", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            string extra = "";
            // Only this one manifest name, with 41560840 content present, gets the extra hint; any
            // other name is reported as is.
            if (string.Equals(name, "cmanifest_5b7d3e2b.pak.xen", StringComparison.OrdinalIgnoreCase) && HasMarketplaceContent("41560840"))
                extra = T("\r\n\r\nContexto detectado: hay contenido 41560840 (GH5/BH). Primero restaurá 'GH5 BH Missing Exports' con el botón Reparar exports.", "\r\n\r\nDetected context: 41560840 content (GH5/BH) is installed. Restore 'GH5 BH Missing Exports' first with Repair exports.");
            GHWoRWorSkin.WorBox.Show(this, T("Último manifest que GHWoR pidió y no encontró:\r\n\r\n", "Latest manifest requested by GHWoR but not found:\r\n\r\n") + name + extra + T("\r\n\r\nNo se crea un alias automático ni un manifest inventado.", "\r\n\r\nNo automatic alias or fabricated manifest is created."), T("Manifest faltante", "Missing manifest"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        #region DLC scroll synchronization
        /// <summary>
        /// Mirrors the grid's row count onto the external scrollbar. A ScrollBar reaches only
        /// Maximum - LargeChange + 1 through user input. With 30 rows and 10 visible, Maximum is
        /// 29, LargeChange is 10 and the top row is clamped to 0..20.
        /// </summary>
        void UpdateDlcScrollRange()
        {
            if (dlcScroll == null || dlcGrid == null) return;
            int total = dlcGrid.Rows.Count;
            int visible = 1;
            // If DisplayedRowCount throws, one visible row is assumed.
            try { visible = Math.Max(1, dlcGrid.DisplayedRowCount(false)); } catch { }
            // While this flag is set, both sync methods below return early, so a programmatic
            // change to the bar doesn't feed back into the grid.
            dlcScrollSync = true;
            try
            {
                dlcScroll.Minimum = 0;
                dlcScroll.SmallChange = 1;
                dlcScroll.LargeChange = visible;
                dlcScroll.Maximum = Math.Max(0, total - 1);
                // The bar stays visible but is disabled when every row fits.
                dlcScroll.Enabled = total > visible;
                dlcScroll.Visible = true;
                dlcScroll.BringToFront();
                int first = 0;
                if (total > 0) { try { first = Math.Max(0, dlcGrid.FirstDisplayedScrollingRowIndex); } catch { } }
                int maxValue = Math.Max(dlcScroll.Minimum, dlcScroll.Maximum - dlcScroll.LargeChange + 1);
                if (first > maxValue) first = maxValue;
                if (first < dlcScroll.Minimum) first = dlcScroll.Minimum;
                dlcScroll.Value = first;
            }
            finally { dlcScrollSync = false; }
        }

        /// <summary>
        /// Copies the grid's first displayed row into the bar, clamped the same way. Skipped when
        /// the grid is empty or another sync is running.
        /// </summary>
        void SyncDlcScrollFromGrid()
        {
            if (dlcScroll == null || dlcGrid == null || dlcScrollSync || dlcGrid.Rows.Count == 0) return;
            int first = 0;
            try { first = Math.Max(0, dlcGrid.FirstDisplayedScrollingRowIndex); } catch { }
            int maxValue = Math.Max(dlcScroll.Minimum, dlcScroll.Maximum - dlcScroll.LargeChange + 1);
            if (first > maxValue) first = maxValue;
            if (first < dlcScroll.Minimum) first = dlcScroll.Minimum;
            dlcScrollSync = true;
            try { dlcScroll.Value = first; }
            finally { dlcScrollSync = false; }
        }

        /// <summary>
        /// Copies the bar's value into the grid. If assigning FirstDisplayedScrollingRowIndex
        /// throws, the error is swallowed and the grid keeps its position.
        /// </summary>
        void ApplyDlcScrollToGrid()
        {
            if (dlcScroll == null || dlcGrid == null || dlcScrollSync || dlcGrid.Rows.Count == 0) return;
            int first = dlcScroll.Value;
            int maxValue = Math.Max(dlcScroll.Minimum, dlcScroll.Maximum - dlcScroll.LargeChange + 1);
            if (first > maxValue) first = maxValue;
            if (first < dlcScroll.Minimum) first = dlcScroll.Minimum;
            dlcScrollSync = true;
            try { dlcGrid.FirstDisplayedScrollingRowIndex = first; }
            catch { }
            finally { dlcScrollSync = false; }
        }
        #endregion

        /// <summary>
        /// Rebuilds the grid from the content folder. Each subfolder whose name is exactly 8 hex
        /// digits, such as 41560830, is a title, and each file or folder in its 00000002 subfolder
        /// becomes one row. A header counts as present when Headers\00000002\&lt;name&gt;.header
        /// exists, and registered customs get the CUSTOM / prefix.
        /// </summary>
        void RefreshDlc()
        {
            if (dlcGrid == null) return;
            dlcGrid.Rows.Clear();
            int count = 0;
            string contentRoot = ContentRoot();
            HashSet<string> registeredCustoms = RegisteredCustomKeys();
            if (Directory.Exists(contentRoot))
            {
                foreach (string titleDir in Directory.GetDirectories(contentRoot))
                {
                    string titleId = Path.GetFileName(titleDir);
                    if (!Regex.IsMatch(titleId, "^[0-9A-Fa-f]{8}$")) continue;
                    string content = Path.Combine(titleDir, "00000002");
                    if (!Directory.Exists(content)) continue;
                    foreach (string entry in Directory.GetFileSystemEntries(content))
                    {
                        string name = Path.GetFileName(entry);
                        string header = Path.Combine(titleDir, "Headers", "00000002", name + ".header");
                        bool isCustom = registeredCustoms.Contains(CustomRegistryKey(titleId, name));
                        string packageType = Directory.Exists(entry) ? T("Carpeta", "Folder") : T("Archivo", "File");
                        if (isCustom) packageType = "CUSTOM / " + packageType;
                        string title = GetContentDisplayName(entry, name);
                        dlcGrid.Rows.Add(title, packageType, name, titleId.ToUpperInvariant(), File.Exists(header) ? T("Sí", "Yes") : "No");
                        count++;
                    }
                }
            }
            dlcStatus.Text = count.ToString() + T(" paquete(s) detectados en ", " package(s) detected in ") + contentRoot;
            // The scroll range is recomputed after every rebuild because the row count may have
            // changed.
            UpdateDlcScrollRange();
        }
        /// <summary>
        /// Builds the custom-cache status text. The fingerprint checks run inside a try that
        /// swallows errors. Any failure leaves both match flags false, so the cache is then
        /// described as old or pending rather than current.
        /// </summary>
        void RefreshCustom()
        {
            if (dlcGrid == null) return;
            string cache = CustomCachePath();
            bool cacheExists = File.Exists(cache);
            bool oldDirectoryCache = Directory.Exists(cache);
            List<RegisteredCustom> customs = ReadCustomRegistry();
            List<string> sources = CustomSourceEntries();
            string fingerprint = "";
            bool cacheMatches = false;
            bool cacheStateOwned = false;
            try { fingerprint = ComputeCustomSourceFingerprint(); cacheMatches = ManualCacheOverrideMatches(fingerprint); cacheStateOwned = CacheStateMatches(fingerprint); }
            catch { }
            StringBuilder sb = new StringBuilder();
            sb.Append(T("Customs registradas: ", "Registered customs: "));
            sb.Append(customs.Count.ToString());
            sb.Append(T(" | presentes: ", " | present: "));
            sb.Append(sources.Count.ToString());
            sb.Append(T("\r\nDLC oficiales: separados, nunca entran al cache de customs. ", "\r\nOfficial DLC: separate, never included in the customs cache. "));
            sb.Append(T("\r\nghwor_custom_cache: ", "\r\nghwor_custom_cache: "));
            sb.Append(CustomCachePath());
            sb.Append("\r\n");
            // Branch order matters: a manual override match wins over a matching cache state. With
            // no present sources, an unmatched cache file is reported as to be moved aside. A
            // directory at the cache path is reported only when no file is there.
            if (cacheExists)
            {
                if (cacheMatches) sb.Append(T("Cache: manual / STFS.", "Cache: manual / STFS."));
                else if (cacheStateOwned && sources.Count > 0) sb.Append(T("Cache: customs v32 / LIVE actualizado.", "Cache: v32 customs / LIVE up to date."));
                else if (sources.Count == 0) sb.Append(T("Cache viejo/no registrado: se apartará antes de jugar.", "Old/unregistered cache: it will be moved aside before Play."));
                else sb.Append(T("Cache: pendiente de regenerar con las customs registradas y, si corresponde, la base de exports de este usuario.", "Cache: pending rebuild using registered customs and, when needed, this user's export base."));
            }
            else if (oldDirectoryCache)
                sb.Append(T("Cache antiguo en carpeta: no se usa como base de DLC oficial.", "Old directory cache: not used as an official-DLC baseline."));
            else if (sources.Count > 0)
                sb.Append(T("Cache: se generará con las customs registradas y la base de exports instalada por este usuario si hace falta.", "Cache: will be generated from registered customs and this user's installed export base when needed."));
            else
                sb.Append(T("Cache: desactivado hasta registrar una custom.", "Cache: disabled until a custom is registered."));
            string lastMissing = LastMissingManifest();
            if (lastMissing != "")
                sb.Append(T("\r\nÚltimo manifest faltante: ", "\r\nLatest missing manifest: ") + lastMissing);
            customStatus.Text = sb.ToString();
        }
        

        /// <summary>
        /// Runs the compatibility seed preflight and writes its result, song count and source under
        /// the user root's _Launcher_Cache as UTF-8 without a BOM, replacing the previous run.
        /// Returns 0 on success and 21 otherwise, which Main passes out as the exit code.
        /// </summary>
        public int CompatibilitySeedPreflightForInstaller()
        {
            string logsDir = Path.Combine(UserRoot(), "_Launcher_Cache");
            Directory.CreateDirectory(logsDir);
            string logPath = Path.Combine(logsDir, "compatibility_seed_preflight_last.txt");
            int count = 0;
            string source = "-";
            bool ok = CustomCacheV31.CompatibilitySeedPreflight(UserRoot(), CustomCachePath(), out count, out source);
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("GH Metallica Launcher v32 FIX15 - Universal User Cache Preflight");
            sb.AppendLine("UTC=" + DateTime.UtcNow.ToString("o"));
            sb.AppendLine("ok=" + ok);
            sb.AppendLine("compatibility_seed_sha256=393239C3D57BFBC7EA77FB2409A4C5CEFA79258DA01E7B0BCC82DEB19A5AA903");
            sb.AppendLine("compatibility_seed_songs=" + count);
            sb.AppendLine("source=" + source);
            File.WriteAllText(logPath, sb.ToString(), new UTF8Encoding(false));
            return ok ? 0 : 21;
        }

        /// <summary>
        /// Default key codes per binding setting name. Some codes are shared: 161 serves both
        /// guitar orange and drum green, and 87 both drum kick and drum up.
        /// </summary>
        static readonly Dictionary<string, int> DefaultKeyboardBindings = new Dictionary<string, int>{{"ghm_key_guitar_green_vk",77},{"ghm_key_guitar_red_vk",188},{"ghm_key_guitar_yellow_vk",190},{"ghm_key_guitar_blue_vk",191},{"ghm_key_guitar_orange_vk",161},{"ghm_key_guitar_whammy_vk",81},{"ghm_key_guitar_strum_up_vk",83},{"ghm_key_guitar_strum_down_vk",88},{"ghm_key_guitar_star_vk",32},{"ghm_key_guitar_left_vk",37},{"ghm_key_guitar_right_vk",39},{"ghm_key_guitar_start_vk",13},{"ghm_key_guitar_back_vk",8},{"ghm_key_drum_green_vk",161},{"ghm_key_drum_red_vk",77},{"ghm_key_drum_yellow_vk",188},{"ghm_key_drum_blue_vk",190},{"ghm_key_drum_orange_vk",189},{"ghm_key_drum_kick_vk",87},{"ghm_key_drum_kick2_vk",0},{"ghm_key_drum_up_vk",87},{"ghm_key_drum_down_vk",83},{"ghm_key_drum_left_vk",65},{"ghm_key_drum_right_vk",68},{"ghm_key_drum_start_vk",13},{"ghm_key_drum_back_vk",8}};

        /// <summary>
        /// A package to install; HeaderPath is null for files picked by hand.
        /// </summary>
        sealed class DlcCandidate { public string TitleId; public string PackageName; public string PackagePath; public string HeaderPath; }
        /// <summary>
        /// Identifies a registered custom by title ID and package name.
        /// </summary>
        sealed class RegisteredCustom { public string TitleId; public string PackageName; }
        /// <summary>
        /// Links a source title ID to the WoR support package its content needs.
        /// </summary>
        sealed class ExportSupportSpec { public string SourceTitleId; public string SupportPackageName; public ExportSupportSpec(string sourceTitleId, string supportPackageName) { SourceTitleId = sourceTitleId; SupportPackageName = supportPackageName; } }
    }

    static class PathText
    {
        /// <summary>
        /// Trims the value, turns / into \ and collapses runs of separators into one, keeping a
        /// leading \\ for UNC paths. Null and blank input give an empty string. For example, "
        /// C:/Games//GH\ " becomes "C:\Games\GH\", and "//server//share" becomes "\\server\share".
        /// </summary>
        public static string Normalize(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return value == null ? "" : value.Trim();
            string v = value.Trim().Replace('/', '\\');
            bool unc = v.StartsWith(@"\\", StringComparison.Ordinal);
            StringBuilder sb = new StringBuilder();
            int start = 0;
            // Writes exactly two backslashes, then skips all the leading ones, so \\\server also
            // becomes \\server.
            if (unc)
            {
                sb.Append(@"\\");
                while (start < v.Length && v[start] == '\\') start++;
            }
            bool previousSeparator = false;
            for (int i = start; i < v.Length; i++)
            {
                char c = v[i];
                if (c == '\\')
                {
                    if (!previousSeparator) sb.Append(c);
                    previousSeparator = true;
                }
                else
                {
                    sb.Append(c);
                    previousSeparator = false;
                }
            }
            return sb.ToString();
        }
    }
}
