/*
 * Builds the MEP content that the run tests need in a project: conduit and cable tray types made
 * through their non-public constructors, an EMT type whose standard carries two trade sizes, sized
 * conduit and tray runs, and a loaded family symbol with length parameters. Every length goes to
 * Revit in feet, with Inch converting, so 0.75 * Inch is 0.0625 ft. All helpers except Symbol,
 * which opens its own transaction in a separate family document, change the project, and
 * MepRunTests calls them inside RevitSession.Fill. End and P are small lookups used when building
 * joins and JSON.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Newtonsoft.Json.Linq;
using Xunit;
using ZallaNix.Tests.McpHost;

namespace ZallaNix.Tests.Tools
{
    /// <summary>The MEP content a Revit template brings that the stand-in gives no public way to make.</summary>
    internal static class MepKit
    {
        public const double Inch = 1.0 / 12;

        /// <summary>A conduit or cable tray type, as a template brings it (Revit makes them; the stand-in's constructor is not public).</summary>
        public static T NewType<T>(Document doc, string name) where T : ElementType
        {
            // Reflection calls the non-public constructor that takes a Document; a type without
            // one makes Activator throw.
            var t = (T)Activator.CreateInstance(typeof(T), BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { doc }, null);
            t.Name = name;
            return t;
        }

        /// <summary>An EMT conduit type whose standard carries 3/4" and 1" trade sizes.</summary>
        public static ConduitType Emt(Document doc)
        {
            var type = NewType<ConduitType>(doc, "EMT");
            // The standard "EMT" is also the key the sizes are added under, which ties this type
            // to the two sizes below.
            type.get_Parameter(BuiltInParameter.RBS_CONDUIT_STANDARD).Set("EMT");
            var sizes = ConduitSizeSettings.GetConduitSizeSettings(doc);
            // ConduitSize takes nominal, inner and outer diameter, then bend radius and the two
            // usage flags; the 5 and 6 inch bend radii are what list_conduit_types reports as
            // minBendRadius.
            sizes.AddSize("EMT", new Autodesk.Revit.DB.Electrical.ConduitSize(0.75 * Inch, 0.82 * Inch, 0.92 * Inch, 5 * Inch, true, true));
            sizes.AddSize("EMT", new Autodesk.Revit.DB.Electrical.ConduitSize(1.0 * Inch, 1.05 * Inch, 1.16 * Inch, 6 * Inch, true, true));
            return type;
        }

        /// <summary>
        /// The default of 0.75 is the smaller of the two EMT sizes.
        /// </summary>
        public static Conduit Conduit(Document doc, ConduitType type, Level level, XYZ a, XYZ b, double tradeInches = 0.75)
        {
            var c = Autodesk.Revit.DB.Electrical.Conduit.Create(doc, type.Id, a, b, level.Id);
            c.get_Parameter(BuiltInParameter.RBS_CONDUIT_NOMINAL_DIAM_PARAM).Set(tradeInches * Inch);
            return c;
        }

        public static CableTray Tray(Document doc, CableTrayType type, Level level, XYZ a, XYZ b)
        {
            var t = CableTray.Create(doc, type.Id, a, b, level.Id);
            // The tray is 12 inches wide by 4 inches high, both stored in feet.
            t.get_Parameter(BuiltInParameter.RBS_CABLETRAY_WIDTH_PARAM).Set(12 * Inch);
            t.get_Parameter(BuiltInParameter.RBS_CABLETRAY_HEIGHT_PARAM).Set(4 * Inch);
            return t;
        }

        /// <summary>A loaded family's first type, with the given instance length parameters.</summary>
        public static FamilySymbol Symbol(Document doc, string name, BuiltInCategory category, params string[] lengthParameters)
        {
            var fam = new Document(doc.Application, name, true);
            using (var t = new Transaction(fam, "family"))
            {
                t.Start();
                fam.OwnerFamily.FamilyCategory = fam.Settings.Categories.get_Item(category);
                // Each name becomes an instance length parameter in the Geometry group.
                foreach (string p in lengthParameters) fam.FamilyManager.AddParameter(p, GroupTypeId.Geometry, SpecTypeId.Length, true);
                fam.FamilyManager.NewType("Standard");
                t.Commit();
            }
            var family = fam.LoadFamily(doc, null);
            // The family document is closed unsaved once its family is in the project; the symbol
            // is read from the project.
            fam.Close(false);
            var symbol = (FamilySymbol)doc.GetElement(family.GetFamilySymbolIds().First());
            // A symbol must be active before instances of it can be placed.
            symbol.Activate();
            return symbol;
        }

        /// <summary>
        /// Picks the connector whose Id equals end and throws unless exactly one matches; the run
        /// tests use 0 for a run's start and 1 for its end.
        /// </summary>
        public static Connector End(MEPCurve run, int end) => run.ConnectorManager.Connectors.Cast<Connector>().Single(c => c.Id == end);

        /// <summary>
        /// Invariant formatting keeps "." as the decimal separator in any culture, and the doubled
        /// braces are literal, so P(0.5, 0, 10) gives {"x":0.5,"y":0,"z":10}.
        /// </summary>
        public static string P(double x, double y, double z) => FormattableString.Invariant($"{{\"x\":{x},\"y\":{y},\"z\":{z}}}");
    }
}
