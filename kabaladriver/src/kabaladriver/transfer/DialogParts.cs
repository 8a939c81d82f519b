/*
 * Builds the controls each job dialog adds to itself. Setup fixes the window and its client size
 * first. Each factory then returns a control placed at absolute pixel coordinates inside that
 * client area, so dialogs lay themselves out by hand.
 */
using System.Drawing;
using System.Windows.Forms;

namespace kabaladriver.transfer
{
    /// <summary>
    /// The parts the job dialogs are built of: a fixed, top-most dialog window, one-line labels,
    /// buttons and a progress bar, each named so it can be found.
    /// </summary>
    static class DialogParts
    {
        public static void Setup(Form form, string title, int width, int height)
        {
            form.Text = title;
            // A fixed border with no maximize or minimize box keeps the client size set below,
            // which the callers' coordinates rely on.
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.MaximizeBox = false;
            form.MinimizeBox = false;
            form.ShowIcon = false;
            form.StartPosition = FormStartPosition.CenterScreen;
            form.TopMost = true;
            form.ClientSize = new Size(width, height);
        }

        public static Label NewLabel(string name, string text, int left, int top, int width, int height = 20)
        {
            Label label = new Label();
            label.Name = name;
            label.Text = text;
            // The label keeps the given box and cuts overflowing text with an ellipsis; one line
            // is 20 pixels high by default.
            label.AutoSize = false;
            label.AutoEllipsis = true;
            label.Location = new Point(left, top);
            label.Size = new Size(width, height);
            return label;
        }

        public static Button NewButton(string name, string text, int left, int top, int width, DialogResult result = DialogResult.None)
        {
            Button button = new Button();
            button.Name = name;
            button.Text = text;
            button.Location = new Point(left, top);
            button.Size = new Size(width, 28);
            // With the default None a click does not close the dialog, so the caller must handle
            // it.
            button.DialogResult = result;
            return button;
        }

        public static ProgressBar NewProgressBar(int left, int top, int width, int height)
        {
            ProgressBar progressBar = new ProgressBar();
            progressBar.Name = "progressBar";
            progressBar.Style = ProgressBarStyle.Continuous;
            progressBar.Minimum = 0;
            progressBar.Maximum = 100;
            progressBar.Location = new Point(left, top);
            progressBar.Size = new Size(width, height);
            return progressBar;
        }
    }
}
