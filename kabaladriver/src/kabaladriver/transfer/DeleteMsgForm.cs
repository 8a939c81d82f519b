/*
 * Builds a modal confirmation window from DialogParts: a message label and OK and Cancel buttons
 * whose DialogResult values close the dialog with that answer. A message too long for its
 * 60-pixel-high box ends in an ellipsis.
 */
using commons;
using System.Windows.Forms;

namespace kabaladriver.transfer
{
    /// <summary>
    /// Asks to confirm a delete: OK deletes, Cancel (or closing the window) does not.
    /// </summary>
    public class DeleteMsgForm : Form
    {
        public DeleteMsgForm(string title, string content)
        {
            DialogParts.Setup(this, title, 420, 130);

            Label lbl_content = DialogParts.NewLabel("lbl_content", content, 16, 16, 388, 60);
            Button btn_ok = DialogParts.NewButton("btn_ok", KLanguage.getValue("k.ok"), 206, 88, 95, DialogResult.OK);
            Button btn_cancel = DialogParts.NewButton("btn_cancel", KLanguage.getValue("k.cancel"), 309, 88, 95, DialogResult.Cancel);

            this.Controls.Add(lbl_content);
            this.Controls.Add(btn_ok);
            this.Controls.Add(btn_cancel);
            // Enter answers OK and Escape answers Cancel.
            this.AcceptButton = btn_ok;
            this.CancelButton = btn_cancel;
        }
    }
}
