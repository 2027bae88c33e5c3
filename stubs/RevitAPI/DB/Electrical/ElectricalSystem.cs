// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Autodesk.Revit.DB.Electrical
{
    /// <summary>
    /// A circuit: it holds its member elements and its panel in memory; the values Revit stores as the
    /// circuit's parameters are read from those parameters. Loads and currents are Revit's calculation.
    /// </summary>
    public class ElectricalSystem : MEPSystem
    {
        internal ElectricalSystem(Document document, ElectricalSystemType systemType) : base(document)
        {
            SystemType = systemType;
        }

        public static ElectricalSystem Create(Document document, IList<ElementId> electricalComponents, ElectricalSystemType electricalSystemType)
        {
            var es = new ElectricalSystem(document, electricalSystemType);
            foreach (var id in electricalComponents)
            {
                var e = document.GetElement(id) ?? throw new ArgumentException("The element " + id + " does not exist.", nameof(electricalComponents));
                es.Join(e, FreeConnector(e));
            }
            return es;
        }

        public static ElectricalSystem Create(Connector connector, ElectricalSystemType electricalSystemType)
        {
            var es = Create(connector.Owner.Document, new List<ElementId>(), electricalSystemType);
            es.Join(connector.Owner, connector);
            return es;
        }

        /// <summary>The element's first electrical connector that no circuit uses yet.</summary>
        private static Connector FreeConnector(Element e) =>
            ((e as FamilyInstance)?.MEPModel?.ConnectorManager?.Connectors ?? new ConnectorSet())
            .FirstOrDefault(c => c.Domain == Domain.DomainElectrical && c.MEPSystem == null);

        public ElectricalSystemType SystemType { get; }

        /// <summary>Spares and spaces come from panel schedules, which Revit lays out; what the stand-in creates is a circuit.</summary>
        public CircuitType CircuitType => CircuitType.Circuit;

        /// <summary>The Panel Name of its panel.</summary>
        public string PanelName => BaseEquipment?.get_Parameter(BuiltInParameter.RBS_ELEC_PANEL_NAME).AsString() ?? "";

        public void SelectPanel(FamilyInstance panel)
        {
            Document.CheckModifiable("ElectricalSystem.SelectPanel");
            SetBaseEquipment(panel ?? throw new ArgumentNullException(nameof(panel)));
        }

        public bool AddToCircuit(ElementSet components)
        {
            Document.CheckModifiable("ElectricalSystem.AddToCircuit");
            foreach (Element e in components) Join(e, FreeConnector(e));
            return true;
        }

        public void RemoveFromCircuit(ElementSet components)
        {
            Document.CheckModifiable("ElectricalSystem.RemoveFromCircuit");
            foreach (Element e in components) Leave(e, null);
        }

        /// <summary>A value Revit's electrical analysis works out.</summary>
        private static T Calculated<T>([CallerMemberName] string member = null) => throw new NotSupportedException("ElectricalSystem." + member);

        /// <summary>
        /// NewWires always throws NotSupportedException in this stub, unlike Revit, which creates
        /// wires for the circuit in the given view.
        /// </summary>
        public void NewWires(View view, WiringType wiringType) => throw new NotSupportedException("ElectricalSystem.NewWires");

        public string LoadName { get => StoredValues.Get<string>(this); set => StoredValues.Set(Document, this, value); }

        public double Rating
        {
            get => MepParameters.Double(this, BuiltInParameter.RBS_ELEC_CIRCUIT_RATING_PARAM);
            set => MepParameters.Set(this, BuiltInParameter.RBS_ELEC_CIRCUIT_RATING_PARAM, value);
        }

        public double Frame
        {
            get => MepParameters.Double(this, BuiltInParameter.RBS_ELEC_CIRCUIT_FRAME_PARAM);
            set => MepParameters.Set(this, BuiltInParameter.RBS_ELEC_CIRCUIT_FRAME_PARAM, value);
        }

        public string CircuitNumber => MepParameters.String(this, BuiltInParameter.RBS_ELEC_CIRCUIT_NUMBER);

        public int PolesNumber => MepParameters.Int(this, BuiltInParameter.RBS_ELEC_NUMBER_OF_POLES);

        public double Voltage => MepParameters.Double(this, BuiltInParameter.RBS_ELEC_VOLTAGE);

        public double PowerFactor => MepParameters.Double(this, BuiltInParameter.RBS_ELEC_POWER_FACTOR);

        public double ApparentLoad => MepParameters.Double(this, BuiltInParameter.RBS_ELEC_APPARENT_LOAD);

        public double ApparentLoadPhaseA => MepParameters.Double(this, BuiltInParameter.RBS_ELEC_APPARENT_LOAD_PHASEA);

        public double ApparentLoadPhaseB => MepParameters.Double(this, BuiltInParameter.RBS_ELEC_APPARENT_LOAD_PHASEB);

        public double ApparentLoadPhaseC => MepParameters.Double(this, BuiltInParameter.RBS_ELEC_APPARENT_LOAD_PHASEC);

        public int RunsNumber => MepParameters.Int(this, BuiltInParameter.RBS_ELEC_CIRCUIT_NUMBER_OF_RUNS_PARAM);

        public int HotConductorsNumber => MepParameters.Int(this, BuiltInParameter.RBS_ELEC_CIRCUIT_WIRE_NUM_HOTS_PARAM);

        public int GroundConductorsNumber => MepParameters.Int(this, BuiltInParameter.RBS_ELEC_CIRCUIT_WIRE_NUM_GROUNDS_PARAM);

        /// <summary>
        /// This and every property below it throw NotSupportedException in this stub, unlike Revit,
        /// which returns the values its electrical analysis works out for the circuit.
        /// </summary>
        public int NeutralConductorsNumber => Calculated<int>();

        public double ApparentCurrent => Calculated<double>();

        public double ApparentCurrentPhaseA => Calculated<double>();

        public double ApparentCurrentPhaseB => Calculated<double>();

        public double ApparentCurrentPhaseC => Calculated<double>();

        public double TrueLoad => Calculated<double>();

        public double TrueLoadPhaseA => Calculated<double>();

        public double TrueLoadPhaseB => Calculated<double>();

        public double TrueLoadPhaseC => Calculated<double>();

        public double TrueCurrent => Calculated<double>();

        public double TrueCurrentPhaseA => Calculated<double>();

        public double TrueCurrentPhaseB => Calculated<double>();

        public double TrueCurrentPhaseC => Calculated<double>();

        public double BalancedLoad => Calculated<double>();

        public string LoadClassifications => Calculated<string>();

        public CircuitConnectionType CircuitConnectionType => Calculated<CircuitConnectionType>();

        public int StartSlot => Calculated<int>();

        public string SlotIndex => Calculated<string>();
    }
}
