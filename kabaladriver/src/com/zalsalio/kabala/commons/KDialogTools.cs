/*
 * message, confirm, Info and Error all go to the full Show overload with a fixed button set and
 * icon; only confirm reads the answer. Show builds a modal form each time. It maps the
 * MessageBoxButtons value to a list of DialogResults and makes one button per result. Each button
 * is labelled from buttonTexts by position. Show returns whatever ShowDialog answers, and the form
 * is disposed before Show returns.
 */
using commons;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace com.zalsalio.kabala.commons
{
    /// <summary>
    /// Message, confirm and question dialogs, shown top-most. Show takes the texts of its buttons;
    /// each button answers the DialogResult that MessageBoxButtons gives its place, e.g. YesNoCancel
    /// answers Yes, No and Cancel from left to right.
    /// </summary>
    public class KDialogTools
    {
        public static void message(string text)
        {
            Show(text, KLanguage.getValue("k.msgremind"), MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
        }

        public static bool confirm(string caption, string text)
        {
            return Show(text, caption, MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button1) == DialogResult.OK;
        }

        public static void Info(string text, string caption)
        {
            Show(text, caption, MessageBoxButtons.OK, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
        }

        public static void Error(string text)
        {
            Show(text, KLanguage.getValue("k.msgremind"), MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1);
        }

        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, params string[] buttonTexts)
        {
            return Show(text, caption, buttons, MessageBoxIcon.None, MessageBoxDefaultButton.Button1, buttonTexts);
        }

        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton, params string[] buttonTexts)
        {
            DialogResult[] results;
            // Any value not listed here, OK included, gets the single OK button.
            switch (buttons)
            {
                case MessageBoxButtons.OKCancel: results = new DialogResult[] { DialogResult.OK, DialogResult.Cancel }; break;
                case MessageBoxButtons.AbortRetryIgnore: results = new DialogResult[] { DialogResult.Abort, DialogResult.Retry, DialogResult.Ignore }; break;
                case MessageBoxButtons.YesNoCancel: results = new DialogResult[] { DialogResult.Yes, DialogResult.No, DialogResult.Cancel }; break;
                case MessageBoxButtons.YesNo: results = new DialogResult[] { DialogResult.Yes, DialogResult.No }; break;
                case MessageBoxButtons.RetryCancel: results = new DialogResult[] { DialogResult.Retry, DialogResult.Cancel }; break;
                default: results = new DialogResult[] { DialogResult.OK }; break;
            }
            using (Form form = new Form())
            {
                form.Text = caption;
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.StartPosition = FormStartPosition.CenterScreen;
                form.MinimizeBox = false;
                form.MaximizeBox = false;
                form.ShowInTaskbar = false;
                form.TopMost = true;
                form.ClientSize = new Size(380, 150);
                if (icon != MessageBoxIcon.None)
                {
                    // Error, and Hand and Stop, which share its value, get the error icon, and
                    // Question gets its own. Any other icon, such as Warning, shows the
                    // information icon in the title bar.
                    form.Icon = icon == MessageBoxIcon.Error ? SystemIcons.Error : icon == MessageBoxIcon.Question ? SystemIcons.Question : SystemIcons.Information;
                }

                Label label = new Label();
                label.Text = text;
                label.Dock = DockStyle.Fill;
                label.Padding = new Padding(15);
                // The label is added before the bottom-docked panel. Docking lays out the later
                // control first, so the panel takes the bottom strip and the Fill label the rest.
                form.Controls.Add(label);

                FlowLayoutPanel panel = new FlowLayoutPanel();
                // With right-to-left flow, the first button added sits at the right edge. The loop
                // therefore adds from the last result down, so the first result ends up leftmost.
                // Example for YesNoCancel: Cancel is added first and sits rightmost, then No, then
                // Yes on the left.
                panel.FlowDirection = FlowDirection.RightToLeft;
                panel.Dock = DockStyle.Bottom;
                panel.Height = 40;
                form.Controls.Add(panel);

                Button[] buttonControls = new Button[results.Length];
                for (int i = results.Length - 1; i >= 0; i--)
                {
                    Button button = new Button();
                    // Texts beyond the number of results are ignored. A missing text falls back to
                    // the enum name, e.g. "Cancel".
                    button.Text = buttonTexts != null && i < buttonTexts.Length ? buttonTexts[i] : results[i].ToString();
                    button.Name = "btn_" + results[i].ToString().ToLower();
                    // A click closes the modal form with this value. Closing by the title bar
                    // makes ShowDialog answer Cancel.
                    button.DialogResult = results[i];
                    panel.Controls.Add(button);
                    buttonControls[i] = button;
                }
                // Example: Button3 with OKCancel gives index 2, which Math.Min clamps to 1, so
                // Cancel becomes the button that Enter presses.
                int defaultIndex = defaultButton == MessageBoxDefaultButton.Button3 ? 2 : defaultButton == MessageBoxDefaultButton.Button2 ? 1 : 0;
                form.AcceptButton = buttonControls[Math.Min(defaultIndex, results.Length - 1)];
                return form.ShowDialog();
            }
        }
    }
}
