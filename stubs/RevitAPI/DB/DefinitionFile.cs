// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    /// <summary>A shared-parameter file as Application.OpenSharedParameterFile opened it; groups and definitions are kept in memory.</summary>
    public class DefinitionFile
    {
        /// <summary>The DATATYPE words of the file and the specs they stand for.</summary>
        private static readonly Dictionary<string, ForgeTypeId> Specs = new Dictionary<string, ForgeTypeId>
        {
            ["TEXT"] = SpecTypeId.String.Text,
            ["MULTILINETEXT"] = SpecTypeId.String.MultilineText,
            ["INTEGER"] = SpecTypeId.Int.Integer,
            ["YESNO"] = SpecTypeId.Boolean.YesNo,
            ["NUMBER"] = SpecTypeId.Number,
            ["LENGTH"] = SpecTypeId.Length,
            ["AREA"] = SpecTypeId.Area,
            ["VOLUME"] = SpecTypeId.Volume,
            ["ELECTRICAL_CURRENT"] = SpecTypeId.Current,
            ["ELECTRICAL_POTENTIAL"] = SpecTypeId.ElectricalPotential,
            ["ELECTRICAL_APPARENT_POWER"] = SpecTypeId.ApparentPower,
            ["ELECTRICAL_POWER"] = SpecTypeId.ElectricalPower,
            ["ELECTRICAL_DEMAND_FACTOR"] = SpecTypeId.DemandFactor,
        };

        internal DefinitionFile()
        {
            Groups = new DefinitionGroups();
        }

        public DefinitionGroups Groups { get; }

        public bool IsReadOnly => false;

        /// <summary>
        /// Reads the tab-separated text: the *GROUP and *PARAM rows name the columns of the GROUP
        /// and PARAM rows after them; other rows (*META, META, # comments) are skipped.
        /// </summary>
        internal static DefinitionFile Read(string path)
        {
            var file = new DefinitionFile();
            var groups = new Dictionary<string, DefinitionGroup>();
            string[] groupHead = null, paramHead = null;
            foreach (var line in System.IO.File.ReadAllLines(path))
            {
                var cells = line.Split('\t');
                if (cells[0] == "*GROUP") groupHead = cells;
                else if (cells[0] == "*PARAM") paramHead = cells;
                else if (cells[0] == "GROUP" && groupHead != null)
                    groups[Cell(groupHead, cells, "ID")] = file.Groups.Create(Cell(groupHead, cells, "NAME"));
                else if (cells[0] == "PARAM" && paramHead != null)
                {
                    string type = Cell(paramHead, cells, "DATATYPE");
                    if (!Specs.TryGetValue(type, out var spec))
                        throw new NotSupportedException("Application.OpenSharedParameterFile (data type " + type + ")");
                    groups[Cell(paramHead, cells, "GROUP")].Definitions.Create(new ExternalDefinitionCreationOptions(Cell(paramHead, cells, "NAME"), spec)
                    {
                        GUID = Guid.Parse(Cell(paramHead, cells, "GUID")),
                        Description = Cell(paramHead, cells, "DESCRIPTION"),
                        Visible = Cell(paramHead, cells, "VISIBLE") != "0",
                        UserModifiable = Cell(paramHead, cells, "USERMODIFIABLE") != "0",
                        HideWhenNoValue = Cell(paramHead, cells, "HIDEWHENNOVALUE") == "1",
                    });
                }
            }
            return file;
        }

        private static string Cell(string[] head, string[] cells, string column)
        {
            int i = Array.IndexOf(head, column);
            return i > 0 && i < cells.Length ? cells[i] : "";
        }
    }
}
