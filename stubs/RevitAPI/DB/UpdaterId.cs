// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;

namespace Autodesk.Revit.DB
{
    public class UpdaterId : IEquatable<UpdaterId>
    {
        public UpdaterId(AddInId id, Guid guid)
        {
            AddInId = id;
            Guid = guid;
        }

        internal AddInId AddInId { get; }

        internal Guid Guid { get; }

        public bool Equals(UpdaterId other) => other is not null && other.Guid == Guid && other.AddInId.Guid == AddInId.Guid;

        public override bool Equals(object obj) => Equals(obj as UpdaterId);

        public override int GetHashCode() => Guid.GetHashCode();
    }
}
