// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;

namespace Autodesk.Revit.DB
{
    public class ExternalDefinitionCreationOptions
    {
        public ExternalDefinitionCreationOptions(string name, ForgeTypeId dataType)
        {
            Name = name;
            Type = dataType;
        }

        public string Name { get; set; }

        public ForgeTypeId Type { get; set; }

        /// <summary>Empty means a new GUID is made when the definition is created.</summary>
        public Guid GUID { get; set; }

        public string Description { get; set; } = "";

        public bool Visible { get; set; } = true;

        public bool UserModifiable { get; set; } = true;

        public bool HideWhenNoValue { get; set; }
    }
}
