// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Autodesk.Revit.DB.Electrical
{
    /// <summary>A project's electrical settings: its voltages and distribution systems are elements of the document; the general values are stored once set.</summary>
    public class ElectricalSetting
    {
        private static readonly ConditionalWeakTable<Document, ElectricalSetting> all = new ConditionalWeakTable<Document, ElectricalSetting>();
        private readonly Document document;

        private ElectricalSetting(Document document)
        {
            this.document = document;
        }

        /// <summary>Null for a family document, which has no electrical settings.</summary>
        public static ElectricalSetting GetElectricalSettings(Document document) =>
            document.IsFamilyDocument ? null : all.GetValue(document, d => new ElectricalSetting(d));

        public IEnumerable<VoltageType> VoltageTypes => document.Elements.OfType<VoltageType>().ToList();

        public VoltageType AddVoltageType(string name, double actualValue, double minValue, double maxValue)
        {
            var v = new VoltageType(document) { Name = name };
            v.SetVoltageValue(actualValue, minValue, maxValue);
            return v;
        }

        public void RemoveVoltageType(VoltageType voltageType) => document.Delete(voltageType.Id);

        public DistributionSysType AddDistributionSysType(string name, ElectricalPhase phase, ElectricalPhaseConfiguration phaseConfig,
            int numWire, VoltageType volLineToLine, VoltageType volLineToGround) =>
            new DistributionSysType(document)
            {
                Name = name, ElectricalPhase = phase, ElectricalPhaseConfiguration = phaseConfig, NumWires = numWire,
                VoltageLineToLine = volLineToLine, VoltageLineToGround = volLineToGround
            };

        public void RemoveDistributionSysType(DistributionSysType distributionSysType) => document.Delete(distributionSysType.Id);

        public string CircuitNamePhaseA { get => StoredValues.Get<string>(this); set => StoredValues.Set(document, this, value); }

        public string CircuitNamePhaseB { get => StoredValues.Get<string>(this); set => StoredValues.Set(document, this, value); }

        public string CircuitNamePhaseC { get => StoredValues.Get<string>(this); set => StoredValues.Set(document, this, value); }

        public double CircuitRating { get => StoredValues.Get<double>(this); set => StoredValues.Set(document, this, value); }

        public double CircuitPathOffset { get => StoredValues.Get<double>(this); set => StoredValues.Set(document, this, value); }

        public CircuitSequence CircuitSequence { get => StoredValues.Get<CircuitSequence>(this); set => StoredValues.Set(document, this, value); }

        public CircuitLoadCalculationMethod CircuitLoadCalculationMethod { get => StoredValues.Get<CircuitLoadCalculationMethod>(this); set => StoredValues.Set(document, this, value); }
    }
}
