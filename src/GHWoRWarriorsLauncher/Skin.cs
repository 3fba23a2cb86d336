/*
 * Restyles an existing WinForms launcher form with game textures and colours, and adds the
 * validation, shader-pack and launch logic that surrounds it. Attach reads the form's private
 * fields by reflection, recolours a theme type, hides and rearranges controls, and adds renderer
 * and internal-scale panels. The static dictionaries hold state shared between calls: per-form
 * roots, cached textures, styled combos and the live scale selector. BeforeSave, CanLaunch and
 * StartGame reread the install root's TOML and shader packs and stop when they find an error,
 * while BuildShaderPacks merges shader caches and runs the bake tools. BeforeSave, CanLaunch and
 * StartGame read the on-screen scale only after Attach has registered the selector for that root;
 * otherwise they use the scale saved in the TOML.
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
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using GHWoRWorSkin;

namespace GHWoRWarriorsLauncher
{
    public static class Skin
    {
        /// <summary>
        /// Gold, Ink and Paper make up the palette used by every painter here: Ink fills
        /// backgrounds, Paper is normal text and Gold marks accents and focus.
        /// </summary>
        static readonly Color Gold = Color.FromArgb(231, 199, 131);
        static readonly Color Ink = Color.FromArgb(20, 15, 12);
        static readonly Color Paper = Color.FromArgb(245, 233, 207);
        /// <summary>
        /// Maps each attached form to its install root. A form found here is treated as already
        /// skinned, so Attach does not run its setup twice.
        /// </summary>
        static readonly Dictionary<Form, string> Roots = new Dictionary<Form, string>();
        /// <summary>
        /// Texture cache keyed by resource name. The images are shared and never released, so
        /// callers must not dispose what Texture returns.
        /// </summary>
        static readonly Dictionary<string, Image> Images = new Dictionary<string, Image>();
        /// <summary>
        /// Holds the caption each section panel had before Caption blanked it, so the text survives
        /// after the control's own caption is emptied.
        /// </summary>
        internal static readonly Dictionary<Control, string> SectionCaptions = new Dictionary<Control, string>();
        /// <summary>
        /// The scale selector for each install root. Keys ignore case, so two spellings of the same
        /// root path share one entry. SelectedScale reads the live choice from here.
        /// </summary>
        static readonly Dictionary<string, ComboBox> InternalScaleControls = new Dictionary<string, ComboBox>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Marks a combo as styled and keeps its arrow panel; StyleCombo checks this first, so
        /// repeated Style passes never add a second arrow.
        /// </summary>
        static readonly Dictionary<ComboBox, Control> ComboArrows = new Dictionary<ComboBox, Control>();

        /// <summary>
        /// Subclasses a combo's native window so Windows paints its closed face with the input-box
        /// texture instead of the system look. It follows the combo's handle as the handle is
        /// created and destroyed.
        /// </summary>
        sealed class ComboFace : NativeWindow
        {
            const int WM_PAINT = 0x000F;
            const int WM_ERASEBKGND = 0x0014;
            readonly ComboBox combo;

            public ComboFace(ComboBox combo)
            {
                this.combo = combo;
                // A combo whose handle already exists is hooked at once; the HandleCreated handler
                // covers later or re-created handles.
                if (combo.IsHandleCreated) AssignHandle(combo.Handle);
                combo.HandleCreated += delegate { AssignHandle(combo.Handle); };
                combo.HandleDestroyed += delegate { ReleaseHandle(); };
            }

            /// <summary>
            /// Swallows background erasing and replaces only plain paint messages; every other
            /// message goes to the default window procedure.
            /// </summary>
            protected override void WndProc(ref Message m)
            {
                // Returning 1 reports the background as erased, so the system never clears it
                // before the textured face is drawn, which would cause flicker.
                if (m.Msg == WM_ERASEBKGND)
                {
                    m.Result = new IntPtr(1);
                    return;
                }
                // A WM_PAINT that carries a device context in WParam is left to default handling;
                // only the ordinary form is painted here.
                if (m.Msg != WM_PAINT || m.WParam != IntPtr.Zero)
                {
                    base.WndProc(ref m);
                    return;
                }

                // BeginPaint has to be paired with EndPaint even when nothing is drawn, which is
                // why EndPaint sits outside the size check.
                PAINTSTRUCT paint;
                IntPtr target = BeginPaint(m.HWnd, out paint);
                Rectangle area = combo.ClientRectangle;
                if (area.Width > 0 && area.Height > 0)
                {
                    // The face is composed in an off-screen bitmap and copied to the screen in one
                    // step, so the texture and text never appear half drawn.
                    using (Bitmap buffer = new Bitmap(area.Width, area.Height))
                    using (Graphics graphics = Graphics.FromImage(buffer))
                    using (Graphics screen = Graphics.FromHdc(target))
                    {
                        graphics.DrawImage(Texture("inputbox"), area);
                        // Shows the selected item; when nothing is selected (index -1) it falls
                        // back to the combo's Text.
                        string text = combo.SelectedIndex < 0 ? combo.Text : Convert.ToString(combo.Items[combo.SelectedIndex]);
                        // Text is inset 9 px horizontally and 2 px vertically. The next line then
                        // keeps another 20 px at the right end free of text, where the arrow panel
                        // sits.
                        Rectangle textBounds = Rectangle.Inflate(area, -9, -2);
                        textBounds.Width = Math.Max(0, textBounds.Width - 20);
                        TextRenderer.DrawText(graphics, text, combo.Font, textBounds, Paper,
                            TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                        screen.DrawImageUnscaled(buffer, 0, 0);
                    }
                }
                EndPaint(m.HWnd, ref paint);
                m.Result = IntPtr.Zero;
            }

            /// <summary>
            /// Sequential layout that matches the Win32 PAINTSTRUCT, including its 32 reserved
            /// bytes, so BeginPaint can fill it directly.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            struct PAINTSTRUCT
            {
                public IntPtr hdc;
                public int erase;
                public int left, top, right, bottom;
                public int restore, update;
                [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
                public byte[] reserved;
            }

            [DllImport("user32.dll")]
            static extern IntPtr BeginPaint(IntPtr window, out PAINTSTRUCT paint);
            [DllImport("user32.dll")]
            static extern bool EndPaint(IntPtr window, ref PAINTSTRUCT paint);
        }

        /// <summary>
        /// Reads an instance field of any visibility by exact name. A missing field throws with the
        /// name in the message, so every caller depends on the launcher form keeping these field
        /// names.
        /// </summary>
        static object Field(object o, string name)
        {
            FieldInfo field = o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
            if (field == null) throw new InvalidOperationException("Campo del launcher no encontrado: " + name);
            return field.GetValue(o);
        }

        /// <summary>
        /// The cast throws if the named field does not hold a Control.
        /// </summary>
        static Control ControlField(Form f, string name) { return (Control)Field(f, name); }

        /// <summary>
        /// Loads a PNG embedded as "Wor.&lt;name&gt;.png" on first use and afterwards returns the
        /// cached copy. A missing resource throws FileNotFoundException.
        /// </summary>
        public static Image Texture(string name)
        {
            Image cached;
            if (Images.TryGetValue(name, out cached)) return cached;

            using (Stream s = typeof(Skin).Assembly.GetManifestResourceStream("Wor." + name + ".png"))
            {
                if (s == null) throw new FileNotFoundException("Textura original ausente: " + name);
                using (Image source = Image.FromStream(s))
                {
                    // Copying into a new Bitmap breaks the image's tie to the resource stream, so
                    // the stream can be closed while the cached image stays usable.
                    cached = new Bitmap(source);
                }
            }
            Images.Add(name, cached);
            return cached;
        }

        /// <summary>
        /// Its only role in this code is as Init's marker: once it is set, Init returns at once.
        /// </summary>
        static BitmapFont gameFont;

        /// <summary>
        /// Preloads the common textures so that missing resources fail on first use rather than
        /// partway through painting.
        /// </summary>
        static void Init()
        {
            if (gameFont != null) return;
            Texture("window_panel");
            Texture("button_normal");
            Texture("button_selected");
            Texture("logo");
            gameFont = new BitmapFont();
        }

        /// <summary>
        /// Draws an image stretched as a 3×3 grid: corners keep their size, edges stretch along one
        /// axis and the centre stretches both ways.
        /// </summary>
        public static void NineSlice(Graphics g, Image image, Rectangle dest, int border)
        {
            // The destination border shrinks to half the smaller side. For example, border 20 on a
            // 30×100 target gives b = min(20, 15) = 15, and the middle column becomes 0 px wide.
            int b = Math.Min(border, Math.Min(dest.Width, dest.Height) / 2);
            // Source slices always use the full border, so on a small target the 20 px source
            // corner is squeezed into 15 px.
            int[] sx = { 0, border, image.Width - border, image.Width };
            int[] sy = { 0, border, image.Height - border, image.Height };
            int[] dx = { dest.Left, dest.Left + b, dest.Right - b, dest.Right };
            int[] dy = { dest.Top, dest.Top + b, dest.Bottom - b, dest.Bottom };

            for (int row = 0; row < 3; row++)
                for (int col = 0; col < 3; col++)
                {
                    Rectangle outRect = Rectangle.FromLTRB(dx[col], dy[row], dx[col + 1], dy[row + 1]);
                    // Empty cells, such as the zero-width middle column above, are skipped because
                    // drawing them adds nothing.
                    if (outRect.Width <= 0 || outRect.Height <= 0) continue;
                    g.DrawImage(image, outRect, Rectangle.FromLTRB(sx[col], sy[row], sx[col + 1], sy[row + 1]), GraphicsUnit.Pixel);
                }
        }

        public static void Title(Graphics g, string text, Rectangle area, float height, Color color, bool centered)
        {
            Polish.Text(g, text, area, height, color, centered);
        }

        /// <summary>
        /// Paints a button from its live state. The state is read from the current mouse position
        /// and buttons at paint time, not tracked through events.
        /// </summary>
        public static void PaintButton(Control control, PaintEventArgs e)
        {
            Init();
            // Hot means the cursor is inside the control right now; a disabled control is never
            // hot.
            bool hot = control.Enabled && control.ClientRectangle.Contains(control.PointToClient(Control.MousePosition));
            bool pressed = hot && (Control.MouseButtons & MouseButtons.Left) != 0;
            // Priority runs disabled, then pressed, then hot or focused, then normal. A focused
            // button therefore looks selected even when the mouse is elsewhere.
            string state = !control.Enabled ? "button_disabled" : pressed ? "button_pressed" : (hot || control.Focused ? "button_selected" : "button_normal");
            e.Graphics.DrawImage(Texture(state), control.ClientRectangle);
            // The label area comes from the Polish insets passed to Rectangle.Inflate, so negative
            // values shrink it inside the texture's rim.
            Title(e.Graphics, control.Text, Rectangle.Inflate(control.ClientRectangle, Polish.ButtonInsetX(control), Polish.ButtonInsetY(control)),
                Polish.ButtonText(control), control.Enabled ? Paper : Color.Gray, true);
            // The focus rectangle sits 8 px in from the sides and 6 px in from the top and bottom,
            // drawn in Gold on Ink.
            if (control.Focused)
                ControlPaint.DrawFocusRectangle(e.Graphics, Rectangle.Inflate(control.ClientRectangle, -8, -6), Gold, Ink);
        }

        public static void PaintSection(Control control, PaintEventArgs e)
        {
            Polish.PaintSection(control, e);
        }

        /// <summary>
        /// Like NineSlice, but the source and destination borders are sized separately and the
        /// centre cell is never drawn, leaving only a frame and whatever lies underneath.
        /// </summary>
        static void Frame(Graphics g, Image image, Rectangle dest, int sourceBorder, int destBorder)
        {
            // As in NineSlice, the destination border is capped at half the smaller side of the
            // target.
            int b = Math.Min(destBorder, Math.Min(dest.Width, dest.Height) / 2);
            int[] sx = { 0, sourceBorder, image.Width - sourceBorder, image.Width };
            int[] sy = { 0, sourceBorder, image.Height - sourceBorder, image.Height };
            int[] dx = { dest.Left, dest.Left + b, dest.Right - b, dest.Right };
            int[] dy = { dest.Top, dest.Top + b, dest.Bottom - b, dest.Bottom };

            for (int row = 0; row < 3; row++)
                for (int col = 0; col < 3; col++)
                {
                    // Skipping the middle cell leaves the interior uncovered.
                    if (col == 1 && row == 1) continue;
                    Rectangle outRect = Rectangle.FromLTRB(dx[col], dy[row], dx[col + 1], dy[row + 1]);
                    if (outRect.Width <= 0 || outRect.Height <= 0) continue;
                    g.DrawImage(image, outRect, Rectangle.FromLTRB(sx[col], sy[row], sx[col + 1], sy[row + 1]), GraphicsUnit.Pixel);
                }
        }

        /// <summary>
        /// Gives a combo owner-drawn items, a textured arrow panel laid over its right end and, on
        /// Windows, a native face painter. The combo must already have a parent, because the arrow
        /// is added to that parent.
        /// </summary>
        static void StyleCombo(ComboBox combo)
        {
            // A combo already in ComboArrows is left untouched, so calling this again costs
            // nothing.
            if (ComboArrows.ContainsKey(combo)) return;
            combo.BackColor = Ink;
            combo.ForeColor = Paper;
            combo.FlatStyle = FlatStyle.Flat;
            // OwnerDrawFixed routes every item, in the list and on the closed face, through the
            // DrawItem handler below.
            combo.DrawMode = DrawMode.OwnerDrawFixed;
            combo.DrawItem += delegate(object sender, DrawItemEventArgs e)
            {
                ComboBox box = (ComboBox)sender;
                e.Graphics.DrawImage(Texture("inputbox"), e.Bounds);
                string text = e.Index < 0 ? box.Text : Convert.ToString(box.Items[e.Index]);
                TextRenderer.DrawText(e.Graphics, text, box.Font, Rectangle.Inflate(e.Bounds, -9, -2), Paper,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
            };

            // The arrow is a separate sibling panel, not part of the combo, so it has to be
            // positioned and raised over the combo by hand.
            var arrow = new Panel();
            arrow.BackColor = Ink;
            arrow.Cursor = Cursors.Hand;
            arrow.Paint += delegate(object sender, PaintEventArgs e)
            {
                Rectangle r = arrow.ClientRectangle;
                // Copies a 56×52 pixel region starting at x = 170 of the input-box texture,
                // stretched over the whole panel.
                e.Graphics.DrawImage(Texture("inputbox"), new Rectangle(0, 0, r.Width, r.Height), new Rectangle(170, 0, 56, 52), GraphicsUnit.Pixel);
                // Draws a downward triangle 12 px wide, centred and nudged up 2 px: the top edge
                // is at mid-height minus 2 and the tip at mid-height plus 5.
                Point[] triangle = { new Point(r.Width / 2 - 6, r.Height / 2 - 2), new Point(r.Width / 2 + 6, r.Height / 2 - 2), new Point(r.Width / 2, r.Height / 2 + 5) };
                using (Brush b = new SolidBrush(Gold))
                    e.Graphics.FillPolygon(b, triangle);
            };
            // The click focuses the combo and toggles the drop-down, so the arrow behaves like the
            // combo's own button.
            arrow.Click += delegate { combo.Focus(); combo.DroppedDown = !combo.DroppedDown; };
            // Throws if the combo has no parent yet; Attach adds the scale combo to its panel
            // before calling this.
            combo.Parent.Controls.Add(arrow);
            arrow.BringToFront();
            // The layout re-runs on every move or resize of the combo, so the arrow stays on its
            // right edge.
            Action layout = delegate
            {
                // Width follows the combo height, clamped to 20–29 px. A 27 px combo gets 27, a 35
                // px combo gets 29 and a 15 px combo gets 20.
                int width = Math.Min(29, Math.Max(20, combo.Height));
                arrow.SetBounds(combo.Right - width, combo.Top, width, combo.Height);
            };
            layout();
            combo.LocationChanged += delegate { layout(); };
            combo.SizeChanged += delegate { layout(); };
            // This instance stays reachable through the HandleCreated and HandleDestroyed handlers
            // it attached to the combo, so it needs no stored reference. It paints through
            // user32's BeginPaint, which only Windows has; elsewhere (Mono) DrawItem above paints
            // the face.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT) new ComboFace(combo);
            // Registered last, after the arrow is fully set up.
            ComboArrows[combo] = arrow;
        }

        /// <summary>
        /// Hides a stock checkbox and puts a GameCheck at the same bounds and anchor, with the same
        /// text, handing it the hidden original.
        /// </summary>
        static void ReplaceCheck(Control parent, CheckBox source)
        {
            Rectangle bounds = source.Bounds;
            string text = source.Text;
            // The original stays in the control tree, only invisible.
            source.Visible = false;
            GameCheck check = new GameCheck(source, text);
            check.SetBounds(bounds.X, bounds.Y, bounds.Width, bounds.Height);
            check.Anchor = source.Anchor;
            parent.Controls.Add(check);
            check.BringToFront();
        }

        /// <summary>
        /// Places a textured panel behind an input so it looks like a framed field. The input must
        /// already have a parent.
        /// </summary>
        static void InputFrame(Control source)
        {
            Control parent = source.Parent;
            Rectangle bounds = source.Bounds;
            Panel frame = new Panel();
            // The frame reaches 4 px past each side and 3 px above and below the input. A 100×20
            // box at (10, 10) gets a 108×26 frame at (6, 7).
            frame.SetBounds(bounds.X - 4, bounds.Y - 3, bounds.Width + 8, bounds.Height + 6);
            frame.BackColor = Ink;
            frame.Paint += delegate(object sender, PaintEventArgs e)
            {
                e.Graphics.DrawImage(Texture("inputbox"), frame.ClientRectangle);
            };
            parent.Controls.Add(frame);
            // Sending the frame to the back and the input to the front keeps the input on top
            // where the two overlap.
            frame.SendToBack();
            source.BringToFront();
            source.BackColor = Ink;
            TextBox text = source as TextBox;
            // The TextBox loses its own border so the frame texture serves as the visible border.
            if (text != null) text.BorderStyle = BorderStyle.None;
        }

        /// <summary>
        /// Owner-draw handler for tabs. The selected tab uses the selected button texture with
        /// Paper text; the others use the normal texture with Gold text.
        /// </summary>
        public static void PaintTab(Control control, DrawItemEventArgs e)
        {
            Init();
            TabControl tabs = (TabControl)control;
            // Draw events can arrive with an index outside the page list; these are ignored.
            if (e.Index < 0 || e.Index >= tabs.TabPages.Count) return;
            bool selected = e.Index == tabs.SelectedIndex;
            e.Graphics.DrawImage(Texture(selected ? "button_selected" : "button_normal"), e.Bounds);
            // Titles are drawn 12 high, inset 6 px horizontally and 4 px vertically inside the tab
            // bounds.
            Title(e.Graphics, tabs.TabPages[e.Index].Text, Rectangle.Inflate(e.Bounds, -6, -4), 12, selected ? Paper : Gold, true);
        }

        /// <summary>
        /// Recursively recolours labels, text boxes, combos and buttons to the palette. It is safe
        /// to call repeatedly, because only the combo step adds controls and that step is guarded.
        /// </summary>
        static void Style(Control control)
        {
            // A label can be both a Label and not any of the later types, so each check is
            // independent rather than an else chain.
            if (control is Label)
            {
                control.ForeColor = Paper;
                control.BackColor = Color.Transparent;
            }
            if (control is TextBox) { control.BackColor = Ink; control.ForeColor = Paper; }
            if (control is ComboBox) StyleCombo((ComboBox)control);
            if (control is Button)
            {
                Button b = (Button)control;
                b.FlatStyle = FlatStyle.Flat;
                b.FlatAppearance.BorderSize = 0;
                b.BackColor = Ink;
                b.ForeColor = Paper;
                b.Cursor = Cursors.Hand;
            }
            // The child list is copied first because StyleCombo adds an arrow panel to the parent,
            // which would change the collection during the loop.
            foreach (Control child in control.Controls.Cast<Control>().ToArray()) Style(child);
        }

        /// <summary>
        /// Stores the caption in SectionCaptions and blanks the control's own caption. It uses a
        /// Caption property if the type has one, otherwise Text.
        /// </summary>
        static void Caption(Control panel, string caption)
        {
            SectionCaptions[panel] = caption;
            // The property is found by name through reflection, because the panel type's members
            // are not visible from here.
            PropertyInfo captionProperty = panel.GetType().GetProperty("Caption");
            if (captionProperty != null) captionProperty.SetValue(panel, string.Empty, null);
            else panel.Text = string.Empty;
        }

        /// <summary>
        /// Lazy depth-first walk: each control is yielded before its children, down to any depth.
        /// </summary>
        static IEnumerable<Control> Descendants(Control root)
        {
            foreach (Control c in root.Controls)
            {
                yield return c;
                foreach (Control child in Descendants(c)) yield return child;
            }
        }

        /// <summary>
        /// Creates a fixed-size, transparent Paper label at the given bounds and adds it to the
        /// parent. AutoSize is off so text longer than the bounds is clipped rather than resizing
        /// the label.
        /// </summary>
        static Label LabelAt(Control parent, string text, int x, int y, int w, int h)
        {
            Label l = new Label();
            l.Text = text;
            l.BackColor = Color.Transparent;
            l.ForeColor = Paper;
            l.Font = new Font("Segoe UI", 9.5F);
            l.AutoSize = false;
            l.SetBounds(x, y, w, h);
            parent.Controls.Add(l);
            return l;
        }

        /// <summary>
        /// Moves a control under a new parent and pins it top-left at fixed bounds.
        /// </summary>
        static void Place(Control control, Control parent, int x, int y, int w, int h)
        {
            control.Parent = parent;
            control.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            control.SetBounds(x, y, w, h);
        }

        /// <summary>
        /// Appends one line to GHM_Launcher.log in the install root with an invariant "yyyy-MM-dd
        /// HH:mm:ss" timestamp, as UTF-8 without a byte-order mark. I/O errors are not caught here.
        /// </summary>
        static void Log(string root, string text)
        {
            File.AppendAllText(Path.Combine(root, "GHM_Launcher.log"),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " " + text + Environment.NewLine,
                new UTF8Encoding(false));
        }

        /// <summary>
        /// Reads the base pack, which ValidateRoot requires to be 1x.
        /// </summary>
        static uint[] PackInfo(string root) { return PackInfo(root, "ghmvk_shaders.pack"); }
        /// <summary>
        /// Reads a pack's 24-byte header from root\shaders and returns { scale, shaders, variants,
        /// fonts }. Index 0 is the scale used for validation.
        /// </summary>
        static uint[] PackInfo(string root, string fileName)
        {
            using (BinaryReader reader = new BinaryReader(File.OpenRead(Path.Combine(root, "shaders", fileName))))
            {
                // The header is six little-endian uint32 values: magic, version, then the four
                // counts returned below.
                uint magic = reader.ReadUInt32(), version = reader.ReadUInt32();
                if (magic != 0x4B563547u || version != 1) throw new InvalidDataException("Paquete Vulkan incompatible.");
                uint scale = reader.ReadUInt32(), shaders = reader.ReadUInt32(), variants = reader.ReadUInt32(), fonts = reader.ReadUInt32();
                // The file must be at least 24 + 80 per shader + 24 per variant bytes long. 100
                // shaders and 300 variants need 24 + 8000 + 7200 = 15224 bytes. Unsigned 64-bit
                // arithmetic keeps large counts from overflowing.
                if (scale == 0 || shaders == 0 || variants == 0 || reader.BaseStream.Length < (long)(24ul + shaders * 80ul + variants * 24ul))
                    throw new InvalidDataException("Paquete Vulkan incompleto.");
                // Only the header is read. The shader and variant records themselves are checked
                // only by length.
                return new uint[] { scale, shaders, variants, fonts };
            }
        }

        /// <summary>
        /// Scale 1 (or less) maps to ghmvk_shaders.pack; scale 2 maps to ghmvk_shaders_2x.pack.
        /// </summary>
        static string ScaleFile(int scale) { return scale < 2 ? "ghmvk_shaders.pack" : "ghmvk_shaders_" + scale + "x.pack"; }

        /// <summary>
        /// Reads draw_resolution_scale_x from the TOML. Only 1 or 2 is accepted; a missing file, a
        /// missing key or any other number gives 1.
        /// </summary>
        static int SavedScale(string root)
        {
            string toml = Path.Combine(root, "ghm-launcher.toml");
            if (File.Exists(toml))
            {
                // The (?m) anchor requires the key at the start of a line after optional spaces,
                // and only the first such line counts.
                Match m = Regex.Match(File.ReadAllText(toml), @"(?m)^\s*draw_resolution_scale_x\s*=\s*(\d+)");
                int scale;
                if (m.Success && int.TryParse(m.Groups[1].Value, out scale) && (scale == 1 || scale == 2)) return scale;
            }
            return 1;
        }

        static int SelectedScale(string root)
        {
            ComboBox selector;
            // The on-screen choice wins when Attach has registered a selector for this root. "2x"
            // becomes '2' − '0' = 2.
            if (InternalScaleControls.TryGetValue(root, out selector) && selector.SelectedItem != null)
                return selector.SelectedItem.ToString()[0] - '0';
            return SavedScale(root);
        }

        /// <summary>
        /// Writes vulkan_internal_scale into the launcher's ini and keeps every other line as it
        /// is. The file is created if it is missing.
        /// </summary>
        static void SaveScale(string root, int scale)
        {
            string ini = Path.Combine(root, "GH Metallica Launcher.ini");
            List<string> lines = File.Exists(ini) ? File.ReadAllLines(ini).ToList() : new List<string>();
            // The key match ignores case and spaces around the name. Only the first matching line
            // is replaced; with no match the setting is appended.
            int index = lines.FindIndex(delegate(string line)
            {
                string[] parts = line.Split(new char[] { '=' }, 2);
                return parts.Length == 2 && parts[0].Trim().Equals("vulkan_internal_scale", StringComparison.OrdinalIgnoreCase);
            });
            string value = "vulkan_internal_scale=" + scale.ToString(CultureInfo.InvariantCulture);
            if (index >= 0) lines[index] = value; else lines.Add(value);
            // The whole file is rewritten as UTF-8 without a byte-order mark.
            File.WriteAllLines(ini, lines, new UTF8Encoding(false));
        }

        /// <summary>
        /// Returns null when the scale can be used and an error message otherwise. A missing pack
        /// for the scale counts as usable, so only an existing pack is checked.
        /// </summary>
        static string ValidateScalePack(string root, int scale)
        {
            // With no pack file, null is returned, and StartGame still launches at that scale.
            if (!File.Exists(Path.Combine(root, "shaders", ScaleFile(scale)))) return null;
            try
            {
                // The pack's own header must state the requested scale, so a 1x pack renamed to
                // _2x is rejected.
                if (PackInfo(root, ScaleFile(scale))[0] != scale)
                    return "El paquete no corresponde a la escala " + scale + "x.";
            }
            catch (Exception ex) { return ex.Message; }
            return null;
        }

        /// <summary>
        /// Finds the player's shareable shader cache folder from the TOML: cache_root if set, else
        /// user_data_root\cache, else Documents\Guitar Hero - Metallica\cache. Throws if the TOML
        /// is missing.
        /// </summary>
        static string PlayerShaderCache(string root)
        {
            // Only quoted string values are read; a key with an unquoted value counts as absent.
            string toml = File.ReadAllText(Path.Combine(root, "ghm-launcher.toml"));
            Func<string, string> read = delegate(string name)
            {
                // The key name is placed into the pattern unescaped; both callers pass plain names
                // without regex characters.
                Match m = Regex.Match(toml, @"(?m)^\s*" + name + @"\s*=\s*""([^""]*)""");
                // Doubled backslashes collapse to one, so "C:\\Games" in the TOML becomes
                // C:\Games.
                return m.Success ? m.Groups[1].Value.Replace(@"\\", @"\") : "";
            };
            string cache = read("cache_root");
            if (cache.Length == 0)
            {
                string user = read("user_data_root");
                // Both keys absent or empty falls back to the Documents folder.
                if (user.Length == 0) user = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "Guitar Hero - Metallica");
                cache = Path.Combine(user, "cache");
            }
            // A relative cache path is resolved against the install root: "cache" becomes
            // root\cache\shaders\shareable.
            if (!Path.IsPathRooted(cache)) cache = Path.Combine(root, cache);
            return Path.Combine(cache, "shaders", "shareable");
        }

        /// <summary>
        /// Merges cache files into one byte array. The first usable file supplies the header; later
        /// files count only if their header matches. Records are deduplicated by their first 8
        /// bytes, and the first copy wins. Returns null if no file qualified.
        /// </summary>
        static byte[] JoinCaches(IEnumerable<string> files, int header, bool shaders)
        {
            List<byte> joined = null;
            // The 64-bit key at the start of each record decides duplicates across all files.
            HashSet<ulong> seen = new HashSet<ulong>();
            foreach (string path in files)
            {
                if (!File.Exists(path)) continue;
                byte[] bytes = File.ReadAllBytes(path);
                // A file too short to hold a header is skipped entirely.
                if (bytes.Length < header) continue;
                // The first readable file fixes the header. A later file with a different header
                // is skipped, so caches of different formats are never mixed.
                if (joined == null) joined = new List<byte>(bytes.Take(header));
                else if (!bytes.Take(header).SequenceEqual(joined.Take(header))) continue;
                int offset = header;
                // The loop stops when not even a record's fixed part fits: 12 bytes for shader
                // records, 72 for material records.
                while (offset + (shaders ? 12 : 72) <= bytes.Length)
                {
                    // A shader record is 12 bytes plus the low 31 bits of its third uint32 counted
                    // in 4-byte words. A count of 10 gives 12 + 40 = 52 bytes. Material records
                    // are always 72 bytes.
                    int size = shaders ? 12 + (int)(BitConverter.ToUInt32(bytes, offset + 8) & 0x7fffffffu) * 4 : 72;
                    // A record cut off at the end of the file ends reading that file and is not
                    // copied.
                    if (offset + size > bytes.Length) break;
                    // Only records whose key has not been seen are appended; later duplicates are
                    // dropped but still skipped over.
                    if (seen.Add(BitConverter.ToUInt64(bytes, offset))) joined.AddRange(new ArraySegment<byte>(bytes, offset, size));
                    offset += size;
                }
            }
            // Null tells the caller no source file had a usable header.
            return joined == null ? null : joined.ToArray();
        }

        /// <summary>
        /// Rebuilds the ghmdx12 and ghmvk packs at 1x and 2x when any cache source is newer than a
        /// pack. It merges the bundled cache with the player's, then runs each bake tool that
        /// exists, one after the other, and logs the outcome.
        /// </summary>
        internal static void BuildShaderPacks(string root)
        {
            string shaders = Path.Combine(root, "shaders");
            // If the player cache cannot be found, player stays empty, so the second entries below
            // become bare file names.
            string player = "";
            try { player = PlayerShaderCache(root); }
            catch (Exception ex) { Log(root, "Shaders: no se encontró la caché del jugador: " + ex.Message); }
            // Each list holds the bundled cache first and the player's second; JoinCaches takes
            // its header from the first of them that is usable.
            string[] shaderFiles = { Path.Combine(shaders, "cache", "41560830.xsh"), Path.Combine(player, "41560830.xsh") };
            string[] materialFiles = { Path.Combine(shaders, "cache", "41560830.rtv.d3d12.xpso"), Path.Combine(player, "41560830.rtv.d3d12.xpso") };
            string[] sources = shaderFiles.Concat(materialFiles).Where(File.Exists).ToArray();
            // With no shader cache in either place there is nothing to bake.
            if (!File.Exists(shaderFiles[0]) && !File.Exists(shaderFiles[1])) return;
            // The newest write time across all existing sources decides whether each pack is
            // stale.
            DateTime newest = sources.Max(File.GetLastWriteTimeUtc);
            string joinedShader = Path.Combine(shaders, "cache", "joined", "41560830.xsh");
            string joinedMaterial = Path.Combine(shaders, "cache", "joined", "41560830.rtv.d3d12.xpso");
            bool cachesPrepared = false;
            // Both bake tools read the same joined caches, so the caches are written once and
            // shared between the loops.
            foreach (string prefix in new[] { "ghmdx12", "ghmvk" })
            {
                string exe = Path.Combine(shaders, prefix + "_bake.exe");
                if (!File.Exists(exe)) continue;
                // Builds scale 1 and scale 2, producing for example ghmvk_shaders.pack and
                // ghmvk_shaders_2x.pack.
                for (int scale = 1; scale <= 2; scale++)
                {
                    string output = Path.Combine(shaders, prefix + "_shaders" + (scale >= 2 ? "_" + scale + "x" : "") + ".pack");
                    // A pack at least as new as every source is considered current and skipped.
                    if (File.Exists(output) && File.GetLastWriteTimeUtc(output) >= newest) continue;
                    // The joined caches are written only when some pack actually needs rebuilding,
                    // and only once per call.
                    if (!cachesPrepared)
                    {
                        // Headers are 8 bytes for the shader cache and 12 for the material cache.
                        // If either merge yields nothing, the whole rebuild stops.
                        byte[] shaderCache = JoinCaches(shaderFiles, 8, true), materialCache = JoinCaches(materialFiles, 12, false);
                        if (shaderCache == null || materialCache == null) return;
                        Directory.CreateDirectory(Path.GetDirectoryName(joinedShader));
                        File.WriteAllBytes(joinedShader, shaderCache);
                        File.WriteAllBytes(joinedMaterial, materialCache);
                        cachesPrepared = true;
                        Log(root, "Shaders: caché unida con la del jugador (" + player + ")");
                    }
                    // The bake tool receives the joined shader cache, the joined material cache,
                    // the output pack and the scale.
                    ProcessStartInfo info = new ProcessStartInfo(exe, "\"" + joinedShader + "\" \"" + joinedMaterial + "\" \"" + output + "\" " + scale);
                    info.WorkingDirectory = root;
                    info.UseShellExecute = false;
                    info.CreateNoWindow = true;
                    // The install root is put first on PATH so the tool finds DLLs placed there.
                    info.EnvironmentVariables["PATH"] = root + ";" + info.EnvironmentVariables["PATH"];
                    using (Process process = Process.Start(info))
                    {
                        // Waits at most two minutes. A tool still running afterwards is logged as
                        // unfinished but is not stopped.
                        process.WaitForExit(120000);
                        Log(root, "Shaders: " + Path.GetFileName(output) + " armado, salida " +
                            (process.HasExited ? process.ExitCode.ToString(CultureInfo.InvariantCulture) : "sin terminar"));
                    }
                }
            }
        }

        /// <summary>
        /// Returns null when the install looks usable, otherwise a message naming the first missing
        /// file or the pack problem.
        /// </summary>
        public static string ValidateRoot(string root)
        {
            // All four files must exist directly in the root, checked in this order; the first
            // missing one is reported.
            foreach (string file in new[] { "GHM.exe", "rexruntime.dll", "rexgpu-ghmvk.dll", "ghm-launcher.toml" })
                if (!File.Exists(Path.Combine(root, file))) return "Falta " + file + " en la instalación del juego.";
            try
            {
                // A missing base pack is accepted, but one that exists must be marked 1x.
                if (File.Exists(Path.Combine(root, "shaders", "ghmvk_shaders.pack")) && PackInfo(root)[0] != 1)
                    return "El paquete base Vulkan debe ser 1x.";
            }
            catch (Exception ex) { return ex.Message; }
            return null;
        }

        /// <summary>
        /// Skins the launcher form once and returns the same form. It recolours the theme, hides
        /// stock controls, builds the renderer and internal-scale panels, and hooks restyling for
        /// controls added or shown later.
        /// </summary>
        public static Form Attach(Form form)
        {
            // Polish.Hook runs on every call, before the guard below, so forms already attached
            // are passed to it again.
            Polish.Hook(form);
            // A form already in Roots is returned without a second setup, which would duplicate
            // panels and handlers.
            if (Roots.ContainsKey(form)) return form;
            Init();

            // The root comes from the form's private field; it keys the logs, the pack lookups and
            // InternalScaleControls.
            string root = (string)Field(form, "root");
            Roots.Add(form, root);
            form.Text = "Guitar Hero: Metallica";
            form.MinimumSize = new Size(1040, 820);

            // The theme type is resolved by name in the form's assembly. Passing true makes a
            // missing type throw instead of returning null.
            Type themeType = form.GetType().Assembly.GetType("GHWoRLauncherNative.Theme", true);
            Dictionary<string, Color> colors = new Dictionary<string, Color> {
                { "Back", Ink }, { "Field", Ink }, { "Field2", Color.FromArgb(35, 25, 19) }, { "Text", Paper },
                { "Accent", Gold }, { "AccentHot", Color.FromArgb(255, 222, 147) }, { "Border", Color.FromArgb(139, 114, 68) },
                { "Muted", Color.FromArgb(194, 175, 142) }, { "ButtonHot", Color.FromArgb(71, 45, 21) }
            };
            // Only colour names the theme type actually declares are set; the others are skipped.
            foreach (KeyValuePair<string, Color> pair in colors)
            {
                FieldInfo field = themeType.GetField(pair.Key, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (field != null) field.SetValue(null, pair.Value);
            }
            // PanelAlpha 0 and a transparent Border stop the theme from drawing its own panel fill
            // and outlines under the textures.
            FieldInfo panelAlpha = themeType.GetField("PanelAlpha", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            if (panelAlpha != null) panelAlpha.SetValue(null, 0);
            // This overrides the Border colour set in the loop above, so the final value is
            // transparent.
            FieldInfo border = themeType.GetField("Border", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            if (border != null) border.SetValue(null, Color.Transparent);

            // Only the form's direct children are captured, before the banner is added, so the
            // hiding below never touches new controls.
            Control[] originalControls = form.Controls.Cast<Control>().ToArray();
            foreach (Control c in originalControls)
            {
                // Labels near the left edge (under 100 px) among the form's direct children are
                // hidden; the banner takes that area.
                if (c is Label && c.Left < 100) c.Visible = false;
            }

            // The banner sits at (20, 1), 650×66, raised above the original controls.
            Banner banner = new Banner();
            banner.SetBounds(20, 1, 650, 66);
            form.Controls.Add(banner);
            banner.BringToFront();

            // The background picker is hidden together with its label, which is matched by its
            // Spanish or English caption.
            ControlField(form, "launcherBackground").Visible = false;
            foreach (Control c in originalControls)
                if (c is Label && (c.Text.Contains("Fondo del launcher") || c.Text.Contains("Launcher background")))
                    c.Visible = false;

            // Owner-draw mode routes every tab header through PaintTab.
            TabControl tabs = (TabControl)Field(form, "tabs");
            tabs.DrawMode = TabDrawMode.OwnerDrawFixed;
            tabs.BackColor = Ink;
            tabs.DrawItem += delegate(object sender, DrawItemEventArgs e) { PaintTab(tabs, e); };
            TabPage main = tabs.TabPages[0];

            // Section panels and dark buttons are recognised by type name, because their types are
            // not referenced here.
            foreach (Control panel in Descendants(form))
            {
                // Only panels of this exact type name get the caption and paint treatment.
                if (panel.GetType().Name != "SectionPanel") continue;
                PropertyInfo captionProperty = panel.GetType().GetProperty("Caption");
                // The caption is taken from a Caption property when the type has one, otherwise
                // from Text, and is kept before Caption blanks it.
                string old = captionProperty == null ? panel.Text : Convert.ToString(captionProperty.GetValue(panel, null));
                SectionCaptions[panel] = old;
                panel.Paint += delegate(object sender, PaintEventArgs e) { PaintSection((Control)sender, e); };
                // Caption stores the same text again and then empties the panel's own caption.
                Caption(panel, old);
            }
            foreach (Control c in Descendants(form))
                if (c.GetType().Name == "DarkButton")
                    ((Button)c).Paint += delegate(object sender, PaintEventArgs e) { PaintButton((Control)sender, e); };

            // Show one coherent Game/System card and one Display card.
            Control advanced = ControlField(form, "language").Parent;
            // Each card is found as the parent of one known field: language for the system card,
            // outputRes for the display card and aa for the resolution card, which is hidden.
            Control gpu = ControlField(form, "outputRes").Parent;
            Control resolution = ControlField(form, "aa").Parent;
            // The resolution card is hidden because the new internal-scale panel below replaces
            // it.
            resolution.Visible = false;
            // Only direct children of the main tab are hidden; cards nested deeper stay as they
            // are.
            foreach (Control c in main.Controls.Cast<Control>().ToArray())
                if (c != advanced && c != gpu) c.Visible = false;
            Caption(advanced, "SISTEMA Y JUEGO");
            // Fixed tops and heights stack the cards below the renderer panel: renderer at 15,
            // system at 104, display at 226 and the scale panel at 330.
            advanced.Top = 104; advanced.Height = 116;
            Caption(gpu, "PANTALLA");
            gpu.Top = 226; gpu.Height = 92;
            // Inside the display card, everything from 55 px down is hidden to fit the 92 px
            // height.
            foreach (Control c in gpu.Controls.Cast<Control>().ToArray())
                if (c.Top >= 55) c.Visible = false;

            // The renderer panel reuses the system card's left edge and width, so the columns line
            // up.
            GamePanel rendererPanel = new GamePanel("RENDERIZADOR");
            rendererPanel.SetBounds(advanced.Left, 15, advanced.Width, 78);
            rendererPanel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            main.Controls.Add(rendererPanel);
            LabelAt(rendererPanel, "VULKAN", 23, 44, 130, 25).Font = new Font("Segoe UI", 15F, FontStyle.Bold);
            // The initial choice is the saved TOML scale. Scale 2 falls back to 1 only when a 2x
            // pack exists but fails validation.
            int scale = SavedScale(root);
            // Because a missing 2x pack validates as null, a saved scale of 2 stays at 2 even
            // without that file.
            if (scale >= 2 && ValidateScalePack(root, scale) != null) scale = 1;
            string validity = ValidateRoot(root);
            string packSummary;
            // A pack that cannot be read shows "Paquete no disponible" instead of counts.
            try
            {
                uint[] info = PackInfo(root, ScaleFile(scale));
                packSummary = info[1] + " shaders  ·  " + info[2] + " variantes  ·  paquete " + info[0] + "x";
            }
            catch { packSummary = "Paquete no disponible"; }
            Label rendererStatus = LabelAt(rendererPanel,
                validity == null ? "Renderer instalado  ·  " + packSummary : validity,
                168, 44, rendererPanel.Width - 190, 27);

            // The scale panel spans the same width as the cards above and sits below the display
            // card.
            GamePanel upscalePanel = new GamePanel("IMAGEN INTERNA Y COMPATIBILIDAD");
            upscalePanel.SetBounds(advanced.Left, 330, advanced.Width, 124);
            upscalePanel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            main.Controls.Add(upscalePanel);
            LabelAt(upscalePanel, "Resolución interna", 23, 44, 135, 25);
            ComboBox scaleChoice = new ComboBox();
            scaleChoice.DropDownStyle = ComboBoxStyle.DropDownList;
            scaleChoice.BackColor = Ink;
            scaleChoice.ForeColor = Paper;
            scaleChoice.Font = new Font("Segoe UI", 9.5F);
            // 1x is always offered.
            scaleChoice.Items.Add("1x");
            // The loop covers scale 2 only, and adds it when its pack is missing or valid.
            for (int candidate = 2; candidate <= 2; candidate++)
                if (ValidateScalePack(root, candidate) == null)
                    scaleChoice.Items.Add(candidate + "x");
            // The selection is set before the handler below is attached, so this first selection
            // does not rewrite the status line.
            scaleChoice.SelectedItem = scaleChoice.Items.Contains(scale + "x") ? scale + "x" : "1x";
            scaleChoice.SetBounds(160, 41, 92, 27);
            scaleChoice.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            upscalePanel.Controls.Add(scaleChoice);
            StyleCombo(scaleChoice);
            // Changing the scale updates the renderer status with the chosen pack's counts. When
            // the root itself is invalid, the validity message stays.
            scaleChoice.SelectedIndexChanged += delegate
            {
                // The renderer status keeps the root validation message instead of pack counts.
                if (validity != null) return;
                // A null selection counts as 1x; "2x" becomes 2 through its first character.
                int selected = scaleChoice.SelectedItem == null ? 1 : scaleChoice.SelectedItem.ToString()[0] - '0';
                try
                {
                    uint[] info = PackInfo(root, ScaleFile(selected));
                    rendererStatus.Text = "Renderer instalado  ·  " + info[1] + " shaders  ·  " + info[2] + " variantes  ·  paquete " + info[0] + "x";
                }
                catch (IOException) { rendererStatus.Text = "Shaders: compilación durante el juego"; }
            };
            // Registering the combo lets SelectedScale, BeforeSave, CanLaunch and StartGame read
            // the on-screen choice for this root.
            InternalScaleControls[root] = scaleChoice;
            LabelAt(upscalePanel, "Multiplica la resolución interna: 2x pide más memoria de video. La salida es independiente.", 270, 44, advanced.Width - 290, 25);
            LabelAt(upscalePanel, "Espera cooperativa activa en este runtime.", 23, 82, 390, 24);

            // The vsync and fullscreen checkboxes are replaced inside their own cards, at their
            // original positions.
            ReplaceCheck(advanced, (CheckBox)ControlField(form, "vsync"));
            ReplaceCheck(gpu, (CheckBox)ControlField(form, "fullscreen"));
            // Each of the three inputs must already have a parent, because the frame is added
            // beside it.
            InputFrame(ControlField(form, "hz")); InputFrame(ControlField(form, "width")); InputFrame(ControlField(form, "height"));

            // The tab is found by its visible text; if no tab contains ReXGlue, this whole block
            // is skipped.
            TabPage oldRexGlue = tabs.TabPages.Cast<TabPage>().FirstOrDefault(p => p.Text.Contains("ReXGlue"));
            if (oldRexGlue != null)
            {
                GameButton logs = new GameButton();
                logs.Text = "ABRIR REGISTROS";
                logs.SetBounds(advanced.Left, 465, 240, 38);
                logs.Click += delegate { Process.Start(new ProcessStartInfo(Path.Combine(root, "logs")) { UseShellExecute = true }); };
                main.Controls.Add(logs);
                foreach (Control c in oldRexGlue.Controls) c.Visible = false;
                oldRexGlue.Text = " ";
                // Declared as null first so the handler can refer to itself and unsubscribe.
                EventHandler removeProfileProbe = null;
                // Runs on each idle pass until a Profile or Perfil tab appears. It then removes
                // and disposes the hidden tab, restores the title and detaches itself.
                removeProfileProbe = delegate
                {
                    // Until such a tab exists, the emptied tab stays in place with a blank title.
                    if (!tabs.TabPages.Cast<TabPage>().Any(p => p.Text.Equals("Profile", StringComparison.OrdinalIgnoreCase) || p.Text.Equals("Perfil", StringComparison.OrdinalIgnoreCase))) return;
                    tabs.TabPages.Remove(oldRexGlue);
                    oldRexGlue.Dispose();
                    form.Text = "Guitar Hero: Metallica";
                    // Unsubscribing keeps the check from running on every later idle pass.
                    Application.Idle -= removeProfileProbe;
                };
                Application.Idle += removeProfileProbe;
            }

            // The first pass styles everything now present, including the panels built above.
            Style(form);
            // ControlAdded fires only for the form's direct children; controls added deeper are
            // caught by the Shown pass.
            form.ControlAdded += delegate(object sender, ControlEventArgs e) { Style(e.Control); };
            // Restyling on Shown picks up controls created after Attach, and Invalidate(true)
            // repaints the children too.
            form.Shown += delegate { Style(form); form.Invalidate(true); };
            Log(root, "UI Vulkan R9; root=" + root + "; configuración aún sin guardar");
            return form;
        }

        /// <summary>
        /// Validates the install and chosen scale, stores the scale in the launcher ini, and writes
        /// the GPU plugin and both resolution scale keys into the form's config object. Any failure
        /// shows an error box and returns false.
        /// </summary>
        public static bool BeforeSave(Form form)
        {
            try
            {
                // The root is taken from Roots when the form was attached, otherwise read from its
                // field.
                string root = Roots.ContainsKey(form) ? Roots[form] : (string)Field(form, "root");
                string error = ValidateRoot(root);
                if (error != null) throw new InvalidOperationException(error);
                // The scale is the live combo choice when one is registered for this root,
                // otherwise the saved TOML value.
                int scale = SelectedScale(root);
                error = ValidateScalePack(root, scale);
                if (error != null) throw new InvalidOperationException(error);
                string cfgPath = (string)Field(form, "cfgPath");
                // The ini is written before the config values below are set.
                SaveScale(root, scale);
                object cfg = Field(form, "cfg");
                // The config object's Set method is found by name and called with a key and a
                // string value.
                cfg.GetType().GetMethod("Set").Invoke(cfg, new object[] { "gpu_plugin", Polish.PluginValue() });
                // The X and Y scale always receive the same value.
                foreach (string key in new[] { "draw_resolution_scale_x", "draw_resolution_scale_y" })
                    cfg.GetType().GetMethod("Set").Invoke(cfg, new object[] { key, scale.ToString(CultureInfo.InvariantCulture) });
                Log(root, "Guardar: gpu_plugin=" + Polish.PluginValue());
                return true;
            }
            catch (Exception ex) { WorBox.Show(form, ex.Message, "Configuracion", MessageBoxButtons.OK, MessageBoxIcon.Error); return false; }
        }

        /// <summary>
        /// Checks the install, the chosen scale's pack and whether a GHM process is already
        /// running. Any failure is shown as a warning box and false is returned.
        /// </summary>
        public static bool CanLaunch(Form form)
        {
            try
            {
                string root = (string)Field(form, "root");
                string error = ValidateRoot(root);
                if (error != null) throw new InvalidOperationException(error);
                error = ValidateScalePack(root, SelectedScale(root));
                if (error != null) throw new InvalidOperationException(error);
                // Each Process object is disposed through using, including the one that triggers
                // the error.
                foreach (Process process in Process.GetProcessesByName("GHM"))
                    using (process) if (!process.HasExited)
                            throw new InvalidOperationException("Guitar Hero: Metallica ya está abierto. Cerralo antes de iniciar otra partida.");
                return true;
            }
            catch (Exception ex) { WorBox.Show(form, ex.Message, "Iniciar Guitar Hero: Metallica", MessageBoxButtons.OK, MessageBoxIcon.Warning); return false; }
        }

        /// <summary>
        /// Launches the game with every TOML setting passed as a command-line argument, unless that
        /// key is already on the command line. Returns null when the game is already running.
        /// Throws on an invalid TOML plugin or a bad scale pack.
        /// </summary>
        public static Process StartGame(ProcessStartInfo info)
        {
            // The caller's WorkingDirectory must be the install root; the TOML and the packs are
            // found from it.
            string root = info.WorkingDirectory;
            // A running instance stops the launch with a message box and a null result instead of
            // an exception.
            foreach (Process process in Process.GetProcessesByName("GHM"))
                using (process)
                    if (!process.HasExited)
                    {
                        WorBox.Show("Guitar Hero: Metallica ya está abierto.", "Iniciar Guitar Hero: Metallica");
                        return null;
                    }
            // File.ReadAllText throws if the TOML is missing; that exception is not caught here.
            string toml = File.ReadAllText(Path.Combine(root, "ghm-launcher.toml"));
            // gpu_plugin must be one of the three quoted values, optionally followed by a comment;
            // any other value throws.
            if (!Regex.IsMatch(toml, @"(?m)^\s*gpu_plugin\s*=\s*""(?:ghmvk|ghmdx12|xenos)""\s*(?:#.*)?$"))
                throw new InvalidOperationException("El TOML no selecciona Vulkan. No se inició el juego.");
            // The scale is checked the same way CanLaunch checks it, using the live combo when
            // present.
            int scale = SelectedScale(root);
            string error = ValidateScalePack(root, scale);
            if (error != null) throw new InvalidOperationException(error);
            // The pack name appears only in the log line.
            string pack = ScaleFile(scale);

            // The CLI has priority over the TOML values, so every supported
            // setting from a manual TOML change is carried by this same launch.
            info.UseShellExecute = false;
            // Arguments already on the start info are kept and come first.
            StringBuilder arguments = new StringBuilder(info.Arguments ?? "");
            // Every key = value line becomes one "--key=value" argument. Section headers have no
            // '=' and are skipped. A trailing # comment after the value is not part of it.
            foreach (Match match in Regex.Matches(toml, @"(?m)^\s*([A-Za-z0-9_]+)\s*=\s*(""(?:[^""\\]|\\.)*""|.+?)\s*(?:#.*)?$"))
            {
                // Group 1 is the key; group 2 is either a quoted string, which may contain
                // escapes, or the bare rest of the line.
                string key = match.Groups[1].Value;
                string value = match.Groups[2].Value;
                // Only quoted values are unquoted; numbers and true/false pass through as written.
                if (value.StartsWith("\"") && value.EndsWith("\"") && value.Length >= 2)
                {
                    // Removes the quotes, collapses doubled backslashes and strips trailing ones,
                    // so a value such as "C:\\Games\\" becomes C:\Games. A trailing backslash
                    // would otherwise sit right before the closing quote added below.
                    value = value.Substring(1, value.Length - 2).Replace(@"\\", @"\").TrimEnd('\\');
                    // An empty quoted string yields no argument at all.
                    if (value.Length == 0) continue;
                }
                // A key already present as --key is skipped. \b also stops --cache from matching
                // --cache_root.
                if (!Regex.IsMatch(arguments.ToString(), "--" + key + @"\b"))
                    arguments.Append(" \"--").Append(key).Append('=').Append(value.Replace("\"", "\\\"")).Append('"');
            }
            // Trimming removes the leading space left when the original arguments were empty.
            info.Arguments = arguments.ToString().Trim();
            Log(root, "Iniciar: " + info.FileName + "; " + Regex.Matches(info.Arguments, "--").Count +
                " ajustes del TOML; cwd=" + root + "; escala=" + scale + "x; pack=" + pack);
            // Returns the started process; Process.Start exceptions reach the caller.
            return Process.Start(info);
        }
    }
}
