// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public class FieldBuilder
    {
        internal FieldBuilder(string name, Type keyType, Type valueType)
        {
            Name = name;
            KeyType = keyType;
            ValueType = valueType;
        }

        internal string Name { get; }
        internal Type KeyType { get; }
        internal Type ValueType { get; }

        public FieldBuilder SetSpec(ForgeTypeId specTypeId)
        {
            return this;
        }
    }
}
