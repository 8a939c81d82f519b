// Stand-in for the CefSharp embedded browser (a renderer, not rebuilt). IBrowser's actions
// (close, reload, developer tools) have no page to act on and do nothing; EvaluateScriptAsync
// writes the script to standard output as "js: <script>" instead of running it.
using System.Threading.Tasks;

namespace CefSharp
{
    public interface IWebBrowser
    {
    }

    public interface IBrowser
    {
        void CloseBrowser(bool forceClose);
        void Reload(bool ignoreCache = false);
        void ShowDevTools();
    }

    /// <summary>The IBrowser behind every ChromiumWebBrowser: all its actions do nothing.</summary>
    internal sealed class StandInBrowser : IBrowser
    {
        public void CloseBrowser(bool forceClose) { }
        public void Reload(bool ignoreCache = false) { }
        public void ShowDevTools() { }
    }

    /// <summary>The outcome of a script; here always a success with no result.</summary>
    public class JavascriptResponse
    {
        public bool Success { get; set; }
        public object Result { get; set; }
    }

    public static class WebBrowserExtensions
    {
        /// <summary>
        /// Writes the script to standard output as one line "js: &lt;script&gt;" (line breaks in
        /// the script become spaces) and returns a finished response: Success true, Result null.
        /// </summary>
        public static Task<JavascriptResponse> EvaluateScriptAsync(this IWebBrowser browser, string script)
        {
            JsConsole.WriteLine("js: " + JsConsole.OneLine(script));
            return Task.FromResult(new JavascriptResponse { Success = true, Result = null });
        }

        /// <summary>There are no developer tools to close.</summary>
        public static void CloseDevTools(this IWebBrowser browser)
        {
        }
    }
}
