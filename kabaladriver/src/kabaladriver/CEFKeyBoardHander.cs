/*
 * Handles browser keyboard events: on key release, F5 reloads the page and F12 opens the developer
 * tools, and CommonForm attaches it to its browser. Neither method consumes a key, so every key
 * event still reaches the page as usual.
 */
using CefSharp;
using System;
using System.Windows.Forms;

namespace kabaladriver
{
    class CEFKeyBoardHander : IKeyboardHandler
    {
        public bool OnKeyEvent(IWebBrowser browserControl,IBrowser browser, KeyType type, int windowsKeyCode, int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey)
        {
            // Acting on KeyUp only means each press acts once, on release. The IsDefined check
            // keeps the cast to Keys from producing an unnamed value.
            if (type == KeyType.KeyUp && Enum.IsDefined(typeof(Keys), windowsKeyCode))
            {
		switch ((Keys)windowsKeyCode)
                {
                    case Keys.F5:
                        // Ctrl held reloads bypassing the cache, whatever flags come with it (Num
                        // Lock, Caps Lock, Shift); F5 without Ctrl does a normal reload.
                        if ((modifiers & CefEventFlags.ControlDown) == CefEventFlags.ControlDown)
                            browser.Reload(true);
                        else
                            browser.Reload();
                        break;
                    case Keys.F12:
                        browser.ShowDevTools();
                        break;
                }
            }

            // Returning false leaves the event unhandled, so the browser goes on to process it
            // normally.
            return false;
        }
	public bool OnPreKeyEvent(IWebBrowser browserControl,IBrowser browser, KeyType type, int windowsKeyCode, int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey, ref bool isKeyboardShortcut)
        {
            return false;
        }
    }
}
