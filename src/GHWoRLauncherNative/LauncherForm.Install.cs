/*
 * Builds a diagnostic test bundle, reloads joystick settings from a log, and installs LIVE/STFS
 * DLC packages by handing them to the game runtime. InstallZip, InstallFolder and InstallRaw each
 * collect files that pass the STFS magic check and send them through
 * QueueSelectedDlcFilesForRexGlue to RunReXGlueNativeInstaller. That installer starts gameExe in
 * batches, passing the package paths in environment variables and waiting for each run to finish.
 * InstallCandidates works on DlcCandidate lists: it sends single STFS files to the same installer
 * and copies already-extracted folders into the content tree, backing up whatever it replaces.
 * FindCandidates, AddLooseStfsCandidates and ExpandNestedZipArchives prepare such lists, and all
 * of these rely on the shared gameExe, root and cfgPath fields.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using GHWoRWorSkin;

namespace GHWoRLauncherNative {
    internal sealed partial class LauncherForm : Form {
        /// <summary>
        /// Writes a text report, the latest log and the launcher config into a new temp folder,
        /// then zips that folder into the test folder. It copies the zip path to the clipboard and
        /// tries to delete the temp folder in finally. Nothing is built unless SaveAll returns
        /// true.
        /// </summary>
        private void CreateRexGlueTestBundle() {
            if (!SaveAll()) {
                return;
            }
            // tempRoot stays null until it is named, so if an exception is thrown before that
            // point the finally block skips cleanup.
            string tempRoot = null;
            try {
                string folder = RexGlueTestFolder();
                Directory.CreateDirectory(folder);
                // The stamp has one-second resolution, so two bundles made within the same second
                // get the same zip name; the delete further down then replaces the older zip.
                string stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                string zipPath = Path.Combine(folder, "GHWoR_ReXGlue_Xenia_Test_" + stamp + ".zip");
                // The GUID in "N" format is 32 hex digits with no hyphens, so separate runs never
                // share a temp folder.
                tempRoot = Path.Combine(Path.GetTempPath(), "GHWoR_ReXGlue_Test_" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(tempRoot);

                var report = new StringBuilder();
                report.AppendLine("==================================================");
                report.AppendLine(" GHWoR - ReXGlue / Xenia Test Lab Report");
                report.AppendLine("==================================================");
                report.AppendLine("Timestamp: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss zzz"));
                report.AppendLine("Launcher: v37 FIX2");
                report.AppendLine("Stable lab preset: " + RexStablePresetId);
                report.AppendLine("OS: " + Environment.OSVersion.VersionString);
                report.AppendLine("64-bit OS: " + Environment.Is64BitOperatingSystem);
                report.AppendLine("Logical processors: " + Environment.ProcessorCount);
                report.AppendLine();
                report.AppendLine("=== BINARIES ===");
                string runtime = Path.Combine(root, "rexruntime.dll");
                string gpu = Path.Combine(root, "rexgpu-xenos.dll");
                // Each runtime binary is hashed only if it exists and is otherwise reported as
                // MISSING; the launcher's own executable is hashed unconditionally.
                report.AppendLine("GHM.exe SHA256: " + (File.Exists(gameExe) ? Sha256File(gameExe) : "MISSING"));
                report.AppendLine("rexruntime.dll SHA256: " + (File.Exists(runtime) ? Sha256File(runtime) : "MISSING"));
                report.AppendLine("rexgpu-xenos.dll SHA256: " + (File.Exists(gpu) ? Sha256File(gpu) : "MISSING"));
                report.AppendLine("Launcher SHA256: " + Sha256File(Application.ExecutablePath));
                report.AppendLine();
                report.AppendLine("=== TEST CVARS ===");
                // Only these five CVar keys go into the report, and AppendTestCvar adds the entry
                // for each one.
                string[] testKeys = new string[] {
                    "video_mode_refresh_rate",
                    "vsync",
                    "d3d12_allow_variable_refresh_rate_and_tearing",
                    "draw_resolution_scale_x",
                    "draw_resolution_scale_y"
                };
                foreach (string key in testKeys) {
                    AppendTestCvar(report, key);
                }
                report.AppendLine();
                report.AppendLine("Stable baseline button: YES (lab CVars only)");
                report.AppendLine("Audio/XMA options exposed by Test Lab: NO");
                report.AppendLine("Save/Save & Play custom-cache rebuild: NO");
                string log = LatestLog();
                report.AppendLine();
                report.AppendLine("=== LATEST LOG ===");
                // A null, blank or vanished log path is reported as no log, and nothing is copied
                // in that case.
                if (!string.IsNullOrWhiteSpace(log) && File.Exists(log)) {
                    var fi = new FileInfo(log);
                    report.AppendLine("File: " + fi.Name);
                    report.AppendLine("Size: " + fi.Length);
                    report.AppendLine("SHA256: " + Sha256File(log));
                    // The log keeps its own file name and is overwritten if present, so it sits
                    // beside the report at the zip root.
                    File.Copy(log, Path.Combine(tempRoot, fi.Name), true);
                } else {
                    report.AppendLine("No runtime log found.");
                }
                // UTF8Encoding(false) writes the report without a byte order mark.
                File.WriteAllText(Path.Combine(tempRoot, "GHWoR_TEST_REPORT.txt"), report.ToString(), new UTF8Encoding(false));
                // If cfgPath does not exist, File.Copy throws and the catch shows the error, so no
                // zip is produced.
                File.Copy(cfgPath, Path.Combine(tempRoot, "ghm-launcher.toml"), true);

                // ZipFile.CreateFromDirectory throws when the destination already exists, so an
                // earlier zip with the same name is removed first.
                if (File.Exists(zipPath)) {
                    File.Delete(zipPath);
                }
                // Passing false for includeBaseDirectory puts the report, log and config at the
                // zip root instead of inside a folder named after tempRoot.
                ZipFile.CreateFromDirectory(tempRoot, zipPath, CompressionLevel.Optimal, false);
                // A clipboard failure is ignored so the success message still appears, and that
                // message also contains the path.
                try {
                    Clipboard.SetText(zipPath);
                } catch {
                }
                WorBox.Show(this, T("Paquete de prueba creado. La ruta quedó copiada al portapapeles:\r\n\r\n", "Test bundle created. Its path was copied to the clipboard:\r\n\r\n") + zipPath,
                          "GH Metallica Launcher", MessageBoxButtons.OK, MessageBoxIcon.Information);
            } catch (Exception ex) {
                // The full exception text, including the stack trace, is shown rather than only
                // the message.
                WorBox.Show(this, ex.ToString(), T("Error creando reporte", "Error creating report"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            } finally {
                // Cleanup errors are swallowed so they cannot replace the success message or the
                // original error.
                if (!string.IsNullOrWhiteSpace(tempRoot)) {
                    try {
                        if (Directory.Exists(tempRoot)) {
                            Directory.Delete(tempRoot, true);
                        }
                    } catch {
                    }
                }
            }
        }
        /// <summary>
        /// Reads the latest log and copies the joystick GUID and name it records into joyGuid and
        /// joyName. A key that is absent leaves the current text in that box unchanged.
        /// </summary>
        private void ReloadJoystickFromLog() {
            string log = LatestLog();
            if (log == null) {
                WorBox.Show(this, T("No encontré logs recientes.", "No recent logs were found."), T("Controles", "Controls"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Read errors are not caught here and propagate to the caller.
            string txt = File.ReadAllText(log);
            // In multiline mode $ matches before each line feed. The trailing \s* absorbs a
            // carriage return, and the lazy group stops before it. Only the first matching line in
            // the log is used.
            Match g = Regex.Match(txt, @"(?m)ghm_joystick_guid\s*=\s*(.+?)\s*$");
            if (g.Success) joyGuid.Text = g.Groups[1].Value.Trim();
            Match n = Regex.Match(txt, @"(?m)ghm_joystick_name\s*=\s*(.+?)\s*$");
            if (n.Success) joyName.Text = n.Groups[1].Value.Trim();
            WorBox.Show(this, T("Selección recargada desde:\r\n", "Selection reloaded from:\r\n") + log, T("Controles", "Controls"), MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Returns true with an eight-digit uppercase hex Title ID when the file exists, has STFS
        /// magic, and the reader reports a nonzero ID. For example, a TitleId of 0x1A2B becomes
        /// "00001A2B". A missing or non-STFS file returns false with an empty error. A reader
        /// failure or a zero ID returns false with the exception message in error.
        /// </summary>
        private bool TryReadEmbeddedStfsTitleId(string path, out string titleId, out string error) {
            // Both out values are set first, so every return path leaves them non-null.
            titleId = "";
            error = "";
            if (!File.Exists(path) || !WoRStfsCacheReader.HasStfsMagic(path)) {
                return false;
            }
            try {
                using (var reader = new WoRStfsCacheReader(path)) {
                    if (reader.TitleId == 0U) {
                        // A zero Title ID is thrown here so the catch below turns it into the
                        // error text like any other read failure.
                        throw new InvalidDataException("Embedded STFS Title ID is zero.");
                    }
                    titleId = reader.TitleId.ToString("X8");
                    return true;
                }
            } catch (Exception ex) {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Prompts for a Title ID and returns "" if the dialog is cancelled. The entry is trimmed
        /// and uppercased, so " 1a2b3c4d " becomes "1A2B3C4D" and is accepted. Anything that is not
        /// exactly eight hex digits, such as "1A2B", throws.
        /// </summary>
        private string AskTitleId() {
            using (var input = new InputBoxForm(T("Title ID del contenido", "Content Title ID"),
                                                T("No encontré <TitleID>\\00000002.\r\nEscribí el Title ID hexadecimal de 8 dígitos:", "<TitleID>\\00000002 was not found.\r\nEnter the 8-digit hexadecimal Title ID:"),
                                                "41560830",
                                                T("Aceptar", "OK"),
                                                T("Cancelar", "Cancel"))) {
                if (input.ShowDialog(this) != DialogResult.OK) {
                    return "";
                }
                string value = input.ValueText.Trim().ToUpperInvariant();
                if (!Regex.IsMatch(value, "^[0-9A-F]{8}$")) {
                    throw new Exception(T("Title ID inválido: ", "Invalid Title ID: ") + value);
                }
                return value;
            }
        }

        /// <summary>
        /// Recursively finds folders named 00000002 whose parent name is eight hex digits, and adds
        /// one candidate for each file or folder directly inside them. For example,
        /// source\ABCD1234\00000002\PKG yields TitleId ABCD1234 and PackageName PKG. Its header is
        /// source\ABCD1234\Headers\00000002\PKG.header, if that file exists. A missing source
        /// returns an empty list.
        /// </summary>
        private List<DlcCandidate> FindCandidates(string source) {
            var list = new List<DlcCandidate>();
            if (!Directory.Exists(source)) {
                return list;
            }
            string[] content;
            try {
                // One failure anywhere in the recursive search, such as a denied folder, abandons
                // the whole scan and returns an empty list rather than a partial one.
                content = Directory.GetDirectories(source, "00000002", SearchOption.AllDirectories);
            } catch {
                return list;
            }
            foreach (string dir in content) {
                DirectoryInfo parent = Directory.GetParent(dir);
                // This skips the Headers\00000002 folders as well, because their parent is named
                // Headers rather than eight hex digits.
                if (parent == null || !Regex.IsMatch(parent.Name, "^[0-9A-Fa-f]{8}$")) {
                    continue;
                }
                string titleId = parent.Name.ToUpperInvariant();
                string headerDir = Path.Combine(parent.FullName, "Headers", "00000002");
                foreach (string entry in Directory.GetFileSystemEntries(dir)) {
                    string package = Path.GetFileName(entry);
                    string header = Path.Combine(headerDir, package + ".header");
                    list.Add(new DlcCandidate {
                        TitleId = titleId,
                        PackageName = package,
                        PackagePath = entry,
                        HeaderPath = File.Exists(header) ? header : null
                    });
                }
            }
            return list;
        }

        /// <summary>
        /// Copies a file, overwriting any existing target, or mirrors a directory tree. An existing
        /// destination directory is deleted first, so afterwards it holds only the source's
        /// contents. It throws when the source is neither a file nor a directory.
        /// </summary>
        private void CopyPath(string source, string destination) {
            if (File.Exists(source)) {
                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                File.Copy(source, destination, true);
                return;
            }
            if (!Directory.Exists(source)) {
                throw new Exception("No existe: " + source);
            }
            if (Directory.Exists(destination)) {
                Directory.Delete(destination, true);
            }
            Directory.CreateDirectory(destination);
            // Directories are created before files are copied so that empty subfolders are
            // reproduced too.
            foreach (string dir in Directory.GetDirectories(source, "*", SearchOption.AllDirectories)) {
                // Each relative path is made by cutting the source prefix off the full path and
                // trimming the leading separator. For example, source C:\a and C:\a\b\c give b\c.
                // This relies on the enumerated paths starting with source exactly as it was
                // passed in.
                string rel = dir.Substring(source.Length).TrimStart(Path.DirectorySeparatorChar);
                Directory.CreateDirectory(Path.Combine(destination, rel));
            }
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories)) {
                string rel = file.Substring(source.Length).TrimStart(Path.DirectorySeparatorChar);
                string target = Path.Combine(destination, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
        }

        /// <summary>
        /// Treats direct install as supported only if the game executable contains a marker string.
        /// It reads the whole file into memory to search for it, and any read error counts as
        /// unsupported.
        /// </summary>
        private bool RuntimeSupportsReXGlueDirectInstaller() {
            if (string.IsNullOrWhiteSpace(gameExe) || !File.Exists(gameExe)) {
                return false;
            }
            try {
                byte[] bytes = File.ReadAllBytes(gameExe);
                // Encoding.ASCII turns bytes above 0x7F into '?', which cannot affect a match on
                // this all-ASCII marker.
                return Encoding.ASCII.GetString(bytes).IndexOf("GHWOR DIRECT NATIVE INSTALL", StringComparison.Ordinal) >= 0;
            } catch {
                return false;
            }
        }

        /// <summary>
        /// Normalizes, deduplicates and validates the paths, then runs gameExe once per batch and
        /// waits for each run. It returns how many paths were handed over. Any failure throws, and
        /// packages from batches that already finished remain installed.
        /// </summary>
        private int RunReXGlueNativeInstaller(IEnumerable<string> selectedPaths) {
            if (selectedPaths == null) {
                throw new ArgumentNullException("selectedPaths");
            }
            // Blank entries are dropped and paths are made absolute before deduplication. This
            // makes relative and absolute forms of the same file, in any letter case, collapse
            // into one.
            List<string> paths = selectedPaths
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Select(x => Path.GetFullPath(x))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (paths.Count == 0) {
                throw new InvalidOperationException(T("No seleccionaste ningún DLC.", "No DLC was selected."));
            }
            if (!RuntimeSupportsReXGlueDirectInstaller()) {
                throw new InvalidOperationException(T("El rexruntime.dll actual no expone la instalación nativa directa de ReXGlue.", "The current rexruntime.dll does not expose ReXGlue direct native installation."));
            }
            // Every path is checked before any process starts, so one missing or non-STFS file
            // stops the whole selection.
            foreach (string path in paths) {
                if (!File.Exists(path)) {
                    throw new FileNotFoundException(T("No existe el DLC seleccionado.", "The selected DLC does not exist."), path);
                }
                if (!WoRStfsCacheReader.HasStfsMagic(path)) {
                    throw new InvalidDataException(T("El archivo seleccionado no es un LIVE/STFS válido.", "The selected file is not a valid LIVE/STFS package."));
                }
            }

            int installed = 0;
            int i = 0;
            // A batch takes paths until the next one, plus its '|' separator, would push the total
            // past 24000 characters. For example, with three 10000-character paths, the first two
            // total 10000 + 10001 = 20001. The third would make 30002, so it starts a second
            // batch. The first path of a batch is always taken, so even a single oversized path
            // still runs on its own.
            while (i < paths.Count) {
                var batch = new List<string>();
                int chars = 0;
                while (i < paths.Count) {
                    string path = paths[i];
                    int add = path.Length + (batch.Count > 0 ? 1 : 0);
                    if (batch.Count > 0 && chars + add > 24000) {
                        break;
                    }
                    batch.Add(path);
                    chars += add;
                    i++;
                }
                var psi = new ProcessStartInfo();
                psi.FileName = gameExe;
                psi.WorkingDirectory = root;
                // UseShellExecute must be false for the EnvironmentVariables set below to reach
                // the started process.
                psi.UseShellExecute = false;
                psi.CreateNoWindow = false;
                // The whole batch goes to the runtime as one '|'-joined string, and
                // GHWOR_DIRECT_INSTALL_ONLY is set to "1" on every run.
                psi.EnvironmentVariables["GHWOR_DIRECT_INSTALL_STFS"] = string.Join("|", batch.ToArray());
                psi.EnvironmentVariables["GHWOR_DIRECT_INSTALL_ONLY"] = "1";
                using (Process process = Process.Start(psi)) {
                    if (process == null) {
                        throw new InvalidOperationException(T("No se pudo iniciar el instalador nativo de ReXGlue.", "Could not start the ReXGlue native installer."));
                    }
                    // WaitForExit blocks the calling thread until the run ends. A nonzero exit
                    // code throws, so no later batch is started.
                    process.WaitForExit();
                    if (process.ExitCode != 0) {
                        throw new InvalidOperationException(T("ReXGlue no pudo instalar uno o más DLC. Código: ", "ReXGlue failed to install one or more DLC. Exit code: ") + process.ExitCode);
                    }
                }
                // The count grows only after a run exits with code 0, and that exit code is the
                // only confirmation each batch gets.
                installed += batch.Count;
            }
            return installed;
        }

        private string QueueSelectedStfsPathForRexGlue(string packagePath) {
            // For one existing STFS path the installer returns exactly 1. Invalid input throws
            // inside the call, so the count check is a last guard.
            int installed = RunReXGlueNativeInstaller(new[] { packagePath });
            if (installed != 1) {
                throw new InvalidOperationException(T("ReXGlue no confirmó la instalación del DLC.", "ReXGlue did not confirm DLC installation."));
            }
            return Path.GetFullPath(packagePath);
        }

        /// <summary>
        /// Runs the installer on the selection and returns a fixed status text, which the three
        /// Install methods show as their message body. All errors propagate to them.
        /// </summary>
        private string QueueSelectedDlcFilesForRexGlue(IEnumerable<string> selectedPaths) {
            RunReXGlueNativeInstaller(selectedPaths);
            return "Instalado";
        }

        /// <summary>
        /// Checks one candidate's package file before running the installer on it alone, so the
        /// error names that package. It returns the package's full path.
        /// </summary>
        private string QueueStfsForRexGlueInstaller(DlcCandidate item) {
            if (item == null) {
                throw new ArgumentNullException("item");
            }
            if (!File.Exists(item.PackagePath)) {
                throw new FileNotFoundException("No existe el paquete STFS.", item.PackagePath);
            }
            if (!WoRStfsCacheReader.HasStfsMagic(item.PackagePath)) {
                throw new InvalidDataException(T("El archivo seleccionado no es un LIVE/STFS válido.", "The selected file is not a valid LIVE/STFS package."));
            }
            RunReXGlueNativeInstaller(new[] { item.PackagePath });
            return Path.GetFullPath(item.PackagePath);
        }

        /// <summary>
        /// Processes candidates in order. STFS files go to the installer one run each, and
        /// extracted folders are copied into the content tree. It returns a summary text. A
        /// non-STFS loose file or a missing path throws and stops the loop, leaving earlier items
        /// installed.
        /// </summary>
        private string InstallCandidates(List<DlcCandidate> candidates) {
            int installed = 0;
            int queued = 0;
            var warnings = new List<string>();
            if (candidates == null || candidates.Count == 0) {
                return T("No hay paquetes para instalar.", "There are no packages to install.");
            }
            string contentRoot = ContentRoot();
            // One stamp per call groups every backup made by this call under a single folder,
            // split by TitleId.
            string backupStamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
            foreach (DlcCandidate item in candidates) {
                if (File.Exists(item.PackagePath)) {
                    if (!WoRStfsCacheReader.HasStfsMagic(item.PackagePath)) {
                        throw new InvalidDataException(T("Archivo suelto no STFS rechazado: ", "Loose non-STFS file rejected: ") + item.PackagePath + T("\r\n\r\nEl launcher ya no copia archivos crudos dentro de Content.", "\r\n\r\nThe launcher no longer copies raw files into Content."));
                    }
                    QueueStfsForRexGlueInstaller(item);
                    queued++;
                    continue;
                }
                if (!Directory.Exists(item.PackagePath)) {
                    throw new FileNotFoundException("No existe: " + item.PackagePath);
                }
                Directory.CreateDirectory(contentRoot);
                string titleRoot = Path.Combine(contentRoot, item.TitleId);
                string contentDir = Path.Combine(titleRoot, "00000002");
                string headerDir = Path.Combine(titleRoot, "Headers", "00000002");
                Directory.CreateDirectory(contentDir);
                Directory.CreateDirectory(headerDir);
                string target = Path.Combine(contentDir, item.PackageName);
                string header = Path.Combine(headerDir, item.PackageName + ".header");
                // Backups are taken whenever either the package or its header already exists,
                // before anything at the destination is deleted.
                bool replaced = File.Exists(target) || Directory.Exists(target) || File.Exists(header);
                if (replaced) {
                    string backupDir = Path.Combine(UserRoot(), "_Launcher_Backups", backupStamp, item.TitleId);
                    if (File.Exists(target) || Directory.Exists(target)) {
                        string backupTarget = Path.Combine(backupDir, "00000002", item.PackageName);
                        CopyPath(target, backupTarget);
                    }
                    if (File.Exists(header)) {
                        string backupHeader = Path.Combine(backupDir, "Headers", "00000002", item.PackageName + ".header");
                        Directory.CreateDirectory(Path.GetDirectoryName(backupHeader));
                        File.Copy(header, backupHeader, true);
                    }
                }
                // The old package is removed whether it is a file or a folder. CopyPath clears
                // only an existing directory and cannot create a folder where a file still stands.
                if (File.Exists(target)) {
                    File.Delete(target);
                }
                if (Directory.Exists(target)) {
                    Directory.Delete(target, true);
                }
                CopyPath(item.PackagePath, target);
                // Without a source header a warning is recorded instead, and any header already at
                // the destination stays in place.
                if (!string.IsNullOrWhiteSpace(item.HeaderPath) && File.Exists(item.HeaderPath)) {
                    File.Copy(item.HeaderPath, header, true);
                } else {
                    warnings.Add(item.TitleId + " / " + item.PackageName + T(": carpeta extraída sin .header externo", ": extracted folder without external .header"));
                }
                installed++;
            }
            // The summary lists queued files, then copied folders, then warnings. Blank lines
            // separate the sections.
            var sb = new StringBuilder();
            if (queued > 0) {
                sb.Append(T("En cola para el instalador de ReXGlue: ", "Queued for the ReXGlue installer: "));
                sb.Append(queued);
                sb.Append(T(" paquete(s).\r\nReXGlue los va a extraer y generar sus .header al iniciar WoR.\r\nNo se copió ningún LIVE/STFS crudo dentro de Content.", " package(s).\r\nReXGlue will extract them and generate their .header files when WoR starts.\r\nNo raw LIVE/STFS package was copied into Content."));
            }
            if (installed > 0) {
                if (sb.Length > 0) sb.Append("\r\n\r\n");
                sb.Append(T("Carpetas ya extraídas instaladas: ", "Already-extracted folders installed: "));
                sb.Append(installed);
                sb.Append(".");
            }
            if (warnings.Count > 0) {
                sb.Append("\r\n\r\n");
                sb.Append(T("Advertencias:\r\n- ", "Warnings:\r\n- "));
                sb.Append(string.Join("\r\n- ", warnings.ToArray()));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Decided by the .zip extension alone, ignoring case; the file contents are not checked.
        /// </summary>
        private static bool IsZipArchive(string path) {
            return !string.IsNullOrWhiteSpace(path) &&
                   path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Walks up from the file's folder and returns true if any ancestor is named 00000002 and
        /// its parent name is eight hex digits. For example, X\ABCD1234\00000002\PKG\data.bin
        /// returns true. Such files belong to the trees FindCandidates already reports.
        /// </summary>
        private static bool IsInsideStructuredDlcTree(string path) {
            DirectoryInfo parent = new FileInfo(path).Directory;
            while (parent != null) {
                if (string.Equals(parent.Name, "00000002", StringComparison.OrdinalIgnoreCase)) {
                    DirectoryInfo titleDir = parent.Parent;
                    if (titleDir != null && Regex.IsMatch(titleDir.Name, "^[0-9A-Fa-f]{8}$")) {
                        return true;
                    }
                }
                parent = parent.Parent;
            }
            return false;
        }

        /// <summary>
        /// Extracts every zip under root into a sibling folder and deletes the zip. It repeats
        /// whole-tree passes so zips that came out of other zips are expanded too, up to 16 passes.
        /// It returns the total number of zips extracted.
        /// </summary>
        private int ExpandNestedZipArchives(string root) {
            int expanded = 0;
            const int maximumNestingLevels = 16;
            for (int level = 0; level < maximumNestingLevels; level++) {
                string[] zips = Directory.GetFiles(root, "*.zip", SearchOption.AllDirectories);
                if (zips.Length == 0) {
                    break;
                }
                bool expandedAtThisLevel = false;
                foreach (string zip in zips) {
                    string parentDir = Path.GetDirectoryName(zip);
                    string zipName = Path.GetFileNameWithoutExtension(zip);
                    // The target is the zip's name plus a fixed suffix. If that name is taken,
                    // numbered variants are tried: a.zip becomes a.__ghwor_zip_contents_1 when
                    // a.__ghwor_zip_contents exists, then _2, and so on.
                    string zipTarget = Path.Combine(parentDir, zipName + ".__ghwor_zip_contents");
                    int suffix = 1;
                    while (Directory.Exists(zipTarget) || File.Exists(zipTarget)) {
                        zipTarget = Path.Combine(parentDir, zipName + ".__ghwor_zip_contents_" + suffix);
                        suffix++;
                    }

                    try {
                        Directory.CreateDirectory(zipTarget);
                        ZipFile.ExtractToDirectory(zip, zipTarget);
                        File.Delete(zip);
                        expanded++;
                        expandedAtThisLevel = true;
                    } catch {
                        try {
                            if (Directory.Exists(zipTarget)) {
                                Directory.Delete(zipTarget, true);
                            }
                        } catch {
                        }
                        throw;
                    }
                }
                if (!expandedAtThisLevel) {
                    break;
                }
            }
            // Any zip still present after the last pass counts as nesting that is too deep.
            if (Directory.GetFiles(root, "*.zip", SearchOption.AllDirectories).Length > 0) {
                throw new InvalidDataException(T("El ZIP contiene demasiados niveles de ZIP anidados.", "The archive contains too many levels of nested ZIP files."));
            }
            return expanded;
        }

        /// <summary>
        /// Adds candidates for STFS files under source, skipping headers, zips, files inside
        /// structured 00000002 trees, and paths already listed. The comparison uses full paths and
        /// ignores case. TitleId comes from the package itself. An unreadable ID throws and stops
        /// the scan, but candidates added before it stay in the list.
        /// </summary>
        private void AddLooseStfsCandidates(string source, List<DlcCandidate> candidates) {
            // The set is seeded with the existing candidates and grows as files are added, so
            // nothing is listed twice.
            var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (DlcCandidate existingCandidate in candidates) {
                existing.Add(Path.GetFullPath(existingCandidate.PackagePath));
            }
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories)) {
                if (file.EndsWith(".header", StringComparison.OrdinalIgnoreCase)) {
                    continue;
                }
                if (IsZipArchive(file)) {
                    continue;
                }
                if (IsInsideStructuredDlcTree(file)) {
                    continue;
                }
                if (!WoRStfsCacheReader.HasStfsMagic(file)) {
                    continue;
                }
                string path = Path.GetFullPath(file);
                if (existing.Contains(path)) {
                    continue;
                }
                string embeddedTitle;
                string embeddedError;
                if (!TryReadEmbeddedStfsTitleId(file, out embeddedTitle, out embeddedError)) {
                    throw new InvalidDataException(T("No pude leer el Title ID interno de ", "Could not read the embedded Title ID from ") + Path.GetFileName(file) + ": " + embeddedError);
                }
                // The header is looked for beside the package, as its file name with .header
                // appended.
                string header = file + ".header";
                candidates.Add(new DlcCandidate {
                    TitleId = embeddedTitle,
                    PackageName = Path.GetFileName(file),
                    PackagePath = file,
                    HeaderPath = File.Exists(header) ? header : null
                });
                existing.Add(path);
            }
        }

        /// <summary>
        /// Extracts the chosen zip into a temp folder, expands nested zips, and sends every STFS
        /// file found to the installer. The temp folder is deleted in finally. This is safe for the
        /// installer because RunReXGlueNativeInstaller waits for each run to exit before returning.
        /// </summary>
        private void InstallZip() {
            using (var dialog = new OpenFileDialog()) {
                dialog.Title = T("Elegí un ZIP que contenga DLC LIVE/STFS", "Choose a ZIP containing LIVE/STFS DLC");
                dialog.Filter = "ZIP (*.zip)|*.zip|Todos los archivos (*.*)|*.*";
                if (dialog.ShowDialog(this) != DialogResult.OK) {
                    return;
                }
                // A GUID-named folder keeps each extraction separate from earlier ones.
                string temp = Path.Combine(Path.GetTempPath(), "GHWoR_DLC_SELECT_" + Guid.NewGuid().ToString("N"));
                try {
                    Directory.CreateDirectory(temp);
                    ZipFile.ExtractToDirectory(dialog.FileName, temp);
                    ExpandNestedZipArchives(temp);
                    var looseLooking = new List<string>();
                    // Every non-header, non-zip file with STFS magic counts, including files
                    // inside 00000002 trees.
                    foreach (string file in Directory.GetFiles(temp, "*", SearchOption.AllDirectories)) {
                        if (file.EndsWith(".header", StringComparison.OrdinalIgnoreCase)) {
                            continue;
                        }
                        if (IsZipArchive(file)) {
                            continue;
                        }
                        if (WoRStfsCacheReader.HasStfsMagic(file)) {
                            looseLooking.Add(file);
                        }
                    }
                    if (looseLooking.Count == 0) {
                        throw new InvalidDataException(T("El ZIP no contiene ningún LIVE/STFS. El launcher no instala carpetas extraídas por su cuenta.", "The ZIP contains no LIVE/STFS package. The launcher does not install extracted folders on its own."));
                    }
                    WorBox.Show(this, QueueSelectedDlcFilesForRexGlue(looseLooking), T("Instalado", "Instalado"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                } catch (Exception ex) {
                    // Only the exception message is shown here, without the stack trace.
                    WorBox.Show(this, ex.Message, T("Error seleccionando ZIP", "ZIP selection error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                } finally {
                    try {
                        if (Directory.Exists(temp)) {
                            Directory.Delete(temp, true);
                        }
                    } catch {
                    }
                }
            }
        }

        /// <summary>
        /// Applies the same selection rule as InstallZip directly to the chosen folder, without any
        /// extraction, so zip files inside it are ignored.
        /// </summary>
        private void InstallFolder() {
            using (var dialog = new FolderBrowserDialog()) {
                dialog.Description = T("Elegí una carpeta. El launcher sólo buscará LIVE/STFS y se los entregará a ReXGlue.", "Choose a folder. The launcher will only find LIVE/STFS packages and hand them to ReXGlue.");
                dialog.ShowNewFolderButton = false;
                if (dialog.ShowDialog(this) != DialogResult.OK) {
                    return;
                }
                try {
                    var packages = new List<string>();
                    foreach (string file in Directory.GetFiles(dialog.SelectedPath, "*", SearchOption.AllDirectories)) {
                        // Headers and zips are ruled out before HasStfsMagic is called, so those
                        // files are never examined.
                        if (!file.EndsWith(".header", StringComparison.OrdinalIgnoreCase) && !IsZipArchive(file) && WoRStfsCacheReader.HasStfsMagic(file)) {
                            packages.Add(file);
                        }
                    }
                    if (packages.Count == 0) {
                        throw new InvalidDataException(T("No encontré LIVE/STFS en esa carpeta. No voy a copiar carpetas extraídas directamente a Content.", "No LIVE/STFS packages were found in that folder. Extracted folders will not be copied directly into Content."));
                    }
                    WorBox.Show(this, QueueSelectedDlcFilesForRexGlue(packages), T("Instalado", "Instalado"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                } catch (Exception ex) {
                    WorBox.Show(this, ex.Message, T("Error seleccionando carpeta", "Folder selection error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Passes every selected file unchanged. If any one is missing or fails the STFS check, the
        /// installer rejects the whole selection before starting a process.
        /// </summary>
        private void InstallRaw() {
            using (var dialog = new OpenFileDialog()) {
                dialog.Title = T("Seleccioná uno o más DLC LIVE/STFS", "Select one or more LIVE/STFS DLC packages");
                dialog.Filter = T("Todos los archivos (*.*)|*.*", "All files (*.*)|*.*");
                dialog.Multiselect = true;
                if (dialog.ShowDialog(this) != DialogResult.OK) {
                    return;
                }
                try {
                    WorBox.Show(this, QueueSelectedDlcFilesForRexGlue(dialog.FileNames), T("Instalado", "Instalado"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                } catch (Exception ex) {
                    WorBox.Show(this, ex.Message, T("Error seleccionando LIVE/STFS", "LIVE/STFS selection error"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }
    }
}
