/*
 * Builds four of the launcher's tab pages (controls, folders, runtime options, DLC/customs) and
 * copies saved settings into their controls. Each Build*Page method creates a WallpaperPage,
 * places SectionPanels and dark-themed controls at fixed pixel positions, and stores the
 * interactive controls in form fields declared in the other partial file, so that LoadState and
 * the rebuild and refresh methods can reach them later. Button and selection handlers only
 * delegate to other form methods. LoadState depends on every page having been built first, because
 * it writes into those fields; it drops obsolete keys from the TOML configuration, clamps stored
 * numbers into the ranges the combos accept, then rebuilds the binding panels and refreshes the
 * DLC and custom lists.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.IO.Compression;

namespace GHWoRLauncherNative
{
    internal sealed partial class LauncherForm : Form
    {
        /// <summary>
        /// Builds the Controls tab: a keyboard section whose binding rows go into keyPanel, and a
        /// joystick section with identity fields and a binding list in joyPanel. Both panels are
        /// empty containers here; RebuildKeyboard and RebuildJoystick fill them.
        /// </summary>
        private WallpaperPage BuildControlsPage()
        {
            WallpaperPage page = new WallpaperPage(T("Controles", "Controls"), wallpaper);

            SectionPanel kb = new SectionPanel();
            kb.Caption = T("Teclado", "Keyboard");
            kb.SetBounds(16, 14, 460, 545);
            page.Controls.Add(kb);
            kb.Controls.Add(L(T("Usar teclado como", "Use keyboard as"), 18, 30, 120));
            keyboardInstrument = new DarkComboBox();
            // The item order gives the meaning of the stored ghm_keyboard_instrument value:
            // LoadState clamps it to 0..2 and uses it directly as the index, so reordering or
            // inserting items changes what saved numbers select.
            keyboardInstrument.Items.AddRange(new object[] { T("Guitarra", "Guitar"), T("Batería 5 lanes (Guitar Hero)", "5-lane Drums (Guitar Hero)"), T("Bajo", "Bass") });
            keyboardInstrument.SetBounds(145, 27, 260, 25);
            // The keyBindingsLoaded guard keeps a selection change that happens before bindings
            // are loaded, such as LoadState setting the initial index, from rebuilding too early;
            // LoadState calls RebuildKeyboard itself afterwards.
            keyboardInstrument.SelectedIndexChanged += delegate { if (keyBindingsLoaded) RebuildKeyboard(); };
            kb.Controls.Add(keyboardInstrument);
            Label kbHelp = L(T("Hacé clic en una acción y apretá la tecla nueva.", "Click an action and press the new key."), 18, 66, 390);
            kb.Controls.Add(kbHelp);

            // A top-down, non-wrapping flow with AutoScroll gives one scrolling column of binding
            // rows; the partly transparent dark back colour lets the wallpaper show through
            // faintly.
            keyPanel = new FlowLayoutPanel();
            keyPanel.SetBounds(18, 98, 420, 420);
            keyPanel.AutoScroll = true;
            keyPanel.FlowDirection = FlowDirection.TopDown;
            keyPanel.WrapContents = false;
            keyPanel.BackColor = Color.FromArgb(175, 8, 8, 8);
            kb.Controls.Add(keyPanel);

            SectionPanel jp = new SectionPanel();
            jp.Caption = T("Joystick / instrumento seleccionado", "Joystick / selected instrument");
            jp.SetBounds(490, 14, 490, 545);
            page.Controls.Add(jp);
            joyEnabled = new DarkCheckBox();
            joyEnabled.Text = T("Activar joystick seleccionado", "Enable selected joystick");
            joyEnabled.SetBounds(18, 27, 245, 25);
            jp.Controls.Add(joyEnabled);

            jp.Controls.Add(L(T("Usar como", "Use as"), 18, 66, 80));
            joyInstrument = new DarkComboBox();
            // Two items, matching LoadState's clamp of ghm_joystick_instrument to 0..1.
            joyInstrument.Items.AddRange(new object[] { T("Joystick normal", "Normal controller"), T("Batería 5 lanes (Guitar Hero)", "5-lane Drums (Guitar Hero)") });
            joyInstrument.SetBounds(100, 63, 240, 25);
            // Edits in the visible binding boxes are captured before the rebuild replaces those
            // boxes, so switching the instrument does not drop typed values. The rebuild itself
            // waits until joystick bindings have been loaded.
            joyInstrument.SelectedIndexChanged += delegate { CaptureVisibleJoystickEdits(); if (joyBindingsLoaded) RebuildJoystick(); };
            jp.Controls.Add(joyInstrument);

            jp.Controls.Add(L(T("Nombre", "Name"), 18, 104, 70));
            joyName = new DarkTextBox();
            joyName.SetBounds(100, 101, 355, 25);
            jp.Controls.Add(joyName);
            jp.Controls.Add(L("GUID", 18, 140, 70));
            joyGuid = new DarkTextBox();
            joyGuid.SetBounds(100, 137, 355, 25);
            jp.Controls.Add(joyGuid);
            jp.Controls.Add(L(T("Instancia", "Instance"), 18, 176, 70));
            joyInstance = new DarkTextBox();
            joyInstance.TextAlign = HorizontalAlignment.Center;
            joyInstance.SetBounds(100, 173, 70, 25);
            jp.Controls.Add(joyInstance);
            jp.Controls.Add(L(T("Umbral eje", "Axis threshold"), 195, 176, 95));
            // The threshold is free text with no numeric check here; LoadState puts "16000" in it
            // when the key is absent.
            joyThreshold = new DarkTextBox();
            joyThreshold.TextAlign = HorizontalAlignment.Center;
            joyThreshold.SetBounds(280, 173, 100, 25);
            jp.Controls.Add(joyThreshold);
            DarkButton loadLog = new DarkButton();
            loadLog.Text = T("Recargar selección desde último log", "Reload selection from latest log");
            loadLog.SetBounds(18, 211, 255, 31);
            loadLog.Click += delegate { ReloadJoystickFromLog(); };
            jp.Controls.Add(loadLog);

            joyPanel = new FlowLayoutPanel();
            joyPanel.SetBounds(18, 255, 440, 260);
            joyPanel.AutoScroll = true;
            joyPanel.FlowDirection = FlowDirection.TopDown;
            joyPanel.WrapContents = false;
            joyPanel.BackColor = Color.FromArgb(175, 8, 8, 8);
            jp.Controls.Add(joyPanel);

            return page;
        }

        /// <summary>
        /// Builds the Folders tab with one row per runtime path key: a caption, a text box
        /// registered in folderBoxes under that TOML key, and a Browse button bound to that box.
        /// </summary>
        private WallpaperPage BuildFoldersPage()
        {
            WallpaperPage page = new WallpaperPage(T("Carpetas", "Folders"), wallpaper);
            SectionPanel panel = new SectionPanel();
            panel.Caption = T("Rutas del Runtime", "Runtime paths");
            panel.SetBounds(16, 14, 965, 365);
            page.Controls.Add(panel);
            // Column 0 is the TOML key used by folderBoxes and LoadState, and column 1 is the
            // caption. Rows are placed 55 px apart starting at y = 30, so the five rows sit at 30,
            // 85, 140, 195 and 250, which keeps the note at y 320 clear.
            string[,] rows = new string[,]
            {
                {"game_data_root", T("Datos del juego", "Game data")},
                {"user_data_root", T("Usuario / saves / DLC", "User / saves / DLC")},
                {"update_data_root", "Updates"},
                {"cache_root", T("Caché", "Cache")},
                {"metadata_root", "Metadata"}
            };
            int y = 30;
            for (int i = 0; i < rows.GetLength(0); i++)
            {
                string key = rows[i, 0];
                string title = rows[i, 1];
                panel.Controls.Add(L(title, 18, y + 3, 155));
                DarkTextBox box = new DarkTextBox();
                box.SetBounds(180, y, 620, 25);
                panel.Controls.Add(box);
                // The indexer assignment means a repeated key would replace the earlier box in the
                // dictionary while both boxes stay on the panel.
                folderBoxes[key] = box;
                DarkButton browse = new DarkButton();
                browse.Text = T("Examinar...", "Browse...");
                browse.SetBounds(815, y - 1, 110, 27);
                // Each Click handler captures the box of its own row, so every Browse button edits
                // the text box next to it.
                DarkTextBox captured = box;
                browse.Click += delegate { BrowseFolder(captured); };
                panel.Controls.Add(browse);
                y += 55;
            }
            Label note = L(T("Las rutas actuales se cargan desde ghm-launcher.toml y sólo cambian al guardar.", "Current paths are loaded from ghm-launcher.toml and only change when you save."), 18, 320, 760);
            panel.Controls.Add(note);
            return page;
        }

        /// <summary>
        /// Builds the runtime options tab. AutoScroll is on because the sections reach down to y
        /// 767 (622 + 145). rexTearing is the only option control created here; the other sections
        /// hold range captions, help text and the baseline and bundle buttons.
        /// </summary>
        private WallpaperPage BuildRexGluePage()
        {
            WallpaperPage page = new WallpaperPage("ReXGlue / Xenia", wallpaper);
            page.AutoScroll = true;

            Label hint = L(T("Laboratorio de opciones reales del runtime. Cambiá UNA cosa por prueba y reiniciá el juego. Audio/XMA queda fuera de esta pestaña a propósito.", "Real runtime option test lab. Change ONE thing per test and restart the game. Audio/XMA is intentionally not exposed here."), 18, 12, 920);
            hint.Height = 38;
            page.Controls.Add(hint);

            SectionPanel pacing = new SectionPanel();
            pacing.Caption = T("Presentación / sincronización", "Presentation / synchronization");
            pacing.SetBounds(16, 58, 965, 160);
            // Anchoring left and right lets each section stretch with the page width.
            pacing.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            page.Controls.Add(pacing);
            rexTearing = new DarkCheckBox();
            rexTearing.Text = "VRR / tearing  (d3d12_allow_variable_refresh_rate_and_tearing)";
            rexTearing.SetBounds(18, 28, 445, 25);
            pacing.Controls.Add(rexTearing);
            pacing.Controls.Add(L("0 = disabled | 0..65536", 710, 70, 210));
            Label pacingHelp = L(T("Estas opciones cambian el pacing/esperas del host; son especialmente útiles para comparar stutter entre PCs.", "These options change host pacing/waits; they are especially useful for comparing stutter across PCs."), 18, 108, 900);
            pacingHelp.Height = 35;
            pacing.Controls.Add(pacingHelp);

            SectionPanel shader = new SectionPanel();
            shader.Caption = T("Shaders / pipeline D3D12", "D3D12 shaders / pipeline");
            shader.SetBounds(16, 232, 965, 160);
            shader.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            page.Controls.Add(shader);
            shader.Controls.Add(L("-1 = auto | -1..32", 695, 31, 180));
            Label shaderHelp = L(T("Bindless y cantidad de threads requieren reiniciar. Async puede reducir stutter pero puede mostrar artefactos breves mientras compila.", "Bindless and thread count require restart. Async may reduce stutter but can briefly show artifacts while compiling."), 18, 108, 900);
            shaderHelp.Height = 35;
            shader.Controls.Add(shaderHelp);

            SectionPanel stability = new SectionPanel();
            stability.Caption = T("Compatibilidad / readback", "Compatibility / readback");
            stability.SetBounds(16, 406, 965, 202);
            stability.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            page.Controls.Add(stability);
            Label stabilityHelp = L(T("'full' prioriza exactitud pero puede frenar fuerte. Para reportes comparables, anotá exactamente qué cambiaste.", "'full' prioritizes correctness but may stall heavily. For comparable reports, record exactly what you changed."), 18, 149, 900);
            stabilityHelp.Height = 35;
            stability.Controls.Add(stabilityHelp);

            SectionPanel bundle = new SectionPanel();
            bundle.Caption = T("Base estable / paquete de prueba", "Stable baseline / test bundle");
            bundle.SetBounds(16, 622, 965, 145);
            bundle.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            page.Controls.Add(bundle);
            DarkButton restore = new DarkButton();
            restore.Text = T("Restaurar base estable", "Restore stable baseline");
            restore.SetBounds(18, 28, 220, 34);
            // Restoring changes only the controls; nothing is written until the user saves.
            restore.Click += delegate { RestoreRexGlueStablePreset(); };
            bundle.Controls.Add(restore);
            // A fixed caption that shows only the start of the preset identifier; it is not built
            // from RexStablePresetId.
            Label presetText = L("Lab preset: F152ECFC... (Audio/XMA untouched)", 255, 34, 355);
            presetText.ForeColor = Theme.AccentHot;
            bundle.Controls.Add(presetText);
            DarkButton bundleBtn = new DarkButton();
            bundleBtn.Text = T("Guardar + crear ZIP de prueba", "Save + create test ZIP");
            bundleBtn.SetBounds(18, 78, 260, 34);
            bundleBtn.Click += delegate { CreateRexGlueTestBundle(); };
            bundle.Controls.Add(bundleBtn);
            DarkButton openBundle = new DarkButton();
            openBundle.Text = T("Abrir carpeta de reportes", "Open report folder");
            openBundle.SetBounds(292, 78, 220, 34);
            openBundle.Click += delegate { OpenRexGlueTestFolder(); };
            bundle.Controls.Add(openBundle);
            Label bundleHelp = L(T("La base estable restaura sólo opciones del laboratorio. Después de jugar, el ZIP incluye configuración, hashes y el log más reciente.", "The stable baseline restores only laboratory options. After playing, the ZIP includes settings, hashes and the newest log."), 530, 72, 395);
            bundleHelp.Height = 52;
            bundle.Controls.Add(bundleHelp);

            return page;
        }

        /// <summary>
        /// Puts the baseline into the controls, which here means unchecking rexTearing, and shows
        /// the full RexStablePresetId. Nothing is saved; the message asks the user to press Save.
        /// </summary>
        private void RestoreRexGlueStablePreset()
        {
            rexTearing.Checked = false;
            GHWoRWorSkin.WorBox.Show(this, T("Base estable del laboratorio cargada en los controles.\r\n\r\nPreset: " + RexStablePresetId + "\r\n\r\nNo se tocó Audio/XMA ni otras pestañas. Apretá Guardar para aplicarla.", "Stable laboratory baseline loaded into the controls.\r\n\r\nPreset: " + RexStablePresetId + "\r\n\r\nAudio/XMA and other tabs were not changed. Press Save to apply it."), "GH Metallica Launcher", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Builds the DLC / customs tab: action buttons, a read-only DataGridView driven by an
        /// external vertical scrollbar inside dlcGridHost, a status label, and a custom-songs
        /// section with a conversion progress bar.
        /// </summary>
        private WallpaperPage BuildDlcPage()
        {
            WallpaperPage page = new WallpaperPage("DLC / Customs", wallpaper);
            DarkButton scan = new DarkButton();
            scan.Text = T("Buscar DLC en carpeta", "Find DLC in folder");
            scan.SetBounds(16, 18, 145, 32);
            scan.Click += delegate { InstallFolder(); };
            page.Controls.Add(scan);
            DarkButton raw = new DarkButton();
            raw.Text = T("Seleccionar DLC", "Select DLC");
            raw.SetBounds(171, 18, 150, 32);
            raw.Click += delegate { InstallRaw(); };
            page.Controls.Add(raw);
            DarkButton open = new DarkButton();
            open.Text = T("Abrir Content", "Open Content");
            open.SetBounds(331, 18, 120, 32);
            // The Content folder is created first, so opening it through the shell also works when
            // it does not exist yet; UseShellExecute makes the shell open the directory.
            open.Click += delegate { string content = ContentRoot(); Directory.CreateDirectory(content); Process.Start(new ProcessStartInfo { FileName = content, UseShellExecute = true }); };
            page.Controls.Add(open);
            DarkButton refreshBtn = new DarkButton();
            refreshBtn.Text = T("Actualizar", "Refresh");
            refreshBtn.SetBounds(461, 18, 105, 32);
            // Refresh reloads both the DLC grid and the custom-song status.
            refreshBtn.Click += delegate { RefreshDlc(); RefreshCustom(); };
            page.Controls.Add(refreshBtn);
            DarkButton repairBtn = new DarkButton();
            repairBtn.Text = T("Reparar IDs", "Repair IDs");
            repairBtn.SetBounds(576, 18, 110, 32);
            repairBtn.Click += delegate { RepairInstalledTitleIdsInteractive(); };
            page.Controls.Add(repairBtn);
            DarkButton exportRepairBtn = new DarkButton();
            exportRepairBtn.Text = T("Reparar exports", "Repair exports");
            exportRepairBtn.SetBounds(696, 18, 150, 32);
            exportRepairBtn.Click += delegate { RepairExportSupportInteractive(); };
            page.Controls.Add(exportRepairBtn);

            // The page client width minus a 16 px margin on each side, never below 320. For
            // example, a 1000 px page gives 968, and a 300 px page still gives 320.
            int dlcBodyW = Math.Max(320, page.ClientSize.Width - 16 - 16);
            dlcGridHost = new Panel();
            dlcGridHost.SetBounds(16, 64, dlcBodyW, 305);
            dlcGridHost.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            dlcGridHost.BackColor = Theme.Field;
            dlcGridHost.Padding = new Padding(0);
            page.Controls.Add(dlcGridHost);
            // A small arrow marker above the grid's right end; relayoutDlc keeps it 22 px in from
            // the right margin.
            Label dlcScrollHint = L("↕", 0, 45, 18);
            dlcScrollHint.TextAlign = ContentAlignment.MiddleCenter;
            dlcScrollHint.ForeColor = Theme.Accent;
            dlcScrollHint.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            page.Controls.Add(dlcScrollHint);
            // Recomputes host, scrollbar and grid bounds when the page is resized. The scrollbar
            // takes the rightmost 34 px of the host, and the grid gets the rest minus a 3 px gap,
            // at least 100. The null checks cover a resize event that arrives before the scrollbar
            // and grid below are created.
            Action relayoutDlc = delegate
            {
                int bw = Math.Max(320, page.ClientSize.Width - 16 - 16);
                dlcGridHost.SetBounds(16, 64, bw, 305);
                dlcScrollHint.Left = Math.Max(16, page.ClientSize.Width - 16 - 22);
                if (dlcScroll != null)
                {
                    // With a 968 px host the scrollbar starts at x 934 and the grid is 931 px wide
                    // (968 − 34 − 3).
                    dlcScroll.SetBounds(Math.Max(0, dlcGridHost.ClientSize.Width - 34), 0, 34, dlcGridHost.ClientSize.Height);
                    dlcScroll.BringToFront();
                }
                if (dlcGrid != null)
                    dlcGrid.SetBounds(0, 0, Math.Max(100, dlcGridHost.ClientSize.Width - 34 - 3), dlcGridHost.ClientSize.Height);
            };
            page.ClientSizeChanged += delegate { relayoutDlc(); };

            // The grid's own vertical scrollbar is turned off below (ScrollBars.Horizontal), and
            // this VScrollBar drives the grid instead. ValueChanged pushes the position into the
            // grid through ApplyDlcScrollToGrid, and vertical scrolling of the grid feeds back
            // through SyncDlcScrollFromGrid. Maximum is not set here.
            dlcScroll = new VScrollBar();
            dlcScroll.SetBounds(dlcGridHost.ClientSize.Width - 34, 0, 34, dlcGridHost.ClientSize.Height);
            dlcScroll.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Right;
            dlcScroll.Minimum = 0;
            dlcScroll.SmallChange = 1;
            // LargeChange also bounds the highest value a user can reach (Maximum − LargeChange +
            // 1); the wheel handler below uses the same limit.
            dlcScroll.LargeChange = 10;
            dlcScroll.Enabled = true;
            dlcScroll.Visible = true;
            dlcScroll.TabStop = true;
            dlcScroll.ValueChanged += delegate { ApplyDlcScrollToGrid(); };
            dlcGridHost.Controls.Add(dlcScroll);

            dlcGrid = new DataGridView();
            dlcGrid.SetBounds(0, 0, dlcGridHost.ClientSize.Width - 34 - 3, dlcGridHost.ClientSize.Height);
            dlcGrid.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            dlcGrid.ReadOnly = true;
            dlcGrid.AllowUserToAddRows = false;
            dlcGrid.AllowUserToDeleteRows = false;
            dlcGrid.AllowUserToResizeRows = false;
            dlcGrid.RowHeadersVisible = false;
            dlcGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            dlcGrid.MultiSelect = true;
            dlcGrid.BackgroundColor = Theme.Field;
            dlcGrid.BorderStyle = BorderStyle.FixedSingle;
            dlcGrid.GridColor = Color.FromArgb(55, 55, 55);
            dlcGrid.EnableHeadersVisualStyles = false;
            dlcGrid.ColumnHeadersDefaultCellStyle.BackColor = Theme.Field2;
            dlcGrid.ColumnHeadersDefaultCellStyle.ForeColor = Theme.Text;
            dlcGrid.ColumnHeadersDefaultCellStyle.Font = Theme.Bold(this.Font);
            dlcGrid.DefaultCellStyle.BackColor = Theme.Field;
            dlcGrid.DefaultCellStyle.ForeColor = Theme.Text;
            dlcGrid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(75, 40, 18);
            dlcGrid.DefaultCellStyle.SelectionForeColor = Theme.Text;
            dlcGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            dlcGrid.ScrollBars = ScrollBars.Horizontal;
            dlcGrid.Scroll += delegate(object sender, ScrollEventArgs e)
            {
                // Only vertical scroll events are mirrored back to the external scrollbar, since
                // it has no horizontal counterpart.
                if (e.ScrollOrientation == ScrollOrientation.VerticalScroll)
                    SyncDlcScrollFromGrid();
            };
            // Moves the external scrollbar 4 units per wheel event; its ValueChanged handler then
            // scrolls the grid.
            dlcGrid.MouseWheel += delegate(object sender, MouseEventArgs e)
            {
                if (dlcGrid.Rows.Count > 0 && dlcScroll != null && dlcScroll.Enabled)
                {
                    // A non-positive Delta counts as scrolling down (+1), a positive Delta as
                    // scrolling up (−1).
                    int dir = e.Delta <= 0 ? 1 : -1;
                    int target = dlcScroll.Value + dir * 4;
                    // The highest reachable value, never below Minimum. For example, Maximum 50
                    // and LargeChange 10 give 41, so Value 39 + 4 = 43 is clamped to 41.
                    int maxV = Math.Max(dlcScroll.Minimum, dlcScroll.Maximum - dlcScroll.LargeChange + 1);
                    if (target < dlcScroll.Minimum)
                        target = dlcScroll.Minimum;
                    if (target > maxV)
                        target = maxV;
                    dlcScroll.Value = target;
                }
            };
            // Column names are the keys used to address cells; only the header texts are
            // translated.
            dlcGrid.Columns.Add("Display", T("Nombre / canción", "Name / song"));
            dlcGrid.Columns.Add("Type", T("Tipo", "Type"));
            dlcGrid.Columns.Add("Package", T("Paquete interno", "Internal package"));
            dlcGrid.Columns.Add("TitleId", "Title ID");
            dlcGrid.Columns.Add("Header", "Header");
            // Under Fill mode, FillWeight values are relative shares of the width. With Package
            // hidden, the visible weights 245, 80, 70 and 55 add up to 450, so the Display column
            // gets about 54% of the width.
            dlcGrid.Columns["Display"].FillWeight = 245;
            dlcGrid.Columns["Type"].FillWeight = 80;
            dlcGrid.Columns["Package"].FillWeight = 145;
            dlcGrid.Columns["Package"].Visible = false;
            dlcGrid.Columns["TitleId"].FillWeight = 70;
            dlcGrid.Columns["Header"].FillWeight = 55;
            dlcGridHost.Controls.Add(dlcGrid);
            // Keeps the scrollbar above the grid in z-order, because the grid was added after it.
            dlcScroll.BringToFront();
            // Applies the layout once immediately, because ClientSizeChanged fires only when the
            // page size actually changes.
            relayoutDlc();
            dlcStatus = L("", 16, 380, 900);
            page.Controls.Add(dlcStatus);

            SectionPanel customPanel = new SectionPanel();
            customPanel.Caption = T("Customs", "Custom songs");
            customPanel.SetBounds(16, 412, 965, 190);
            page.Controls.Add(customPanel);
            customStatus = L("", 18, 26, 910);
            customStatus.Height = 46;
            customPanel.Controls.Add(customStatus);
            conversionStatus = L("", 18, 73, 520);
            conversionStatus.Height = 20;
            conversionStatus.ForeColor = Theme.Accent;
            customPanel.Controls.Add(conversionStatus);
            conversionProgress = new ProgressBar();
            conversionProgress.SetBounds(545, 76, 302, 15);
            conversionProgress.Minimum = 0;
            // Progress values run from 0 to 9; other code advances Value.
            conversionProgress.Maximum = 9;
            conversionProgress.Value = 0;
            conversionProgress.Style = ProgressBarStyle.Continuous;
            customPanel.Controls.Add(conversionProgress);
            DarkButton regCustom = new DarkButton();
            regCustom.Text = T("Agregar customs seleccionadas", "Add selected customs");
            regCustom.SetBounds(18, 100, 260, 32);
            regCustom.Click += delegate { RegisterSelectedAsCustom(); };
            customPanel.Controls.Add(regCustom);
            DarkButton unregCustom = new DarkButton();
            unregCustom.Text = T("Quitar custom seleccionada", "Remove selected custom");
            unregCustom.SetBounds(290, 100, 260, 32);
            unregCustom.Click += delegate { UnregisterSelectedCustom(); };
            customPanel.Controls.Add(unregCustom);
            DarkButton nativeWtde = new DarkButton();
            nativeWtde.Text = T("WTDE -> WoR COMPILADOR NATIVO", "WTDE -> WoR NATIVE COMPILER");
            nativeWtde.SetBounds(562, 100, 285, 32);
            nativeWtde.Click += delegate { RunNativeWtdeCompiler(); };
            customPanel.Controls.Add(nativeWtde);
            return page;
        }

        /// <summary>
        /// Starts the external compiler executable under root's Tools folder. It receives root as a
        /// quoted --alpha argument and runs from its own folder, and the launcher does not wait for
        /// it. If the executable is missing, the expected path is shown; any exception while
        /// starting is shown in full.
        /// </summary>
        private void RunNativeWtdeCompiler()
        {
            try
            {
                string exe = Path.Combine(root, "Tools", "NativeWTDECompiler", "GHWoRNativeWTDECompiler.exe");
                if (!File.Exists(exe))
                {
                    string msg = T("No encontré el compilador nativo en Tools.\r\n\r\n" + exe, "Native compiler was not found in Tools.\r\n\r\n" + exe);
                    GHWoRWorSkin.WorBox.Show(this, msg, "GH Metallica Launcher", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = exe;
                // The quotes keep a root path that contains spaces as a single argument.
                psi.Arguments = "--alpha=\"" + root + "\"";
                psi.WorkingDirectory = Path.GetDirectoryName(exe);
                psi.UseShellExecute = true;
                Process.Start(psi);
            }
            catch (Exception ex)
            {
                GHWoRWorSkin.WorBox.Show(this, ex.ToString(), T("Compilador nativo WTDE -> WoR", "WTDE -> WoR Native Compiler"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Removes a fixed list of keys from the in-memory TomlFile. This method writes nothing
        /// itself; LoadState calls it first, so the values are gone from whatever is saved later.
        /// </summary>
        private void CleanDeadCVars()
        {
            string[] dead = {
                "native_guest_aa_mode",
                "native_guest_fxaa_strength_pct",
                "native_guest_temporal_history_pct",
                "resolution_scale",
                "d3d12_texture_resource_probe",
                "d3d12_draw_stage_probe",
                "d3d12_shared_memory_upload_probe",
                "d3d12_swap_stage_probe",
                "vulkan_pipeline_creation_threads",
                "gpu",
                "gpu_wait_reg_mem_probe",
                "gpu_pm4_packet_probe",
                "vulkan_sparse_shared_memory",
            };
            foreach (string k in dead) cfg.Remove(k);
        }

        /// <summary>
        /// Copies configuration values into the controls. The control fields are created in
        /// BuildUi, so this must run after it; the constructor calls the two in that order.
        /// </summary>
        private void LoadState()
        {
            CleanDeadCVars();
            // The stored language is 1-based, 1..12, matching the twelve items of the language
            // combo. A missing or out-of-range value falls back to 5, which selects index 4.
            int lang = cfg.GetInt("user_language", 5);
            if (lang < 1 || lang > 12) lang = 5;
            language.SelectedIndex = lang - 1;
            hz.Text = cfg.Get("video_mode_refresh_rate", "60");
            vsync.Checked = cfg.GetBool("vsync", false);
            int outW = cfg.GetInt("video_mode_width", 1280);
            int outH = cfg.GetInt("video_mode_height", 720);
            width.Text = outW.ToString();
            height.Text = outH.ToString();
            // Builds a key such as "1920x1080" to find a matching preset; when none matches, index
            // 5 (Custom) is selected. Width and height are filled first, so selecting a preset
            // through OutputPresetChanged rewrites them with the same values, and Custom leaves
            // them as loaded.
            string outKey = outW.ToString() + "x" + outH.ToString();
            int preset = outputRes.Items.IndexOf(outKey);
            outputRes.SelectedIndex = preset >= 0 ? preset : 5;
            fullscreen.Checked = cfg.GetBool("fullscreen", true);
            // Only the X scale is read. It is clamped to 1..4 and shifted to a 0-based index, so 0
            // selects 1x and 6 selects 4x.
            int internalRes = cfg.GetInt("draw_resolution_scale_x", 1);
            if (internalRes < 1) internalRes = 1;
            if (internalRes > 4) internalRes = 4;
            internalScale.SelectedIndex = internalRes - 1;
            rexTearing.Checked = cfg.GetBool("d3d12_allow_variable_refresh_rate_and_tearing", false);
            int ki = cfg.GetInt("ghm_keyboard_instrument", 0);
            if (ki < 0) ki = 0;
            if (ki > 2) ki = 2;
            // Setting SelectedIndex raises SelectedIndexChanged, where the keyBindingsLoaded guard
            // decides whether to rebuild; RebuildKeyboard is called explicitly below in any case.
            keyboardInstrument.SelectedIndex = ki;
            joyEnabled.Checked = cfg.GetBool("ghm_joystick_enabled", false);
            int ji = cfg.GetInt("ghm_joystick_instrument", 0);
            if (ji < 0) ji = 0;
            if (ji > 1) ji = 1;
            // This also runs CaptureVisibleJoystickEdits through the combo's handler before the
            // joystick text fields below are filled.
            joyInstrument.SelectedIndex = ji;
            joyName.Text = cfg.Get("ghm_joystick_name", "");
            joyGuid.Text = cfg.Get("ghm_joystick_guid", "");
            joyInstance.Text = cfg.Get("ghm_joystick_instance", "0");
            joyThreshold.Text = cfg.Get("ghm_joystick_axis_threshold", "16000");
            // Each folder box gets its key's value passed through PathText.Normalize; a missing
            // key gives an empty string.
            foreach (KeyValuePair<string, DarkTextBox> item in folderBoxes)
                item.Value.Text = PathText.Normalize(cfg.Get(item.Key, ""));
            // Only the user data root gets a default, under the user's Documents folder, and only
            // in the text box; the configuration changes only when settings are saved.
            if (folderBoxes.ContainsKey("user_data_root") && string.IsNullOrWhiteSpace(folderBoxes["user_data_root"].Text))
            {
                string personal = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                if (!string.IsNullOrWhiteSpace(personal))
                    folderBoxes["user_data_root"].Text = Path.Combine(personal, "Guitar Hero - Metallica");
            }
            // Rebuilds and refreshes run last, so they see the values loaded above.
            RebuildKeyboard();
            RebuildJoystick();
            RefreshDlc();
            RefreshCustom();
        }

        /// <summary>
        /// Copies the selected preset's "WxH" text into the width and height boxes. The Custom
        /// entry (index 5) returns early so typed sizes are kept, and text that does not split into
        /// exactly two parts is ignored; the numbers are not validated here.
        /// </summary>
        private void OutputPresetChanged()
        {
            if (outputRes.SelectedItem == null) return;
            string s = outputRes.SelectedItem.ToString();
            if (outputRes.SelectedIndex == 5) return;
            string[] p = s.Split('x');
            if (p.Length == 2)
            {
                width.Text = p[0];
                height.Text = p[1];
            }
        }
    }
}
