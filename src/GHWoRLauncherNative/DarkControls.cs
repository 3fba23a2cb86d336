using System.Drawing;
using System.Windows.Forms;

namespace GHWoRLauncherNative
{
    /// <summary>
    /// Tabs drawn by the owner in the theme colours, so no white system tab strip shows. The skin
    /// draws over them with its own DrawItem handler.
    /// </summary>
    class DarkTabControl : TabControl
    {
        public DarkTabControl() { DrawMode = TabDrawMode.OwnerDrawFixed; SizeMode = TabSizeMode.Fixed; ItemSize = new Size(150, 30); }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            bool selected = e.Index == SelectedIndex;
            using (Brush b = new SolidBrush(selected ? Theme.Field2 : Theme.Back)) e.Graphics.FillRectangle(b, e.Bounds);
            TextRenderer.DrawText(e.Graphics, TabPages[e.Index].Text, Font, e.Bounds, selected ? Theme.AccentHot : Theme.Text, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            base.OnDrawItem(e);
        }
    }

    /// <summary>
    /// A drop-down list only, so the user picks one of the entries and never types.
    /// </summary>
    class DarkComboBox : ComboBox
    {
        public DarkComboBox() { DropDownStyle = ComboBoxStyle.DropDownList; FlatStyle = FlatStyle.Flat; BackColor = Theme.Field; ForeColor = Theme.Text; }
    }

    class DarkTextBox : TextBox
    {
        public DarkTextBox() { BorderStyle = BorderStyle.FixedSingle; BackColor = Theme.Field; ForeColor = Theme.Text; }
    }

    class DarkCheckBox : CheckBox
    {
        public DarkCheckBox() { FlatStyle = FlatStyle.Flat; BackColor = Color.Transparent; ForeColor = Theme.Text; }
    }

    class DarkButton : Button
    {
        public DarkButton() { FlatStyle = FlatStyle.Flat; BackColor = Theme.Field2; ForeColor = Theme.Text; FlatAppearance.BorderColor = Theme.Accent; }
    }

    class DarkSlider : TrackBar
    {
        public DarkSlider() { TickStyle = TickStyle.None; BackColor = Theme.Back; }
    }

    /// <summary>
    /// A tab page that paints the launcher wallpaper, stretched to cover the page, behind its
    /// controls. With no wallpaper the page is plain Theme.Back. The constructor is public
    /// because the profile extension creates pages by reflection.
    /// </summary>
    class WallpaperPage : TabPage
    {
        readonly Image wallpaper;

        public WallpaperPage(string title, Image wallpaper)
        {
            Text = title;
            this.wallpaper = wallpaper;
            BackColor = Theme.Back;
            ForeColor = Theme.Text;
            UseVisualStyleBackColor = false;
            DoubleBuffered = true;
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            base.OnPaintBackground(e);
            if (wallpaper == null || Width <= 0 || Height <= 0) return;
            // Scales by the larger ratio so the image covers the page, centred, with the overflow
            // cut off.
            float scale = System.Math.Max((float)Width / wallpaper.Width, (float)Height / wallpaper.Height);
            int w = (int)(wallpaper.Width * scale), h = (int)(wallpaper.Height * scale);
            e.Graphics.DrawImage(wallpaper, (Width - w) / 2, (Height - h) / 2, w, h);
        }
    }
}
