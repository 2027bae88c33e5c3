// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;
using System.Runtime.CompilerServices;

namespace Autodesk.Revit.DB
{
    /// <summary>A run (wire, conduit, tray, pipe, duct): two end connectors; its size is its size parameters.</summary>
    public abstract class MEPCurve : Element
    {
        private static readonly ConditionalWeakTable<MEPCurve, ConnectorManager> managers = new ConditionalWeakTable<MEPCurve, ConnectorManager>();
        private readonly Domain domain;

        internal MEPCurve(Document document, ElementId typeId, ElementId levelId, BuiltInCategory category, Domain domain) : base(document)
        {
            Category = document.Settings.Categories.get_Item(category);
            SetTypeId(typeId);
            LevelId = levelId ?? ElementId.InvalidElementId;
            this.domain = domain;
        }

        /// <summary>The start and end connectors, made for each run (a copy gets its own, joined to nothing).</summary>
        public ConnectorManager ConnectorManager => managers.GetValue(this, m =>
        {
            var cm = new ConnectorManager(m);
            cm.Add(domain, ConnectorType.End, m.EndPoint(0));
            cm.Add(domain, ConnectorType.End, m.EndPoint(1));
            return cm;
        });

        /// <summary>A run on a location curve has its connectors on the curve's ends.</summary>
        internal virtual XYZ EndPoint(int end) => null;

        /// <summary>A run goes by its type's name.</summary>
        public override string Name { get => (Document?.GetElement(GetTypeId()) as ElementType)?.Name ?? base.Name; set => base.Name = value; }

        public Level ReferenceLevel => Document.GetElement(LevelId) as Level;

        /// <summary>The system a run carries is found by Revit's system analysis.</summary>
        public MEPSystem MEPSystem => throw new NotSupportedException("MEPCurve.MEPSystem");

        public virtual double Diameter => MepParameters.Double(this, BuiltInParameter.RBS_CURVE_DIAMETER_PARAM);

        public virtual double Width => MepParameters.Double(this, BuiltInParameter.RBS_CURVE_WIDTH_PARAM);

        public virtual double Height => MepParameters.Double(this, BuiltInParameter.RBS_CURVE_HEIGHT_PARAM);

        internal virtual ConnectorProfileType ConnectorShape => throw new NotSupportedException("Connector.Shape");
    }
}
