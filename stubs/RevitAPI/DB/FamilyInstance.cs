// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>A placed family type: its symbol, host and location are stored.</summary>
    public class FamilyInstance : Instance
    {
        internal FamilyInstance(Document document, FamilySymbol symbol, XYZ location, Element host, ElementId levelId) : base(document)
        {
            Category = symbol.Category;
            SetTypeId(symbol.Id);
            Host = host;
            LevelId = levelId ?? ElementId.InvalidElementId;
            Location = new LocationPoint { Point = location ?? XYZ.Zero };
            Name = symbol.Name;
            var type = symbol.Family.Source?.FamilyManager.Types.Cast<FamilyType>().FirstOrDefault(t => t.Name == symbol.Name);
            foreach (var fp in symbol.Family.InstanceParameters) type?.CopyValue(fp, AddParameter(fp.Definition));
        }

        public FamilySymbol Symbol
        {
            get => (FamilySymbol)Document.GetElement(GetTypeId());
            set => ChangeTypeId(value.Id);
        }

        public Element Host { get; }

        public Reference HostFace { get; internal set; }

        public FamilyInstance SuperComponent { get; internal set; }

        public bool Mirrored { get; internal set; }

        private MEPModel mepModel;

        public MEPModel MEPModel => mepModel ??= MEPModel.For(this);

        // ---------- what needs room geometry or the family's geometry ----------

        public Architecture.Room Room => throw new NotSupportedException("FamilyInstance.Room");

        /// <summary>
        /// Space, get_Room and get_Space throw NotSupportedException in this stub, and so does Room
        /// above. Revit returns the room or space the instance is in, or null when there is none.
        /// </summary>
        public Mechanical.Space Space => throw new NotSupportedException("FamilyInstance.Space");

        public Architecture.Room get_Room(Phase phase) => throw new NotSupportedException("FamilyInstance.get_Room");

        public Mechanical.Space get_Space(Phase phase) => throw new NotSupportedException("FamilyInstance.get_Space");

        /// <summary>
        /// This method and the next two throw NotSupportedException in this stub. Revit returns the
        /// instance's geometry references and their names.
        /// </summary>
        public IList<Reference> GetReferences(FamilyInstanceReferenceType referenceType) => throw new NotSupportedException("FamilyInstance.GetReferences");

        public Reference GetReferenceByName(string name) => throw new NotSupportedException("FamilyInstance.GetReferenceByName");

        public string GetReferenceName(Reference reference) => throw new NotSupportedException("FamilyInstance.GetReferenceName");

        internal override bool DependsOn(ElementId id) => GetTypeId() == id || Host?.Id == id || SuperComponent?.Id == id;
    }
}
