// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>What a model file's header says; reading it needs Revit.</summary>
    public class BasicFileInfo
    {
        private BasicFileInfo()
        {
        }

        public string Format => throw new NotSupportedException("BasicFileInfo.Format");

        public static BasicFileInfo Extract(string file) => throw new NotSupportedException("BasicFileInfo.Extract");
    }
}
