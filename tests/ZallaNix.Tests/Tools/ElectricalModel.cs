/*
 * Builds, in one revit.Fill call, the electrical project most tool tests start from, and hands
 * back the ids of what it made as plain longs so tests can compare them with ids in JSON
 * responses. Build first marks the project with SetIsDMERTProject. It then adds a level and its
 * plan, the 208 V and 120 V voltage types, a four-wire three-phase wye system that uses them, and
 * two one-type families from Symbol. Place puts the panel at the origin and the receptacles at x
 * 10 and x 20, and the circuit is made from both receptacles before SelectPanel ties it to the
 * panel.
 */
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Structure;
using ZallaNix.Tests.McpHost;

namespace ZallaNix.Tests.Tools
{
    /// <summary>A set-up project with a 208Y/120 system, a panel feeding one circuit of two receptacles, and a floor plan.</summary>
    internal sealed class ElectricalModel
    {
        /// <summary>Revit's internal unit of electrical potential is this many volts' worth per volt.</summary>
        public const double Volt = 10.7639104167;

        /// <summary>
        /// Element ids of the model, filled once at the end of Build; Volts208 is the 208 V voltage
        /// type and System208 the distribution system.
        /// </summary>
        public long Level, Plan, System208, Volts208, PanelSymbol, Panel, Device1, Device2, Circuit;

        public static ElectricalModel Build(RevitSession revit) => revit.Fill(doc =>
        {
            // Marks the project for the product; ElectricalSettingsTests shows a product tool
            // refusing a project that was never marked.
            ElectricalSchemas.SetIsDMERTProject(doc, true);
            var m = new ElectricalModel();
            var level = Autodesk.Revit.DB.Level.Create(doc, 0);
            var plan = ViewPlan.Create(doc, new ViewFamilyType(doc, ViewFamily.FloorPlan).Id, level.Id);
            var settings = ElectricalSetting.GetElectricalSettings(doc);
            // Each voltage type has a nominal, minimum and maximum value, all scaled by Volt: 208
            // V is stored as 208 × 10.7639104167 ≈ 2238.89 internal units, and
            // ElectricalSettingsTests expects 208 back from the tools.
            var v208 = settings.AddVoltageType("208", 208 * Volt, 200 * Volt, 220 * Volt);
            var v120 = settings.AddVoltageType("120", 120 * Volt, 110 * Volt, 130 * Volt);
            // ThreePhase, Wye and 4 wires come back from list_distribution_systems as phase 3 and
            // wires 4, with v208 line to line and v120 line to ground.
            var system = settings.AddDistributionSysType("208Y/120", ElectricalPhase.ThreePhase, ElectricalPhaseConfiguration.Wye, 4, v208, v120);
            var panelSymbol = Symbol(doc, "Panelboard", BuiltInCategory.OST_ElectricalEquipment);
            panelSymbol.Family.get_Parameter(BuiltInParameter.FAMILY_ELEC_EQUIP_TYPE).Set(14);
            var deviceSymbol = Symbol(doc, "Receptacle", BuiltInCategory.OST_ElectricalFixtures);
            var panel = Place(doc, panelSymbol, level, XYZ.Zero);
            // The panel's distribution system, and the name LP-1 that query_circuits reports as
            // panelName.
            panel.get_Parameter(BuiltInParameter.RBS_FAMILY_CONTENT_DISTRIBUTION_SYSTEM).Set(system.Id);
            panel.get_Parameter(BuiltInParameter.RBS_ELEC_PANEL_NAME).Set("LP-1");
            var d1 = Place(doc, deviceSymbol, level, new XYZ(10, 0, 0));
            var d2 = Place(doc, deviceSymbol, level, new XYZ(20, 0, 0));
            // The devices are given in this order, and query_circuits returns elementIds in the
            // same order.
            var circuit = ElectricalSystem.Create(doc, new[] { d1.Id, d2.Id }, ElectricalSystemType.PowerCircuit);
            circuit.SelectPanel(panel);
            circuit.get_Parameter(BuiltInParameter.RBS_ELEC_CIRCUIT_NUMBER).Set("1");
            (m.Level, m.Plan, m.System208, m.Volts208, m.PanelSymbol, m.Panel, m.Device1, m.Device2, m.Circuit) =
                (level.Id.Value, plan.Id.Value, system.Id.Value, v208.Id.Value, panelSymbol.Id.Value, panel.Id.Value, d1.Id.Value, d2.Id.Value, circuit.Id.Value);
            return m;
        });

        /// <summary>The one type of a family of the category, loaded from a family document and activated.</summary>
        public static FamilySymbol Symbol(Document doc, string name, BuiltInCategory category)
        {
            // A new family document gets its category and one type, "Standard", inside its own
            // transaction. It is then loaded into the project and closed without saving, so the
            // loaded family has exactly the one type that Single expects.
            var familyDoc = new Document(doc.Application, name, true);
            using (var t = new Transaction(familyDoc, "family"))
            {
                t.Start();
                familyDoc.OwnerFamily.FamilyCategory = familyDoc.Settings.Categories.get_Item(category);
                familyDoc.FamilyManager.NewType("Standard");
                t.Commit();
            }
            var family = familyDoc.LoadFamily(doc, null);
            familyDoc.Close(false);
            var symbol = (FamilySymbol)doc.GetElement(family.GetFamilySymbolIds().Single());
            // A symbol must be active before NewFamilyInstance can place it.
            symbol.Activate();
            return symbol;
        }

        /// <summary>
        /// Places a non-structural instance of the symbol on the level at the given point.
        /// </summary>
        public static FamilyInstance Place(Document doc, FamilySymbol symbol, Level level, XYZ at) =>
            doc.Create.NewFamilyInstance(at, symbol, level, StructuralType.NonStructural);
    }
}
