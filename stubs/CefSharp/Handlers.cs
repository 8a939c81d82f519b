// Stand-in for the CefSharp embedded browser (a renderer, not rebuilt). The handler interfaces
// the program implements, and the types in their signatures, are declared so its handlers
// compile; with no engine, nothing ever calls them.
using System;
using System.Collections.Generic;
using CefSharp.Enums;

namespace CefSharp
{
    /// <summary>
    /// Only KeyUp is declared here; CefSharp's KeyType also has RawKeyDown, KeyDown and Char, and
    /// KeyUp has the same value 2 there.
    /// </summary>
    public enum KeyType
    {
        KeyUp = 2,
    }

    [Flags]
    public enum CefEventFlags
    {
        ControlDown = 1 << 2,
    }

    public enum CefMenuCommand
    {
    }

    public struct DraggableRegion
    {
    }

    public interface IFrame
    {
    }

    public interface IDragData
    {
    }

    public interface IContextMenuParams
    {
    }

    public interface IRunContextMenuCallback
    {
    }

    /// <summary>
    /// Only Clear is declared; CefSharp's IMenuModel has many more menu members.
    /// </summary>
    public interface IMenuModel
    {
        bool Clear();
    }

    public interface IKeyboardHandler
    {
        bool OnKeyEvent(IWebBrowser browserControl, IBrowser browser, KeyType type, int windowsKeyCode, int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey);
        bool OnPreKeyEvent(IWebBrowser browserControl, IBrowser browser, KeyType type, int windowsKeyCode, int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey, ref bool isKeyboardShortcut);
    }

    public interface IDragHandler
    {
        bool OnDragEnter(IWebBrowser browserControl, IBrowser browser, IDragData dragData, DragOperationsMask mask);
        void OnDraggableRegionsChanged(IWebBrowser browserControl, IBrowser browser, IFrame frame, IList<DraggableRegion> regions);
    }

    public interface IContextMenuHandler
    {
        void OnBeforeContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model);
        bool OnContextMenuCommand(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, CefMenuCommand commandId, CefEventFlags eventFlags);
        void OnContextMenuDismissed(IWebBrowser browserControl, IBrowser browser, IFrame frame);
        bool RunContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model, IRunContextMenuCallback callback);
    }
}

namespace CefSharp.Enums
{
    [Flags]
    public enum DragOperationsMask : uint
    {
    }
}
