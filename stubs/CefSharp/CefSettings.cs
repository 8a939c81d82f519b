// Stand-in for the CefSharp embedded browser (a renderer, not rebuilt). CefSettings only holds
// the values the program sets; nothing reads them to start an engine.
using System.Collections.Generic;

namespace CefSharp.WinForms
{
    public class CefSettings
    {
        /// <summary>Command-line switches for the engine, switch name to value.</summary>
        public Dictionary<string, string> CefCommandLineArgs { get; } = new Dictionary<string, string>();

        public string Locale { get; set; }
        public string UserAgent { get; set; }
        public string UserDataPath { get; set; }
        public string CachePath { get; set; }
        public string AcceptLanguageList { get; set; }
        public bool PersistSessionCookies { get; set; }
    }
}
