/*
 * Holds the single-line diagram equipment catalogue. Load scans the Revit document's families into
 * panel, transformer and other candidate lists, then reads a tab-separated customization file
 * whose TYPE, ONE-LINE and MODEL rows fill the static group, one-line and model collections. The
 * lookup methods below only read those collections, so Load must run first, and each Load replaces
 * what the previous one built. Groups are linked across the collections by Id, while Group,
 * OneLine and Model compare by their name fields alone. TypeList keeps its own per-graphic cache,
 * which Load also clears.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Autodesk.Revit.DB;
using ZallaNix.Customization;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix
{
    public static partial class OneLineDiagram
    {
        public partial class EquipmentGraphics
        {
            /// <summary>
            /// A group read from a TYPE row. Id links it to ONE-LINE and MODEL rows, but equality
            /// and hashing use Name only, so two groups with the same name and different Ids
            /// compare equal.
            /// </summary>
            public class Group: IEquatable<Group>
            {
                /// <summary>
                /// Category of a group. Load maps the fourth TYPE field PANEL or TRANSFORMER to the
                /// matching value, and any other text to OTHER.
                /// </summary>
                public enum GroupType
                {
                    PANEL,
                    TRANSFORMER,
                    OTHER
                }

                public int Id;
                public string Name;
                public GroupType Type;

                /// <summary>
                /// Transformer is checked only inside the panel branch, so an instance that
                /// DistributionEquipment.IsXFMR accepts but IsPanel rejects still comes out as
                /// OTHER.
                /// </summary>
                public static GroupType GetGroupTypeImpl(FamilyInstance fi)
                {
                    GroupType type = GroupType.OTHER;
                    if (DistributionEquipment.IsPanel(fi))
                    {
                        if (DistributionEquipment.IsXFMR(fi))
                        {
                            type = GroupType.TRANSFORMER;
                        }
                        else
                        {
                            type = GroupType.PANEL;
                        }
                    }
                    return type;
                }

                public override string ToString()
                {
                    return Name;
                }

                /// <summary>
                /// Gives the same result as GetGroupTypeImpl for the same instance.
                /// </summary>
                public static GroupType GetGroupType(FamilyInstance fi)
                {
                    return GetGroupTypeImpl(fi);
                }

                //Override Equals and GetHasCode mehods
                public override bool Equals(object obj)
                {
                    // Null and non-Group objects are unequal; a Group goes on to the typed
                    // overload, which compares Name.
                    if (obj == null)
                        return false;

                    Group objAsPart = obj as Group;
                    if (objAsPart == null)
                        return false;
                    else
                        return Equals(objAsPart);
                }
                public bool Equals(Group other)
                {
                    if (other == null)
                        return false;
                    // Only Name decides here; Id and Type play no part.
                    if (Name == other.Name)
                        return true;
                    else
                        return false;
                }
                public override int GetHashCode()
                {
                    // The hash follows Name so that groups equal under Equals land in the same
                    // hash bucket.
                    return Name.GetHashCode();
                }

                public static bool operator ==(Group info1, Group info2)
                {
                    // The casts to object keep this check from calling the operator again; when
                    // either side is null, Object.Equals returns true only if both are null.
                    if ((object)info1 == null || (object)info2 == null)
                        return Object.Equals(info1, info2);

                    return info1.Equals(info2);
                }

                public static bool operator !=(Group info1, Group info2)
                {
                    if ((object)info1 == null || (object)info2 == null)
                        return !Object.Equals(info1, info2);

                    return !(info1.Equals(info2));
                }
            }

            /// <summary>
            /// One ONE-LINE row: a display Name, the graphic File it uses, and the GroupId of the
            /// group it belongs to.
            /// </summary>
            public class OneLine
            {
                public string Name;
                public string File;
                public int GroupId;

                public override string ToString()
                {
                    return Name;
                }

                public override bool Equals(object obj)
                {
                    // Matches another OneLine or a plain string by Name, so comparing a OneLine
                    // with its name string also returns true.
                    if (obj is OneLineDiagram.EquipmentGraphics.OneLine && Name == (obj as OneLineDiagram.EquipmentGraphics.OneLine).Name)
                    {
                        return true;
                    }
                    else if (obj is string && Name == (obj as string))
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }

                public override int GetHashCode()
                {
                    return Name.GetHashCode();
                }
            }

            /// <summary>
            /// A family assigned to a group. Rows from MODEL lines and families added automatically
            /// in Load share this type, and equality uses FamilyName only.
            /// </summary>
            public class Model: IEquatable<Model>
            {
                public string FamilyName;
                public int GroupId;

                /// <summary>
                /// An empty family name with GroupId -1 marks a model not yet tied to a group;
                /// Family treats the empty name as no family.
                /// </summary>
                public Model()
                {
                    FamilyName = "";
                    GroupId = -1;
                }

                /// <summary>
                /// Load uses this for the automatically added families, whose GroupId stays -1 even
                /// after they are placed in a group's list.
                /// </summary>
                public Model(string _familyName)
                {
                    FamilyName = _familyName;
                    GroupId = -1;
                }

                public override string ToString()
                {
                    return FamilyName;
                }

                //Override Equals and GetHasCode mehods
                public override bool Equals(object obj)
                {
                    if (obj == null)
                        return false;

                    Model objAsPart = obj as Model;
                    if (objAsPart == null)
                        return false;
                    else
                        return Equals(objAsPart);
                }
                public bool Equals(Model other)
                {
                    // GroupId is ignored, so the same family listed under two groups compares
                    // equal.
                    if (other == null)
                        return false;
                    if (FamilyName == other.FamilyName)
                        return true;
                    else
                        return false;
                }
                public override int GetHashCode()
                {
                    return FamilyName.GetHashCode();
                }

                public static bool operator ==(Model info1, Model info2)
                {
                    if ((object)info1 == null || (object)info2 == null)
                        return Object.Equals(info1, info2);

                    return info1.Equals(info2);
                }

                public static bool operator !=(Model info1, Model info2)
                {
                    if ((object)info1 == null || (object)info2 == null)
                        return !Object.Equals(info1, info2);

                    return !(info1.Equals(info2));
                }

                /// <summary>
                /// Scans every Family element in doc and returns the first whose Name equals
                /// FamilyName exactly. An empty name or no match gives null.
                /// </summary>
                public Family Family(Document doc)
                {
                    if (FamilyName != "")
                    {
                        FilteredElementCollector families = new FilteredElementCollector(doc);
                        families.OfClass(typeof(Family));
                        foreach (Element element in families.ToElements())
                        {
                            Family f = element as Family;
                            if (f != null)
                            {
                                if (f.Name == FamilyName)
                                {
                                    return f;
                                }
                            }
                        }
                    }

                    return null;
                }
            } //End of class Model


            /// <summary>
            /// Static state filled by Load. GroupList holds every TYPE row in file order, and the
            /// three GroupList* collections split the same Group objects by type.
            /// </summary>
            public static ObservableCollection<Group> GroupListTransformer = new();
            public static ObservableCollection<Group> GroupListOther = new();
            public static List<OneLine> OneLineListTransformer = new();
            public static List<OneLine> OneLineListOther = new();
            public static ObservableCollection<Group> GroupList = new();
            public static ObservableCollection<Group> GroupListPanel = new();
            /// <summary>
            /// One-lines and models are keyed by group Id. A key can exist with no matching group
            /// when a row names an Id that no TYPE row defines.
            /// </summary>
            public static Dictionary<int, List<OneLine>> OneLineList = new();
            public static List<OneLine> OneLineListPanel = new();
            public static Dictionary<int, List<Model>> ModelList = new();
            /// <summary>
            /// Per-graphic cache used by TypeList; Load clears it.
            /// </summary>
            private static Dictionary<string, List<string>> _typeList = new();

            /// <summary>
            /// Returns false, after a message, when the file is missing or cannot be opened or when
            /// its two header lines are wrong; otherwise it fills the collections and returns true.
            /// </summary>
            public static bool Load(Document doc)
            {
                //Step 1: Get all families in project that are equipment
                //
                List<string> defaultPanelFamilies = new();
                List<string> defaultXFMRFamilies = new();
                List<string> noneDefaultPanelFamilies = new();
                List<string> noneDefaultXFMRFamilies = new();
                // Only a family's category, and for electrical equipment its part type, decide
                // which list its name joins, and each name is added once per list.
                FilteredElementCollector collector = new FilteredElementCollector(doc);
                collector.OfClass(typeof(Family));
                foreach (Element element in collector.ToElements())
                {
                    Family f = element as Family;
                    if (f != null)
                    {
                        // Electrical equipment families whose part type is OtherPanel, PanelBoard
                        // or SwitchBoard count as panels, and Transformer counts as transformers.
                        // Other part types, and families without the parameter, are skipped.
                        if (f.FamilyCategoryId.GetIntValue() == (int)BuiltInCategory.OST_ElectricalEquipment)
                        {
                            Parameter p = f.get_Parameter(BuiltInParameter.FAMILY_CONTENT_PART_TYPE);
                            if (p != null)
                            {
                                PartType ptype = (PartType)p.AsInteger();

                                if (ptype == PartType.OtherPanel)
                                {
                                    if (!defaultPanelFamilies.Contains(f.Name))
                                    {
                                        defaultPanelFamilies.Add(f.Name);
                                    }
                                }
                                else if (ptype == PartType.PanelBoard)
                                {
                                    if (!defaultPanelFamilies.Contains(f.Name))
                                    {
                                        defaultPanelFamilies.Add(f.Name);
                                    }
                                }
                                else if (ptype == PartType.SwitchBoard)
                                {
                                    if (!defaultPanelFamilies.Contains(f.Name))
                                    {
                                        defaultPanelFamilies.Add(f.Name);
                                    }
                                }
                                else if (ptype == PartType.Transformer)
                                {
                                    if (!defaultXFMRFamilies.Contains(f.Name))
                                    {
                                        defaultXFMRFamilies.Add(f.Name);
                                    }
                                }

                            }
                        }
                        else if (f.FamilyCategoryId.GetIntValue() == (int)BuiltInCategory.OST_MechanicalEquipment)
                        {
                            // Mechanical equipment names go to noneDefaultPanelFamilies and
                            // electrical fixture names to noneDefaultXFMRFamilies; Step 3 gives
                            // both lists to OTHER groups.
                            if (!noneDefaultPanelFamilies.Contains(f.Name))
                            {
                                noneDefaultPanelFamilies.Add(f.Name);
                            }
                        }
                        else if (f.FamilyCategoryId.GetIntValue() == (int)BuiltInCategory.OST_ElectricalFixtures)
                        {
                            if (!noneDefaultXFMRFamilies.Contains(f.Name))
                            {
                                noneDefaultXFMRFamilies.Add(f.Name);
                            }
                        }
                    }
                }

                // Sorting here fixes the order in which Step 3 appends families to each group's
                // model list. The comparer is disposed once the four sorts are done.
                using (DMUtil.NaturalComparer nc = new DMUtil.NaturalComparer())
                {
                    defaultPanelFamilies.Sort(nc);
                    defaultXFMRFamilies.Sort(nc);
                    noneDefaultPanelFamilies.Sort(nc);
                    noneDefaultXFMRFamilies.Sort(nc);
                }

                //Step 2: Parse the equipment graphics file
                //
                GroupList.Clear();
                // Everything is emptied before the file checks, and nothing is added before the
                // header passes. A failed Load therefore leaves all collections empty rather than
                // holding the previous data.
                GroupListPanel.Clear();
                GroupListTransformer.Clear();
                GroupListOther.Clear();
                OneLineList.Clear();
                OneLineListPanel.Clear();
                OneLineListTransformer.Clear();
                OneLineListOther.Clear();
                ModelList.Clear();
                _typeList.Clear();

                // LoadGraphicsFile may prompt the user and check again until the file exists or
                // the user declines.
                if (!LoadGraphicsFile()) { return false; }
                string file = System.IO.Path.Combine(UserOptions.CustomizationPath(), "dme-equipment.txt");
                System.IO.StreamReader reader;
                try
                {
                    reader = new System.IO.StreamReader(file);
                }
                catch (Exception e)
                {
                    // A file that cannot be opened ends Load with false after the exception
                    // message.
                    DMCommand.HandleExceptionMessage("Error loading single-line diagram equipment information.\nCould not open file dme-equipment.txt.", "Load DME-EQUIPMENT.txt", "LoadFamily:DME-EQUIPMENT.txt", e, null);
                    return false;
                }

                //Step 2A: Read first
                //
                string sLine = "";
                string[] items = null;
                // Header line one must have *META as its first field, after quotes are stripped
                // from each tab-separated field.
                sLine = reader.ReadLine();
                if (sLine == null)
                {
                    DMUtil.MessageBox("Error loading single-line diagram equipment information.\nCould not read first line in file dme-equipment.txt.");
                    return false;
                }
                else
                {
                    items = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(sLine.Split('\t'), s => RemoveQuotes(s)));
                    if (items.Count() < 1 || items[0] != "*META")
                    {
                        DMUtil.MessageBox("Error loading single-line diagram equipment information.\nCould not process first line in file dme-equipment.txt.");
                        return false;
                    }
                }

                //Step 2B: Check first comment file version
                //
                sLine = reader.ReadLine();
                if (sLine == null)
                {
                    DMUtil.MessageBox("Error loading single-line diagram equipment information.\nCould not read second line in file dme-equipment.txt.");
                    return false;
                }
                else
                {
                    items = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(sLine.Split('\t'), s => RemoveQuotes(s)));
                    // Header line two must have "1" in its second field; no other format version
                    // is accepted.
                    if (items.Count() < 2 || items[1] != "1")
                    {
                        DMUtil.MessageBox("Error loading single-line diagram equipment information.\nCould not process second line in file dme-equipment.txt.");
                        return false;
                    }
                }

                //Step 2C: Read equipment
                //
                sLine = reader.ReadLine();
                while (sLine != null)
                {
                    items = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(sLine.Split('\t'), s => RemoveQuotes(s)));
                    // Rows are dispatched on their first field. Rows with too few fields, or with
                    // any other first field, are skipped without a message.
                    if (items.Count() >= 1)
                    {
                        if (items[0] == "TYPE")
                        {
                            // Example: the fields TYPE, 3, Main, PANEL give a Group with Id
                            // DMUtil.atoi("3"), Name Main and Type PANEL, added to GroupListPanel
                            // and GroupList.
                            if (items.Count() >= 4)
                            {
                                Group group = new Group();
                                group.Id = DMUtil.atoi(items[1]);
                                group.Name = items[2];
                                if (items[3] == "PANEL")
                                {
                                    group.Type = Group.GroupType.PANEL;
                                    GroupListPanel.Add(group);
                                }
                                else if (items[3] == "TRANSFORMER")
                                {
                                    group.Type = Group.GroupType.TRANSFORMER;
                                    GroupListTransformer.Add(group);
                                }
                                else
                                {
                                    group.Type = Group.GroupType.OTHER;
                                    GroupListOther.Add(group);
                                }
                                // Every group also goes into GroupList, which the ONE-LINE lookup
                                // and Step 3 search.
                                GroupList.Add(group);
                            }
                        }
                        else if (items[0] == "ONE-LINE")
                        {
                            if (items.Count() >= 4)
                            {
                                OneLine ol = new OneLine();
                                ol.Name = items[1];
                                ol.File = items[2];
                                ol.GroupId = DMUtil.atoi(items[3]);
                                List<OneLine> lol = null;
                                // Removing the key and adding the same list back under it has the
                                // effect of appending the row, so a group's one-lines keep file
                                // order.
                                if (OneLineList.TryGetValue(ol.GroupId, out lol))
                                {
                                    OneLineList.Remove(ol.GroupId);
                                }
                                else
                                {
                                    lol = new List<OneLine>();
                                }
                                lol.Add(ol);
                                OneLineList.Add(ol.GroupId, lol);

                                // The group must come from a TYPE row earlier in the file. A
                                // ONE-LINE row naming a later or unknown group goes only into
                                // OneLineList, not into any per-type list.
                                Group g = GroupList.FirstOrDefault(x => x.Id == ol.GroupId);
                                if (g != null)
                                {
                                    if (g.Type == Group.GroupType.PANEL)
                                    {
                                        OneLineListPanel.Add(ol);
                                    }
                                    else if (g.Type == Group.GroupType.TRANSFORMER)
                                    {
                                        OneLineListTransformer.Add(ol);
                                    }
                                    else if (g.Type == Group.GroupType.OTHER)
                                    {
                                        OneLineListOther.Add(ol);
                                    }
                                }
                            }
                        }
                        else if (items[0] == "MODEL")
                        {
                            // A MODEL row needs a family name and a group Id; for example, MODEL,
                            // Switchgear, 3 appends Switchgear to ModelList[3].
                            if (items.Count() >= 3)
                            {
                                Model m = new Model();
                                m.FamilyName = items[1];
                                m.GroupId = DMUtil.atoi(items[2]);
                                List<Model> lm = null;
                                if (ModelList.TryGetValue(m.GroupId, out lm))
                                {
                                    ModelList.Remove(m.GroupId);
                                }
                                else
                                {
                                    lm = new List<Model>();
                                }
                                lm.Add(m);
                                ModelList.Add(m.GroupId, lm);

                                // A family listed explicitly is dropped from all four automatic
                                // lists, so Step 3 does not add it a second time to any group.
                                defaultPanelFamilies.Remove(m.FamilyName);
                                defaultXFMRFamilies.Remove(m.FamilyName);
                                noneDefaultPanelFamilies.Remove(m.FamilyName);
                                noneDefaultXFMRFamilies.Remove(m.FamilyName);
                            }
                        }
                    }

                    sLine = reader.ReadLine();
                }

                reader.Close();

                //Step 3: Add the remaining families to each group by type
                //
                foreach(Group g in GroupList)
                {
                    // Each group's list starts with its MODEL rows in file order and then gets the
                    // remaining document families for its type. Entries for Ids with no TYPE row
                    // stay as they were read.
                    List<Model> model = null;
                    if (ModelList.TryGetValue(g.Id, out model))
                    {
                        ModelList.Remove(g.Id);
                    }
                    else
                    {
                        model = new List<Model>();
                    }
                    
                    if (g.Type == Group.GroupType.PANEL)
                    {
                        foreach(string s in defaultPanelFamilies)
                        {
                            model.Add(new Model(s));
                        }

                        
                    }
                    else if (g.Type == Group.GroupType.TRANSFORMER)
                    {
                        foreach (string s in defaultXFMRFamilies)
                        {
                            model.Add(new Model(s));
                        }
                    }
                    else
                    {
                        // OTHER groups get the electrical fixture names first, then the mechanical
                        // equipment names, each in sorted order.
                        foreach (string s in noneDefaultXFMRFamilies)
                        {
                            model.Add(new Model(s));
                        }
                        foreach (string s in noneDefaultPanelFamilies)
                        {
                            model.Add(new Model(s));
                        }
                    }

                    // Every group in GroupList ends up with a key in ModelList, even when its list
                    // is empty.
                    ModelList.Add(g.Id, model);
                }

                return true;
            }
            public static Group? GetGroupFromGraphic(string graphic)
            {
                // Searches every group's one-lines in dictionary order and takes the first whose
                // File matches exactly. If that one-line's group Id has no TYPE row, the result is
                // null.
                OneLine match = OneLineList.Values.SelectMany(list => list).FirstOrDefault(o => o.File == graphic);
                if (match != null)
                {
                    return GroupList.FirstOrDefault(g => g.Id == match.GroupId);
                }
                return null;
            }
            public static Group? GetGroupFromGraphic(Group.GroupType type, string graphic)
            {
                // Restricts the search to groups of one type, in GroupList order. A graphic used
                // by groups of several types therefore resolves to the first group of the
                // requested type.
                var groupsOfTypePanel = GroupList.Where(g => g.Type == type);
                foreach (var group in groupsOfTypePanel)
                {
                    if (OneLineList.TryGetValue(group.Id, out List<OneLine> oneLinesInGroup))
                    {
                        var match = oneLinesInGroup.FirstOrDefault(o => o.File == graphic);
                        if (match != null)
                        {
                            return group;
                        }
                    }
                }
                return null;
            }

            public static List<string> OneLineGroupList(Group.GroupType type)
            {
                // Names of the groups of that type, in file order, with duplicates kept.
                return GroupList.Where(x => x.Type == type).Select(x => x.Name).ToList();
            }
            public static List<string> OneLineList_fromGroup_label(Group group)
            {
                // Returns a new list, which is empty when the group has no ONE-LINE rows, so
                // callers may change it. Labels from this method and files from the next line up
                // by index.
                if (OneLineList.ContainsKey(group.Id))
                {
                    return new List<string>(OneLineList[group.Id].Select(x => x.Name));
                }
                else
                {
                    return new List<string>();
                }
            }
            public static List<string> OneLineList_fromGroup_family(Group group)
            {
                if(OneLineList.ContainsKey(group.Id))
                {
                    return new List<string>(OneLineList[group.Id].Select(x => x.File));
                }
                else
                {
                    return new List<string>();
                }
            }

            /// <summary>
            /// PANEL is answered from OneLineListPanel, which holds only one-lines whose group was
            /// read before them. Other types go to OneLineList_labelImpl.
            /// </summary>
            public static List<string> OneLineList_label(Group.GroupType type)
            {
                if (type == Group.GroupType.PANEL)
                {
                    return new List<string>(OneLineListPanel.Select(x => x.Name));
                }
                else
                {
                    return OneLineList_labelImpl(type);
                }
            }
            /// <summary>
            /// Uses the same split as OneLineList_label but returns File instead of Name, so for
            /// panels the two lists pair up by index.
            /// </summary>
            public static List<string> OneLineList_family(Group.GroupType type)
            {
                if (type == Group.GroupType.PANEL)
                {
                    return new List<string>(OneLineListPanel.Select(x => x.File));
                }
                else
                {
                    return OneLineList_familyImpl(type);
                }
            }

            /// <summary>
            /// On a miss, the result of LoadFamilySymbolList is stored under sGraphic. The cache is
            /// not keyed by document, so doc is used only on a miss, and entries last until Load
            /// clears them. Copies are returned so callers cannot change the cache.
            /// </summary>
            public static List<string> TypeList(string sGraphic, Document doc)
            {
                List<string> ret = null;
                if (_typeList.TryGetValue(sGraphic, out ret))
                {
                    return new List<string>(ret);
                }
                else
                {
                    var ttt = LoadFamilySymbolList(sGraphic, doc);
                    _typeList.Add(sGraphic, new List<string>(ttt));
                    return new List<string>(ttt);
                }
            }

            /// <summary>
            /// Checks that OneLineDiagram.EquipmentFileName exists in the customization folder. If
            /// it does not, a dialog result of 1 runs the User Options command and checks again
            /// through recursion; any other result returns false.
            /// </summary>
            private static bool LoadGraphicsFile()
            {
                string file = System.IO.Path.Combine(UserOptions.CustomizationPath(), OneLineDiagram.EquipmentFileName);
                string error = "Error loading " + OneLineDiagram.ViewLabelName + " diagram equipment information. Could not find file " + OneLineDiagram.EquipmentFileName + ".\n\nRun the User Options command to confirm your customization folder path is correct and that the file exists in that folder.";

                if (!System.IO.File.Exists(file))
                {
                    int ret = DMUtil.DoTaskDialog("Error Loading " + OneLineDiagram.ViewLabelNameTitle + " Diagram Equipment", error, "Run User Options", "Ignore", 1, true);
                    if (ret == 1)
                    {
                        OneLineDiagram.RunUserOptionsImpl();

                        return LoadGraphicsFile();
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return true;
                }
            }

        }
    }
}
