// Stand-in for the CefSharp embedded browser (a renderer, not rebuilt). Cef.Initialize starts no
// browser engine: it records the settings and starts the page console (JsConsole), which plays
// the page's part from standard input. Cef.Shutdown has nothing to end.
using CefSharp.WinForms;

namespace CefSharp
{
    /// <summary>Process-wide switches; they are only held here.</summary>
    public static class CefSharpSettings
    {
        public static bool LegacyJavascriptBindingEnabled { get; set; }

        /// <summary>True by default, as in CefSharp, so the program hooks Cef.Shutdown on exit.</summary>
        public static bool ShutdownOnExit { get; set; } = true;
    }

    public static class Cef
    {
        private static readonly object sync = new object();
        private static CefSettings settings;

        /// <summary>The settings passed to Initialize (null before it), kept for inspection.</summary>
        internal static CefSettings Settings
        {
            get { lock (sync) return settings; }
        }

        /// <summary>Records the settings and starts the page console. Always succeeds.</summary>
        public static bool Initialize(CefSettings cefSettings)
        {
            lock (sync) settings = cefSettings;
            JsConsole.EnsureStarted();
            return true;
        }

        /// <summary>Nothing to end: there is no engine, and the console reader is a background thread.</summary>
        public static void Shutdown()
        {
        }
    }
}
