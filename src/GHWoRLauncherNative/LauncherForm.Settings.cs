/*
 * Validates the settings form and writes it into the TOML-style config held in cfg, and builds the
 * keyboard and joystick binding editors. SaveAll parses the numeric fields, writes every field and
 * binding, saves, then calls MetallicaDebugMenu.Install and refreshes the DLC and custom lists.
 * Keyboard codes live in keyBindings/keyBindingOrder and joystick strings in
 * joyBindings/joyBindingOrder. Each pair is read from cfg once, then edited in memory by the
 * controls that RebuildKeyboard and RebuildJoystick create. Joystick text boxes are copied back
 * into joyBindings by CaptureVisibleJoystickEdits before a rebuild or a save. The remaining
 * helpers sort binding keys by numeric priority into headed sections and derive user-data, content
 * and log paths.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

using GHWoRWorSkin;

namespace GHWoRLauncherNative
{
    sealed partial class LauncherForm : Form
    {
        /// <summary>
        /// Returns true only when every check passes and cfg.Save runs. Any exception inside the
        /// try, including the validation messages thrown below, is shown in an error box and yields
        /// false. All parsing happens before the first cfg.Set, so a rejected field leaves the
        /// in-memory config unchanged.
        /// </summary>
        private bool SaveAll()
        {
            // The skin hook can veto the whole save before any field is read.
            if (!GHWoRWarriorsLauncher.Skin.BeforeSave(this)) return false;
            try
            {
                double refreshRate;
                string hzText = hz.Text.Trim();
                // Invariant culture is tried first so "59.94" is accepted on any machine.
                // NumberStyles.Float has no thousands separator, so "59,94" fails here. It then
                // parses through the current culture on comma-decimal locales.
                bool hzOk = double.TryParse(hzText, NumberStyles.Float, CultureInfo.InvariantCulture, out refreshRate);
                if (!hzOk) hzOk = double.TryParse(hzText, NumberStyles.Float, CultureInfo.CurrentCulture, out refreshRate);
                // Both bounds are inclusive: 30 and 360 pass, 29.9 and 360.1 are rejected.
                if (!hzOk || refreshRate < 30 || refreshRate > 360) throw new Exception(T("Guest Hz debe estar entre 30 y 360.", "Guest Hz must be between 30 and 360."));

                int outputWidth;
                // Width must be 640–7680 and height 480–4320, inclusive. Text that is not a plain
                // integer, such as "1920.0", is rejected.
                if (!int.TryParse(width.Text.Trim(), out outputWidth) || outputWidth < 640 || outputWidth > 7680) throw new Exception(T("Ancho de salida inválido.", "Invalid output width."));
                int outputHeight;
                if (!int.TryParse(height.Text.Trim(), out outputHeight) || outputHeight < 480 || outputHeight > 4320) throw new Exception(T("Alto de salida inválido.", "Invalid output height."));
                int joyInst;
                if (!int.TryParse(joyInstance.Text.Trim(), out joyInst) || joyInst < 0) throw new Exception(T("Instancia de joystick inválida.", "Invalid joystick instance."));
                int threshold;
                // The axis threshold must lie in 1000–32767; the upper bound is the largest
                // positive 16-bit value.
                if (!int.TryParse(joyThreshold.Text.Trim(), out threshold) || threshold < 1000 || threshold > 32767) throw new Exception(T("Umbral de eje inválido.", "Invalid axis threshold."));

                // Runs both before the writes and again just before saving, so the file is cleaned
                // around every key set here.
                CleanDeadCVars();
                // The combo index is zero-based but the stored value is one-based: the first
                // entry, index 0, is saved as "1".
                cfg.Set("user_language", (language.SelectedIndex + 1).ToString());
                // Backend and mouse/keyboard mode are always written with these fixed values,
                // whatever the form shows.
                cfg.Set("input_backend", TomlFile.Quote("xinput"));
                cfg.Set("mnk_mode", TomlFile.Bool(true));
                // "0.###" keeps at most three decimals and drops trailing zeros. For example,
                // 59.94 → "59.94", 60 → "60", 143.9999 → "144".
                cfg.Set("video_mode_refresh_rate", refreshRate.ToString("0.###", CultureInfo.InvariantCulture));
                // The same number goes to both the window key and the video-mode key, so the two
                // never disagree after a save.
                foreach (var k in new[]{"window_width","video_mode_width"}) cfg.Set(k, outputWidth.ToString(CultureInfo.InvariantCulture));
                foreach (var k in new[]{"window_height","video_mode_height"}) cfg.Set(k, outputHeight.ToString(CultureInfo.InvariantCulture));
                cfg.Set("fullscreen", TomlFile.Bool(fullscreen.Checked));
                // The vsync checkbox drives four keys. Frame limiting follows it, while
                // tearing/VRR and immediate present mode get its inverse.
                cfg.Set("vsync", TomlFile.Bool(vsync.Checked));
                cfg.Set("frame_limit", TomlFile.Bool(vsync.Checked));
                cfg.Set("d3d12_allow_variable_refresh_rate_and_tearing", TomlFile.Bool(!vsync.Checked));
                cfg.Set("vulkan_allow_present_mode_immediate", TomlFile.Bool(!vsync.Checked));

                // Stored as the raw zero-based index; KeyboardKeyVisible reads 1 as drums and 2 as
                // bass.
                cfg.Set("ghm_keyboard_instrument", keyboardInstrument.SelectedIndex.ToString());
                // Keyboard codes are written unquoted as integers, matching the signed-integer
                // pattern LoadKeyboardBindings reads back.
                foreach (var pair in keyBindings) cfg.Set(pair.Key, pair.Value.ToString());

                // Without this, text typed into the joystick boxes since the last rebuild would
                // not reach joyBindings and would be lost.
                CaptureVisibleJoystickEdits();
                cfg.Set("ghm_joystick_enabled", TomlFile.Bool(joyEnabled.Checked));
                cfg.Set("ghm_joystick_instrument", joyInstrument.SelectedIndex.ToString());
                cfg.Set("ghm_joystick_name", TomlFile.Quote(joyName.Text));
                cfg.Set("ghm_joystick_guid", TomlFile.Quote(joyGuid.Text));
                cfg.Set("ghm_joystick_instance", joyInst.ToString());
                cfg.Set("ghm_joystick_axis_threshold", threshold.ToString());
                // Every loaded joystick binding is written, including ones hidden by the current
                // instrument filter, each as a quoted string.
                foreach (var pair in joyBindings) cfg.Set(pair.Key, TomlFile.Quote(pair.Value));

                // The normalized path is also written back into the box, so the UI shows exactly
                // what is stored.
                foreach (var kv in folderBoxes) { kv.Value.Text = PathText.Normalize(kv.Value.Text); cfg.Set(kv.Key, TomlFile.Quote(kv.Value.Text)); }
                CleanDeadCVars();
                cfg.Save();
                // Runs only after a successful save, using the just-normalized game data root.
                MetallicaDebugMenu.Install(folderBoxes["game_data_root"].Text);
                RefreshDlc();
                RefreshCustom();
                return true;
            }
            catch (Exception ex) { WorBox.Show(this, ex.Message, T("Error guardando configuración", "Error saving configuration"), MessageBoxButtons.OK, MessageBoxIcon.Error); return false; }
        }

        /// <summary>
        /// First match wins, so check order matters. Colors (10–50) beat everything. For example,
        /// "ghm_key_guitar_strum_up_vk" has no color and no whammy, so it gets 110. "kick2" is
        /// tested before "kick" so the second pedal gets 101, not 100. "star" excludes "start"
        /// because "start" contains it. Anything unmatched gets 180, which sorts between actions
        /// and navigation.
        /// </summary>
        private int BindingPriority(string key, bool drums)
        {
            string k = key.ToLowerInvariant();
            if (k.Contains("green")) return 10;
            if (k.Contains("red")) return 20;
            if (k.Contains("yellow")) return 30;
            if (k.Contains("blue")) return 40;
            if (k.Contains("orange")) return 50;
            if (drums)
            {
                if (k.Contains("kick2")) return 101;
                if (k.Contains("kick") || k.Contains("bombo")) return 100;
            }
            else
            {
                if (k.Contains("whammy")) return 100;
                // The "_up_vk"/"_down_vk" suffix tests also catch strum keys not spelled
                // "strum_up"/"strum_down".
                if (k.Contains("strum_up") || k.EndsWith("_up_vk")) return 110;
                if (k.Contains("strum_down") || k.EndsWith("_down_vk")) return 120;
                if ((k.Contains("star") && !k.Contains("start")) || k.Contains("tilt")) return 130;
            }
            if (k.Contains("start")) return 200;
            if (k.Contains("back")) return 210;
            // These substring tests run after the instrument-specific ones, so a guitar key ending
            // "_up_vk" is already 110 and never reaches 220.
            if (k.Contains("dpad_up") || k.Contains("_up_")) return 220;
            if (k.Contains("dpad_down") || k.Contains("_down_")) return 230;
            if (k.Contains("dpad_left") || k.Contains("_left_")) return 240;
            if (k.Contains("dpad_right") || k.Contains("_right_")) return 250;
            return 180;
        }

        /// <summary>
        /// Groups by the priority ranges above. Below 60 is colors, 60–179 is pedal (drums) or
        /// guitar actions, and 180 and up, including the unmatched default, is navigation.
        /// </summary>
        private string BindingSection(string key, bool drums)
        {
            int priority = BindingPriority(key, drums);
            if (priority < 60) return T("COLORES", "COLORS");
            if (priority < 180) return drums ? T("PEDAL", "PEDAL") : T("ACCIONES DE GUITARRA", "GUITAR ACTIONS");
            return T("NAVEGACIÓN", "NAVIGATION");
        }

        private Label SectionHeader(string text, int width)
        {
            Label lbl = L(text, 0, 0, width);
            lbl.ForeColor = Theme.AccentHot;
            lbl.Font = new Font("Segoe UI", 9.5f, FontStyle.Bold);
            lbl.Height = 26;
            return lbl;
        }

        private static bool IsArrowKey(Keys key) { return key == Keys.Up || key == Keys.Down || key == Keys.Left || key == Keys.Right; }

        /// <summary>
        /// Only the two kick keys get fixed names. Others lose their instrument prefix and "_vk",
        /// turn underscores into spaces and capitalize the first letter. For example,
        /// "ghm_key_guitar_strum_up_vk" → "Strum up".
        /// </summary>
        private string FriendlyKey(string name)
        {
            if (name == "ghm_key_drum_kick_vk") return T("Bombo", "Kick");
            if (name == "ghm_key_drum_kick2_vk") return T("Segundo bombo", "Second kick");
            string n = name;
            if (n.StartsWith("ghm_key_guitar_", StringComparison.OrdinalIgnoreCase)) n = n.Substring("ghm_key_guitar_".Length);
            if (n.StartsWith("ghm_key_drum_", StringComparison.OrdinalIgnoreCase)) n = n.Substring("ghm_key_drum_".Length);
            if (n.StartsWith("ghm_key_bass_", StringComparison.OrdinalIgnoreCase)) n = n.Substring("ghm_key_bass_".Length);
            if (n.EndsWith("_vk", StringComparison.OrdinalIgnoreCase)) n = n.Substring(0, n.Length - 3);
            n = n.Replace("_", " ");
            if (n.Length > 0) n = char.ToUpperInvariant(n[0]) + n.Substring(1);
            return n;
        }

        /// <summary>
        /// Only in drum mode (joyInstrument index 1) are pad buttons named by their drum meaning.
        /// Any other key, or any other mode, falls through to the generic form: "ghm_joy_drum_red"
        /// → "Drum red".
        /// </summary>
        private string FriendlyJoy(string name)
        {
            string n = name;
            if (n.StartsWith("ghm_joy_", StringComparison.OrdinalIgnoreCase)) n = n.Substring("ghm_joy_".Length);
            if (joyInstrument != null && joyInstrument.SelectedIndex == 1)
            {
                var byMeaning = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase){{"pad_a",T("Verde (A)","Green (A)")},{"pad_b",T("Rojo (B)","Red (B)")},{"pad_x",T("Azul (X)","Blue (X)")},{"pad_y",T("Amarillo (Y)","Yellow (Y)")},
                    {"pad_lb",T("Kick / Bombo (LB)","Kick (LB)")},{"pad_rb",T("Naranja (RB)","Orange (RB)")},{"pad_start","Start"},{"pad_back","Back"},{"pad_up",T("D-Pad Arriba","D-Pad Up")},{"pad_down",T("D-Pad Abajo","D-Pad Down")},{"pad_left",T("D-Pad Izquierda","D-Pad Left")},{"pad_right",T("D-Pad Derecha","D-Pad Right")}};
                string friendly; if (byMeaning.TryGetValue(n, out friendly)) return friendly;
            }
            n = n.Replace("_", " ");
            if (n.Length > 0) n = char.ToUpperInvariant(n[0]) + n.Substring(1);
            return n;
        }

        /// <summary>
        /// Loads at most once; after that the in-memory dictionaries stay authoritative, so
        /// rebuilds keep unsaved edits. Values that match the regex but overflow int, like
        /// 99999999999, become 0. Defaults fill only keys absent from the file and are appended
        /// after them. Finally, each guitar key without a bass twin gets one with the same code.
        /// The guitar keys are snapshotted with ToArray because the loop appends to
        /// keyBindingOrder.
        /// </summary>
        private void LoadKeyboardBindings()
        {
            if (keyBindingsLoaded) return;
            keyBindings.Clear(); keyBindingOrder.Clear();
            foreach (KeyValuePair<string,string> kv in cfg.Matching(@"^\s*(ghm_key_(?:guitar|drum|bass)_[A-Za-z0-9_]+_vk)\s*=\s*(-?\d+)\s*$").ToList())
            {
                int code; if (!int.TryParse(kv.Value, out code)) code = 0; keyBindings[kv.Key] = code; keyBindingOrder.Add(kv.Key);
            }
            foreach (var pair in DefaultKeyboardBindings) if (!keyBindings.ContainsKey(pair.Key)) { keyBindings.Add(pair.Key, pair.Value); keyBindingOrder.Add(pair.Key); }
            foreach (var guitar in keyBindingOrder.Where(k => k.StartsWith("ghm_key_guitar_", StringComparison.OrdinalIgnoreCase)).ToArray())
            {
                string bass = guitar.Replace("ghm_key_guitar_", "ghm_key_bass_");
                if (!keyBindings.ContainsKey(bass)) { keyBindings[bass] = keyBindings[guitar]; keyBindingOrder.Add(bass); }
            }
            keyBindingsLoaded = true;
        }

        /// <summary>
        /// A null combo or any index other than 1 or 2 falls back to the guitar prefix.
        /// </summary>
        private bool KeyboardKeyVisible(string key)
        {
            if (keyboardInstrument != null && keyboardInstrument.SelectedIndex == 1) return key.StartsWith("ghm_key_drum_", StringComparison.OrdinalIgnoreCase);
            string prefix = keyboardInstrument != null && keyboardInstrument.SelectedIndex == 2 ? "ghm_key_bass_" : "ghm_key_guitar_";
            return key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Disposing each old control also detaches it from keyPanel. Keys are sorted by priority,
        /// then by name case-insensitively. Each section covers a contiguous priority range, so a
        /// header is added once, when the section first changes.
        /// </summary>
        private void RebuildKeyboard()
        {
            LoadKeyboardBindings();
            foreach (Control ctl in keyPanel.Controls.Cast<Control>().ToArray()) ctl.Dispose();
            bool drums = keyboardInstrument != null && keyboardInstrument.SelectedIndex == 1;
            string family = drums ? T("Batería 5 lanes", "5-lane Drums") : T("Guitarra", "Guitar");
            if (keyboardInstrument != null && keyboardInstrument.SelectedIndex == 2) family = T("Bajo", "Bass");
            L(T("Mostrando solamente: ", "Showing only: ") + family, 0, 0, 360);
            var visible = keyBindingOrder.Where(k => KeyboardKeyVisible(k)).OrderBy(k => BindingPriority(k, drums)).ThenBy(k => k, StringComparer.OrdinalIgnoreCase).ToList();
            string currentSection = "";
            foreach (string key in visible)
            {
                string section = BindingSection(key, drums);
                if (!string.Equals(section, currentSection, StringComparison.Ordinal))
                {
                    keyPanel.Controls.Add(SectionHeader(section, 360));
                    currentSection = section;
                }
                // A key missing from keyBindings shows as code 0, which Keys renders as "None".
                int code = keyBindings.ContainsKey(key) ? keyBindings[key] : 0;
                Panel row = new Panel(); row.BackColor = Color.Transparent; row.Size = new Size(390, 34);
                Label nm = L(FriendlyKey(key), 0, 7, 205); row.Controls.Add(nm);
                DarkButton btn = new DarkButton(); btn.Tag = key; btn.Text = ((Keys)code).ToString(); btn.SetBounds(210, 2, 155, 29);
                // Clicking only prompts and takes focus; the actual capture happens in KeyDown.
                btn.Click += delegate(object sender, EventArgs e) { DarkButton b = (DarkButton)sender; b.Text = T("presioná una tecla...", "press a key..."); b.Focus(); };
                // Marking every key as an input key lets arrows and Tab reach KeyDown instead of
                // moving focus away from the button.
                btn.PreviewKeyDown += delegate(object sender, PreviewKeyDownEventArgs e) { e.IsInputKey = true; };
                // The key name travels in Tag, and the code is stored at once into keyBindings.
                // SuppressKeyPress stops the key also producing a KeyPress.
                btn.KeyDown += delegate(object sender, KeyEventArgs e) { DarkButton b = (DarkButton)sender; string name = (string)b.Tag; keyBindings[name] = e.KeyValue; b.Text = ((Keys)e.KeyValue).ToString(); e.Handled = true; e.SuppressKeyPress = true; };
                row.Controls.Add(btn);
                keyPanel.Controls.Add(row);
            }
            if (visible.Count == 0) { Label none = L(T("No encontré bindings para ", "No bindings found for ") + family + ".", 0, 0, 360); keyPanel.Controls.Add(none); }
        }

        /// <summary>
        /// Only quoted string values are picked up, so an unquoted ghm_joy_ line is ignored. Unlike
        /// the keyboard, no defaults are added.
        /// </summary>
        private void LoadJoystickBindings()
        {
            if (joyBindingsLoaded) return;
            joyBindings.Clear(); joyBindingOrder.Clear();
            foreach (KeyValuePair<string,string> kv in cfg.Matching(@"^\s*(ghm_joy_[A-Za-z0-9_]+)\s*=\s*""([^""]*)""\s*$").ToList()) { joyBindings[kv.Key] = kv.Value; joyBindingOrder.Add(kv.Key); }
            joyBindingsLoaded = true;
        }

        /// <summary>
        /// Reads only the boxes currently registered, that is, the keys visible since the last
        /// rebuild.
        /// </summary>
        private void CaptureVisibleJoystickEdits()
        {
            foreach (KeyValuePair<string,DarkTextBox> pair in joyBindingBoxes) joyBindings[pair.Key] = pair.Value.Text;
        }

        /// <summary>
        /// Normal mode shows only pad keys. Drum mode shows drum and pad keys and always hides
        /// guitar keys.
        /// </summary>
        private bool JoystickKeyVisible(string key)
        {
            if (joyInstrument == null || joyInstrument.SelectedIndex != 1) return key.StartsWith("ghm_joy_pad_", StringComparison.OrdinalIgnoreCase);
            if (key.StartsWith("ghm_joy_guitar_", StringComparison.OrdinalIgnoreCase)) return false;
            return key.StartsWith("ghm_joy_drum_", StringComparison.OrdinalIgnoreCase) || key.StartsWith("ghm_joy_pad_", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Keys without the pad prefix are lowercased whole, so they match no case below and land
        /// in the 900 group.
        /// </summary>
        private string JoyPadSuffix(string key)
        {
            if (key.StartsWith("ghm_joy_pad_", StringComparison.OrdinalIgnoreCase)) return key.Substring("ghm_joy_pad_".Length).ToLowerInvariant();
            return key.ToLowerInvariant();
        }

        /// <summary>
        /// The ranges match NormalJoystickSection. Face buttons are 10–40, shoulders and triggers
        /// 100–130, sticks 200–290, navigation 300–350, and anything else 900.
        /// </summary>
        private int NormalJoystickPriority(string key)
        {
            switch (JoyPadSuffix(key))
            {
                case "a": return 10; case "b": return 20; case "x": return 30; case "y": return 40;
                case "lb": return 100; case "rb": return 110; case "lt": return 120; case "rt": return 130;
                case "ls": return 200; case "rs": return 210; case "ls_up": return 220; case "ls_down": return 230; case "ls_left": return 240; case "ls_right": return 250;
                case "rs_up": return 260; case "rs_down": return 270; case "rs_left": return 280; case "rs_right": return 290;
                case "start": return 300; case "back": return 310; case "up": case "dpad_up": return 320; case "down": case "dpad_down": return 330; case "left": case "dpad_left": return 340; case "right": case "dpad_right": return 350;
                default: return 900;
            }
        }

        private string NormalJoystickSection(string key)
        {
            int p = NormalJoystickPriority(key);
            if (p < 100) return T("BOTONES PRINCIPALES", "FACE BUTTONS");
            if (p < 200) return T("HOMBROS / GATILLOS", "SHOULDERS / TRIGGERS");
            if (p < 300) return "STICKS";
            if (p < 900) return T("NAVEGACIÓN", "NAVIGATION");
            return T("OTROS", "OTHER");
        }

        /// <summary>
        /// An unknown suffix gets the generic form: "ghm_joy_pad_guide" → "Guide".
        /// </summary>
        private string FriendlyNormalJoystick(string key)
        {
            string suffix = JoyPadSuffix(key);
            var names = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase) {
                {"a","A"},{"b","B"},{"x","X"},{"y","Y"},{"lb","LB"},{"rb","RB"},{"lt","LT"},{"rt","RT"},{"ls",T("LS / Click stick izquierdo","LS / Left stick click")},{"rs",T("RS / Click stick derecho","RS / Right stick click")},
                {"ls_up",T("Stick izquierdo Arriba","Left stick Up")},{"ls_down",T("Stick izquierdo Abajo","Left stick Down")},{"ls_left",T("Stick izquierdo Izquierda","Left stick Left")},{"ls_right",T("Stick izquierdo Derecha","Left stick Right")},
                {"rs_up",T("Stick derecho Arriba","Right stick Up")},{"rs_down",T("Stick derecho Abajo","Right stick Down")},{"rs_left",T("Stick derecho Izquierda","Right stick Left")},{"rs_right",T("Stick derecho Derecha","Right stick Right")},
                {"start","Start"},{"back","Back"},{"up",T("D-Pad Arriba","D-Pad Up")},{"down",T("D-Pad Abajo","D-Pad Down")},{"left",T("D-Pad Izquierda","D-Pad Left")},{"right",T("D-Pad Derecha","D-Pad Right")},
                {"dpad_up",T("D-Pad Arriba","D-Pad Up")},{"dpad_down",T("D-Pad Abajo","D-Pad Down")},{"dpad_left",T("D-Pad Izquierda","D-Pad Left")},{"dpad_right",T("D-Pad Derecha","D-Pad Right")}
            };
            string value; if (names.TryGetValue(suffix, out value)) return value;
            string n = suffix.Replace("_", " "); if (n.Length > 0) n = char.ToUpperInvariant(n[0]) + n.Substring(1); return n;
        }

        /// <summary>
        /// Edits are captured before the old boxes are disposed and the box map cleared. Otherwise,
        /// switching instrument would discard text typed in the previous view.
        /// </summary>
        private void RebuildJoystick()
        {
            LoadJoystickBindings();
            CaptureVisibleJoystickEdits();
            foreach (Control ctl in joyPanel.Controls.Cast<Control>().ToArray()) ctl.Dispose();
            joyBindingBoxes.Clear();
            bool drums = joyInstrument != null && joyInstrument.SelectedIndex == 1;
            L(drums ? T("Mapa visible: Batería 5 lanes", "Visible map: 5-lane Drums") : T("Mapa visible: Joystick normal", "Visible map: Normal controller"), 0, 0, 390);
            var visible = joyBindingOrder.Where(k => JoystickKeyVisible(k)).ToList();
            // Drum mode reuses the keyboard priority with drums set, so pads fall into colors,
            // pedal and navigation.
            if (drums) visible = visible.OrderBy(k => BindingPriority(k, true)).ThenBy(k => k, StringComparer.OrdinalIgnoreCase).ToList();
            if (!drums) visible = visible.OrderBy(k => NormalJoystickPriority(k)).ThenBy(k => k, StringComparer.OrdinalIgnoreCase).ToList();
            string currentSection = "";
            foreach (string key in visible)
            {
                string section = drums ? BindingSection(key, true) : NormalJoystickSection(key);
                if (!string.Equals(section, currentSection, StringComparison.Ordinal)) { joyPanel.Controls.Add(SectionHeader(section, 390)); currentSection = section; }
                string val = joyBindings.ContainsKey(key) ? joyBindings[key] : "";
                Panel row = new Panel(); row.BackColor = Color.Transparent; row.Size = new Size(410, 34);
                Label nm = L(drums ? FriendlyJoy(key) : FriendlyNormalJoystick(key), 0, 7, 185); row.Controls.Add(nm);
                DarkTextBox tb = new DarkTextBox(); tb.Text = val; tb.SetBounds(190, 3, 190, 25); row.Controls.Add(tb);
                // Registering the box is what lets CaptureVisibleJoystickEdits, and so SaveAll,
                // read its text later.
                joyBindingBoxes[key] = tb;
                joyPanel.Controls.Add(row);
            }
            if (visible.Count == 0) { Label none = L(drums ? T("No encontré mappings de batería.", "No drum mappings found.") : T("No encontré ghm_joy_pad_* para joystick normal.", "No ghm_joy_pad_* mappings found for the normal controller."), 0, 0, 380); joyPanel.Controls.Add(none); }
        }

        private void BrowseFolder(DarkTextBox box)
        {
            // Preselects the current folder if it exists. Choosing a new game data root calls
            // MetallicaDebugMenu.Install right away, without waiting for a save.
            using (FolderBrowserDialog dialog = new FolderBrowserDialog { Description = T("Elegí la carpeta", "Choose a folder"), ShowNewFolderButton = true })
            { if (Directory.Exists(box.Text)) dialog.SelectedPath = box.Text; if (dialog.ShowDialog(this) == DialogResult.OK) { box.Text = PathText.Normalize(dialog.SelectedPath); if (box == folderBoxes["game_data_root"]) MetallicaDebugMenu.Install(box.Text); } }
        }

        /// <summary>
        /// A configured user_data_root wins. Otherwise Documents\Guitar Hero - Metallica is used,
        /// or root\Documents when the Documents folder path comes back empty.
        /// </summary>
        private string UserRoot()
        {
            string configured = PathText.Normalize(cfg.Get("user_data_root", ""));
            if (!string.IsNullOrWhiteSpace(configured)) return configured;
            string docs = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            return string.IsNullOrWhiteSpace(docs) ? Path.Combine(root, "Documents") : Path.Combine(docs, "Guitar Hero - Metallica");
        }

        private string ContentRoot()
        {
            return Path.Combine(UserRoot(), "Content", "0000000000000000");
        }

        /// <summary>
        /// Searches root\logs at top level only and the user root recursively. An enumeration error
        /// skips just that location. Returns the newest file by LastWriteTime, or null when none
        /// exist.
        /// </summary>
        private string LatestLog()
        {
            List<FileInfo> files = new List<FileInfo>();
            string rootLogs = Path.Combine(root, "logs");
            if (Directory.Exists(rootLogs))
            {
                try { files.AddRange(new DirectoryInfo(rootLogs).GetFiles("guitar_hero_warriors_of_rock_*.log", SearchOption.TopDirectoryOnly)); } catch {}
            }
            string user = UserRoot();
            if (Directory.Exists(user))
            {
                try { files.AddRange(new DirectoryInfo(user).GetFiles("guitar_hero_warriors_of_rock_*.log", SearchOption.AllDirectories)); } catch {}
            }
            return files.OrderByDescending(x => x.LastWriteTime).FirstOrDefault()?.FullName;
        }

        private string RexGlueTestFolder()
        {
            return Path.Combine(UserRoot(), "_Launcher_Logs", "RexGlueTests");
        }

        /// <summary>
        /// The folder is created first so Explorer opens an existing path, and it is quoted to
        /// survive spaces. Any failure is shown in an error box.
        /// </summary>
        private void OpenRexGlueTestFolder()
        {
            try
            {
                string folder = RexGlueTestFolder();
                Directory.CreateDirectory(folder);
                Process.Start(new ProcessStartInfo { FileName = "explorer.exe", Arguments = "\"" + folder + "\"", UseShellExecute = true });
            }
            catch (Exception ex) { WorBox.Show(this, ex.Message, "GH Metallica Launcher", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        /// <summary>
        /// Writes "key = value", with "&lt;unset&gt;" passed to cfg.Get as the fallback.
        /// </summary>
        private void AppendTestCvar(StringBuilder b, string key)
        {
            b.AppendLine(key + " = " + cfg.Get(key, "<unset>"));
        }
    }
}
