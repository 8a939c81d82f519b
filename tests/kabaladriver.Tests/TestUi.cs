using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace kabaladriver.Tests
{
    static class TestUi
    {
        /// <summary>
        /// Waits for a shown form of that type other than the one given, clicks its button by name
        /// on the form's thread and returns the form.
        /// </summary>
        public static Form Click(string formType, string button, Form previous = null)
        {
            Form form = Shown(formType, previous);
            form.Invoke((MethodInvoker)(() => ((Button)form.Controls.Find(button, true)[0]).PerformClick()));
            return form;
        }

        /// <summary>
        /// Waits for a shown form of that type other than the one given.
        /// </summary>
        public static Form Shown(string formType, Form previous = null)
        {
            for (int i = 0; i < 300; i++)
            {
                Thread.Sleep(100);
                Form[] forms;
                try
                {
                    forms = Application.OpenForms.Cast<Form>().ToArray();
                }
                catch (InvalidOperationException)
                {
                    continue;
                }
                Form form = forms.FirstOrDefault(f => f.GetType().Name == formType && f != previous && f.Visible && f.IsHandleCreated);
                if (form != null)
                {
                    return form;
                }
            }
            throw new Exception("no " + formType + " was shown");
        }
    }
}
