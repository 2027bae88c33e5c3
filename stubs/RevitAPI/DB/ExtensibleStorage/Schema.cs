// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    /// <summary>A finished SchemaBuilder: schemas live for the session and are found by GUID.</summary>
    public class Schema
    {
        private static readonly Dictionary<Guid, Schema> schemas = new Dictionary<Guid, Schema>();
        private readonly List<Field> fields;

        private Schema(SchemaBuilder builder)
        {
            GUID = builder.Guid;
            SchemaName = builder.Name;
            fields = builder.Fields.Select(f => new Field(this, f)).ToList();
        }

        internal static Schema Register(SchemaBuilder builder)
        {
            lock (schemas)
            {
                if (schemas.ContainsKey(builder.Guid)) throw new Exceptions.InvalidOperationException("A schema with this GUID already exists.");
                return schemas[builder.Guid] = new Schema(builder);
            }
        }

        public static Schema Lookup(Guid guid)
        {
            lock (schemas) return schemas.TryGetValue(guid, out var s) ? s : null;
        }

        public Guid GUID { get; }

        public string SchemaName { get; }

        public bool IsValidObject => true;

        public Field GetField(string fieldName) => fields.FirstOrDefault(f => f.FieldName == fieldName);
    }
}
