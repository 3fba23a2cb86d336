/*
 * Switches game data files between two modes and toggles an optional set of graphics files, using
 * SHA-256 digests to recognise each state before and after writing. The replacement content comes
 * from resources embedded in the running assembly, and each one is checked against a known digest
 * when it is loaded. GameRoot reads the install folder from a TOML file next to the executable,
 * and CurrentMode and GfxInstalled classify the files found there. ChangeMode and ChangeGraphics
 * keep each file's earlier bytes in memory, write through WriteAtomic and hash the result again.
 * On failure they restore the touched files in reverse order.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace GHWoRModeEmbedded
{
    public static class ModeUi
    {
        /// <summary>
        /// Each row holds four columns: a path relative to the game root, the digest the file must
        /// have with graphics on, the embedded resource for the graphics-off file, and that file's
        /// digest. A null in the last two columns means the file is removed when graphics are off.
        /// The fourth-column digests of the first three rows and of the TOC row are the ones
        /// ChangeMode expects for mode 0.
        /// </summary>
        static readonly string[][] GfxFiles = new string[][] {
            new string[] { "data\\pak\\qb.pab.xen", "31D80DE5674B683E5BB6CCC3EDF57CF4E762471859F2218318506BB631624C42", "GHWoRModeEmbedded.Resources.qb.pab.xen", "96110540C6650F38906F2CB233C86EEBC0D2DFD9BBD62D084FD10042ABF7BDB0" },
            new string[] { "data\\pak\\qb.pak.xen", "D90FE0B6AB5BC1A57F8A877A5C25FD69F79926B19E658DFBB7FBA10068EF51FB", "GHWoRModeEmbedded.Resources.qb.pak.xen", "B6ABADF4569116A308BF152D7047AC80AE48D11DBD45AEB6373D52A9CDDF579E" },
            new string[] { "data\\pak\\qs.pak.xen", "C1101187D3CA6F0875F6E096A854AD171C62E7CE84E042FBA46C7FD03078611E", "GHWoRModeEmbedded.Resources.qs.pak.xen", "C792808130943226717E9F4EBD525413782B8A5F5A2AE3A39E3F117C5940E8A8" },
            new string[] { "data\\pak\\qs_s.pak.xen", "732BF5D676B1D158BD05D8FB04F0F6406297912F14E6905CA52D4BAC20F6A1FC", null, null },
            new string[] { "data\\pak\\qs_f.pak.xen", "DBDBEA3F2A7DE59C85CCEAE53A59593C0C3DE0796ED74C0BA58921EAAEE81B1B", null, null },
            new string[] { "data\\pak\\qs_g.pak.xen", "A8B200F880B9B0E66E6D83477958BFD356523BA75E784A1F963FD9D375411EC1", null, null },
            new string[] { "data\\pak\\qs_i.pak.xen", "80AB3AABE9EBEDD8AA23A2CDD2E6EFC5F8021BCF4D18B462B8F7FD02B7BFCBCA", null, null },
            new string[] { "data\\pak\\gfxstate.pak.xen", "3649C63FF7794CDAB95959730FEB51A6729C4373C60F8C8C1F05BDE1D7189F6D", null, null },
            new string[] { "data\\pak\\gfxcmd.pak.xen", "0B84A60C6D232C9CA2897B399047B3BE476F02943784362B3527F83FC7337252", null, null },
            new string[] { "data\\compressed\\compress.toc.xen", "C4932897DC8A3FA4F4B4E4B7ABAD3C13F71D6E341FC9DBD9DE5D4A73AE56A9A3", "GHWoRModeEmbedded.Resources.GHWoR_TOC", "2FC6CF886AB7A952B035179FC8880FD95E439494D85D60251550B412575E53FE" }
        };
        static CheckBox gfxSource;
        static ComboBox modeCombo;
        /// <summary>
        /// Set while SetGraphicsCheck changes the checkbox from code, and ChangeGraphics returns at
        /// once while it is true.
        /// </summary>
        static bool settingGraphics;
        /// <summary>
        /// GfxToc equals the second column of the TOC row in GfxFiles, so a TOC with graphics
        /// installed still counts as mode 0.
        /// </summary>
        const string VanillaToc = "2FC6CF886AB7A952B035179FC8880FD95E439494D85D60251550B412575E53FE";
        const string PlusToc = "987CE093951DE907802B6FD4A65999E5D094A4C5F42CD718396EA6ADD272341D";
        const string GfxToc = "C4932897DC8A3FA4F4B4E4B7ABAD3C13F71D6E341FC9DBD9DE5D4A73AE56A9A3";

        /// <summary>
        /// Produces uppercase hex with no separators, the same form as every constant here, so
        /// plain string equality compares digests.
        /// </summary>
        static string BytesHash(byte[] b) { using (var s = SHA256.Create()) return BitConverter.ToString(s.ComputeHash(b)).Replace("-", ""); }
        static string Hash(string p) { using (var s = SHA256.Create()) using (var f = File.OpenRead(p)) return BitConverter.ToString(s.ComputeHash(f)).Replace("-", ""); }
        /// <summary>
        /// Reads a whole embedded resource and returns it only if its SHA-256 matches expected. A
        /// missing or altered resource raises IOException.
        /// </summary>
        static byte[] Load(string id, string expected)
        {
            using (Stream st = Assembly.GetExecutingAssembly().GetManifestResourceStream(id))
            {
                if (st == null) throw new IOException("Recurso interno inexistente: " + id);
                using (MemoryStream m = new MemoryStream()) { st.CopyTo(m); byte[] b = m.ToArray(); if (BytesHash(b) != expected) throw new IOException("Recurso interno dañado: " + id); return b; }
            }
        }
        /// <summary>
        /// Scans the TOML file line by line without a real parser: comment and section lines are
        /// skipped, and the first game_data_root key wins (case-insensitive) in any section.
        /// </summary>
        static string GameRoot()
        {
            string cfg = Path.Combine(Application.StartupPath, "ghm-launcher.toml");
            if (!File.Exists(cfg)) throw new IOException("No se encontró ghm-launcher.toml junto al launcher.");
            foreach (string raw in File.ReadAllLines(cfg))
            {
                string line = raw.Trim(); if (line.StartsWith("#") || line.StartsWith("[")) continue;
                int i = line.IndexOf('='); if (i < 1 || !string.Equals(line.Substring(0, i).Trim(), "game_data_root", StringComparison.OrdinalIgnoreCase)) continue;
                string v = line.Substring(i + 1).Trim();
                // A quoted value keeps the text between the first and last quote and has escapes
                // undone, so "D:\\Game" becomes D:\Game. An unquoted value is cut at its first #.
                if (v.StartsWith("\"")) { int end = v.LastIndexOf('"'); if (end > 0) v = v.Substring(1, end - 1); v = v.Replace("\\\\", "\\").Replace("\\\"", "\""); }
                else { int h = v.IndexOf('#'); if (h >= 0) v = v.Substring(0, h).Trim(); }
                // The value is accepted only if it is absolute and holds the TOC, so a wrong
                // folder fails here rather than while files are being written.
                if (!Path.IsPathRooted(v)) throw new IOException("game_data_root no es una ruta absoluta.");
                if (!File.Exists(Path.Combine(v, "data", "compressed", "compress.toc.xen"))) throw new IOException("No se encontró el TOC en: " + v);
                return v;
            }
            throw new IOException("Falta game_data_root. Guardá la ruta en Carpetas.");
        }
        /// <summary>
        /// Checks whether a process with either of two executable names is running.
        /// </summary>
        static bool GameIsOpen()
        {
            return Process.GetProcessesByName("GHM").Length > 0 || Process.GetProcessesByName("xenia_canary").Length > 0;
        }
        static string TocPath(string root) { return Path.Combine(root, "data", "compressed", "compress.toc.xen"); }
        /// <summary>
        /// Returns 0 for the first mode, including when the graphics set is installed, and 1 for
        /// the second. It returns -1 when the TOC digest is unknown or any lookup throws, for
        /// example when the config is missing.
        /// </summary>
        static int CurrentMode()
        {
            try { if (GfxInstalled()) return 0; string h = Hash(TocPath(GameRoot())); if (h == VanillaToc || h == GfxToc) return 0; if (h == PlusToc) return 1; } catch { }
            return -1;
        }
        /// <summary>
        /// Prefers a styled combo type looked up by name in this assembly, created even through a
        /// non-public constructor. Any failure falls back to a flat, dark standard ComboBox.
        /// </summary>
        static ComboBox MakeCombo()
        {
            try
            {
                Type native = Assembly.GetExecutingAssembly().GetType("GHWoRLauncherNative.DarkComboBox", false);
                if (native != null && typeof(ComboBox).IsAssignableFrom(native)) return (ComboBox)Activator.CreateInstance(native, true);
            }
            catch { }
            return new ComboBox { FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(28, 31, 34), ForeColor = Color.White, DropDownStyle = ComboBoxStyle.DropDownList };
        }
        /// <summary>
        /// Finds the first section panel whose children mention the game language in Spanish or
        /// English and adds a labelled selector to it at fixed coordinates. Errors appear in a
        /// warning box instead of propagating.
        /// </summary>
        public static void Attach(Control page)
        {
            try
            {
                if (page == null) return;
                Control graphics = null;
                foreach (Control card in page.Controls)
                {
                    if (!card.GetType().Name.Contains("SectionPanel")) continue;
                    bool hasLanguage = false;
                    foreach (Control item in card.Controls)
                    {
                        string t = (item.Text ?? "").ToLowerInvariant();
                        if (t.Contains("idioma del juego") || t.Contains("game language")) hasLanguage = true;
                    }
                    if (hasLanguage) { graphics = card; break; }
                }
                if (graphics == null) return;
                // A child with this name means the selector is already present, so a repeated call
                // adds nothing.
                foreach (Control item in graphics.Controls) if (item.Name == "GHWoRMode_Selector") return;

                // The page title chooses the language: English if it contains "Graphics", Spanish
                // otherwise.
                bool en = page.Text.IndexOf("Graphics", StringComparison.OrdinalIgnoreCase) >= 0;
                Label label = new Label();
                label.Name = "GHWoRMode_Label"; label.Text = en ? "Game mode" : "Modo de juego";
                label.SetBounds(18, 70, 100, 23);
                label.Font = new Font("Segoe UI", 9F, FontStyle.Bold); label.ForeColor = Color.White; label.BackColor = Color.Transparent;
                graphics.Controls.Add(label);

                ComboBox combo = MakeCombo();
                combo.Name = "GHWoRMode_Selector";
                combo.Items.Add("GHWoR");
                combo.DropDownStyle = ComboBoxStyle.DropDownList;
                combo.SetBounds(118, 66, 190, 26);
                combo.SelectedIndex = 0;
                combo.SelectionChangeCommitted += ChangeMode;
                graphics.Controls.Add(combo);
                foreach (Control c in graphics.Controls) {
                    if (c == label || c == combo) continue;
                    string lc = (c.Text ?? "").ToLowerInvariant();
                    // A current-backend label in the left column at the selector's row would
                    // overlap it, so the label moves right to x 640 and widens to fill the panel,
                    // with a 200-pixel minimum.
                    if (lc.Contains("backend actual") || lc.Contains("current backend")) {
                        if (c.Left < 310 && c.Top >= 56 && c.Top < 110) {
                            c.Left = 640; c.Top = 70; c.Width = Math.Max(200, graphics.ClientSize.Width - 655);
                        }
                    }
                }
                combo.SelectionChangeCommitted -= ChangeMode;
                combo.Visible = false;
                label.Visible = false;
                modeCombo = combo;
            }
            catch (Exception ex) { GHWoRWorSkin.WorBox.Show("No se pudo mostrar el selector: " + ex.Message, "GH Metallica Launcher", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }
        /// <summary>
        /// True only when every GfxFiles entry exists with its graphics-on digest. The gfxstate
        /// file only has to exist. Any exception gives false.
        /// </summary>
        static bool GfxInstalled()
        {
            try
            {
                string root = GameRoot();
                foreach (string[] spec in GfxFiles)
                {
                    string p = Path.Combine(root, spec[0]);
                    if (!File.Exists(p) || (Hash(p) != spec[1] && !spec[0].Contains("gfxstate"))) return false;
                }
                return true;
            }
            catch { return false; }
        }
        /// <summary>
        /// Applies either the graphics-on or the graphics-off column of GfxFiles, following the
        /// checkbox. It refuses while the game is running or while the TOC is unrecognised.
        /// </summary>
        static void ChangeGraphics(object sender, EventArgs unused)
        {
            if (settingGraphics) return;
            bool wanted = gfxSource.Checked;
            List<string> touched = new List<string>();
            List<byte[]> originalBytes = new List<byte[]>();
            try
            {
                if (GameIsOpen()) throw new IOException("Cerrá el juego antes de cambiar las opciones gráficas.");
                if (CurrentMode() < 0) throw new IOException("El TOC actual no corresponde a GHWoR o GHWoR+. No se sobrescribió.");
                string root = GameRoot();
                foreach (string[] spec in GfxFiles)
                {
                    string p = Path.Combine(root, spec[0]);
                    // When enabling, an existing gfxstate file is left as it is, which matches the
                    // looser check in GfxInstalled.
                    if (wanted && spec[0].Contains("gfxstate") && File.Exists(p)) continue;
                    string desired = wanted ? spec[1] : spec[3];
                    // A null digest means the file must not exist with graphics off. Its bytes are
                    // saved before it is deleted so a rollback can recreate it.
                    if (desired == null) { if (File.Exists(p)) { originalBytes.Add(File.ReadAllBytes(p)); touched.Add(p); File.Delete(p); } continue; }
                    // Files already at the target digest are skipped, so choosing the same option
                    // twice writes nothing.
                    if (File.Exists(p) && Hash(p) == desired) continue;
                    // Graphics-on content comes from a resource named after the file under the
                    // GHWoRGfx prefix and is checked against the second column.
                    byte[] data = wanted ? Load("GHWoRGfx." + Path.GetFileName(spec[0]), spec[1]) : Load(spec[2], spec[3]);
                    // The earlier bytes are recorded before the write and the path only after it,
                    // so touched and originalBytes share an index for each file actually written.
                    // Null marks a file that did not exist before.
                    originalBytes.Add(File.Exists(p) ? File.ReadAllBytes(p) : null);
                    WriteAtomic(p, data);
                    touched.Add(p);
                    if (Hash(p) != desired) throw new IOException("No pasó el SHA256 tras el cambio: " + p);
                }
            }
            catch (Exception ex)
            {
                string recovery = "";
                try
                {
                    // The undo runs newest first: files with saved bytes are written back, and
                    // files that were created are deleted.
                    for (int r = touched.Count - 1; r >= 0; r--) if (originalBytes[r] != null) WriteAtomic(touched[r], originalBytes[r]); else if (File.Exists(touched[r])) File.Delete(touched[r]);
                }
                catch (Exception restoreEx) { recovery = "ALERTA: reversión incompleta: " + restoreEx.Message + ". "; }
                SetGraphicsCheck(GfxInstalled());
                GHWoRWorSkin.WorBox.Show("No se cambiaron las opciones gráficas. " + recovery + ex.Message, "GH Metallica Launcher", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// The flag is cleared in finally, so an exception from the Checked setter cannot leave
        /// ChangeGraphics blocked.
        /// </summary>
        static void SetGraphicsCheck(bool value) { if (gfxSource == null) return; settingGraphics = true; try { gfxSource.Checked = value; } finally { settingGraphics = false; } }
        /// <summary>
        /// Writes to a temporary file beside dst, flushes it to disk and compares its hash with
        /// data, and only then replaces or moves it over dst. If any of that fails, dst stays as it
        /// was. A temporary file left from earlier makes the method refuse.
        /// </summary>
        static void WriteAtomic(string dst, byte[] data)
        {
            string dir = Path.GetDirectoryName(dst); if (!Directory.Exists(dir)) throw new IOException("No existe la carpeta destino: " + dir);
            string tmp = dst + ".ghwor_mode_tmp"; if (File.Exists(tmp)) throw new IOException("Archivo temporal pendiente: " + tmp);
            try
            {
                // CreateNew fails if the temporary name already exists, and Flush(true) puts the
                // bytes on disk before the hash reads them back.
                using (FileStream fs = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { fs.Write(data, 0, data.Length); fs.Flush(true); }
                if (BytesHash(data) != Hash(tmp)) throw new IOException("Error de integridad temporal: " + dst);
                if (File.Exists(dst)) File.Replace(tmp, dst, null); else File.Move(tmp, dst);
            }
            finally { if (File.Exists(tmp)) File.Delete(tmp); }
        }
        /// <summary>
        /// Moves the four mode files, three packages and the TOC, to the selected mode in two
        /// passes. The first pass loads every replacement and reads every existing file into
        /// memory. The second writes and checks only the files that differ.
        /// </summary>
        static void ChangeMode(object sender, EventArgs unused)
        {
            ComboBox combo = sender as ComboBox; if (combo == null) return;
            int wanted = combo.SelectedIndex;
            // Only indices 0 and 1 map to a mode, and choosing the mode already on disk does
            // nothing.
            if (wanted < 0 || wanted > 1) return;
            int current = CurrentMode();
            if (wanted == current) return;
            string name = wanted == 0 ? "GHWoR" : "GHWoR+";
            List<string> targets = new List<string>(); List<byte[]> replacements = new List<byte[]>(); List<byte[]> originalBytes = new List<byte[]>(); List<bool> existed = new List<bool>(); List<int> changed = new List<int>();
            try
            {
                if (GameIsOpen()) throw new IOException("Cerrá el juego antes de cambiar de modo.");
                string root = GameRoot(); string toc = TocPath(root); string tocHash = Hash(toc);
                if (tocHash != VanillaToc && tocHash != PlusToc && tocHash != GfxToc)
                    throw new IOException("El TOC actual no corresponde a GHWoR o GHWoR+. No se sobrescribió.");
                string pakRoot = Path.Combine(root, "data", "pak");
                string[] paths = new string[] { Path.Combine(pakRoot, "qb.pab.xen"), Path.Combine(pakRoot, "qb.pak.xen"), Path.Combine(pakRoot, "qs.pak.xen"), toc };
                string[] resources = new string[] { "GHWoRModeEmbedded.Resources.qb.pab.xen", "GHWoRModeEmbedded.Resources.qb.pak.xen", "GHWoRModeEmbedded.Resources.qs.pak.xen", wanted == 0 ? "GHWoRModeEmbedded.Resources.GHWoR_TOC" : "GHWoRModeEmbedded.Resources.GHWoR_PLUS_TOC" };
                string[] expected = new string[] { "96110540C6650F38906F2CB233C86EEBC0D2DFD9BBD62D084FD10042ABF7BDB0", "B6ABADF4569116A308BF152D7047AC80AE48D11DBD45AEB6373D52A9CDDF579E", "C792808130943226717E9F4EBD525413782B8A5F5A2AE3A39E3F117C5940E8A8", wanted == 0 ? VanillaToc : PlusToc };
                long memory = 0; int customPakChanges = 0; bool gfxInstalled = GfxInstalled();
                for (int i = 0; i < paths.Length; i++)
                {
                    byte[] replacement = Load(resources[i], expected[i]);
                    bool exists = File.Exists(paths[i]); byte[] original = null;
                    if (exists)
                    {
                        // Each file is capped at 64 MiB, and so is the running total held in
                        // memory, because a rollback needs all the original bytes at once. For
                        // example, four 20 MiB files stop at the fourth, when the total reaches 80
                        // MiB.
                        if (new FileInfo(paths[i]).Length > 64L*1024*1024) throw new IOException("Archivo de tamaño inesperado, sin reemplazo: " + paths[i]);
                        original = File.ReadAllBytes(paths[i]); memory += original.Length;
                        if (memory > 64L*1024*1024) throw new IOException("No hay margen de seguridad para revertir desde memoria.");
                        // Counts the package files, not the TOC, whose content differs from the
                        // embedded version and would be overwritten.
                        if (i < 3 && BytesHash(original) != expected[i]) customPakChanges++;
                    }
                    targets.Add(paths[i]); replacements.Add(replacement); originalBytes.Add(original); existed.Add(exists);
                }
                // Asks only when such files exist and the graphics set is absent; with graphics
                // installed these packages carry other digests anyway. Declining restores the
                // previous selection.
                if (customPakChanges > 0 && !gfxInstalled && GHWoRWorSkin.WorBox.Show("Se reemplazarán " + customPakChanges + " archivos QB modificados por los del modo " + name + ".\n¿Continuar?", "GH Metallica Launcher", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) { combo.SelectedIndex = current; return; }
                for (int i = 0; i < targets.Count; i++)
                {
                    // Files already matching the target are neither written nor added to changed,
                    // so a rollback leaves them alone.
                    if (existed[i] && BytesHash(originalBytes[i]) == expected[i]) continue;
                    WriteAtomic(targets[i], replacements[i]); changed.Add(i);
                    if (Hash(targets[i]) != expected[i]) throw new IOException("No pasó el SHA256 tras el cambio: " + targets[i]);
                }
                SetGraphicsCheck(GfxInstalled());
                GHWoRWorSkin.WorBox.Show("Se instaló", "GH Metallica Launcher", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                string recovery = "";
                try
                {
                    // Only the indices in changed are undone, newest first. Files that existed get
                    // their original bytes back, and files that were created are deleted.
                    for (int j = changed.Count - 1; j >= 0; j--)
                    {
                        int i = changed[j];
                        if (existed[i]) WriteAtomic(targets[i], originalBytes[i]);
                        else if (File.Exists(targets[i])) File.Delete(targets[i]);
                    }
                    recovery = "Se intentó restaurar lo anterior desde memoria. ";
                }
                catch (Exception restoreEx) { recovery = "ALERTA: reversión incompleta: " + restoreEx.Message + ". "; }
                // Shows the mode now on disk. If the state is unrecognised, CurrentMode gives -1,
                // which clears the selection.
                combo.SelectedIndex = CurrentMode();
                GHWoRWorSkin.WorBox.Show("No se completó el cambio de modo. " + recovery + ex.Message, "GH Metallica Launcher", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
