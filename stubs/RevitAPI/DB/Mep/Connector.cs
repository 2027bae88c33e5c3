// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// A connection point of an element: it knows its owner and the connectors it is joined to. The end
    /// connectors of a run sit on the ends of its location curve.
    /// </summary>
    public class Connector
    {
        private readonly List<Connector> refs = new List<Connector>();
        private XYZ origin;

        internal Connector(ConnectorManager manager, int id, Domain domain, ConnectorType type, XYZ origin)
        {
            ConnectorManager = manager;
            Id = id;
            Domain = domain;
            ConnectorType = type;
            this.origin = origin;
        }

        public int Id { get; }

        public ConnectorManager ConnectorManager { get; }

        public Element Owner => ConnectorManager.Owner;

        public bool IsValidObject => Owner.IsValidObject;

        public Domain Domain { get; }

        public ConnectorType ConnectorType { get; }

        public ConnectorProfileType Shape => Run("Shape").ConnectorShape;

        public double Radius => Run("Radius").Diameter / 2;

        public double Width => Run("Width").Width;

        public double Height => Run("Height").Height;

        public string Description => throw new NotSupportedException("Connector.Description");

        public FlowDirectionType Direction => throw new NotSupportedException("Connector.Direction");

        public PipeSystemType PipeSystemType => throw new NotSupportedException("Connector.PipeSystemType");

        public DuctSystemType DuctSystemType => throw new NotSupportedException("Connector.DuctSystemType");

        public ElectricalSystemType ElectricalSystemType => throw new NotSupportedException("Connector.ElectricalSystemType");

        /// <summary>A connector takes its size from the run it ends; other connectors are sized by Revit.</summary>
        private MEPCurve Run(string member) => Owner as MEPCurve ?? throw new NotSupportedException("Connector." + member);

        public double Flow => throw new NotSupportedException("Connector.Flow");

        /// <summary>A run's end connector lies on the end of the run's curve; moving it moves that end.</summary>
        public XYZ Origin
        {
            get => CurveEnd() is Curve c ? c.GetEndPoint(Id) : origin ?? throw new NotSupportedException("Connector.Origin");
            set
            {
                Owner.Document.CheckModifiable("Connector.Origin");
                if (CurveEnd() is Line line && Owner.Location is LocationCurve lc)
                {
                    var old = lc.Curve;
                    Owner.Document.Record(() => lc.Curve = old);
                    lc.Curve = Id == 0 ? Line.CreateBound(value, line.GetEndPoint(1)) : Line.CreateBound(line.GetEndPoint(0), value);
                }
                else
                {
                    var old = origin;
                    Owner.Document.Record(() => origin = old);
                    origin = value;
                }
            }
        }

        /// <summary>A run's end connector points out of the run along its curve.</summary>
        public Transform CoordinateSystem
        {
            get
            {
                if (!(CurveEnd() is Line line)) throw new NotSupportedException("Connector.CoordinateSystem");
                var z = Id == 0 ? -line.Direction : line.Direction;
                var x = Math.Abs(z.Z) < 0.999 ? XYZ.BasisZ.CrossProduct(z).Normalize() : XYZ.BasisX;
                var t = Transform.Identity;
                t.Origin = Origin;
                t.BasisX = x;
                t.BasisY = z.CrossProduct(x);
                t.BasisZ = z;
                return t;
            }
        }

        private Curve CurveEnd() =>
            ConnectorType == ConnectorType.End && Id < 2 && Owner is MEPCurve && Owner.Location is LocationCurve lc ? lc.Curve : null;

        /// <summary>The system the connector belongs to: the system owning a connector it is joined to.</summary>
        public MEPSystem MEPSystem
        {
            get
            {
                if (Owner is MEPSystem own) return own;
                foreach (var r in refs) if (r.Owner is MEPSystem s && s.IsValidObject) return s;
                return null;
            }
        }

        public ConnectorSet AllRefs => new ConnectorSet(refs.FindAll(r => r.IsValidObject));

        public bool IsConnected => refs.Exists(r => r.IsValidObject);

        public void ConnectTo(Connector other)
        {
            Owner.Document.CheckModifiable("Connector.ConnectTo");
            if (other == null || other == this || refs.Contains(other)) throw new ArgumentException("The connectors cannot be connected.");
            Link(this, other);
        }

        public void DisconnectFrom(Connector other)
        {
            Owner.Document.CheckModifiable("Connector.DisconnectFrom");
            if (!refs.Contains(other)) throw new ArgumentException("The connectors are not connected.");
            Unlink(this, other);
        }

        internal static void Link(Connector a, Connector b)
        {
            a.refs.Add(b);
            b.refs.Add(a);
            a.Owner.Document.Record(() => { a.refs.Remove(b); b.refs.Remove(a); });
        }

        internal static void Unlink(Connector a, Connector b)
        {
            a.refs.Remove(b);
            b.refs.Remove(a);
            a.Owner.Document.Record(() => { a.refs.Add(b); b.refs.Add(a); });
        }

        /// <summary>Only the connectors of family instances carry family info, and the stand-in places none.</summary>
        public MEPConnectorInfo GetMEPConnectorInfo() => null;
    }
}
