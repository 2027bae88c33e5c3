// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// A tag of elements in a view. Its head, and per tagged element its leader elbow and free
    /// leader end, are stored; an attached leader end lies on the tagged element's geometry, which is Revit's to find.
    /// </summary>
    public class IndependentTag : Element
    {
        private List<Reference> references = new List<Reference>();
        private Dictionary<ElementId, XYZ> elbows = new Dictionary<ElementId, XYZ>(), ends = new Dictionary<ElementId, XYZ>();

        private IndependentTag(Document document) : base(document)
        {
        }

        public XYZ TagHeadPosition { get; set; }
        public bool HasLeader { get; set; }
        public TagOrientation TagOrientation { get; set; }
        public LeaderEndCondition LeaderEndCondition { get; set; }

        /// <summary>A tag by category: which tag type Revit would pick is not known here, so the tag has none.</summary>
        public static IndependentTag Create(Document document, ElementId ownerDBViewId, Reference referenceToTag, bool addLeader,
            TagMode tagMode, TagOrientation tagOrientation, XYZ pnt)
        {
            if (!(document.GetElement(ownerDBViewId) is View))
                throw new Exceptions.ArgumentException("The id is not a view.", nameof(ownerDBViewId));
            var tag = new IndependentTag(document) { HasLeader = addLeader, TagOrientation = tagOrientation, TagHeadPosition = pnt };
            tag.references.Add(referenceToTag);
            tag.OwnerViewId = ownerDBViewId;
            return tag;
        }

        internal void Transform(Transform t)
        {
            TagHeadPosition = t.OfPoint(TagHeadPosition);
            elbows = elbows.ToDictionary(kv => kv.Key, kv => t.OfPoint(kv.Value));
            ends = ends.ToDictionary(kv => kv.Key, kv => t.OfPoint(kv.Value));
        }

        public IList<Reference> GetTaggedReferences() => references.ToList();

        public ICollection<ElementId> GetTaggedLocalElementIds() => references.Select(r => r.ElementId).ToList();

        public void AddReferences(IList<Reference> referencesToAdd) =>
            references = references.Concat(referencesToAdd.Where(r => !references.Any(x => x.ElementId == r.ElementId))).ToList();

        public void RemoveReferences(IList<Reference> referencesToRemove) =>
            references = references.Where(r => !referencesToRemove.Any(x => x.ElementId == r.ElementId)).ToList();

        public bool HasLeaderElbow(Reference referenceTagged) => elbows.ContainsKey(referenceTagged.ElementId);

        public XYZ GetLeaderElbow(Reference referenceTagged) =>
            elbows.TryGetValue(referenceTagged.ElementId, out var p) ? p : throw new Exceptions.InvalidOperationException("The leader has no elbow.");

        public void SetLeaderElbow(Reference referenceTagged, XYZ elbowPosition) =>
            elbows = new Dictionary<ElementId, XYZ>(elbows) { [referenceTagged.ElementId] = elbowPosition };

        public XYZ GetLeaderEnd(Reference referenceTagged) =>
            ends.TryGetValue(referenceTagged.ElementId, out var p) ? p : throw new NotSupportedException("IndependentTag.GetLeaderEnd (an attached leader)");

        public void SetLeaderEnd(Reference referenceTagged, XYZ pntEnd) =>
            ends = new Dictionary<ElementId, XYZ>(ends) { [referenceTagged.ElementId] = pntEnd };
    }
}
