// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Architecture;

namespace Autodesk.Revit.Creation
{
    /// <summary>Creates elements in a project document.</summary>
    public class Document : ItemFactoryBase
    {
        internal Document(DB.Document document) : base(document)
        {
        }

        /// <summary>
        /// The opening's extent (pntStart to pntEnd here, the profile below) is ignored in this
        /// stub; Revit cuts an opening of that size in the host.
        /// </summary>
        public Opening NewOpening(Wall wall, XYZ pntStart, XYZ pntEnd) => new Opening(Owner, wall);

        public Opening NewOpening(Element famInstElement, CurveArray profile, bool iFace) => new Opening(Owner, famInstElement);

        public RoomTag NewRoomTag(LinkElementId roomId, UV point, ElementId viewId) =>
            new RoomTag(Owner, roomId.HostElementId, viewId, new XYZ(point.U, point.V, 0));

        public AreaTag NewAreaTag(ViewPlan areaView, Area room, UV point) => new AreaTag(Owner, room.Id, areaView.Id, new XYZ(point.U, point.V, 0));

        // ---------- spaces ----------

        public Space NewSpace(Level level, Phase phase, UV point) =>
            new Space(Owner, level, point) { CreatedPhaseId = phase?.Id ?? ElementId.InvalidElementId };

        /// <summary>
        /// Throws in this stub, where Revit places spaces automatically on the level and returns
        /// their ids.
        /// </summary>
        public ICollection<ElementId> NewSpaces2(Level level, Phase phase, View view) => throw new NotSupportedException("Document.NewSpaces2");

        public SpaceTag NewSpaceTag(Space space, UV point, View view) => new SpaceTag(Owner, space.Id, view.Id, new XYZ(point.U, point.V, 0));

        // ---------- MEP fittings: Revit picks the fitting family and fits its geometry ----------

        public FamilyInstance NewElbowFitting(Connector connector1, Connector connector2) => throw new NotSupportedException("Document.NewElbowFitting");

        public FamilyInstance NewTeeFitting(Connector connector1, Connector connector2, Connector connector3) => throw new NotSupportedException("Document.NewTeeFitting");

        public FamilyInstance NewCrossFitting(Connector connector1, Connector connector2, Connector connector3, Connector connector4) =>
            throw new NotSupportedException("Document.NewCrossFitting");

        public FamilyInstance NewTransitionFitting(Connector connector1, Connector connector2) => throw new NotSupportedException("Document.NewTransitionFitting");

        public FamilyInstance NewUnionFitting(Connector connector1, Connector connector2) => throw new NotSupportedException("Document.NewUnionFitting");

        public FamilyInstance NewTakeoffFitting(Connector connector, MEPCurve curve) => throw new NotSupportedException("Document.NewTakeoffFitting");
    }
}
