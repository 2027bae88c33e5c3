// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB.ExtensibleStorage
{
    /// <summary>
    /// Values of a schema's fields. An element hands out a copy (GetEntity), and nothing reaches the
    /// element until SetEntity. Doubles are kept in internal units: Get/Set with a unit convert.
    /// </summary>
    public class Entity
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public Entity()
        {
        }

        public Entity(Schema schema)
        {
            Schema = schema;
        }

        internal Entity(Entity other)
        {
            Schema = other.Schema;
            foreach (var kv in other.values) values[kv.Key] = Copy(kv.Value, Schema.GetField(kv.Key));
        }

        public Schema Schema { get; }

        public bool IsValid() => Schema != null;

        /// <summary>Maps are copied, so the caller's dictionary and the stored one stay apart.</summary>
        private static object Copy(object value, Field field)
        {
            if (field.KeyType == null || value == null) return value;
            var copy = (IDictionary)Activator.CreateInstance(typeof(Dictionary<,>).MakeGenericType(field.KeyType, field.ValueType));
            foreach (DictionaryEntry e in (IDictionary)value) copy[e.Key] = e.Value;
            return copy;
        }

        private Field Resolve(Field field, Type t)
        {
            if (Schema == null) throw new Exceptions.InvalidOperationException("The entity is not valid.");
            if (field == null || field.Schema != Schema) throw new Exceptions.ArgumentException("The field does not belong to the entity's schema.");
            var expected = field.KeyType == null ? field.ValueType : typeof(IDictionary<,>).MakeGenericType(field.KeyType, field.ValueType);
            if (t != expected) throw new Exceptions.InvalidOperationException("The field holds " + expected.Name + ", not " + t.Name + ".");
            return field;
        }

        private Field Named(string fieldName) => Schema?.GetField(fieldName) ?? throw new Exceptions.ArgumentException("No field named '" + fieldName + "'.");

        private static double Scale(double v, ForgeTypeId unit, bool toInternal) =>
            unit == null ? v : toInternal ? UnitUtils.ConvertToInternalUnits(v, unit) : UnitUtils.ConvertFromInternalUnits(v, unit);

        private static object Convert(object value, Field field, ForgeTypeId unit, bool toInternal)
        {
            value = Copy(value, field);
            if (unit == null || field.ValueType != typeof(double)) return value;
            if (value is double d) return Scale(d, unit, toInternal);
            var map = (IDictionary)value;
            foreach (var k in map.Keys.Cast<object>().ToList()) map[k] = Scale((double)map[k], unit, toInternal);
            return map;
        }

        private T Read<T>(Field field, ForgeTypeId unit)
        {
            Resolve(field, typeof(T));
            if (values.TryGetValue(field.FieldName, out var v)) return (T)Convert(v, field, unit, false);
            if (field.KeyType != null) return (T)Activator.CreateInstance(typeof(Dictionary<,>).MakeGenericType(field.KeyType, field.ValueType));
            if (typeof(T) == typeof(string)) return (T)(object)"";
            if (typeof(T) == typeof(ElementId)) return (T)(object)ElementId.InvalidElementId;
            return default;
        }

        private void Write<T>(Field field, T value, ForgeTypeId unit)
        {
            Resolve(field, typeof(T));
            values[field.FieldName] = Convert(value, field, unit, true);
        }

        /// <summary>
        /// Here a double is read in internal units with no check, whereas Revit throws for a field
        /// whose spec has units and requires the overload that takes a unit.
        /// </summary>
        public T Get<T>(Field field) => Read<T>(field, null);

        public T Get<T>(string fieldName) => Read<T>(Named(fieldName), null);

        public T Get<T>(Field field, ForgeTypeId unitTypeId) => Read<T>(field, unitTypeId);

        public void Set<T>(Field field, T value) => Write(field, value, null);

        public void Set<T>(string fieldName, T value) => Write(Named(fieldName), value, null);

        public void Set<T>(Field field, T value, ForgeTypeId unitTypeId) => Write(field, value, unitTypeId);

        public void Set<T>(string fieldName, T value, ForgeTypeId unitTypeId) => Write(Named(fieldName), value, unitTypeId);

        public void Clear(Field field)
        {
            Resolve(field, field.KeyType == null ? field.ValueType : typeof(IDictionary<,>).MakeGenericType(field.KeyType, field.ValueType));
            values.Remove(field.FieldName);
        }
    }
}
