using commons;
using com.zalsalio.kabala.commons;
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace kabala.sdk.components
{
    /// <summary>
    /// The conflict prompt of the transfer jobs, shown through a TopForm: the first button
    /// answers OK (skip), the second Yes (new version or overwrite, as its text says); closing the
    /// window answers Cancel. The "remember" box is kept in a field, because the jobs read it
    /// after the TopForm has disposed this form.
    /// </summary>
    public class ProcessMsgForm : Form
    {
        private bool remenberMe = false;

        /// <summary>
        /// An icon path such as "/icon/retry.png" is looked for beside the executable, then as it
        /// is; a button whose icon is not found shows only its text.
        /// </summary>
        public ProcessMsgForm(string title, string message, string icon1path, string button1text, string icon2path, string button2text)
        {
            this.Text = title;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.TopMost = true;
            this.ClientSize = new Size(420, 150);

            Label lbl_message = new Label();
            lbl_message.Name = "lbl_message";
            lbl_message.Text = message;
            lbl_message.AutoSize = false;
            lbl_message.Location = new Point(16, 16);
            lbl_message.Size = new Size(388, 52);

            CheckBox chk_remember = new CheckBox();
            chk_remember.Name = "chk_remember";
            chk_remember.Text = KLanguage.getValue("k.rememberchoice");
            chk_remember.AutoSize = true;
            chk_remember.Location = new Point(16, 72);
            chk_remember.CheckedChanged += (sender, e) =>
            {
                remenberMe = chk_remember.Checked;
            };

            Button btn_skip = newButton("btn_skip", button1text, icon1path, new Point(104, 106));
            btn_skip.DialogResult = DialogResult.OK;
            Button btn_replace = newButton("btn_replace", button2text, icon2path, new Point(262, 106));
            btn_replace.DialogResult = DialogResult.Yes;

            this.Controls.Add(lbl_message);
            this.Controls.Add(chk_remember);
            this.Controls.Add(btn_skip);
            this.Controls.Add(btn_replace);
            this.AcceptButton = btn_skip;
        }

        /// <summary>
        /// Whether the same answer is to be used for the job's later conflicts.
        /// </summary>
        public bool isRemenberMe()
        {
            return remenberMe;
        }

        private static Button newButton(string name, string text, string iconpath, Point location)
        {
            Button button = new Button();
            button.Name = name;
            button.Text = text;
            button.Location = location;
            button.Size = new Size(142, 30);
            Image image = loadImage(iconpath);
            if (image != null)
            {
                button.Image = image;
                button.ImageAlign = ContentAlignment.MiddleLeft;
                button.TextImageRelation = TextImageRelation.ImageBeforeText;
            }
            return button;
        }

        private static Image loadImage(string iconpath)
        {
            if (iconpath == null || iconpath.Length == 0)
            {
                return null;
            }
            string[] candidates = { KCommonTools.getExeParentPath() + iconpath, iconpath };
            foreach (string path in candidates)
            {
                try
                {
                    if (KFileTools.isFile(path))
                    {
                        // Read into memory so that the file is not kept open by the image.
                        return Image.FromStream(new MemoryStream(File.ReadAllBytes(path)));
                    }
                }
                catch (Exception e)
                {
                    KLogs.error(e, path);
                }
            }
            return null;
        }
    }
}
