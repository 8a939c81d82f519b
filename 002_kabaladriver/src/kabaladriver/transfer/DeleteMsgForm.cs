using commons;
using System.Drawing;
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
            this.Text = title;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowIcon = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.TopMost = true;
            this.ClientSize = new Size(420, 130);

            Label lbl_content = new Label();
            lbl_content.Name = "lbl_content";
            lbl_content.Text = content;
            lbl_content.AutoSize = false;
            lbl_content.AutoEllipsis = true;
            lbl_content.Location = new Point(16, 16);
            lbl_content.Size = new Size(388, 60);

            Button btn_ok = new Button();
            btn_ok.Name = "btn_ok";
            btn_ok.Text = KLanguage.getValue("k.ok");
            btn_ok.Location = new Point(206, 88);
            btn_ok.Size = new Size(95, 28);
            btn_ok.DialogResult = DialogResult.OK;

            Button btn_cancel = new Button();
            btn_cancel.Name = "btn_cancel";
            btn_cancel.Text = KLanguage.getValue("k.cancel");
            btn_cancel.Location = new Point(309, 88);
            btn_cancel.Size = new Size(95, 28);
            btn_cancel.DialogResult = DialogResult.Cancel;

            this.Controls.Add(lbl_content);
            this.Controls.Add(btn_ok);
            this.Controls.Add(btn_cancel);
            this.AcceptButton = btn_ok;
            this.CancelButton = btn_cancel;
        }
    }
}
