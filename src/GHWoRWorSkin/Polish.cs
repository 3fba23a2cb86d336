using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using GHWoRLauncherNative;
using GHWoRWarriorsLauncher;

namespace GHWoRWorSkin
{
    /// <summary>
    /// Text, insets and card painting shared by the skin's controls.
    /// </summary>
    public static class Polish
    {
        /// <summary>
        /// The launcher's UI language as Hook last read it. Until then the launcher's default,
        /// Spanish, is assumed.
        /// </summary>
        public static bool IsEnglish { get; private set; }

        /// <summary>
        /// Loads the skin textures ahead of the first paint. It runs before Main's try, so a
        /// missing texture is left for the first paint to report.
        /// </summary>
        public static void Preload()
        {
            try { foreach (string name in new[] { "window_panel", "button_normal", "button_selected", "inputbox", "logo" }) Skin.Texture(name); }
            catch { }
        }

        public static void Hook(Form form)
        {
            FieldInfo language = form.GetType().GetField("uiLanguageCode", BindingFlags.Instance | BindingFlags.NonPublic);
            if (language != null) IsEnglish = !string.Equals(language.GetValue(form) as string, "es", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// One line of bold text, height in pixels, never taller or wider than the area.
        /// </summary>
        public static void Text(Graphics g, string text, Rectangle area, float height, Color color, bool centered)
        {
            if (string.IsNullOrEmpty(text) || area.Width <= 0 || area.Height <= 0) return;
            float pixels = Math.Max(1f, Math.Min(height, area.Height));
            // A text wider than the area is drawn smaller until it fits.
            using (Font probe = new Font("Segoe UI", pixels, FontStyle.Bold, GraphicsUnit.Pixel))
            {
                float width = g.MeasureString(text, probe).Width;
                if (width > area.Width) pixels = Math.Max(1f, pixels * area.Width / width);
            }
            using (Font font = new Font("Segoe UI", pixels, FontStyle.Bold, GraphicsUnit.Pixel))
            using (Brush brush = new SolidBrush(color))
            using (StringFormat format = new StringFormat(StringFormatFlags.NoWrap))
            {
                format.Alignment = centered ? StringAlignment.Center : StringAlignment.Near;
                format.LineAlignment = StringAlignment.Center;
                g.DrawString(text, font, brush, area, format);
            }
        }

        public static int ButtonInsetX(Control control) { return -Math.Max(3, Math.Min(10, control.Width / 16)); }
        public static int ButtonInsetY(Control control) { return -Math.Max(2, Math.Min(8, control.Height / 6)); }
        public static float ButtonText(Control control) { return Math.Max(9f, Math.Min(14f, control.Height * 0.36f)); }

        public static void PaintSection(Control control, PaintEventArgs e)
        {
            string caption;
            Skin.SectionCaptions.TryGetValue(control, out caption);
            Card(control, e.Graphics, caption);
        }

        /// <summary>
        /// The window_panel frame starts 10 px down, so the caption sits on its top edge.
        /// </summary>
        internal static void Card(Control control, Graphics g, string caption)
        {
            if (control.Width <= 0 || control.Height <= 10) return;
            Skin.NineSlice(g, Skin.Texture("window_panel"), new Rectangle(0, 10, control.Width, control.Height - 10), 16);
            Text(g, caption, new Rectangle(16, 0, control.Width - 32, 24), 14f, Theme.Accent, false);
        }

        /// <summary>
        /// The gpu_plugin value of the Vulkan renderer, quoted for the TOML.
        /// </summary>
        public static string PluginValue() { return "\"ghmvk\""; }
    }

    /// <summary>
    /// The skin's game font. Skin.Init keeps one instance as the mark that the skin's resources
    /// are loaded; the text itself is drawn by Polish.Text.
    /// </summary>
    public sealed class BitmapFont { }

    /// <summary>
    /// What the launcher does once per start, before the toml check: it builds the renderer's
    /// shader packs when the shader caches are newer than them. Nothing is shown; the skin's log
    /// records what happened.
    /// </summary>
    public static class FirstRun
    {
        public static void Run(string root)
        {
            try { Skin.BuildShaderPacks(root); }
            catch { }
        }
    }
}
