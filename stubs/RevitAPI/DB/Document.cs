// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.ApplicationServices;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// An in-memory model: an element table with ids, the transactions that may change it (a
    /// rollback undoes what was recorded since the start), categories, units and parameter bindings.
    /// Nothing is read from or written to disk.
    /// </summary>
    public class Document : IDisposable
    {
        private readonly SortedDictionary<long, Element> elements = new SortedDictionary<long, Element>();
        private readonly List<Action> undo = new List<Action>();
        private readonly Dictionary<ElementTypeGroup, ElementId> defaultTypes = new Dictionary<ElementTypeGroup, ElementId>();
        private long nextId = 1;
        private bool setup;

        /// <summary>A new, empty project or family document of the application (raising DocumentCreating and DocumentCreated).</summary>
        public Document(Application application, string title, bool isFamilyDocument = false)
        {
            // Revit gives no public Document constructor; its documents come from Application
            // calls such as NewProjectDocument, NewFamilyDocument or OpenDocumentFile.
            application?.OnDocumentCreating(new Events.DocumentCreatingEventArgs(isFamilyDocument ? DocumentType.Family : DocumentType.Project));
            Application = application;
            Title = title ?? "";
            IsFamilyDocument = isFamilyDocument;
            Settings = new Settings(this);
            ParameterBindings = new BindingMap(this);
            Create = new Creation.Document(this);
            setup = true;
            if (isFamilyDocument)
            {
                FamilyCreate = new Creation.FamilyItemFactory(this);
                FamilyManager = new FamilyManager(this);
                OwnerFamily = new Family(this) { Name = Title };
            }
            else
            {
                ProjectInformation = new ProjectInfo(this);
            }
            setup = false;
            application?.Documents.Insert(this);
            application?.OnDocumentCreated(new Events.DocumentCreatedEventArgs(this));
        }

        public Application Application { get; }

        public string Title { get; }

        public string PathName { get; internal set; } = "";

        public bool IsFamilyDocument { get; }

        public bool IsLinked { get; internal set; }

        /// <summary>
        /// These three flags are fixed at false here, whereas Revit reports whether the model is
        /// stored in the cloud, opened read-only or workshared.
        /// </summary>
        public bool IsModelInCloud => false;

        public bool IsReadOnly => false;

        public bool IsWorkshared => false;

        public bool IsModified { get; private set; }

        public bool IsValidObject { get; private set; } = true;

        public Settings Settings { get; }

        public BindingMap ParameterBindings { get; }

        public Creation.Document Create { get; }

        public Creation.FamilyItemFactory FamilyCreate { get; }

        public FamilyManager FamilyManager { get; }

        public Family OwnerFamily { get; }

        public ProjectInfo ProjectInformation { get; }

        public View ActiveView { get; set; }

        public PhaseArray Phases => new PhaseArray(Elements.OfType<Phase>());

        internal Units Units { get; set; } = new Units();

        public Units GetUnits() => new Units(Units);

        public void SetUnits(Units units)
        {
            CheckModifiable("Document.SetUnits");
            var old = Units;
            Record(() => Units = old);
            Units = new Units(units);
        }

        // ---------- the element table ----------

        internal IEnumerable<Element> Elements => elements.Values;

        internal bool InSetup => setup;

        internal ElementId NewId() => new ElementId(nextId++);

        internal void AddElement(Element element)
        {
            if (!setup) CheckModifiable("creating " + element.GetType().Name);
            element.Id = NewId();
            elements.Add(element.Id.Value, element);
            Record(() => { elements.Remove(element.Id.Value); element.IsValidObject = false; });
            if (scopes.Count > 0) changes.Add(('a', element.Id));
        }

        public Element GetElement(ElementId id) =>
            id != null && elements.TryGetValue(id.Value, out var e) ? e : null;

        public Element GetElement(Reference reference) => GetElement(reference?.ElementId);

        internal IEnumerable<Element> DependentsOf(Element element)
        {
            var direct = Elements.Where(e => e.DependsOn(element.Id)).ToList();
            return direct.Concat(direct.SelectMany(DependentsOf)).Distinct();
        }

        public ICollection<ElementId> Delete(ElementId elementId)
        {
            CheckModifiable("Document.Delete");
            var element = GetElement(elementId) ?? throw new Exceptions.ArgumentException("The element does not exist in the document.");
            var gone = new[] { element }.Concat(DependentsOf(element)).ToList();
            foreach (var e in gone)
            {
                elements.Remove(e.Id.Value);
                e.IsValidObject = false;
                Record(() => { elements[e.Id.Value] = e; e.IsValidObject = true; });
                changes.Add(('d', e.Id));
            }
            return gone.Select(e => e.Id).ToList();
        }

        public ICollection<ElementId> Delete(ICollection<ElementId> elementIds)
        {
            var deleted = new List<ElementId>();
            foreach (var id in elementIds.ToList())
                if (!deleted.Contains(id)) deleted.AddRange(Delete(id));
            return deleted;
        }

        private readonly WorksetTable worksetTable = new WorksetTable();

        public WorksetTable GetWorksetTable() => worksetTable;

        /// <summary>
        /// Always throws here, as does SynchronizeWithCentral below; in Revit a workshared document
        /// gives its central model's path and can be synchronized with it.
        /// </summary>
        public ModelPath GetWorksharingCentralModelPath() => throw new NotSupportedException("Document.GetWorksharingCentralModelPath (not workshared)");

        public void SynchronizeWithCentral(TransactWithCentralOptions transactOptions, SynchronizeWithCentralOptions syncOptions) =>
            throw new NotSupportedException("Document.SynchronizeWithCentral (needs a central model)");

        public ICollection<ElementId> CheckoutElements(ICollection<ElementId> elementIds) => WorksharingUtils.CheckoutElements(this, elementIds);

        /// <summary>The stand-in posts no failures, so there are no warnings.</summary>
        public IList<FailureMessage> GetWarnings() => new List<FailureMessage>();

        public ElementId GetDefaultElementTypeId(ElementTypeGroup group) =>
            defaultTypes.TryGetValue(group, out var id) ? id : ElementId.InvalidElementId;

        public void SetDefaultElementTypeId(ElementTypeGroup group, ElementId typeId)
        {
            CheckModifiable("Document.SetDefaultElementTypeId");
            var had = defaultTypes.TryGetValue(group, out var old);
            Record(() => { if (had) defaultTypes[group] = old; else defaultTypes.Remove(group); });
            defaultTypes[group] = typeId;
        }

        /// <summary>
        /// Always throws here, while Revit returns the space containing the point, or null when
        /// there is none.
        /// </summary>
        public Mechanical.Space GetSpaceAtPoint(XYZ point) => throw new NotSupportedException("Document.GetSpaceAtPoint");

        public Mechanical.Space GetSpaceAtPoint(XYZ point, Phase phase) => throw new NotSupportedException("Document.GetSpaceAtPoint");

        /// <summary>Nothing to recompute: the stand-in keeps no derived geometry.</summary>
        public void Regenerate()
        {
        }

        // ---------- transactions ----------

        private readonly List<(char Kind, ElementId Id)> changes = new List<(char, ElementId)>();
        private readonly List<object> scopes = new List<object>();

        public bool IsModifiable => scopes.OfType<Transaction>().Any();

        internal void CheckModifiable(string what)
        {
            if (!IsModifiable)
                throw new Exceptions.ModificationOutsideTransactionException("Attempt to modify the model outside of transaction (" + what + ").");
        }

        /// <summary>Remembers how to undo a change made inside an open transaction, and which element it touched.</summary>
        internal void Record(Action undoChange, Element modified = null)
        {
            if (scopes.Count == 0) return;
            undo.Add(undoChange);
            if (modified != null && modified.Document == this) changes.Add(('m', modified.Id));
        }

        internal (int, int) Open(object scope)
        {
            scopes.Add(scope);
            return (undo.Count, changes.Count);
        }

        private (List<ElementId>, List<ElementId>, List<ElementId>) ChangesSince(int mark)
        {
            var done = changes.Skip(mark).ToList();
            var added = done.Where(c => c.Kind == 'a').Select(c => c.Id).Distinct().ToList();
            var deleted = done.Where(c => c.Kind == 'd').Select(c => c.Id).Distinct().ToList();
            var modified = done.Where(c => c.Kind == 'm').Select(c => c.Id).Distinct().Except(added).Except(deleted).ToList();
            return (added.Except(deleted).ToList(), modified, deleted.Except(added).ToList());
        }

        /// <summary>Lets the registered updaters react to a committing transaction's changes, inside it.</summary>
        internal void RunUpdaters((int Undo, int Changes) mark)
        {
            var (added, modified, deleted) = ChangesSince(mark.Changes);
            if (added.Count + modified.Count + deleted.Count > 0) UpdaterRegistry.Run(this, added, modified, deleted);
        }

        /// <summary>Ends the innermost scope: a rollback undoes its changes, a committed transaction raises DocumentChanged.</summary>
        internal void Close(object scope, bool rollBack, (int Undo, int Changes) mark)
        {
            if (scopes.LastOrDefault() != scope) throw new Exceptions.InvalidOperationException("A scope started inside this one is still open.");
            scopes.RemoveAt(scopes.Count - 1);
            if (rollBack)
            {
                for (int i = undo.Count - 1; i >= mark.Undo; i--) undo[i]();
                undo.RemoveRange(mark.Undo, undo.Count - mark.Undo);
                changes.RemoveRange(mark.Changes, changes.Count - mark.Changes);
            }
            else if (scope is Transaction && changes.Count > mark.Changes)
            {
                IsModified = true;
                var (_, modified, deleted) = ChangesSince(mark.Changes);
                Application?.OnDocumentChanged(new Events.DocumentChangedEventArgs(this, modified, deleted));
            }
            if (scopes.Count == 0)
            {
                undo.Clear();
                changes.Clear();
            }
        }

        // ---------- families ----------

        /// <summary>
        /// Loads a family document held in memory into <paramref name="document"/> (in a transaction of
        /// its own when none is open there); its types become FamilySymbols.
        /// </summary>
        public Family LoadFamily(Document document, IFamilyLoadOptions familyLoadOptions)
        {
            if (!IsFamilyDocument) throw new Exceptions.InvalidOperationException("This document is not a family document.");
            using var own = document.IsModifiable ? null : new Transaction(document, "Load Family");
            own?.Start();
            var family = document.Elements.OfType<Family>().FirstOrDefault(f => f.Name == Title);
            bool overwrite = true;
            if (family != null && familyLoadOptions != null && !familyLoadOptions.OnFamilyFound(true, out overwrite)) return family;
            family ??= new Family(document) { Name = Title };
            family.Load(this, overwrite);
            own?.Commit();
            return family;
        }

        /// <summary>
        /// Reading a family file always throws here; Revit loads the family from the file on disk.
        /// </summary>
        public bool LoadFamily(string filename, out Family family) =>
            throw new NotSupportedException("Document.LoadFamily (reading a family file)");

        public bool LoadFamily(string filename, IFamilyLoadOptions familyLoadOptions, out Family family) =>
            throw new NotSupportedException("Document.LoadFamily (reading a family file)");

        /// <summary>The family document a family was loaded from in this session, opened again if it was closed.</summary>
        public Document EditFamily(Family loadedFamily)
        {
            // Revit's EditFamily gives a new family document built from the loaded family; here
            // the same document object it was loaded from in this session is handed back, so
            // changes made to one are changes to the other.
            var source = loadedFamily.Source ?? throw new NotSupportedException("Document.EditFamily (a family not loaded from a document in memory)");
            if (!source.IsValidObject)
            {
                source.IsValidObject = true;
                source.Application?.Documents.Insert(source);
            }
            return source;
        }

        // ---------- files ----------

        public bool Close() => Close(true);

        public bool Close(bool saveModified)
        {
            // Revit saves a modified document when saveModified is true; this stub throws instead
            // and closes only when nothing has changed or saving is declined.
            if (saveModified && IsModified) throw new NotSupportedException("Document.Close (saving)");
            Application?.OnDocumentClosing(new Events.DocumentClosingEventArgs(this));
            IsValidObject = false;
            Application?.Documents.Erase(this);
            Application?.OnDocumentClosed(new Events.DocumentClosedEventArgs());
            return true;
        }

        /// <summary>Releases nothing: closing is Close's work.</summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Save, SaveAs and Export always throw here, where Revit writes the model, PDF or DWG
        /// files to disk.
        /// </summary>
        public void Save() => throw new NotSupportedException("Document.Save");

        public void SaveAs(string filepath, SaveAsOptions options) => throw new NotSupportedException("Document.SaveAs");

        public void SaveAs(ModelPath path, SaveAsOptions options) => throw new NotSupportedException("Document.SaveAs");

        public bool Export(string folder, IList<ElementId> viewIds, PDFExportOptions options) => throw new NotSupportedException("Document.Export (PDF)");

        public bool Export(string folder, string name, ICollection<ElementId> views, DWGExportOptions options) => throw new NotSupportedException("Document.Export (DWG)");

        /// <summary>
        /// Always throws here, while Revit returns the room containing the point, or null when
        /// there is none.
        /// </summary>
        public Architecture.Room GetRoomAtPoint(XYZ point) => throw new NotSupportedException("Document.GetRoomAtPoint");

        public Architecture.Room GetRoomAtPoint(XYZ point, Phase phase) => throw new NotSupportedException("Document.GetRoomAtPoint");

        /// <summary>
        /// Always throws here; Revit returns the storage type of the built-in parameter.
        /// </summary>
        public StorageType get_TypeOfStorage(BuiltInParameter parameterId) =>
            throw new NotSupportedException("Document.get_TypeOfStorage");
    }
}
