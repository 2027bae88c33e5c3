// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    /// <summary>A field of a schema: a simple value, or a map when KeyType is set.</summary>
    public class Field
    {
        internal Field(Schema schema, FieldBuilder builder)
        {
            Schema = schema;
            FieldName = builder.Name;
            KeyType = builder.KeyType;
            ValueType = builder.ValueType;
        }

        public Schema Schema { get; }

        public string FieldName { get; }

        public Type KeyType { get; }

        public Type ValueType { get; }
    }
}
