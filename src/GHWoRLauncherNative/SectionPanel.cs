/*
 * Draws a captioned frame: a translucent box in the Theme colour with a border, starting 10 pixels
 * down. The bold caption sits on a slightly more opaque strip across the box's top edge. Setting
 * Caption invalidates the panel so the new text is painted.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Collections.Concurrent;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace GHWoRLauncherNative
{
    class SectionPanel : Panel
    {
        private string caption = "";
        public string Caption { get { return caption; } set { caption = value; Invalidate();} }
        public SectionPanel()
        {
            // User painting with double buffering and ResizeRedraw repaints the whole frame on
            // resize without flicker. SupportsTransparentBackColor is needed before BackColor can
            // be set to Transparent.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Color.Transparent; ForeColor = Theme.Text; DoubleBuffered = true;
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e); Rectangle r = new Rectangle(1, 10, Width - 3, Height - 12);
            using (Brush b = new SolidBrush(Color.FromArgb(Theme.PanelAlpha, Theme.Back))) e.Graphics.FillRectangle(b, r);
            using (Pen p = new Pen(Theme.Border, 1f)) e.Graphics.DrawRectangle(p, r);
            using (Font f = new Font(Font, FontStyle.Bold))
            {
                // The strip is as wide as the measured caption plus 10 pixels of padding.
                RectangleF rr = new RectangleF(12, 1, e.Graphics.MeasureString(caption, f).Width + 10, 20);
                // The strip's alpha is PanelAlpha + 20, capped at 245; a PanelAlpha of 230 gives
                // 245.
                using (Brush b = new SolidBrush(Color.FromArgb(Math.Min(245, Theme.PanelAlpha + 20), Theme.Back))) e.Graphics.FillRectangle(b, rr);
                using (Brush tb = new SolidBrush(Theme.Text)) e.Graphics.DrawString(caption, f, tb, 17, 2);
            }
        }
    }

}
