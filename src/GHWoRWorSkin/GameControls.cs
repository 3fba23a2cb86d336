/*
 * Owner-drawn controls that paint with Skin textures and Polish helpers in place of the system
 * look. GameCheck mirrors a hidden CheckBox, toggling it on click and redrawing whenever its
 * Checked state changes. Banner scales the logo to its own height. GamePanel and GameButton pass
 * their painting to Polish.Card and Skin.PaintButton.
 */
using System.Drawing;
using System.Windows.Forms;
using GHWoRLauncherNative;
using GHWoRWarriorsLauncher;

namespace GHWoRWorSkin
{
    /// <summary>
    /// Draws a check in place of a hidden CheckBox. A click toggles the source's Checked, which
    /// is what the launcher reads when it saves.
    /// </summary>
    public sealed class GameCheck : Control
    {
        readonly CheckBox source;

        public GameCheck(CheckBox source, string text)
        {
            this.source = source;
            Text = text;
            // User painting with transparency and double buffering, so the texture draws over the
            // parent without flicker.
            SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
            BackColor = Color.Transparent;
            Cursor = Cursors.Hand;
            // Repaints on every Checked change, including changes made in code rather than by a
            // click.
            source.CheckedChanged += delegate { Invalidate(); };
        }

        protected override void OnClick(System.EventArgs e)
        {
            // Setting Checked raises CheckedChanged, which triggers the repaint hooked up in the
            // constructor.
            source.Checked = !source.Checked;
            base.OnClick(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // An 18-pixel box centred vertically; the label starts 26 pixels in, to the right of
            // the box.
            Rectangle box = new Rectangle(0, (Height - 18) / 2, 18, 18);
            e.Graphics.DrawImage(Skin.Texture("inputbox"), box);
            if (source.Checked)
                using (Pen pen = new Pen(Theme.Accent, 3f))
                    e.Graphics.DrawLines(pen, new[] { new Point(box.Left + 4, box.Top + 9), new Point(box.Left + 8, box.Top + 13), new Point(box.Left + 14, box.Top + 4) });
            Polish.Text(e.Graphics, Text, new Rectangle(26, 0, Width - 26, Height), 13f, Theme.Text, false);
        }
    }

    /// <summary>
    /// The header: the logo texture with the game's title beside it.
    /// </summary>
    public sealed class Banner : Control
    {
        public Banner()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
            BackColor = Color.Transparent;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Image logo = Skin.Texture("logo");
            // Width scaled to keep the logo's aspect ratio at the control's height, with zero
            // width for a zero-height image; a 200×100 logo in a 50-pixel banner is drawn 100
            // wide.
            int w = logo.Height == 0 ? 0 : logo.Width * Height / logo.Height;
            e.Graphics.DrawImage(logo, 0, 0, w, Height);
            // The title starts 12 pixels past the logo and fills the remaining width.
            Polish.Text(e.Graphics, "GUITAR HERO: METALLICA", new Rectangle(w + 12, 0, Width - w - 12, Height), 26f, Theme.Text, false);
        }
    }

    /// <summary>
    /// A card like the launcher's section panels, with its own caption.
    /// </summary>
    public sealed class GamePanel : Panel
    {
        readonly string caption;

        public GamePanel(string caption)
        {
            this.caption = caption;
            SetStyle(ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor | ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
            BackColor = Color.Transparent;
        }

        protected override void OnPaint(PaintEventArgs e) { Polish.Card(this, e.Graphics, caption); }
    }

    public sealed class GameButton : Button
    {
        protected override void OnPaint(PaintEventArgs e) { Skin.PaintButton(this, e); }
    }
}
