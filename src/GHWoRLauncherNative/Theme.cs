using System.Drawing;

namespace GHWoRLauncherNative
{
    /// <summary>
    /// The launcher's colours. They are plain static fields, not readonly, because the skin
    /// replaces them by reflection when it attaches.
    /// </summary>
    static class Theme
    {
        public static Color Back, Field, Field2, Text, Accent, AccentHot, Border, Muted;
        public static int PanelAlpha;

        public static Font Bold(Font font) { return new Font(font, FontStyle.Bold); }

        /// <summary>
        /// Each background gets its own contrast: the two dark ones are nearly black behind
        /// mostly opaque panels, the light one lets more of its wallpaper through.
        /// </summary>
        public static void ApplyProfile(string backgroundId)
        {
            Text = Color.FromArgb(240, 236, 228);
            Muted = Color.FromArgb(170, 164, 154);
            switch (backgroundId)
            {
                case "warriors":
                    Back = Color.FromArgb(38, 32, 28); Field = Color.FromArgb(48, 41, 36); Field2 = Color.FromArgb(62, 52, 45);
                    Accent = Color.FromArgb(232, 150, 60); AccentHot = Color.FromArgb(255, 190, 100); Border = Color.FromArgb(120, 98, 78);
                    PanelAlpha = 170;
                    break;
                case "warriors_dark":
                    Back = Color.FromArgb(14, 11, 10); Field = Color.FromArgb(24, 20, 18); Field2 = Color.FromArgb(36, 29, 25);
                    Accent = Color.FromArgb(210, 110, 49); AccentHot = Color.FromArgb(255, 150, 80); Border = Color.FromArgb(90, 66, 50);
                    PanelAlpha = 215;
                    break;
                default:
                    Back = Color.FromArgb(18, 18, 20); Field = Color.FromArgb(28, 31, 34); Field2 = Color.FromArgb(40, 44, 48);
                    Accent = Color.FromArgb(224, 105, 39); AccentHot = Color.FromArgb(255, 140, 70); Border = Color.FromArgb(70, 74, 80);
                    PanelAlpha = 200;
                    break;
            }
        }
    }
}
