/*
 * Drag handler for the embedded browser. OnDragEnter returns true, which in CefSharp cancels a
 * drag into the page, and both draggable-region callbacks ignore the regions they are given.
 */
using CefSharp;
using CefSharp.Enums;
using System.Collections.Generic;

namespace kabaladriver
{
    class ChromiumDragHandler : IDragHandler
    {
        public bool OnDragEnter(IWebBrowser browserControl, IBrowser browser, IDragData dragData, DragOperationsMask mask)
        {
            return true;
        }

        public void OnDraggableRegionsChanged(IWebBrowser browserControl, IBrowser browser, IList<DraggableRegion> regions)
        {

        }

        public void OnDraggableRegionsChanged(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IList<DraggableRegion> regions)
        {

        }
    }
}
