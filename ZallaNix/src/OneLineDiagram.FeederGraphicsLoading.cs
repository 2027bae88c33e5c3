/*
 * Reads the feeder graphics definition for one-line diagrams from a tab-separated text file into
 * shared static lists that other code reads. Load must run first. It clears every list and the
 * type cache, then checks through LoadGraphicsFile that the customization file exists. It then
 * verifies a two-line header and reads TYPE lines into groups and GRAPHIC lines into per-group and
 * per-kind graphic lists. The label and family methods project those lists into parallel name and
 * file lists, and TypeList caches family type names per graphic until the next Load.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

using Autodesk.Revit;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Autodesk.Revit.UI.Selection;

namespace ZallaNix {
    public static partial class OneLineDiagram {

        public partial class FeederGraphics {
            /// <summary>
            /// A group read from a TYPE line. Equality and hashing use Name alone, so two groups
            /// with different Id values but the same Name are equal. A null Name makes GetHashCode
            /// throw.
            /// </summary>
            public class Group : IEquatable<Group> {
                /// <summary>
                /// OTHER takes any TYPE kind text that is not exactly OCP, SEGMENT or ID.
                /// </summary>
                public enum GroupType { OCP, SEGMENT, ID, OTHER };

                public int Id;
                public string Name;
                public GroupType Type;

                public override string ToString() { return Name; }
                public override bool Equals(object obj) {
                    if (obj == null) return false;
                    Group objectAsInfo = obj as Group;
                    // This comparison goes through the == operator below, which settles a null
                    // right side with object.Equals and so does not come back here.
                    if (objectAsInfo == (Group)null) return false;
                    else return Equals(objectAsInfo);
                }
                public bool Equals(Group other) {
                    if (other == (Group)null) return false;
                    if (Name == other.Name) return true;
                    else return false;
                }
                public override int GetHashCode() { return Name.GetHashCode(); }
                /// <summary>
                /// Null on either side is settled by object.Equals, so two nulls are equal and a
                /// null never equals a group; otherwise Name equality decides.
                /// </summary>
                public static bool operator ==(Group info1, Group info2) {
                    if (((object)info1 == null) || ((object)info2 == null))
                        return object.Equals(info1, info2);

                    return info1.Equals(info2);
                }
                public static bool operator !=(Group info1, Group info2) {
                    if (((object)info1 == null) || ((object)info2 == null))
                        return !object.Equals(info1, info2);

                    return !(info1.Equals(info2));
                }
            }

            /// <summary>
            /// One graphic from a GRAPHIC line: a display Name, a family File and the Id of its
            /// group. Equals is true for another OneLine or for a plain string whose value equals
            /// Name; File and GroupId play no part.
            /// </summary>
            public class OneLine {
                public string Name;
                public string File;
                public int GroupId;

                public override string ToString() { return Name; }
                public override bool Equals(object obj) {
                    if (obj is OneLine && Name == (obj as OneLine).Name) {
                        return true;
                    }
                    else if (obj is string && Name == (obj as string)) {
                        return true;
                    }
                    else { return false; }
                }
                public override int GetHashCode() { return Name.GetHashCode(); }
            }

            /// <summary>
            /// After Load, the WithNone list holds the shared None entry first, followed by the
            /// same OCP graphics in the same order as OCPGraphicList.
            /// </summary>
            public static ObservableCollection<Group> OCPGroupList = new ObservableCollection<Group>();
            public static ObservableCollection<FeederGraphics.OneLine> OCPGraphicList = new ObservableCollection<FeederGraphics.OneLine>();
            public static ObservableCollection<FeederGraphics.OneLine> OCPGraphicListWithNone = new ObservableCollection<FeederGraphics.OneLine>();

            /// <summary>
            /// Feeder ID groups and graphics, filled the same way as the OCP lists.
            /// </summary>
            public static ObservableCollection<Group> FeederIdGroupList = new ObservableCollection<Group>();
            public static ObservableCollection<FeederGraphics.OneLine> FeederIdGraphicList = new ObservableCollection<FeederGraphics.OneLine>();
            public static ObservableCollection<FeederGraphics.OneLine> FeederIdGraphicListWithNone = new ObservableCollection<FeederGraphics.OneLine>();

            public static ObservableCollection<Group> GroupList = new ObservableCollection<Group>();
            /// <summary>
            /// Every graphic, keyed by its GroupId, with no duplicate check and whether or not a
            /// TYPE line defined that Id. GraphicListWithNone holds the same lists, each led by the
            /// None entry.
            /// </summary>
            public static Dictionary<int, List<FeederGraphics.OneLine>> GraphicList = new Dictionary<int, List<FeederGraphics.OneLine>>();
            public static Dictionary<int, List<FeederGraphics.OneLine>> GraphicListWithNone = new Dictionary<int, List<FeederGraphics.OneLine>>();

            /// <summary>
            /// Segment graphics have no WithNone list.
            /// </summary>
            public static ObservableCollection<Group> SegmentGroupList = new ObservableCollection<Group>();
            public static ObservableCollection<FeederGraphics.OneLine> SegmentGraphicList = new ObservableCollection<FeederGraphics.OneLine>();

            /// <summary>
            /// Name and file of the None entry that Load puts at the head of every WithNone list.
            /// </summary>
            public static string NoneName = "None";
            public static string NoneFile = "";
            public static string DefaultFeederSegmentName = "Default Feeder Segment";

            /// <summary>
            /// Cache of family type names per graphic name for TypeList, emptied by each Load.
            /// </summary>
            static Dictionary<string, List<string>> _typeList = new Dictionary<string, List<string>>();

            /// <summary>
            /// Labels in list order; with bIncludeNone the first is the None name once Load has
            /// run. FeederIdFamilyList_family returns files in the same order, so index i of both
            /// refers to the same graphic.
            /// </summary>
            public static List<string> FeederIdFamilyList_label(bool bIncludeNone) {
                if (bIncludeNone) {
                    return new List<string>( FeederIdGraphicListWithNone.Select(x => x.Name));
                }
                return new List<string>(FeederIdGraphicList.Select(x => x.Name));
            }

            public static List<string> FeederIdFamilyList_family(bool bIncludeNone) {
                if (bIncludeNone) {
                    return new List<string>(FeederIdGraphicListWithNone.Select(x => x.File));
                }
                return new List<string>(FeederIdGraphicList.Select(x => x.File));
            }

            /// <summary>
            /// Rebuilds all lists from scratch. Returns false, leaving only the None entries in
            /// place, when the file check fails, the file cannot be opened or either header line is
            /// missing or wrong. Returns true once the file is read to its end; body lines that are
            /// too short or have an unknown first field are skipped.
            /// </summary>
            public static bool Load(Autodesk.Revit.DB.Document doc) {
                GroupList.Clear();
                GraphicList.Clear();

                GraphicListWithNone.Clear();
                OCPGroupList.Clear();
                OCPGraphicList.Clear();
                OCPGraphicListWithNone.Clear();

                FeederIdGroupList.Clear();
                FeederIdGraphicList.Clear();
                FeederIdGraphicListWithNone.Clear();

                SegmentGroupList.Clear();
                SegmentGraphicList.Clear();

                _typeList.Clear();

                // This one None object is shared by both WithNone lists and by every per-group
                // list in GraphicListWithNone.
                FeederGraphics.OneLine ol = new FeederGraphics.OneLine();
                ol.Name = FeederGraphics.NoneName;
                ol.File = FeederGraphics.NoneFile;

                OCPGraphicListWithNone.Add(ol);
                FeederIdGraphicListWithNone.Add(ol);

                // A false result here comes after the lists are cleared, so only the None entries
                // remain.
                if (!LoadGraphicsFile()) {
                    return false;
                }

                //
                // LOAD FEEDER-GRAPHICS file
                //

                string fileName = Path.Combine(Customization.UserOptions.CustomizationPath(), "dme-feeders.txt");

                StreamReader sr;
                try {
                    sr = new StreamReader(fileName);
                }
                catch (Exception e) {
                    DMCommand.HandleExceptionMessage("Error loading single-line diagram feeder information.\nCould not open file dme-feeder-graphics.txt.", "Load DME-FEEDERS.txt", "LoadFamily:DME-FEEDERS.txt", e);
                    return false;
                }

                //
                // Read first line and check for the *META marker.
                //
                string sLine = "";
                string[] sSplit = null;
                // Header rule: the first field of line one must be *META and the second field of
                // line two must be 1. Fields are split on tabs, and RemoveQuotes is applied to
                // each one.
                sLine = sr.ReadLine();
                if (sLine == null) {
                    DMUtil.MessageBox("Error loading single-line diagram feeder information.\nCould not read first line in file dme-feeders.txt.");
                    return false;
                }
                sSplit = sLine.Split('\t').Select(s => OneLineDiagram.RemoveQuotes(s)).ToArray();
                if (sSplit.Count() < 1 || sSplit[0] != "*META") {
                    DMUtil.MessageBox("Error loading single-line diagram feeder information.\nCould not process first line in file dme-feeders.txt.");
                    return false;
                }

                //
                // Read second line and check its second field.
                //
                sLine = sr.ReadLine();
                if (sLine == null) {
                    DMUtil.MessageBox("Error loading single-line diagram feeder information.\nCould not read second line in file dme-feeders.txt.");
                    return false;
                }
                sSplit = sLine.Split('\t').Select(s => OneLineDiagram.RemoveQuotes(s)).ToArray();
                if (sSplit.Count() < 2 || sSplit[1] != "1") {
                    DMUtil.MessageBox("Error loading single-line diagram feeder information.\nCould not process second line in file dme-feeders.txt.");
                    return false;
                }

                // Groups are looked up here by Id while reading, so a GRAPHIC line reaches the
                // OCP, ID or segment lists only if its TYPE line came earlier in the file.
                Dictionary<int, Group> groupsById = new Dictionary<int, Group>();

                //
                // Read remaining lines and pull out Types and Graphics
                //
                sLine = sr.ReadLine();
                while (sLine != null) {
                    sSplit = sLine.Split('\t').Select(s => OneLineDiagram.RemoveQuotes(s)).ToArray();
                    if (sSplit.Count() < 1) {
                        sLine = sr.ReadLine();
                        continue;
                    }
                    if (sSplit[0] == "TYPE") {
                        //
                        // TYPE  Id  Name  Type
                        //
                        if (sSplit.Count() < 4) { sLine = sr.ReadLine(); continue; }
                        Group type = new Group();
                        type.Id = DMUtil.atoi(sSplit[1]);
                        if (groupsById.ContainsKey(type.Id)) { sLine = sr.ReadLine(); continue; }
                        type.Name = sSplit[2];
                        if (sSplit[3] == "OCP") {
                            type.Type = Group.GroupType.OCP;
                            OCPGroupList.Add(type);
                        }
                        else if (sSplit[3] == "SEGMENT") {
                            type.Type = Group.GroupType.SEGMENT;
                            SegmentGroupList.Add(type);
                        }
                        else if (sSplit[3] == "ID") {
                            type.Type = Group.GroupType.ID;
                            FeederIdGroupList.Add(type);
                        }
                        else {
                            type.Type = Group.GroupType.OTHER;
                        }

                        GroupList.Add(type);

                        // A TYPE line with an Id already seen is skipped above, so the first
                        // group with each Id is kept and Add does not meet a repeated key.
                        groupsById.Add(type.Id, type);
                    }
                    else if (sSplit[0] == "GRAPHIC") {
                        //
                        // GRAPHIC  Name  File  GroupId
                        //
                        if (sSplit.Count() < 4) { sLine = sr.ReadLine(); continue; }
                        // Example: with TYPE 3 Breakers OCP read earlier, GRAPHIC lines A a.rfa 3
                        // and B b.rfa 3 give GraphicList[3] = [A, B] and GraphicListWithNone[3] =
                        // [None, A, B], and they add A and B to both OCP lists.
                        FeederGraphics.OneLine ol2 = new FeederGraphics.OneLine();
                        ol2.Name = sSplit[1];
                        ol2.File = sSplit[2];
                        ol2.GroupId = DMUtil.atoi(sSplit[3]);

                        List<FeederGraphics.OneLine> list = null;
                        // The existing list is taken out and added back under the same key; the
                        // list object itself is kept, so earlier entries stay.
                        if (GraphicList.TryGetValue(ol2.GroupId, out list)) {
                            GraphicList.Remove(ol2.GroupId);
                        }
                        else {
                            list = new List<FeederGraphics.OneLine>();
                        }
                        list.Add(ol2);
                        GraphicList.Add(ol2.GroupId, list);

                        List<FeederGraphics.OneLine> list2 = null;
                        if (GraphicListWithNone.TryGetValue(ol2.GroupId, out list2)) {
                            GraphicListWithNone.Remove(ol2.GroupId);
                        }
                        else {
                            // A new per-group list starts with the shared None entry.
                            list2 = new List<FeederGraphics.OneLine>();
                            list2.Add(ol);
                        }
                        list2.Add(ol2);
                        GraphicListWithNone.Add(ol2.GroupId, list2);

                        Group g;
                        if (groupsById.TryGetValue(ol2.GroupId, out g)) {
                            if (g.Type == Group.GroupType.OCP) {
                                // Check for duplicates.
                                if (!OCPGraphicList.Any(x => x.File == ol2.File || x.Name == ol2.Name)) {
                                    OCPGraphicList.Add(ol2);
                                    OCPGraphicListWithNone.Add(ol2);
                                }
                            }
                            else if (g.Type == Group.GroupType.ID) {
                                // Check for duplicates.
                                if (!FeederIdGraphicList.Any(x => x.File == ol2.File || x.Name == ol2.Name)) {
                                    FeederIdGraphicList.Add(ol2);
                                    FeederIdGraphicListWithNone.Add(ol2);
                                }
                            }
                            else if (g.Type == Group.GroupType.SEGMENT) {
                                // Check for duplicates.
                                if (!SegmentGraphicList.Any(x => x.File == ol2.File || x.Name == ol2.Name)) {
                                    SegmentGraphicList.Add(ol2);
                                }
                            }
                        }
                    }

                    sLine = sr.ReadLine();
                }
                sr.Close();

                return true;
            }

            /// <summary>
            /// Segment labels and files come back in the same order, with no None entry, so index i
            /// of each names the same graphic.
            /// </summary>
            public static List<string> SegmentFamilyList_label() {
                return new List<string>(SegmentGraphicList.Select(x => x.Name));
            }

            public static List<string> SegmentFamilyList_family() {
                return new List<string>(SegmentGraphicList.Select(x => x.File));
            }

            /// <summary>
            /// Each call returns a new copy, so changing the result does not change the cache. The
            /// first request for a name calls LoadFamilySymbolList with the given document. Later
            /// requests for the same name return that first result, even for another document,
            /// until Load clears the cache.
            /// </summary>
            public static List<string> TypeList(string sGraphic, Autodesk.Revit.DB.Document doc) {
                List<string> list1 = null;

                // First try pulling it out of a static dictionary.
                if (_typeList.TryGetValue(sGraphic, out list1)) {
                    return new List<string>(list1);
                }

                // Otherwise, calculate it...
                ObservableCollection<string> types = OneLineDiagram.LoadFamilySymbolList(sGraphic, doc);

                // And save with other calculated values.
                _typeList.Add(sGraphic, new List<string>(types));

                return new List<string>(types);
            }

            /// <summary>
            /// Only checks that OneLineDiagram.FeedersFileName exists in the customization folder;
            /// it does not read the file. If the file is missing, a dialog offers to run User
            /// Options. On a result of 1, the options command runs and the check repeats, so the
            /// user is asked again until the file is found or another choice is made. Any other
            /// result returns false.
            /// </summary>
            static bool LoadGraphicsFile() {
                //
                // Open file.
                //
                string fileName = Path.Combine(ZallaNix.Customization.UserOptions.CustomizationPath(), OneLineDiagram.FeedersFileName);
                string s1 = "Error loading " + OneLineDiagram.ViewLabelName + " diagram feeder information. Could not find file " + OneLineDiagram.FeedersFileName + ".\n\nRun the User Options command to confirm your customization folder path is correct and that the file exists in that folder.";

                if (!File.Exists(fileName)) {
                    int iTask = DMUtil.DoTaskDialog(
                        "Error Loading " + OneLineDiagram.ViewLabelNameTitle + " Diagram Feeders",
                        s1,
                        "Run User Options",
                        "Ignore",
                        1, true);
                    if (iTask == 1) {
                        OneLineDiagram.RunUserOptionsImpl();
                        return LoadGraphicsFile();
                    }

                    return false;
                }

                return true;
            }

        }
    }
}
