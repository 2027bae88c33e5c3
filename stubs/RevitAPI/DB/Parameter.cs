// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;
using System.Globalization;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// A value an element holds under a definition. Its storage type follows the definition's spec;
    /// a built-in parameter (whose spec the stand-in does not know) takes the type of the first value set.
    /// </summary>
    public class Parameter
    {
        private object value;
        private ElementId globalParameter = ElementId.InvalidElementId;

        internal Parameter(Element element, Definition definition)
        {
            Element = element;
            Definition = definition;
            StorageType = definition.StorageType;
        }

        internal Parameter CopyFor(Element element) =>
            new Parameter(element, Definition) { StorageType = StorageType, value = value, IsReadOnly = IsReadOnly, globalParameter = globalParameter };

        public Element Element { get; }

        public Definition Definition { get; }

        public StorageType StorageType { get; private set; }

        public bool HasValue => value != null;

        public bool IsReadOnly { get; internal set; }

        public bool IsShared => Definition.SharedGuid.HasValue;

        public Guid GUID => Definition.SharedGuid ?? throw new Exceptions.InvalidOperationException("The parameter is not a shared parameter.");

        public ElementId Id => Definition.ElementIdOf;

        public double AsDouble() => value is double d ? d : 0;

        public int AsInteger() => value is int i ? i : 0;

        public string AsString() => value as string;

        public ElementId AsElementId() => value as ElementId ?? ElementId.InvalidElementId;

        public string AsValueString()
        {
            switch (value)
            {
                case double d:
                    return UnitFormatUtils.Format(Element.Document.GetUnits(), Definition.GetDataType(), d, false);
                case ElementId id:
                    return Element.Document.GetElement(id)?.Name ?? "";
                case null:
                    return null;
                default:
                    return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        public ForgeTypeId GetUnitTypeId() => Element.Document.GetUnits().GetFormatOptions(Definition.GetDataType()).GetUnitTypeId();

        public bool Set(double value) => Store(StorageType.Double, value);

        public bool Set(int value) => Store(StorageType.Integer, value);

        public bool Set(string value) => Store(StorageType.String, value);

        public bool Set(ElementId value) => Store(StorageType.ElementId, value);

        public bool SetValueString(string valueString)
        {
            switch (StorageType)
            {
                case StorageType.Double:
                    return UnitFormatUtils.TryParse(Element.Document.GetUnits(), Definition.GetDataType(), valueString, out var d) && Set(d);
                case StorageType.Integer:
                    return int.TryParse(valueString, out var i) && Set(i);
                case StorageType.String:
                    return Set(valueString);
                default:
                    return false;
            }
        }

        internal bool Store(StorageType type, object newValue)
        {
            // Unlike Revit, where a parameter's storage type is fixed, a built-in parameter here
            // starts as None and takes the type of its first value, so Set(1.5) followed by Set(2)
            // stores a double and then returns false.
            if (IsReadOnly || (StorageType != StorageType.None && StorageType != type)) return false;
            Element.Document?.CheckModifiable("Parameter.Set");
            var (oldType, oldValue) = (StorageType, value);
            Element.Document?.Record(() => { StorageType = oldType; value = oldValue; }, Element);
            StorageType = type;
            value = newValue;
            return true;
        }

        // ---------- global parameters ----------

        public bool CanBeAssociatedWithGlobalParameter(ElementId globalParameterId) =>
            !IsReadOnly && Element.Document.GetElement(globalParameterId) is GlobalParameter g && g.GetDefinition().GetDataType() == Definition.GetDataType();

        public void AssociateWithGlobalParameter(ElementId globalParameterId)
        {
            if (!CanBeAssociatedWithGlobalParameter(globalParameterId)) throw new Exceptions.ArgumentException("The global parameter cannot drive this parameter.");
            Element.Document.CheckModifiable("Parameter.AssociateWithGlobalParameter");
            var old = globalParameter;
            Element.Document.Record(() => globalParameter = old, Element);
            // This stub only keeps the id: in Revit the global parameter then drives the
            // parameter's value, but here the stored value stays as it was set.
            globalParameter = globalParameterId;
        }

        public void DissociateFromGlobalParameter()
        {
            Element.Document.CheckModifiable("Parameter.DissociateFromGlobalParameter");
            var old = globalParameter;
            Element.Document.Record(() => globalParameter = old, Element);
            globalParameter = ElementId.InvalidElementId;
        }

        public ElementId GetAssociatedGlobalParameter() => globalParameter;
    }
}
