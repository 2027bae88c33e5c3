/*
 * Gathers, for one Revit document, everything an editing form draws its choices from. These are
 * one-line equipment graphics, OCP and feeder-ID graphics with their group names, wire ampacity
 * strings, and label maps for breaker and wire sizing modes. The constructor does all loading
 * once, in a fixed order, and exposes the results as properties. Graphic families travel both ways
 * through paired dictionaries, from label to family file and back. The group helpers either filter
 * a graphics list by the Id of a named group or find the group name for a family.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Newtonsoft.Json;
using ZallaNix.Utilities.Extensions;
using Double = System.Double;
using Exception = System.Exception;
using File = System.IO.File;
using Path = System.IO.Path;
using Environment = System.Environment;
using static ZallaNix.OneLineDiagram;
using Group = ZallaNix.OneLineDiagram.EquipmentGraphics.Group;
using OneLine = ZallaNix.OneLineDiagram.EquipmentGraphics.OneLine;
using Document = Autodesk.Revit.DB.Document;



namespace ZallaNix.UIForm
{
    public class EditInstanceModel
    {
        /// <summary>
        /// Holds only equipment groups whose Type is OTHER; LoadOneLineGraphics fills it.
        /// </summary>
        public List<Group> oneLineGroups { get; private set; } = new List<Group>();

        public List<OneLine> oneLineOneLines { get; private set; } = new List<OneLine>();
        /// <summary>
        /// This list and the other OCP and feeder-ID lists start empty. LoadOcpGraphics and
        /// LoadFeederIdGraphics replace them with ToList results, so after loading they are never
        /// null.
        /// </summary>
        public List<OneLineDiagram.FeederGraphics.Group> ocpGroups { get; private set; } = new List<OneLineDiagram.FeederGraphics.Group>();

        public List<OneLineDiagram.FeederGraphics.OneLine> ocpOneLines { get; private set; } = new List<OneLineDiagram.FeederGraphics.OneLine>();

        public List<string> OcpGroupNameList { get; private set; } = new List<string>();

        public List<OneLineDiagram.FeederGraphics.Group> feederIdGroups { get; private set; } = new List<OneLineDiagram.FeederGraphics.Group>();

        public List<OneLineDiagram.FeederGraphics.OneLine> feederIdOneLines { get; private set; } = new List<OneLineDiagram.FeederGraphics.OneLine>();

        public List<string> FeederIdGroupNameList { get; private set; } = new List<string>();

        /// <summary>
        /// LoadWireAmpacities recreates all three public lists. The first two get one entry per
        /// ampacity record in the same order, so index i in each refers to the same record.
        /// WireAmpacities is deduplicated and may be shorter.
        /// </summary>
        public List<string> sWireAmpacitiesEquBreakers = new List<string>();
        public List<string> sWireAmpacitiesEquConductors = new List<string>();
        public List<string> WireAmpacities = new List<string>();
        /// <summary>
        /// Order matters here. InfoDoc must be set before LoadOneLineGraphics reads the default
        /// graphic from it. LoadOcpGraphics must run before LoadFeederIdGraphics, because only
        /// LoadOcpGraphics calls FeederGraphics.Load.
        /// </summary>
        public EditInstanceModel(Document doc)
        {
            Doc = doc;
            InfoDoc = ElementInfo.GetDocumentInfo(doc);

            // Builds a table over the wire ampacity schema held in the document's data storage;
            // nothing else in this class touches it.
            tblWireAmpacity = new DMTable(ElectricalSchemas.GetWireAmpacitySchema(), ElementInfo.GetDocumentDataStorage(Doc));

            Conductor_Options = new ConductorOptions(Doc, true);

            LoadOneLineGraphics();
            LoadOcpGraphics();
            LoadFeederIdGraphics();
            LoadWireAmpacities();
            LoadBreakerSizeDictionaries();
            LoadWireSizeDictionaries();
        }

        private void LoadWireAmpacities()
        {
            var wireAmpacities = WireAmpacity.GetList(Doc);

            sWireAmpacitiesEquBreakers = new List<string>();
            sWireAmpacitiesEquConductors = new List<string>();
            WireAmpacities = new List<string>();

            foreach (var wireAmpacity in wireAmpacities)
            {
                sWireAmpacitiesEquBreakers.Add(wireAmpacity.ToString());
                sWireAmpacitiesEquConductors.Add(wireAmpacity.ToStringWithSize());

                // Only the ampacity number goes into WireAmpacities, kept once and in first-seen
                // order. Records with ampacities 20, 20 and 30 give three entries in each of the
                // two lists above, but only "20" and "30" here.
                var sWireAmpacity = wireAmpacity.iAmpacity.ToString();
                if (WireAmpacities.Contains(sWireAmpacity)) continue;
                WireAmpacities.Add(sWireAmpacity);
            }
        }

        /// <summary>
        /// Builds the label/family maps and group lists for feeder-ID graphics from FeederGraphics
        /// data that LoadOcpGraphics has already loaded.
        /// </summary>
        private void LoadFeederIdGraphics()
        {
            feederIdFamilyLabelToFamily = new Dictionary<string, string>();
            feederIdFamilyToLabel = new Dictionary<string, string>();

            foreach (var group in FeederGraphics.FeederIdGraphicListWithNone)
            {
                // TryAdd keeps the first pair when a name or file repeats, so a later duplicate is
                // dropped instead of throwing.
                feederIdFamilyLabelToFamily.TryAdd(group.Name, group.File);
                feederIdFamilyToLabel.TryAdd(group.File, group.Name);
            }

            // The maps above are built from FeederIdGraphicListWithNone, while these lists use
            // FeederIdGroupList and FeederIdGraphicList, so the maps and the lists need not hold
            // the same entries.
            feederIdGroups = FeederGraphics.FeederIdGroupList.ToList();
            feederIdOneLines = FeederGraphics.FeederIdGraphicList.ToList();
            // Names keep group-list order; GraphicsInGroup later resolves a name back to the first
            // group that carries it.
            FeederIdGroupNameList = feederIdGroups.Select(x => x.Name).ToList();
        }

        private void LoadOcpGraphics()
        {
            // Loads the document's feeder graphics; LoadFeederIdGraphics later reads what this
            // call fills.
            FeederGraphics.Load(Doc);

            ocpFamilyLabelToFamily = new Dictionary<string, string>();
            ocpFamilyToLabel = new Dictionary<string, string>();

            foreach (var group in FeederGraphics.OCPGraphicListWithNone)
            {
                ocpFamilyLabelToFamily.TryAdd(group.Name, group.File);
                ocpFamilyToLabel.TryAdd(group.File, group.Name);
            }

            ocpGroups = FeederGraphics.OCPGroupList.ToList();
            ocpOneLines = FeederGraphics.OCPGraphicList.ToList();
            OcpGroupNameList = ocpGroups.Select(x => x.Name).ToList();
        }

        private void LoadOneLineGraphics()
        {
            EquipmentGraphics.Load(Doc);
            // Keeps only OTHER-type groups; Select(x => x) passes each one through unchanged.
            oneLineGroups = EquipmentGraphics.GroupList.Where(x => x.Type == Group.GroupType.OTHER).Select(x => x)
                .ToList();
            oneLineOneLines = EquipmentGraphics.OneLineListOther;

            // The stored setting names a family file. The loop below replaces it with a graphic's
            // Name when a graphic in OneLineListOther has that File, and leaves the stored text as
            // it is when none does.
            sDefault_OneLineFamily = InfoDoc.GetString("Generate_OLD_defaultBranchCircuitGraphic");

            foreach (OneLine oneLine in EquipmentGraphics.OneLineListOther)
            {
                if (oneLine.File == sDefault_OneLineFamily)
                    sDefault_OneLineFamily = oneLine.Name;

                if (oneLine.File == sDefault_OneLineFamily)
                    sDefault_OneLineFamily = oneLine.Name;
            }
        }

        /// <summary>
        /// Builds two lookups between wire-sizing mode codes and their display text. Each Breaker_
        /// member and its plain member map to the same label, but each label maps back only to the
        /// plain member. So Breaker_Loads becomes "Size based upon loads", which then becomes
        /// Loads.
        /// </summary>
        private void LoadWireSizeDictionaries()
        {
            iEqu_wireSizeToString = new Dictionary<int, string>();
            // Default comes from a different enum than the other keys; every key is cast to int,
            // so they all share one key space.
            iEqu_wireSizeToString[(int)eOneLine_WireSizeType.Default] = "Default";
            iEqu_wireSizeToString[(int)eOneLine_WireSize.Automatic] =
                "Size automatically (based upon breaker, or loads if breaker based upon motor)";
            iEqu_wireSizeToString[(int)eOneLine_WireSize.Breaker_Multimotor_MoreThanMca_NecArticle440_35] =
                "Multimotor, >= MCA                                     NEC 440.35";
            iEqu_wireSizeToString[(int)eOneLine_WireSize.Multimotor_MoreThanMca_NecArticle440_35] =
                "Multimotor, >= MCA                                     NEC 440.35";
            iEqu_wireSizeToString[(int)eOneLine_WireSize.Breaker_Compressor_100Percent] =
                "Motor-compressor, >= 100% of BCSC + 25% of max BCSC    NEC 440.32 & 33";
            iEqu_wireSizeToString[(int)eOneLine_WireSize.Compressor_100Percent_NecArticle440_32_And_33] =
                "Motor-compressor, >= 100% of BCSC + 25% of max BCSC    NEC 440.32 & 33";
            iEqu_wireSizeToString[(int)eOneLine_WireSize.Breaker_Loads] = "Size based upon loads";
            iEqu_wireSizeToString[(int)eOneLine_WireSize.Loads] = "Size based upon loads";
            iEqu_wireSizeToString[(int)eOneLine_WireSize.Breaker_Equipment] = "Size based upon breaker";
            iEqu_wireSizeToString[(int)eOneLine_WireSize.Breaker] = "Size based upon breaker";

            sEqu_wireSizeToInt = new Dictionary<string, int>();
            sEqu_wireSizeToInt["Default"] = ((int)eOneLine_WireSizeType.Default);
            // A lookup key must match the label text exactly, including its run of padding spaces,
            // or the lookup fails.
            sEqu_wireSizeToInt["Size automatically (based upon breaker, or loads if breaker based upon motor)"] =
                ((int)eOneLine_WireSize.Automatic);
            sEqu_wireSizeToInt["Multimotor, >= MCA                                     NEC 440.35"] =
                ((int)eOneLine_WireSize.Multimotor_MoreThanMca_NecArticle440_35);
            sEqu_wireSizeToInt["Motor-compressor, >= 100% of BCSC + 25% of max BCSC    NEC 440.32 & 33"] =
                ((int)eOneLine_WireSize.Compressor_100Percent_NecArticle440_32_And_33);
            sEqu_wireSizeToInt["Size based upon loads"] = ((int)eOneLine_WireSize.Loads);
            sEqu_wireSizeToInt["Size based upon breaker"] = ((int)eOneLine_WireSize.Breaker);
        }
        /// <summary>
        /// Follows the same pattern as the wire-size maps: a Breaker_ member and its plain member
        /// share a label, and the reverse map returns the plain member. Automatic has no Breaker_
        /// partner.
        /// </summary>
        private void LoadBreakerSizeDictionaries()
        {
            iEqu_breakerSizeToString = new Dictionary<int, string>();
            iEqu_breakerSizeToString[(int)eOneLine_BreakerSizeType.Default] = "Default";
            iEqu_breakerSizeToString[(int)eOneLine_BreakerSize.Automatic] = "Size automatically (based upon load)";
            iEqu_breakerSizeToString[(int)eOneLine_BreakerSize.Breaker_Compressor_MocpBreaker] =
                "Motor-compressor, <= MOCP                                                   NEC 440.22(C)";
            iEqu_breakerSizeToString[(int)eOneLine_BreakerSize.Compressor_MocpBreaker] =
                "Motor-compressor, <= MOCP                                                   NEC 440.22(C)";
            iEqu_breakerSizeToString[(int)eOneLine_BreakerSize.Breaker_Multimotor_DualElementFuse_175Percent] =
                "Motor, dual element fuse, <= 175% of FLA                               NEC 430.52";
            iEqu_breakerSizeToString[(int)eOneLine_BreakerSize.Multimotor_DualElementFuse_175Percent] =
                "Motor, dual element fuse, <= 175% of FLA                               NEC 430.52";
            iEqu_breakerSizeToString[(int)eOneLine_BreakerSize.Breaker_Multimotor_DualElementFuse_225Percent] =
                "Motor, dual element fuse, <= 225% of FLA                               NEC 430.52(C)(1)(b)(2)";
            iEqu_breakerSizeToString[(int)eOneLine_BreakerSize.Multimotor_DualElementFuse_225Percent] =
                "Motor, dual element fuse, <= 225% of FLA                               NEC 430.52(C)(1)(b)(2)";
            iEqu_breakerSizeToString[(int)eOneLine_BreakerSize.Breaker_Multimotor_InverseTimeCircuitBreaker_250Percent] =
                "Motor, inverse time breaker, <= 250% of FLA                           NEC 430.52";
            iEqu_breakerSizeToString[(int)eOneLine_BreakerSize.Multimotor_InverseTimeCircuitBreaker_250Percent] =
                "Motor, inverse time breaker, <= 250% of FLA                           NEC 430.52";
            iEqu_breakerSizeToString[(int)eOneLine_BreakerSize.Breaker_Compressor_175Percent_MocpBreaker] =
                "Motor-compressor, <= 175% of BCSC, <= MOCP                     NEC 440.22(A) & (C)";
            iEqu_breakerSizeToString[(int)eOneLine_BreakerSize.Compressor_175Percent_MocpBreaker] =
                "Motor-compressor, <= 175% of BCSC, <= MOCP                     NEC 440.22(A) & (C)";
            iEqu_breakerSizeToString[(int)eOneLine_BreakerSize.Breaker_Compressor_225Percent_MocpBreaker] =
                "Motor-compressor, <= 225% of BCSC, <= MOCP                     NEC 440.22(A)(Ex No.2) & (C)";
            iEqu_breakerSizeToString[(int)eOneLine_BreakerSize.Compressor_225Percent_MocpBreaker] =
                "Motor-compressor, <= 225% of BCSC, <= MOCP                     NEC 440.22(A)(Ex No.2) & (C)";

            // Reverse lookup from label text to mode code. A label changed in one dictionary but
            // not in the other no longer round-trips.
            sEqu_breakerSizeToInt = new Dictionary<string, int>();
            sEqu_breakerSizeToInt["Default"] = ((int)eOneLine_BreakerSizeType.Default);
            sEqu_breakerSizeToInt["Size automatically (based upon load)"] =
                ((int)eOneLine_BreakerSize.Automatic);
            sEqu_breakerSizeToInt["Motor-compressor, <= MOCP                                                   NEC 440.22(C)"] =
                ((int)eOneLine_BreakerSize.Compressor_MocpBreaker);
            sEqu_breakerSizeToInt["Motor, dual element fuse, <= 175% of FLA                               NEC 430.52"] =
                ((int)eOneLine_BreakerSize.Multimotor_DualElementFuse_175Percent);
            sEqu_breakerSizeToInt["Motor, dual element fuse, <= 225% of FLA                               NEC 430.52(C)(1)(b)(2)"] =
                ((int)eOneLine_BreakerSize.Multimotor_DualElementFuse_225Percent);
            sEqu_breakerSizeToInt["Motor, inverse time breaker, <= 250% of FLA                           NEC 430.52"] =
                ((int)eOneLine_BreakerSize.Multimotor_InverseTimeCircuitBreaker_250Percent);
            sEqu_breakerSizeToInt["Motor-compressor, <= 175% of BCSC, <= MOCP                     NEC 440.22(A) & (C)"] =
                ((int)eOneLine_BreakerSize.Compressor_175Percent_MocpBreaker);
            sEqu_breakerSizeToInt["Motor-compressor, <= 225% of BCSC, <= MOCP                     NEC 440.22(A)(Ex No.2) & (C)"] =
                ((int)eOneLine_BreakerSize.Compressor_225Percent_MocpBreaker);
        }
        /// <summary>
        /// Registers a family as its own label in both directions. Dictionary.Add throws
        /// ArgumentException if the family is already a key, for instance one loaded from the
        /// graphics list.
        /// </summary>
        public void AddToOcpGraphics(string sFamily)
        {
            ocpFamilyLabelToFamily.Add(sFamily, sFamily);
            ocpFamilyToLabel.Add(sFamily, sFamily);
        }

        /// <summary>
        /// Does the same for the feeder-ID maps, and throws the same exception on a repeated
        /// family.
        /// </summary>
        public void AddToFeederIdGraphics(string sFamily)
        {
            feederIdFamilyLabelToFamily.Add(sFamily, sFamily);
            feederIdFamilyToLabel.Add(sFamily, sFamily);
        }

        public DMElementInfo InfoDoc { get; set; }
        public Autodesk.Revit.DB.Document Doc { get; set; }
        public DMTable tblWireAmpacity { get; private set; }
        public ConductorOptions Conductor_Options { get; set; }
        public string sDefault_OneLineFamily { get; private set; }
        /// <summary>
        /// Maps each loaded item's Name to its File; ocpFamilyToLabel is the inverse, and on
        /// duplicates each map keeps the first pair.
        /// </summary>
        public Dictionary<string, string> ocpFamilyLabelToFamily { get; private set; }
        public Dictionary<string, string> ocpFamilyToLabel { get; private set; }
        public string sDefault_OcpFamily { get; private set; }
        public Dictionary<string, string> feederIdFamilyLabelToFamily { get; private set; }
        public Dictionary<string, string> feederIdFamilyToLabel { get; private set; }
        public string sDefault_FeederIdFamily { get; private set; }
        
        /// <summary>
        /// Takes the first group with the given name and returns the graphics whose GroupId equals
        /// its Id. An unknown name yields a new empty list, not null.
        /// </summary>
        private static List<OneLineDiagram.FeederGraphics.OneLine> GraphicsInGroup(List<OneLineDiagram.FeederGraphics.Group> groups,
            List<OneLineDiagram.FeederGraphics.OneLine> oneLines, string sGroupName)
        {
            OneLineDiagram.FeederGraphics.Group group = groups.FirstOrDefault(x => x.Name == sGroupName);

            if (group == null)
                return new List<OneLineDiagram.FeederGraphics.OneLine>();

            return oneLines.Where(x => x.GroupId == group.Id).ToList();
        }

        /// <summary>
        /// Finds the first graphic whose File equals the family, then the first group with that
        /// GroupId. Returns null when either lookup finds nothing.
        /// </summary>
        private static string GroupNameForFamily(List<OneLineDiagram.FeederGraphics.Group> groups,
            List<OneLineDiagram.FeederGraphics.OneLine> oneLines, string sFamily)
        {
            OneLineDiagram.FeederGraphics.OneLine oneLine = oneLines.FirstOrDefault(x => x.File == sFamily);

            if (oneLine == null)
                return null;

            return groups.FirstOrDefault(x => x.Id == oneLine.GroupId)?.Name;
        }

        /// <summary>
        /// The OCP wrappers bind the shared helpers to this model's OCP lists; the feeder-ID pair
        /// below does the same for its own lists.
        /// </summary>
        public List<OneLineDiagram.FeederGraphics.OneLine> OcpGraphicsInGroup(string sGroupName)
        {
            return GraphicsInGroup(ocpGroups, ocpOneLines, sGroupName);
        }

        public string OcpGroupNameForFamily(string sFamily)
        {
            return GroupNameForFamily(ocpGroups, ocpOneLines, sFamily);
        }

        public List<OneLineDiagram.FeederGraphics.OneLine> FeederIdGraphicsInGroup(string sGroupName)
        {
            return GraphicsInGroup(feederIdGroups, feederIdOneLines, sGroupName);
        }

        public string FeederIdGroupNameForFamily(string sFamily)
        {
            return GroupNameForFamily(feederIdGroups, feederIdOneLines, sFamily);
        }

        /// <summary>
        /// LoadBreakerSizeDictionaries and LoadWireSizeDictionaries fill these; their public
        /// setters let callers replace them.
        /// </summary>
        public Dictionary<int, string> iEqu_breakerSizeToString { get; set; }
        public Dictionary<string, int> sEqu_breakerSizeToInt { get; set; }
        public Dictionary<int, string> iEqu_wireSizeToString { get; set; }
        public Dictionary<string, int> sEqu_wireSizeToInt { get; set; }
    }
}
