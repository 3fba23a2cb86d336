using System;
using System.Drawing;
using System.Windows.Forms;

namespace GHWoRWorSkin
{
    /// <summary>
    /// The skin's message box: a modal dark window with the message and either OK or Yes/No,
    /// worded in the launcher's UI language.
    /// </summary>
    public sealed class WorBox : Form
    {
        WorBox(string text, string caption, MessageBoxButtons buttons)
        {
            Text = caption ?? "";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            BackColor = Color.FromArgb(20, 15, 12); ForeColor = Color.FromArgb(245, 233, 207);
            Font = new Font("Segoe UI", 9.5f);
            TextBox message = new TextBox { Text = (text ?? "").Replace("\r\n", "\n").Replace("\n", "\r\n"), Multiline = true, ReadOnly = true, BorderStyle = BorderStyle.None, BackColor = BackColor, ForeColor = ForeColor, TabStop = false };
            message.SetBounds(20, 18, 480, 420);
            Controls.Add(message);
            // The height is read from where the TextBox itself puts the last character (it wraps
            // once its handle exists), since it breaks a long path at any character. Long texts
            // such as exception traces scroll inside the box instead of growing it past 420 px.
            int measured = message.Handle == IntPtr.Zero ? 0 : message.GetPositionFromCharIndex(Math.Max(0, message.TextLength - 1)).Y + message.Font.Height;
            int height = Math.Min(420, Math.Max(40, measured + 8));
            ClientSize = new Size(520, height + 74);
            message.ScrollBars = measured + 8 > height ? ScrollBars.Vertical : ScrollBars.None;
            message.Height = height;
            bool yesNo = buttons == MessageBoxButtons.YesNo;
            AddButton(yesNo ? (Polish.IsEnglish ? "Yes" : "Sí") : (Polish.IsEnglish ? "OK" : "Aceptar"), yesNo ? DialogResult.Yes : DialogResult.OK, yesNo ? 290 : 400);
            if (yesNo) AddButton("No", DialogResult.No, 400);
        }

        void AddButton(string text, DialogResult result, int x)
        {
            GameButton button = new GameButton { Text = text, DialogResult = result };
            button.SetBounds(x, ClientSize.Height - 46, 100, 32);
            Controls.Add(button);
            if (result != DialogResult.No) AcceptButton = button;
            if (result != DialogResult.Yes) CancelButton = button;
        }

        public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
        {
            using (WorBox box = new WorBox(text, caption, buttons))
                return owner == null ? box.ShowDialog() : box.ShowDialog(owner);
        }

        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon) { return Show(null, text, caption, buttons, icon); }

        public static DialogResult Show(string text, string caption) { return Show(null, text, caption, MessageBoxButtons.OK, MessageBoxIcon.None); }
    }
}
