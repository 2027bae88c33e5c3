// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;

namespace Autodesk.Windows
{
    /// <summary>The stand-in host has no main window, so its handle is zero (no owner).</summary>
    public static class ComponentManager
    {
        public static IntPtr ApplicationWindow => IntPtr.Zero;
    }
}
