using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.MCP.Tools;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP
{
    /// <summary>
    /// Picks which open Revit document an MCP tool operates on — PER CALL, from an optional
    /// 'document' argument — instead of always using Revit's active document, and whether the
    /// tool operates on a PROJECT (.rvt) or a FAMILY (.rfa) document.
    /// </summary>
    internal static class DocumentTarget
    {
        /// <summary>
        /// Canonical identity of an open document for the configured-document cache — STABLE across
        /// Document wrapper instances. A document with no saved path (new/unsaved) falls back to its Title.
        /// </summary>
        internal static string DocKey(Document doc) => !string.IsNullOrEmpty(doc.PathName) ? doc.PathName : "title:" + doc.Title;
        private static readonly HashSet<string> _configured = new HashSet<string>();
        private static readonly object _lock = new object();

        /// <summary>Outcome of ActivateView.</summary>
        public enum ActivationResult { Applied, Pending, Failed }

        /// <summary>True if <paramref name="doc"/> is Revit's active document (lazy-safe).</summary>
        public static bool IsActiveDocument(UIApplication uiapp, Document doc)
        {
            try
            {
                var active = uiapp?.ActiveUIDocument?.Document;
                return active != null && doc != null && active.Equals(doc);
            }
            catch { return false; }
        }

        /// <summary>Drop a single trailing ".rvt" (the project-name match is ".rvt"-tolerant).</summary>
        private static string TitleNoExt(string title)
            => title != null && title.EndsWith(".rvt", StringComparison.OrdinalIgnoreCase) ? title.Substring(0, title.Length - 4) : title;

        /// <summary>
        /// Make <paramref name="doc"/> Revit's ACTIVE document (if it isn't already) and show
        /// <paramref name="view"/> in it.
        ///
        /// <para>First the document's own file is re-opened (<see cref="TryActivateByReopen"/>). If that is
        /// not possible, a model element visible in one of the document's OPEN views is selected and
        /// revealed, and then <paramref name="view"/> is shown.</para>
        ///
        /// <para>Returns <see cref="ActivationResult"/>: <c>Applied</c> when the requested view was shown;
        /// <c>Failed</c> when the document has no open view or no element to reveal; <c>Pending</c> when
        /// Revit did not switch to the document in this call. Tools that take an explicit document work on
        /// it whether or not it is active.</para>
        /// </summary>
        public static ActivationResult ActivateView(UIApplication uiapp, Document doc, View view, out string note)
        {
            note = null;

            // Fast path: an already-active document needs no reopen or reveal, and here a failure
            // to set the view is not swallowed, unlike the later paths.
            if (IsActiveDocument(uiapp, doc)) { uiapp.ActiveUIDocument.ActiveView = view; return ActivationResult.Applied; }

            // First choice: re-open the document's own file, which makes it the active document.
            string reopenFailure;
            // Re-opening is tried before revealing an element because it needs no open view and no
            // placed element; its failure reason is kept and appended to the Pending note.
            if (TryActivateByReopen(uiapp, doc, out reopenFailure))
            {
                // The document is already active at this point, so a refusal to switch views is
                // ignored and the result still counts as Applied.
                try { uiapp.ActiveUIDocument.ActiveView = view; } catch { }
                note = "Brought '" + SafeTitle(doc) + "' to the front and switched to the requested view.";
                return ActivationResult.Applied;
            }

            UIDocument uidoc = new UIDocument(doc);

            // Focus moves to a document only by revealing an element in a view of it that is already
            // open, so a document without an open view cannot be reached from here.
            int openViews = 0;
            try { openViews = uidoc.GetOpenUIViews().Count; } catch { }
            if (openViews == 0)
            {
                // Say exactly what is needed, so the tool's reply is an instruction and not a puzzle.
                note = "'" + SafeTitle(doc) + "' has no OPEN view. Revit moves focus to a document only by"
                     + " revealing an element in a view that is already open, so it cannot be brought to the"
                     + " front from here. Open any of its views in the Revit UI (or close the other project)"
                     + " and it becomes reachable again.";
                return ActivationResult.Failed;
            }

            // The probe must be visible in an open view, because revealing it is the step that
            // moves focus. The caller's view is preferred so the reveal lands where the view
            // switch will happen anyway.
            ElementId probe = ProbeElementFor(uidoc, doc, view);
            if (probe == null)
            {
                note = "'" + SafeTitle(doc) + "' has no placed model element visible in an open view,"
                     + " and revealing one is the only way Revit will move focus to a document — so it"
                     + " could not be brought to the front.";
                return ActivationResult.Failed;
            }

            // Selection and reveal are each best-effort: a throw from either still lets the view
            // switch below be tried, and that switch alone decides Applied versus Pending.
            try { uidoc.Selection.SetElementIds(new List<ElementId> { probe }); } catch { }
            try { uidoc.ShowElements(probe); } catch { }

            bool viewShown = false;
            // Setting ActiveView on a non-active document can throw; a throw here means the switch
            // did not happen in this call, so the result is Pending rather than Failed.
            try { uidoc.ActiveView = view; viewShown = true; } catch { }

            if (viewShown)
            {
                note = "Brought '" + SafeTitle(doc) + "' to the front and switched to the requested view.";
                return ActivationResult.Applied;
            }

            note = "'" + SafeTitle(doc) + "' was not Revit's active document and Revit did not switch to"
                 + " it in this call. Occasionally the switch lands a few seconds later; more often it"
                 + " does not land at all, and repeating this call rarely helps. Check with"
                 + " list_documents after a few seconds, and if it is still not active, ask the user to"
                 + " click any open view of that project in Revit. Tools that take a `document`"
                 + " argument work on it without it being active."
                 + (reopenFailure != null ? " (Re-opening it to activate it was not possible: " + reopenFailure + ".)" : "");
            return ActivationResult.Pending;
        }

        /// <summary>
        /// Make <paramref name="doc"/> Revit's ACTIVE document by re-opening its own file
        /// (<c>UIApplication.OpenAndActivateDocument(path)</c>). Not attempted for an unsaved document, a
        /// family opened from a project, a cloud model or a workshared model.
        /// Returns true when <paramref name="doc"/> is the active document afterwards; otherwise false with
        /// the reason in <paramref name="failure"/>.
        /// </summary>
        internal static bool TryActivateByReopen(UIApplication uiapp, Document doc, out string failure)
        {
            failure = null;

            string path = null;
            bool modelInCloud = false, workshared = false;
            // Any of these reads may throw; on a throw the path stays null and the document is
            // reported as never saved.
            try { path = doc.PathName; modelInCloud = doc.IsModelInCloud; workshared = doc.IsWorkshared; } catch { }
            if (string.IsNullOrEmpty(path))   { failure = "it has never been saved, so there is no file"; return false; }
            // A FAMILY opened from a project carries that project's path — it has no file of its own, and
            // re-opening the path would bring the PROJECT to the front instead.
            if (FamilyDocOrigin.IsFromProject(doc)) { failure = "it is a family opened from a project, so its file path is not its own"; return false; }
            if (modelInCloud) { failure = "it is a cloud model"; return false; }
            if (workshared)   { failure = "it is workshared"; return false; }

            // Re-opening must not be attempted for cloud or workshared models, so those checks
            // come first. A throw is turned into a failure message carrying the exception type and
            // text.
            try { uiapp.OpenAndActivateDocument(path); }
            catch (Exception e) { failure = "OpenAndActivateDocument refused (" + e.GetType().Name + ": " + e.Message + ")"; return false; }
            // Returning without an exception is not enough: success is judged only by whether this
            // same document is now the active one.
            if (IsActiveDocument(uiapp, doc)) return true;
            failure = "OpenAndActivateDocument returned without making it the active document";
            return false;
        }

        /// <summary>
        /// A placed, model-categorised element VISIBLE IN AN OPEN VIEW OF <paramref name="doc"/>, to reveal in
        /// order to bring it to the front. <paramref name="preferred"/> is tried first when it is open.
        /// Falls back to any model element of the document.
        /// </summary>
        private static ElementId ProbeElementFor(UIDocument uidoc, Document doc, View preferred)
        {
            var viewIds = new List<ElementId>();
            try
            {
                foreach (UIView uiv in uidoc.GetOpenUIViews())
                {
                    var vid = uiv?.ViewId;
                    if (vid == null) continue;
                    // The caller's view first, so it wins whenever the target project has one open.
                    if (preferred != null && vid == preferred.Id) viewIds.Insert(0, vid); else viewIds.Add(vid);
                }
            }
            catch { }

            foreach (ElementId vid in viewIds)
            {
                var view = doc.GetElement(vid) as View;
                // Templates hold no placed elements, so collecting in them is skipped.
                if (view == null || view.IsTemplate) continue;
                var found = FirstModelElement(SafeCollect(() => new FilteredElementCollector(doc, vid)));
                if (found != null) return found;
            }

            // No element in an open view — look through all the document's elements.
            return FirstModelElement(SafeCollect(() => new FilteredElementCollector(doc)));
        }

        private static IEnumerable<Element> SafeCollect(Func<FilteredElementCollector> make)
        {
            // Element types are excluded because they are not placed. A collector failure, such as
            // an invalid view id, yields an empty list, so the caller moves on instead of
            // aborting.
            try { return make().WhereElementIsNotElementType().ToElements(); }
            catch { return new List<Element>(); }
        }

        /// <summary>
        /// From candidate elements: prefer a family instance with geometry; fall back to any other
        /// model element with geometry; never return a view-specific element.
        /// </summary>
        private static ElementId FirstModelElement(IEnumerable<Element> candidates)
        {
            ElementId anyWithGeometry = null;
            foreach (Element e in candidates)
            {
                try
                {
                    if (e == null || !e.IsValidObject) continue;
                    Category cat = e.Category;
                    // Only model categories qualify; annotation and analytical elements cannot
                    // stand in for a placed element when revealing.
                    if (cat == null || cat.CategoryType != CategoryType.Model) continue;
                    if (e.ViewSpecific) continue;
                    // A null bounding box with no view means the element has no geometry to zoom
                    // to, so revealing it would move nothing.
                    if (e.get_BoundingBox(null) == null) continue;
                    // A family instance returns at once; any other geometry element is only
                    // remembered, so a later family instance in the same list still wins.
                    if (e is FamilyInstance) return e.Id;        // the ideal probe
                    if (anyWithGeometry == null) anyWithGeometry = e.Id;
                }
                catch { }
            }
            return anyWithGeometry;
        }

        /// <summary>
        /// Choose the view to activate when the caller did not name one.
        /// <para>Order: an open, printable view of the document that shows a model element, else the
        /// document's active view, else the first printable non-template view.</para>
        /// </summary>
        public static View PickActivationView(Document doc)
        {
            UIDocument uidoc = SafeUIDocument(doc);
            if (uidoc != null)
            {
                var openIds = new List<ElementId>();
                try { foreach (UIView uiv in uidoc.GetOpenUIViews()) if (uiv?.ViewId != null) openIds.Add(uiv.ViewId); }
                catch { }
                foreach (ElementId vid in openIds)
                {
                    var view = doc.GetElement(vid) as View;
                    // CanBePrinted excludes system views such as the project browser; a view that
                    // shows no model element is passed over so the activation lands somewhere
                    // visible.
                    if (view == null || view.IsTemplate || !view.CanBePrinted) continue;
                    if (FirstModelElement(SafeCollect(() => new FilteredElementCollector(doc, vid))) != null) return view;
                }
                try
                {
                    View uiView = uidoc.ActiveView;
                    // The active view is accepted even if it is not printable or is empty, because
                    // it is the last choice still tied to the UI.
                    if (uiView != null && uiView.IsValidObject && !uiView.IsTemplate) return uiView;
                }
                catch { }
            }

            // No usable UI view: the first printable non-template view.
            try
            {
                // This runs when no UIDocument can be made or it has no usable view, and it
                // returns the first match in collector order, not a best one.
                foreach (View v in new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>())
                    if (!v.IsTemplate && v.CanBePrinted) return v;
            }
            catch { }
            return null;
        }

        private static UIDocument SafeUIDocument(Document doc)
        {
            try { return new UIDocument(doc); } catch { return null; }
        }

        private static string SafeTitle(Document doc)
        {
            try { return doc?.Title ?? ""; } catch { return ""; }
        }

        /// <summary>
        /// Resolve the PROJECT document from <paramref name="args"/>["document"] (title or full path,
        /// ".rvt"-tolerant, case-insensitive). Linked and family documents are never candidates.
        /// Absent and exactly one project open: that one is used.
        /// </summary>
        public static UIDocument Resolve(UIApplication uiapp, JObject args)
        {
            UIDocument active = uiapp.ActiveUIDocument;
            // A JSON null is treated like an absent argument; a non-string token is cast to string
            // by Json.NET.
            string want = (args?["document"] == null || args["document"].Type == JTokenType.Null)
                ? null : (string)args["document"];

            var candidates = new List<Document>();
            foreach (Document doc in uiapp.Application.Documents)
            {
                // Linked and family documents are excluded before counting, so a single open
                // project plus open links still counts as exactly one project.
                if (doc == null || !doc.IsValidObject || doc.IsLinked || doc.IsFamilyDocument) continue;
                candidates.Add(doc);
            }

            if (string.IsNullOrWhiteSpace(want))
            {
                // With no name given, the document is chosen only when the choice is unambiguous;
                // with two or more projects the call throws instead of falling back to the active
                // one.
                if (candidates.Count == 1) return ForDocument(active, candidates[0]);
                if (candidates.Count == 0)
                    throw new McpException(-32001, "No open project document. Open a project first.",
                        new JObject { ["kind"] = "NoProjectDocument" });
                throw new McpException(McpErrorCodes.InvalidParams,
                    string.Format("{0} documents are open; specify which with 'document' (title or full path). Call list_documents to see them.", candidates.Count),
                    new JObject { ["kind"] = "DocumentRequired" });
            }

            var matches = new List<Document>();
            foreach (Document doc in candidates)
                if (MatchesProjectName(doc, want)) matches.Add(doc);

            // Error code -32602 is used for every caller-fixable naming problem; -32001 is kept
            // for the case where nothing is open at all.
            if (matches.Count == 0)
                throw new McpException(McpErrorCodes.InvalidParams,
                    "No open (non-linked) document matches '" + want + "'. Call list_documents to see what's open.",
                    new JObject { ["kind"] = "DocumentNotFound" });
            if (matches.Count > 1)
                throw new McpException(McpErrorCodes.InvalidParams,
                    string.Format("'{0}' matches {1} open documents. Pass the full file path to disambiguate.", want, matches.Count),
                    new JObject { ["kind"] = "DocumentAmbiguous" });
            return ForDocument(active, matches[0]);
        }

        /// <summary>
        /// Three tests are combined: the exact path, the exact title, and the title with ".rvt"
        /// dropped on both sides. For example, "Tower" and "Tower.rvt" each match a document titled
        /// "Tower.rvt".
        /// </summary>
        private static bool MatchesProjectName(Document d, string want)
            => string.Equals(d.PathName, want, StringComparison.OrdinalIgnoreCase)
            || string.Equals(d.Title, want, StringComparison.OrdinalIgnoreCase)
            || string.Equals(TitleNoExt(d.Title), TitleNoExt(want), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The family-name test lets an owner family name such as "Desk" match a family document
        /// whose title differs, so two documents can match one name and trigger the ambiguity
        /// error.
        /// </summary>
        private static bool MatchesFamilyName(Document d, string want)
        {
            string familyName = FamilyNameOf(d);
            return string.Equals(d.PathName, want, StringComparison.OrdinalIgnoreCase)
                || string.Equals(d.Title, want, StringComparison.OrdinalIgnoreCase)
                || string.Equals(StripFamilyExt(d.Title), StripFamilyExt(want), StringComparison.OrdinalIgnoreCase)
                || (familyName != null && string.Equals(familyName, want, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Resolve a PROJECT or a FAMILY document: 'familyDocument' names a family document; otherwise
        /// 'document' is matched against projects first, then against family documents. With neither
        /// argument, the single open project (or, with no project open, the single family) is used.
        /// </summary>
        public static UIDocument ResolveAny(UIApplication uiapp, JObject args)
        {
            UIDocument active = uiapp.ActiveUIDocument;
            // An explicit familyDocument overrides 'document' entirely, even when both are given.
            if (args?["familyDocument"] != null && args["familyDocument"].Type != JTokenType.Null)
                return ForDocument(active, ResolveFamilyDocument(uiapp, args, "familyDocument"));

            string want = (args?["document"] == null || args["document"].Type == JTokenType.Null)
                ? null : (string)args["document"];

            var projects = new List<Document>();
            var families = new List<Document>();
            foreach (Document doc in uiapp.Application.Documents)
            {
                if (doc == null || !doc.IsValidObject || doc.IsLinked) continue;
                if (doc.IsFamilyDocument) families.Add(doc); else projects.Add(doc);
            }

            if (string.IsNullOrWhiteSpace(want))
            {
                // Element ids are not shared between a family and a project, so with a family
                // active and any project open, the target is never guessed.
                if (active?.Document != null && active.Document.IsFamilyDocument && projects.Count > 0)
                    throw new McpException(McpErrorCodes.InvalidParams,
                        string.Format("The active document is the family '{0}', and {1} project(s) are also ", SafeTitle(active.Document), projects.Count)
                        + "open. Pass 'familyDocument' to act on the family, or 'document' to act on a project — element ids differ between the two, so this is not guessed.",
                        new JObject { ["kind"] = "DocumentRequired" });
                if (projects.Count == 1) return ForDocument(active, projects[0]);
                // A single family is used only when no project is open; one project always wins
                // over any number of families.
                if (projects.Count == 0 && families.Count == 1) return ForDocument(active, families[0]);
                if (projects.Count == 0 && families.Count == 0)
                    throw new McpException(-32001,
                        "No document is open. Open a project (open_project) or a family (manage_families op open_from_disk) first.",
                        new JObject { ["kind"] = "NoDocument" });
                throw new McpException(McpErrorCodes.InvalidParams,
                    string.Format("{0} project document(s) and {1} family document(s) are open; specify which ", projects.Count, families.Count)
                    + "with 'document' (a project's title or full path) or 'familyDocument' (a family document's title, owner-family name, or path). Call list_documents to see them.",
                    new JObject { ["kind"] = "DocumentRequired" });
            }

            var matches = projects.Where(d => MatchesProjectName(d, want)).ToList();
            bool familyMatch = false;
            // Families are searched only when no project matches, so a project whose title matches
            // shadows a family with the same name.
            if (matches.Count == 0)
            {
                matches = families.Where(d => MatchesFamilyName(d, want)).ToList();
                familyMatch = matches.Count > 0;
            }

            if (matches.Count == 0)
                throw new McpException(McpErrorCodes.InvalidParams,
                    "No open (non-linked) project or family document matches '" + want + "'. Call list_documents to see what's open.",
                    new JObject { ["kind"] = "DocumentNotFound" });
            if (matches.Count > 1)
                throw new McpException(McpErrorCodes.InvalidParams,
                    string.Format("'{0}' matches {1} open {2}documents. Pass the full file path to disambiguate.", want, matches.Count, familyMatch ? "family " : ""),
                    new JObject { ["kind"] = "DocumentAmbiguous" });
            return ForDocument(active, matches[0]);
        }

        /// <summary>Bind the units of <paramref name="doc"/> and return the active UIDocument when it is
        /// that document, else a new UIDocument for it.</summary>
        private static UIDocument ForDocument(UIDocument active, Document doc)
        {
            McpUnits.Bind(doc);
            // Units are bound before the UIDocument is returned, so callers read values in this
            // document's units. The active UIDocument is reused when it is the same document.
            return active != null && doc.Equals(active.Document) ? active : new UIDocument(doc);
        }

        /// <summary>
        /// Best-effort view for a document: the UIDocument's active view, else, for a FAMILY document,
        /// a drawable family view (see <see cref="FamilyDrawingView"/>).
        /// </summary>
        public static View DefaultView(UIDocument uidoc)
        {
            View v = null;
            // ActiveView can throw or be null for a document that is not active; the family
            // fallback covers only family documents, so a project can give null here.
            try { v = uidoc?.ActiveView; } catch { }
            if (v != null) return v;
            return FamilyDrawingView(uidoc?.Document);
        }

        /// <summary>
        /// A drawable view of a FAMILY document: Floor Plan first, then Ceiling Plan, then Drafting, then the
        /// first printable non-template view. Returns <c>null</c> for projects or when there is none.
        /// </summary>
        public static View FamilyDrawingView(Document doc)
        {
            if (doc == null || !doc.IsFamilyDocument) return null;
            try
            {
                var drawable = new FilteredElementCollector(doc).OfClass(typeof(View)).Cast<View>()
                    .Where(v => !v.IsTemplate && v.CanBePrinted).ToList();
                // The order is floor plan, then ceiling plan, then drafting, then any printable
                // view; a family with none of these gives null.
                return drawable.FirstOrDefault(v => v.ViewType == ViewType.FloorPlan)
                    ?? drawable.FirstOrDefault(v => v.ViewType == ViewType.CeilingPlan)
                    ?? drawable.FirstOrDefault(v => v.ViewType == ViewType.DraftingView)
                    ?? drawable.FirstOrDefault();
            }
            catch { return null; }
        }

        /// <summary>Fail fast if the target isn't the active document — engines that read and draw through the
        /// ACTIVE document's context can't be pointed at a non-active one. Throws a clean -32602 instead of
        /// drawing into the wrong document. Lazy-safe.</summary>
        public static void RequireActiveDocument(UIApplication uiapp, UIDocument uidoc, string toolLabel)
        {
            var active = uiapp?.ActiveUIDocument?.Document;
            // The check uses Equals against the active document, not a title match, so two open
            // files with the same title are still told apart.
            if (!(active != null && uidoc?.Document != null && uidoc.Document.Equals(active)))
                throw new McpException(McpErrorCodes.InvalidParams, toolLabel + " operates on the ACTIVE document (its engine draws into and reads the active view). The target document isn't active — activate it in Revit (or omit 'document' to use the active one), then retry.",
                    new JObject { ["kind"] = "DocumentNotActive" });
        }

        /// <summary>
        /// Prepare a project document for the tools: its loaded families, project data and app data.
        ///
        /// <para><see cref="EnsureDmConfigured"/> throws for a project that has never been set up;
        /// <see cref="TryEnsureDmConfigured"/> returns false instead. Both return without setup for a
        /// family document or a read-only document.</para>
        /// </summary>
        public static void EnsureDmConfigured(UIDocument uidoc) => Configure(uidoc, throwIfNotDmProject: true);
        public static bool TryEnsureDmConfigured(UIDocument uidoc) => Configure(uidoc, throwIfNotDmProject: false);

        /// <summary>True when the document is a <b>project that has been through setup</b> — either
        /// configured in this session, or carrying persisted configuration or project data.</summary>
        public static bool IsDmProject(Document doc)
        {
            if (doc == null || !doc.IsValidObject || doc.IsFamilyDocument) return false;
            // The persisted data, not only the session cache: after a restart the cache is empty
            // although the project has already been set up.
            lock (_lock) { if (_configured.Contains(DocKey(doc))) return true; }
            // DocKey is stable across wrapper instances, so the session cache still hits when a
            // new Document object wraps the same file.
            try { return DMLicense.IsDocConfigured(doc) || ElectricalSchemas.CheckIfIsDMERTProject(doc); }
            catch { return false; }
        }

        /// <summary>True for a <b>FAMILY</b> document that is configured or carries the family data —
        /// distinct from a configured project (<see cref="IsDmProject"/>).</summary>
        public static bool IsDmFamily(Document doc)
        {
            if (doc == null || !doc.IsValidObject || !doc.IsFamilyDocument) return false;
            try { return DMLicense.IsDocConfigured(doc) || ElectricalSchemas.CheckIfIsDMERTFamily(doc); }
            catch { return false; }
        }

        private static bool Configure(UIDocument uidoc, bool throwIfNotDmProject)
        {
            Document doc = uidoc?.Document;
            if (doc == null || !doc.IsValidObject) return false;
            string cacheKey = DocKey(doc);
            // Family documents stop here on later calls and return true, while their first call
            // returns false, so TryEnsureDmConfigured's result for a family depends on call order.
            lock (_lock) { if (_configured.Contains(cacheKey)) return true; }   // session cache (families stick here)

            // A FAMILY document gets no project setup; it is only remembered in the session cache.
            if (doc.IsFamilyDocument)
            {
                lock (_lock) { _configured.Add(cacheKey); }
                return false;
            }
            // Check the DOCUMENT, not only the session: a project that has been set up is "configured"
            // no matter which process it is opened in.
            bool alreadyConfigured = IsDmProject(doc);
            // Try mode returns false before the throw; only Ensure mode reports a project that was
            // never set up as an error.
            if (!alreadyConfigured && !throwIfNotDmProject) return false;
            if (!alreadyConfigured)
                throw new McpException(McpErrorCodes.StateConflict,
                    "'" + doc.Title + "' has never been set up for " + McpServerHost.Product + " (no " + McpServerHost.Product
                    + " command has been run on it), so it has no DorleRa data to read or edit. Ask the "
                    + "user to run any " + McpServerHost.Product + " command on this document in Revit to initialize it, then "
                    + "retry. Generic Revit tools (query_model, get_element_data, transforms, views, ...) "
                    + "work on it regardless — except that the handful of Revit parameters " + McpServerHost.Product
                    + " owns (its breaker / wire sizing / main disconnect) stay gated even here, and "
                    + "point back to this same setup step.",
                    new JObject { ["kind"] = "NotADorleRaProject" });

            // Read-only documents are neither configured nor cached, so each call re-checks them.
            if (doc.IsReadOnly) return false;       // e.g. a linked/snapshot copy; nothing to configure

            // More than one copy of the project data: which one is current needs the user's decision.
            if (!ProjectDataStorage.Resolve(doc, bAllowPrompt: false))
                throw new McpException(McpErrorCodes.StateConflict,
                    "'" + doc.Title + "' contains more than one copy of its " + McpServerHost.Product
                    + " project data, and which one is current needs a person to decide. Ask the user to run any "
                    + McpServerHost.Product + " command on this document in Revit, which will ask them to"
                    + " choose, then retry.",
                    new JObject { ["kind"] = "DuplicateProjectData" });

            // The document is cached only after configuration succeeds, so a failed load is
            // retried on the next call instead of being remembered as done.
            try { Main.ConfigureDocumentDuringCommand(uidoc, false); }
            catch { return false; }     // a load failed — report, don't fake success
            lock (_lock) { _configured.Add(cacheKey); }
            return true;
        }

        /// <summary>Drop a trailing ".rfa" (the family-name match is ".rfa"-tolerant, mirroring TitleNoExt).</summary>
        private static string StripFamilyExt(string title)
            => title != null && title.EndsWith(".rfa", StringComparison.OrdinalIgnoreCase)
                ? title.Substring(0, title.Length - 4) : title;

        /// <summary>
        /// Resolve a FAMILY document from <paramref name="args"/>[<paramref name="argName"/>], matched
        /// case-insensitively by full path, title (".rfa"-tolerant) or owning family name. Throws the same
        /// -32602 errors as <see cref="Resolve"/>, naming the argument. Absent and exactly one family
        /// document open: that one is used.
        /// </summary>
        public static Document ResolveFamilyDocument(UIApplication uiapp, JObject args, string argName = "familyDocument")
        {
            // This follows the same null and absent handling as Resolve, but reads the
            // caller-chosen argument name, which also appears in the error text.
            string want = (args?[argName] == null || args[argName].Type == JTokenType.Null)
                ? null : (string)args[argName];

            var candidates = new List<Document>();
            foreach (Document doc in uiapp.Application.Documents)
            {
                if (doc == null || !doc.IsValidObject || !doc.IsFamilyDocument) continue;
                candidates.Add(doc);
            }

            if (string.IsNullOrWhiteSpace(want))
            {
                if (candidates.Count == 1)
                {
                    // Units are bound here as well, because this path returns a Document without
                    // going through ForDocument.
                    McpUnits.Bind(candidates[0]);
                    return candidates[0];
                }
                // Unlike Resolve, an empty result uses -32602 with kind FamilyDocumentRequired,
                // since the caller explicitly asked for a family.
                if (candidates.Count == 0)
                    throw new McpException(McpErrorCodes.InvalidParams,
                        "No family document is open. Open one first with manage_families ops open_from_project or open_from_disk.",
                        new JObject { ["kind"] = "FamilyDocumentRequired" });
                throw new McpException(McpErrorCodes.InvalidParams,
                    string.Format("{0} family documents are open; specify which with '{1}' (title, family name, or full path). "
                        + "Call list_documents to see them.", candidates.Count, argName),
                    new JObject { ["kind"] = "FamilyDocumentRequired" });
            }

            var matches = new List<Document>();
            foreach (Document doc in candidates)
            {
                if (MatchesFamilyName(doc, want)) matches.Add(doc);
            }

            if (matches.Count == 0)
                throw new McpException(McpErrorCodes.InvalidParams,
                    "No open family document matches '" + want + "'. Call list_documents to see what's open.",
                    new JObject { ["kind"] = "FamilyDocumentNotFound" });
            if (matches.Count > 1)
                throw new McpException(McpErrorCodes.InvalidParams,
                    string.Format("'{0}' matches {1} open family documents. Pass the full file path to disambiguate.", want, matches.Count),
                    new JObject { ["kind"] = "FamilyDocumentAmbiguous" });
            McpUnits.Bind(matches[0]);
            return matches[0];
        }

        /// <summary>
        /// The family's NAME: the project family name first, then the owner family's name, then the
        /// document title without its ".rfa".
        /// </summary>
        public static string FamilyNameOf(Document famDoc)
        {
            // The project-side family name comes first, because a family opened from a project has
            // a title that need not match the name used in the project.
            string name = FamilyDocOrigin.ProjectFamilyName(famDoc);
            if (!string.IsNullOrEmpty(name)) return name;
            try { name = famDoc.OwnerFamily?.Name; } catch { name = null; }
            if (!string.IsNullOrEmpty(name)) return name;
            // The last fallback is the title with ".rfa" dropped, so this never returns null. For
            // example, "Desk.rfa" gives "Desk".
            return StripFamilyExt(famDoc.Title ?? "");
        }

        /// <summary>
        /// The routing facts a caller needs about a family document — its title, path, owner family name
        /// and family types, in the shape every family tool already uses.
        /// </summary>
        public static JObject DescribeFamilyDocument(Document famDoc)
        {
            var types = new JArray();
            try
            {
                int i = 0;
                // The index is this type's position in the enumeration of FamilyManager.Types. If
                // enumeration fails partway, the types listed so far are kept.
                foreach (FamilyType ft in famDoc.FamilyManager.Types)
                {
                    types.Add(new JObject
                    {
                        ["name"] = ft?.Name ?? "",
                        ["index"] = i
                    });
                    i++;
                }
            }
            catch { }

            // A family opened from a project carries the PROJECT's path: it reports no path of its own,
            // and the carried path as originalPathName.
            bool projectFamily = FamilyDocOrigin.IsFromProject(famDoc);

            var res = new JObject
            {
                ["familyDocument"] = famDoc.Title,
                ["pathName"] = projectFamily ? "" : (famDoc.PathName ?? ""),
                ["ownerFamilyName"] = FamilyNameOf(famDoc),
                ["familyTypes"] = types,
            };

            if (projectFamily && !string.IsNullOrEmpty(famDoc.PathName))
                res["originalPathName"] = famDoc.PathName;
            return res;
        }

        public static JArray ListDocuments(UIApplication uiapp)
        {
            Document active = uiapp.ActiveUIDocument?.Document;
            var arr = new JArray();
            foreach (Document doc in uiapp.Application.Documents)
            {
                if (doc == null || !doc.IsValidObject) continue;
                bool workshared = false;
                // IsWorkshared may throw for some documents; the row then reports false instead of
                // dropping the document.
                try { workshared = doc.IsWorkshared; } catch { }
                var row = new JObject
                {
                    ["title"] = doc.Title,
                    ["pathName"] = doc.PathName ?? "",
                    ["isActive"] = active != null && doc.Equals(active),
                    ["isLinked"] = doc.IsLinked,
                    ["isFamily"] = doc.IsFamilyDocument,   // open .rfa docs too
                    ["isWorkshared"] = workshared
                };

                // THIS document's own unit system. Guarded per document — one unreadable document must
                // not fail the whole listing.
                try
                {
                    var prof = McpUnits.Build(doc);
                    row["unitSystem"] = prof.System;
                    row["lengthUnit"] = prof.Length?.Symbol;
                }
                catch { }

                AddCalculateCost(row, doc);
                arr.Add(row);
            }
            return arr;
        }

        /// <summary>'lastWholeCalculateSeconds' / 'lastWholeCalculateUtc' for a configured project
        /// doc. 'lastWholeCalculateSeconds' is null when no whole-project Calculate time is recorded;
        /// family, linked and unconfigured documents get neither field.</summary>
        private static void AddCalculateCost(JObject row, Document d)
        {
            try
            {
                // The checks are cheapest first: linked and family documents are returned before
                // IsDmProject can touch persisted data.
                if (d.IsLinked || d.IsFamilyDocument || !IsDmProject(d)) return;
                int s; string utc;
                if (CalculateTiming.TryGetWholeProject(d, out s, out utc))
                {
                    row["lastWholeCalculateSeconds"] = CalculateTiming.ToSeconds(s);
                    if (!string.IsNullOrEmpty(utc)) row["lastWholeCalculateUtc"] = utc;
                }
                else
                {
                    // An explicit null marks a configured project with no recorded time, which is
                    // different from a missing field, meaning not applicable.
                    row["lastWholeCalculateSeconds"] = JValue.CreateNull();
                }
            }
            catch { }
        }
    }
}
