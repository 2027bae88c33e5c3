// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// A row of the document's element table: its id, category, parameters and extensible-storage
    /// entities are held in memory. Creating one adds it to the document (inside a transaction).
    /// </summary>
    public class Element
    {
        private List<Parameter> parameters = new List<Parameter>();
        private Dictionary<Guid, Entity> entities = new Dictionary<Guid, Entity>();
        private string name = "";
        private ElementId typeId = ElementId.InvalidElementId;

        protected Element(Document document)
        {
            Document = document;
            document?.AddElement(this);
        }

        public Document Document { get; private set; }

        public ElementId Id { get; internal set; } = ElementId.InvalidElementId;

        public bool IsValidObject { get; internal set; } = true;

        public virtual string Name
        {
            get => name;
            set
            {
                if (Document != null && !Document.InSetup) Document.CheckModifiable("Element.Name");
                var old = name;
                Document?.Record(() => name = old, this);
                name = value ?? "";
            }
        }

        public Category Category { get; internal set; }

        public ElementId LevelId { get; internal set; } = ElementId.InvalidElementId;

        public ElementId OwnerViewId { get; internal set; } = ElementId.InvalidElementId;

        public bool ViewSpecific => OwnerViewId != ElementId.InvalidElementId;

        public ElementId GroupId { get; internal set; } = ElementId.InvalidElementId;

        public ElementId CreatedPhaseId { get; set; } = ElementId.InvalidElementId;

        public ElementId DemolishedPhaseId { get; set; } = ElementId.InvalidElementId;

        public DesignOption DesignOption { get; internal set; }

        public WorksetId WorksetId { get; internal set; } = WorksetId.InvalidWorksetId;

        private Location location;

        public Location Location
        {
            get => location;
            internal set
            {
                var old = location;
                Document?.Record(() => location = old, this);
                location = value;
            }
        }

        /// <summary>
        /// Setting Pinned here needs no open transaction and is not undone on rollback, unlike
        /// Revit, which rejects changes to the document outside a transaction.
        /// </summary>
        public bool Pinned { get; set; }

        public ElementId GetTypeId() => typeId;

        internal void SetTypeId(ElementId id) => typeId = id ?? ElementId.InvalidElementId;

        public virtual ElementId ChangeTypeId(ElementId typeId)
        {
            Document.CheckModifiable("Element.ChangeTypeId");
            var old = this.typeId;
            Document.Record(() => this.typeId = old, this);
            this.typeId = typeId;
            return Id;
        }

        /// <summary>The types of this element's class and category that it could change to.</summary>
        public ICollection<ElementId> GetValidTypes()
        {
            var current = Document.GetElement(typeId);
            if (current == null) return new List<ElementId>();
            return Document.Elements.Where(e => e.GetType() == current.GetType() && Equals(e.Category?.Id, current.Category?.Id))
                .Select(e => e.Id).ToList();
        }

        /// <summary>Elements that belong to this one (and go when it is deleted), narrowed by the filter.</summary>
        public IList<ElementId> GetDependentElements(ElementFilter filter) =>
            Document.DependentsOf(this).Where(e => filter == null || filter.Passes(e)).Select(e => e.Id).ToList();

        public static ChangeType GetChangeTypeAny() => new ChangeType(true, true, true);

        /// <summary>True when the element hangs on <paramref name="id"/> (a family's type, a hosted instance...).</summary>
        internal virtual bool DependsOn(ElementId id) => false;

        /// <summary>A copy of this element (same class, parameters, stored values and entities) added to <paramref name="target"/>.</summary>
        internal Element CopyTo(Document target)
        {
            var copy = (Element)MemberwiseClone();
            copy.Document = target;
            copy.parameters = new List<Parameter>();
            foreach (var p in parameters) copy.parameters.Add(p.CopyFor(copy));
            copy.entities = entities.ToDictionary(kv => kv.Key, kv => new Entity(kv.Value));
            StoredValues.Copy(this, copy);
            target.AddElement(copy);
            return copy;
        }

        /// <summary>
        /// Throws in this stub, while Revit reports whether the element is new, existing or
        /// demolished in the phase.
        /// </summary>
        public ElementOnPhaseStatus GetPhaseStatus(ElementId phaseId) => throw new NotSupportedException("Element.GetPhaseStatus");

        public bool IsHidden(View view) => view.IsElementHidden(Id);

        /// <summary>
        /// Ignores the view and refuses only types and views, while Revit judges whether the
        /// element can be hidden in the given view.
        /// </summary>
        public bool CanBeHidden(View view) => !(this is ElementType) && !(this is View);

        // ---------- parameters ----------

        internal IEnumerable<Parameter> AllParameters
        {
            get
            {
                Document?.ParameterBindings.AddBoundParameters(this);
                return parameters;
            }
        }

        internal Parameter AddParameter(Definition definition)
        {
            var p = new Parameter(this, definition);
            parameters.Add(p);
            return p;
        }

        internal void RemoveParameter(Definition definition) => parameters.RemoveAll(p => p.Definition == definition);

        internal void Restore(Parameter parameter) => parameters.Add(parameter);

        internal Parameter FindParameter(Definition definition) => parameters.FirstOrDefault(p => p.Definition == definition);

        internal bool HasParameter(Definition definition) => FindParameter(definition) != null;

        /// <summary>A built-in parameter comes into being when first asked for; it holds nothing until set.</summary>
        public Parameter get_Parameter(BuiltInParameter parameterId)
        {
            // An absent built-in parameter is created on demand here and never yields null, unlike
            // Revit, which returns null when the element has no such parameter.
            if (parameterId == BuiltInParameter.INVALID) return null;
            return AllParameters.FirstOrDefault(p => p.Definition is InternalDefinition d && d.BuiltInParameter == parameterId)
                   ?? AddParameter(new InternalDefinition(parameterId));
        }

        public Parameter get_Parameter(Guid guid) =>
            AllParameters.FirstOrDefault(p => p.Definition.SharedGuid == guid);

        public Parameter get_Parameter(Definition definition) =>
            AllParameters.FirstOrDefault(p => p.Definition == definition)
            ?? (definition is InternalDefinition d && d.BuiltInParameter != BuiltInParameter.INVALID ? get_Parameter(d.BuiltInParameter) : null);

        public Parameter LookupParameter(string name) => AllParameters.FirstOrDefault(p => p.Definition.Name == name);

        public IList<Parameter> GetParameters(string name) => AllParameters.Where(p => p.Definition.Name == name).ToList();

        public IList<Parameter> GetOrderedParameters() => AllParameters.ToList();

        public ParameterSet Parameters => new ParameterSet(AllParameters);

        public ParameterMap ParametersMap => new ParameterMap(AllParameters);

        // ---------- extensible storage ----------

        public Entity GetEntity(Schema schema) =>
            schema != null && entities.TryGetValue(schema.GUID, out var e) ? new Entity(e) : new Entity();

        internal bool HasEntity(Guid schemaGuid) => entities.ContainsKey(schemaGuid);

        public void SetEntity(Entity entity)
        {
            Document.CheckModifiable("Element.SetEntity");
            var guid = entity.Schema.GUID;
            entities.TryGetValue(guid, out var old);
            Document.Record(() => { if (old == null) entities.Remove(guid); else entities[guid] = old; }, this);
            entities[guid] = new Entity(entity);
        }

        public bool DeleteEntity(Schema schema)
        {
            Document.CheckModifiable("Element.DeleteEntity");
            if (!entities.TryGetValue(schema.GUID, out var old)) return false;
            Document.Record(() => entities[schema.GUID] = old, this);
            return entities.Remove(schema.GUID);
        }

        // ---------- what Revit's geometry engine computes ----------

        public virtual BoundingBoxXYZ get_BoundingBox(View view) => throw new NotSupportedException("Element.get_BoundingBox");

        /// <summary>
        /// Geometry calls all throw in this stub, where Revit computes the element's geometry.
        /// </summary>
        public virtual GeometryElement get_Geometry(Options options) => throw new NotSupportedException("Element.get_Geometry");

        public GeometryObject GetGeometryObjectFromReference(Reference reference) =>
            throw new NotSupportedException("Element.GetGeometryObjectFromReference");
    }
}
