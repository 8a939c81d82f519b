using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace kabaladriver.Tests
{
    static class TestUi
    {
        /// <summary>
        /// Waits for a shown form of that type other than the one given and returns it.
        /// </summary>
        public static Form Shown(string formType, Form previous = null, Func<Form, bool> match = null)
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
                Form form = forms.FirstOrDefault(f => f.GetType().Name == formType && f != previous && f.Visible && f.IsHandleCreated && (match == null || match(f)));
                if (form != null)
                {
                    return form;
                }
            }
            throw new Exception("no " + formType + " was shown; shown: " + string.Join(", ", Application.OpenForms.Cast<Form>().ToArray().Where(f => f.Visible).Select(f => f.GetType().Name + " " + f.Text)));
        }

        /// <summary>
        /// Waits for a shown form of that type other than the one given, ticks the check box
        /// named, if any, and clicks its button by name on the form's thread; returns the form.
        /// </summary>
        public static Form Click(string formType, string button, Form previous = null, string check = null)
        {
            Form form = Shown(formType, previous);
            form.Invoke((MethodInvoker)(() =>
            {
                if (check != null)
                {
                    ((CheckBox)form.Controls.Find(check, true)[0]).Checked = true;
                }
                ((Button)form.Controls.Find(button, true)[0]).PerformClick();
            }));
            return form;
        }
    
        /// <summary>
        /// Waits until the condition holds, for at most the seconds given.
        /// </summary>
        public static void Until(Func<bool> done, int seconds = 60)
        {
            for (int i = 0; i < seconds * 5 && !done(); i++)
            {
                Thread.Sleep(200);
            }
            Assert.True(done());
        }
    }
}
