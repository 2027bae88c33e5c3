// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>A family document's parameters and types; Set and SetFormula act on the current type.</summary>
    public class FamilyManager
    {
        private readonly Document document;
        private readonly List<FamilyParameter> parameters = new List<FamilyParameter>();
        private readonly List<FamilyType> types = new List<FamilyType>();
        private FamilyType current;

        internal FamilyManager(Document document)
        {
            this.document = document;
        }

        public FamilyTypeSet Types => new FamilyTypeSet(types);

        public FamilyParameterSet Parameters => new FamilyParameterSet(parameters);

        public FamilyType CurrentType
        {
            get => current;
            set
            {
                if (!types.Contains(value)) throw new Exceptions.ArgumentException("The type is not a type of this family.", nameof(value));
                var old = current;
                document.Record(() => current = old);
                current = value;
            }
        }

        private void Change(string what)
        {
            document.CheckModifiable("FamilyManager." + what);
            var (oldParameters, oldTypes, oldCurrent) = (parameters.ToList(), types.ToList(), current);
            document.Record(() =>
            {
                parameters.Clear();
                parameters.AddRange(oldParameters);
                types.Clear();
                types.AddRange(oldTypes);
                current = oldCurrent;
            });
        }

        // ---------- types ----------

        public FamilyType NewType(string typeName)
        {
            if (types.Any(t => t.Name == typeName)) throw new Exceptions.ArgumentException("A type named '" + typeName + "' already exists.", nameof(typeName));
            Change("NewType");
            var type = current?.CopyAs(typeName) ?? new FamilyType(typeName);
            types.Add(type);
            current = type;
            return type;
        }

        public void DeleteCurrentType()
        {
            Change("DeleteCurrentType");
            types.Remove(current);
            current = types.FirstOrDefault();
        }

        public void RenameCurrentType(string typeName)
        {
            if (types.Any(t => t != current && t.Name == typeName)) throw new Exceptions.ArgumentException("A type named '" + typeName + "' already exists.", nameof(typeName));
            Change("RenameCurrentType");
            var (type, old) = (current, current.Name);
            document.Record(() => type.Name = old);
            type.Name = typeName;
        }

        // ---------- parameters ----------

        private FamilyParameter Add(InternalDefinition definition, bool isInstance)
        {
            if (get_Parameter(definition.Name) != null) throw new Exceptions.ArgumentException("A parameter named '" + definition.Name + "' already exists.");
            Change("AddParameter");
            new ParameterElement(document, definition);
            var fp = new FamilyParameter(document, definition, isInstance);
            parameters.Add(fp);
            return fp;
        }

        public FamilyParameter AddParameter(string parameterName, ForgeTypeId groupTypeId, ForgeTypeId specTypeId, bool isInstance) =>
            Add(new InternalDefinition(parameterName, specTypeId, groupTypeId), isInstance);

        /// <summary>A family-type parameter: its value is a type of the given category.</summary>
        public FamilyParameter AddParameter(string parameterName, ForgeTypeId groupTypeId, Category familyCategory, bool isInstance) =>
            Add(new InternalDefinition(parameterName, familyCategory.TypeId, groupTypeId), isInstance);

        public FamilyParameter AddParameter(ExternalDefinition familyDefinition, ForgeTypeId groupTypeId, bool isInstance) =>
            Add(new InternalDefinition(familyDefinition.Name, familyDefinition.GetDataType(), groupTypeId) { SharedGuid = familyDefinition.GUID }, isInstance);

        public FamilyParameter AddParameter(ExternalDefinition familyDefinition, BuiltInParameterGroup parameterGroup, bool isInstance)
        {
            var fp = AddParameter(familyDefinition, new ForgeTypeId(), isInstance);
            fp.Definition.ParameterGroup = parameterGroup;
            return fp;
        }

        public void RemoveParameter(FamilyParameter familyParameter)
        {
            Change("RemoveParameter");
            parameters.Remove(familyParameter);
        }

        public void RenameParameter(FamilyParameter familyParameter, string name)
        {
            if (familyParameter.IsShared) throw new Exceptions.InvalidOperationException("A shared parameter cannot be renamed.");
            if (get_Parameter(name) != null) throw new Exceptions.ArgumentException("A parameter named '" + name + "' already exists.", nameof(name));
            Change("RenameParameter");
            var old = familyParameter.Definition.Name;
            document.Record(() => familyParameter.Definition.Name = old);
            familyParameter.Definition.Name = name;
        }

        public FamilyParameter get_Parameter(string name) => parameters.FirstOrDefault(p => p.Definition.Name == name);

        public FamilyParameter get_Parameter(BuiltInParameter parameterId) =>
            parameters.FirstOrDefault(p => p.Definition is InternalDefinition d && d.BuiltInParameter == parameterId && parameterId != BuiltInParameter.INVALID);

        public FamilyParameter get_Parameter(Guid guid) => parameters.FirstOrDefault(p => p.Definition.SharedGuid == guid);

        public FamilyParameter get_Parameter(Definition definition) =>
            definition?.SharedGuid is Guid g ? get_Parameter(g) : parameters.FirstOrDefault(p => p.Definition == definition);

        // ---------- values of the current type ----------

        private void SetValue(FamilyParameter familyParameter, StorageType type, object value)
        {
            if (current == null) throw new Exceptions.InvalidOperationException("The family has no current type.");
            if (familyParameter.StorageType != type) throw new Exceptions.ArgumentException("The value does not suit the parameter's storage type.");
            document.CheckModifiable("FamilyManager.Set");
            var (t, old) = (current, current[familyParameter]);
            document.Record(() => t[familyParameter] = old);
            current[familyParameter] = value;
        }

        public void Set(FamilyParameter familyParameter, double value) => SetValue(familyParameter, StorageType.Double, value);

        public void Set(FamilyParameter familyParameter, int value) => SetValue(familyParameter, StorageType.Integer, value);

        public void Set(FamilyParameter familyParameter, string value) => SetValue(familyParameter, StorageType.String, value);

        public void Set(FamilyParameter familyParameter, ElementId value) => SetValue(familyParameter, StorageType.ElementId, value);

        /// <summary>Stores the formula; working out its value is Revit's work.</summary>
        public void SetFormula(FamilyParameter familyParameter, string formula)
        {
            // This stub accepts any text, even text that does not parse as a formula, and no
            // type's value changes. Revit rejects a formula it cannot parse.
            document.CheckModifiable("FamilyManager.SetFormula");
            var old = familyParameter.Formula;
            document.Record(() => familyParameter.Formula = old);
            familyParameter.Formula = formula;
        }

        // ---------- associations ----------

        public bool CanElementParameterBeAssociated(Parameter elementParameter) => !elementParameter.IsReadOnly;

        public FamilyParameter GetAssociatedFamilyParameter(Parameter elementParameter) =>
            parameters.FirstOrDefault(p => p.Associated.Contains(elementParameter));

        public void AssociateElementParameterToFamilyParameter(Parameter elementParameter, FamilyParameter familyParameter)
        {
            document.CheckModifiable("FamilyManager.AssociateElementParameterToFamilyParameter");
            var old = GetAssociatedFamilyParameter(elementParameter);
            old?.Associated.Remove(elementParameter);
            familyParameter?.Associated.Add(elementParameter);
            document.Record(() => { familyParameter?.Associated.Remove(elementParameter); old?.Associated.Add(elementParameter); });
        }

        public bool IsUserAssignableParameterGroup(ForgeTypeId groupTypeId) => groupTypeId.TypeId.StartsWith("group:");
    }
}
