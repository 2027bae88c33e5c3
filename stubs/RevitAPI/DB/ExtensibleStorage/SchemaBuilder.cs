// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    public class SchemaBuilder
    {
        public SchemaBuilder(Guid guid)
        {
            Guid = guid;
        }

        internal Guid Guid { get; }
        internal string Name { get; private set; }
        internal List<FieldBuilder> Fields { get; } = new List<FieldBuilder>();

        public SchemaBuilder SetSchemaName(string schemaName)
        {
            Name = schemaName;
            return this;
        }

        /// <summary>
        /// This setter and the next three ignore their argument in this stub. Revit keeps the
        /// vendor id, application GUID and read and write access levels on the finished schema.
        /// </summary>
        public SchemaBuilder SetVendorId(string vendorId)
        {
            return this;
        }

        public SchemaBuilder SetApplicationGUID(Guid applicationGUID)
        {
            return this;
        }

        public SchemaBuilder SetReadAccessLevel(AccessLevel readAccessLevel)
        {
            return this;
        }

        public SchemaBuilder SetWriteAccessLevel(AccessLevel writeAccessLevel)
        {
            return this;
        }

        private FieldBuilder Add(string fieldName, Type keyType, Type valueType)
        {
            var field = new FieldBuilder(fieldName, keyType, valueType);
            Fields.Add(field);
            return field;
        }

        public FieldBuilder AddSimpleField(string fieldName, Type fieldType) => Add(fieldName, null, fieldType);

        public FieldBuilder AddMapField(string fieldName, Type keyType, Type valueType) => Add(fieldName, keyType, valueType);

        public Schema Finish() => Schema.Register(this);
    }
}
