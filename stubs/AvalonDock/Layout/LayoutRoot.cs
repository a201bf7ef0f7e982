// Part of the stand-in for the AvalonDock docking library (see DockingManager.cs).
using System.Collections.Generic;

namespace Xceed.Wpf.AvalonDock.Layout
{
    /// <summary>
    /// A saved arrangement: the documents' ContentIds in tab order, and the active one.
    /// </summary>
    public class LayoutRoot
    {
        public List<string> ContentIds { get; } = new List<string>();
        public string ActiveContentId { get; set; }
    }
}
