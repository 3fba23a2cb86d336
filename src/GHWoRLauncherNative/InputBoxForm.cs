/*
 * A fixed-size modal prompt made of a label, a dark text box preset to defaultValue, and OK and
 * Cancel buttons; the caller reads ValueText after ShowDialog.
 */
using System.Drawing;
using System.Windows.Forms;

namespace GHWoRLauncherNative
{
    /// <summary>
    /// A small modal prompt with one text field. ShowDialog returns OK or Cancel, and ValueText
    /// holds what was typed.
    /// </summary>
    sealed class InputBoxForm : Form
    {
        readonly DarkTextBox value = new DarkTextBox();

        /// <summary>
        /// Reads the text box directly, so it still holds the typed value after the dialog closes.
        /// </summary>
        public string ValueText { get { return value.Text; } }

        public InputBoxForm(string title, string prompt, string defaultValue, string okText, string cancelText)
        {
            Text = title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(420, 150);
            BackColor = Theme.Back; ForeColor = Theme.Text;
            Label label = new Label { Text = prompt, ForeColor = Theme.Text, BackColor = Color.Transparent };
            label.SetBounds(14, 12, 392, 48);
            value.Text = defaultValue;
            value.SetBounds(14, 66, 392, 25);
            DarkButton ok = new DarkButton { Text = okText, DialogResult = DialogResult.OK };
            ok.SetBounds(210, 106, 95, 30);
            DarkButton cancel = new DarkButton { Text = cancelText, DialogResult = DialogResult.Cancel };
            cancel.SetBounds(311, 106, 95, 30);
            Controls.AddRange(new Control[] { label, value, ok, cancel });
            // The buttons' DialogResult values close the modal form on click, and AcceptButton and
            // CancelButton bind Enter and Escape to those buttons.
            AcceptButton = ok;
            CancelButton = cancel;
        }
    }
}
