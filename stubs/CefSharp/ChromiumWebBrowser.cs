// Stand-in for the CefSharp embedded browser (a renderer, not rebuilt). ChromiumWebBrowser is a
// plain WinForms Control holding a Label with the address it was created with; no page is
// loaded. RegisterJsObject puts the object in the process-wide registry of the page console
// (JsConsole), where lines typed on standard input reach it.
using System.Drawing;
using System.Windows.Forms;

namespace CefSharp.WinForms
{
    public class ChromiumWebBrowser : Control, IWebBrowser
    {
        private readonly Label addressLabel;
        private readonly IBrowser browser = new StandInBrowser();

        /// <summary>
        /// Shows the address. The second argument stands for CefSharp's request context and is
        /// ignored.
        /// </summary>
        public ChromiumWebBrowser(string address, object requestContext = null)
        {
            addressLabel = new Label
            {
                Text = address ?? "",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.Gray,
                AutoSize = false,
            };
            Controls.Add(addressLabel);
            JsConsole.EnsureStarted();
        }

        /// <summary>Held only; there are no key events from a page.</summary>
        public IKeyboardHandler KeyboardHandler { get; set; }

        public IBrowser GetBrowser()
        {
            return browser;
        }

        /// <summary>
        /// Makes the object callable from standard input as <c>name.method(args)</c>. A later
        /// registration of the same name, from this or any other browser, replaces the earlier.
        /// </summary>
        public void RegisterJsObject(string name, object objectToBind)
        {
            JsConsole.Register(name, objectToBind);
        }
    }
}
