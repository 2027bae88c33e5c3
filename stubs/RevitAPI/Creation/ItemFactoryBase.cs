// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.Creation
{
    /// <summary>What both a project's and a family's creation objects make.</summary>
    public abstract class ItemFactoryBase
    {
        internal ItemFactoryBase(DB.Document document)
        {
            Owner = document;
        }

        internal DB.Document Owner { get; }

        internal static FamilyInstance Place(DB.Document document, XYZ location, FamilySymbol symbol, Element host, View view)
        {
            if (!symbol.IsActive) throw new Exceptions.ArgumentException("The family symbol is not active.");
            var levelId = host is Level level ? level.Id : host?.LevelId;
            var instance = new FamilyInstance(document, symbol, location, host is Level ? null : host, levelId);
            if (view != null) instance.OwnerViewId = view.Id;
            return instance;
        }

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, View specView) =>
            Place(Owner, location, symbol, null, specView);

        /// <summary>
        /// The structural type is ignored in this stub; Revit uses it to make the instance a
        /// structural beam, column, brace or footing, or a non-structural one.
        /// </summary>
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, StructuralType structuralType) =>
            Place(Owner, location, symbol, null, null);

        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Element host, StructuralType structuralType) =>
            Place(Owner, location, symbol, host, null);

        /// <summary>
        /// referenceDirection is ignored in this stub; Revit orients the instance on the face along
        /// it.
        /// </summary>
        public FamilyInstance NewFamilyInstance(Reference reference, XYZ location, XYZ referenceDirection, FamilySymbol symbol)
        {
            var instance = Place(Owner, location, symbol, Owner.GetElement(reference.ElementId), null);
            instance.HostFace = reference;
            return instance;
        }

        public DetailCurve NewDetailCurve(View view, Curve geometryCurve) => DetailCurve.Create(Owner, view, geometryCurve);

        public DetailCurveArray NewDetailCurveArray(View view, CurveArray curves)
        {
            var result = new DetailCurveArray();
            foreach (Curve c in curves) result.Append(NewDetailCurve(view, c));
            return result;
        }

        public Dimension NewDimension(View view, Line line, ReferenceArray references) => new Dimension(Owner, view, line, references);

        public Dimension NewDimension(View view, Line line, ReferenceArray references, DimensionType dimensionType)
        {
            var dimension = NewDimension(view, line, references);
            if (dimensionType != null) dimension.ChangeTypeId(dimensionType.Id);
            return dimension;
        }

        /// <summary>An alignment locks geometry together, which is Revit's constraint solver's work.</summary>
        public Dimension NewAlignment(View view, Reference reference1, Reference reference2) =>
            throw new NotSupportedException("ItemFactoryBase.NewAlignment");

        public ReferencePlane NewReferencePlane(XYZ bubbleEnd, XYZ freeEnd, XYZ cutVec, View pView) =>
            new ReferencePlane(Owner, bubbleEnd, freeEnd, cutVec, pView);
    }
}
