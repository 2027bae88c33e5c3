/*
 * Places one family type as a new instance from a tool call's JSON arguments and reports what
 * Revit actually made. ExecuteAsync runs as the callback of RevitDispatcher.RunAsync. It opens a
 * write scope and one transaction group, then hands the request to InsertOneCore. InsertOneCore
 * checks the arguments and sends family documents to InsertIntoFamily. Otherwise it chooses among
 * named-face hosting, linked-element hosting, picked-face hosting, element hosting, ceiling
 * auto-hosting, tilted work-plane placement, horizontal sketch-plane placement and plain level
 * placement. Within the same transaction it then corrects elevation and level, checks the bound
 * host, applies parameters, rotation and phase, verifies the parameters after regeneration and
 * builds a JSON report. Hard failures throw McpException with a code and a data object whose kind
 * names the case; softer ones go into a shared warnings list that is returned with the element id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Structure;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
    using Options = Autodesk.Revit.DB.Options;
    /// <summary>Places a FamilySymbol at a point: on a level, a host element, a named face or a work plane.</summary>
    internal static class InsertFamilyInstanceTool
    {
        /// <summary>
        /// Numeric codes attached to McpException by this tool: malformed or conflicting arguments,
        /// ids that do not resolve to the expected element class, requests that cannot be met in
        /// the current model, Revit API calls that threw, and parameters the product manages. The
        /// data object thrown with each code carries a kind string that tells the cases apart more
        /// finely than the code does.
        /// </summary>
        private const int InvalidParams = -32602;
        private const int NotFoundError = -32002;
        private const int PreconditionFailed = -32003;
        private const int RevitApiError = -32000;
        private const int ManagedParameterError = -32010;

        /// <summary>
        /// Entry point for one tool call. It resolves the target document from the outer args and
        /// places the instance described by args["request"]. It returns a JSON object with
        /// elementId, warnings, every placement field and whatever the write scope attaches. The
        /// whole body is the lambda handed to RevitDispatcher.RunAsync, so nothing here touches the
        /// document outside that callback.
        /// </summary>
        public static Task<JToken> ExecuteAsync(JObject args)
        {
            return RevitDispatcher.RunAsync<JToken>(uiapp =>
            {
                // DocumentTarget.ResolveAny picks the project or family document the call
                // addresses; whether that document is a family decides which branch InsertOneCore
                // takes.
                Document doc = DocumentTarget.ResolveAny(uiapp, args).Document;
                // Shared with InsertOneCore and every helper below, which append non-fatal notes
                // in the order they occur. The list becomes the response's warnings array even
                // when it is empty.
                List<string> warnings = new List<string>();
                FamilyInstance fi;
                JObject placement;
                // Declared outside the using statement because AttachWarnings is called on it
                // after the block has ended and the scope has been disposed.
                McpWriteScope guard;
                JObject fields;
                // The write scope is passed down to InsertOneCore, whose inner transaction is
                // committed through guard.Commit rather than directly.
                using (guard = new McpWriteScope(uiapp, 1))
                {
                // One undo group around the placement, so the family step and the element
                // transaction inside it collapse into one ctrl+Z, and a placement that fails partway
                // through unwinds to nothing.
                using (TransactionGroup grp = new TransactionGroup(doc, "Insert family instance"))
                {
                    grp.Start();
                    try
                    {
                        // A missing request, or one that is not a JSON object, arrives as null and
                        // is rejected by InsertOneCore as InvalidParams before anything is
                        // created. placement is filled only when the call returns normally.
                        fi = InsertOneCore(doc, args?["request"] as JObject, guard, warnings, out placement);
                        // Assimilate runs only after InsertOneCore returned without throwing,
                        // merging its committed inner transaction into the single undo entry named
                        // above.
                        grp.Assimilate();
                    }
                    catch
                    {
                        // Any exception from RollBack is swallowed so that the original exception,
                        // rethrown on the next statement, is the one the dispatcher and the caller
                        // see.
                        try { grp.RollBack(); } catch { }
                        throw;
                    }
                }
                }
                // fi is always assigned here: every path through InsertOneCore either returns an
                // instance or throws out of the group, skipping this code.
                JObject result = new JObject { ["elementId"] = fi.Id.GetIdValue() };
                // Each warning string becomes one JSON string token, keeping the order in which
                // the core and its helpers added them.
                result["warnings"] = new JArray(warnings.Select<string, JToken>(w => (JToken)w).ToArray());
                fields = result;
                // Merge adds the placement keys (location, rotation, host, link host, level, face,
                // parameters and so on) beside elementId and warnings. None of the keys written in
                // this file collide with those two names.
                fields.Merge(placement);
                guard.AttachWarnings(fields);
                return fields;
            });
        }

        /// <summary>
        /// Checks one placement request, creates the instance in one transaction committed through
        /// guard, and returns it. The out parameter placement carries the reported fields. The
        /// order inside matters. First come argument reads and conflict checks, then the symbol and
        /// level lookups. Host or face resolution and creation follow, then Z correction, host
        /// verification, level association, parameters, rotation and phase. A final regenerate
        /// precedes parameter verification and the report. Any McpException thrown before the
        /// commit leaves the transaction uncommitted, and the caller's transaction group then rolls
        /// everything back.
        /// </summary>
        internal static FamilyInstance InsertOneCore(
            Document doc, JObject args, McpWriteScope guard, List<string> warnings,
            out JObject placement)
        {
            // args here is the inner request object, not the tool's outer arguments; null covers
            // both an absent request and one that is not a JSON object.
            if (args == null) throw new McpException(InvalidParams, "request is required.");

            long? symbolIdV = args.Value<long?>("symbolId");
            if (!symbolIdV.HasValue)
                throw new McpException(InvalidParams, "symbolId is required.");
            long symbolId = symbolIdV.GetValueOrDefault();
            // The location is read before the family-document branch because both paths need it;
            // in a project its Z may later be replaced by a level-relative height.
            XYZ point = ArgParse.ReadPoint(args["location"] as JObject, "location");
            // A family document has no levels, hosts or phases, so it is handed to
            // InsertIntoFamily before levelId becomes required.
            if (doc.IsFamilyDocument)
                return InsertIntoFamily(doc, args, symbolId, point, guard, warnings, out placement);
            // In a project levelId is required even for hosted and face placements. The level
            // feeds heightAboveLevel, the level association written after creation and the
            // schedule level of work-plane placements.
            long? levelIdV = args.Value<long?>("levelId");
            if (!levelIdV.HasValue)
                throw new McpException(InvalidParams, "levelId is required.");
            long levelId = levelIdV.GetValueOrDefault();
            // In a project there is no view to place a family INTO. Fail a wrong argument rather
            // than dropping it.
            if (args["viewId"] != null && args["viewId"].Type != JTokenType.Null)
                throw new McpException(InvalidParams,
                    "viewId applies only when placing into a FAMILY document (familyDocument). In a project a family is placed by level and host, not into a view; omit viewId.",
                    new JObject { ["kind"] = "ArgumentNotApplicable", ["argument"] = "viewId" });
            // These selectors stay nullable. ResolveHostFaceId may overwrite hostIdV and linkIdV
            // by ref with the element and link the named face really belongs to, so every later
            // host check compares against the resolved values.
            long? hostIdV = args.Value<long?>("hostElementId");
            long? linkIdV = args.Value<long?>("hostLinkInstanceId");
            // Normalized to TopFace, BottomFace or null (blank or Auto). Any other spelling throws
            // InvalidParams here, before a transaction has started.
            string faceHint = NormalizeFaceHint(args.Value<string>("hostFaceHint"));
            // The exact face, by its stable reference (from get_face_references). It carries its
            // own host (and its own link), so it counts as a host selector below.
            string faceId = args.Value<string>("hostFaceId");
            if (string.IsNullOrWhiteSpace(faceId))
                faceId = null;
            // Only an explicit true makes host mismatches and unhosted results fatal; false, null
            // or an absent key leave them as warnings in the response.
            bool requireHostV = args.Value<bool?>("requireHostElementId") == true;
            ArgParse.RejectUnitlessAngle(args, "rotationZ", "rotationZDegrees", "rotationZRadians");
            // The result is an angle in radians, or null when neither the degree key nor the
            // radian key is present.
            double? rotationZRad = ArgParse.ReadAngleRadians(args, "rotationZDegrees", "rotationZRadians");
            long? phaseId = args.Value<long?>("phaseId");
            // When present, heightAboveLevel replaces the Z of location with the level's elevation
            // plus this height; otherwise the Z of location is used unchanged.
            double? heightAboveLevel = ArgParse.ReadNamedLength(args, "heightAboveLevel");
            JArray parameters = args["parameters"] as JArray;
            XYZ hostingNormal = null;
            long? workPlaneId = null;
            // workPlaneNormal asks for an unhosted work-plane-based instance standing on a plane
            // with this outward normal rather than lying flat on the level.
            JObject normalSpec = args["workPlaneNormal"] as JObject;
            if (normalSpec != null)
            {
                // A zero vector is refused both by the allowZero flag and by the explicit length
                // check below, so Normalize never sees one.
                XYZ wn = ArgParse.ReadVector(normalSpec, "workPlaneNormal", allowZero: false);
                if (wn.GetLength() < 1e-9)
                    throw new McpException(InvalidParams, "workPlaneNormal must not be zero.");
                wn = wn.Normalize();
                // A straight-up normal is no distinct request: the ordinary unhosted placement
                // already faces that way.
                if (wn.Z < 0.999) hostingNormal = wn;
            }
            // A missing element and an element of another class both read as null and produce the
            // same NotAFamilySymbol error; DescribeElement adds which of the two it was.
            FamilySymbol sym = doc.GetElement(symbolId.MakeElementId()) as FamilySymbol;
            if (sym == null)
                throw new McpException(NotFoundError,
                    $"symbolId {symbolId} is not a FamilySymbol (got {DescribeElement(doc, symbolId)}).",
                    new JObject { ["kind"] = "NotAFamilySymbol" });
            // The level is resolved for every project placement, hosted or not, because elevation
            // and the later level association both depend on it.
            Level level = doc.GetElement(levelId.MakeElementId()) as Level;
            if (level == null)
                throw new McpException(NotFoundError,
                    $"levelId {levelId} is not a Level (got {DescribeElement(doc, levelId)}).",
                    new JObject { ["kind"] = "NotALevel" });
            // label is FamilyName:TypeName and is used only inside messages and warnings.
            string label = $"{((ElementType)sym).FamilyName}:{((Element)sym).Name}";
            // These conflict checks run before the transaction starts, so a contradictory request
            // leaves the document untouched.
            if (hostingNormal != null)
            {
                // A normal and a host (or a link, or a faceId) are two answers to the same
                // question, so they cannot both be allowed to win.
                if (hostIdV.HasValue || linkIdV.HasValue || faceId != null)
                    throw new McpException(InvalidParams,
                        "workPlaneNormal is for an UNHOSTED placement; a hosted one faces out of its host face. Drop one of them.",
                        new JObject { ["kind"] = "ArgumentConflict" });
                // Only a work-plane-based family can be stood on a tilted or vertical plane; any
                // other placement type is refused, with the actual placement type returned in the
                // data object.
                if (sym.Family.FamilyPlacementType != FamilyPlacementType.WorkPlaneBased)
                    throw new McpException(InvalidParams,
                        $"'{label}' is placed {sym.Family.FamilyPlacementType}, which always lies flat on its level: Revit cannot stand it up or turn it over. " +
                        "workPlaneNormal needs a work plane-based (face-based) family; to put a grille on a wall, use a face-based one with hostElementId = the wall.",
                        new JObject { ["kind"] = "NotWorkPlaneBased", ["familyPlacementType"] = sym.Family.FamilyPlacementType.ToString() });
            }
            // Example: a level whose ProjectElevation is 10 and a heightAboveLevel of 3 give 13,
            // whatever Z the location had. Without heightAboveLevel, a location Z of 4 stays 4.
            double placedElevation = heightAboveLevel.HasValue
                ? level.ProjectElevation + heightAboveLevel.Value
                : point.Z;
            // insertPoint is the requested X and Y at the chosen elevation. Face picking projects
            // from it, element hosting and level placement use it directly, and it is the default
            // rotation pivot.
            XYZ insertPoint = new XYZ(point.X, point.Y, placedElevation);

            FamilyInstance fi = null;
            // By default the rotation is about world Z through insertPoint. Face hosting replaces
            // both axis and pivot with the face normal and snapped face point. A tilted work plane
            // replaces only the axis.
            XYZ rotationAxis = XYZ.BasisZ;
            XYZ rotationPoint = insertPoint;
            JObject rotationApplied = null;
            // Set on the unhosted level and work-plane paths.
            bool placedUnhosted = false;
            // Set when the instance was placed onto a work plane at its target elevation, in which
            // case the post-placement Z adjustment below must NOT run: moving the instance would
            // detach it from the work plane it was just created on.
            bool placedOnWorkPlane = false;
            // applied holds the per-parameter reports returned to the caller. applyParams holds
            // the same reports with their requested text, and VerifyParameters later writes
            // readback fields into each report object.
            JArray applied = null;
            var applyParams = new List<(string name, string requested, JObject target, object dynamo)>();
            using (Transaction t = new Transaction(doc, "Insert family instance"))
            {
                t.Start();

                // Activation changes the document, so it happens after t.Start and inside the same
                // transaction as the placement it serves.
                if (!sym.IsActive)
                    sym.Activate();

                // The face to host on, when the caller named one (faceId), a link, or a face-based
                // family on a host. `hostDesc` names it for errors.
                HostFace pickedFace = null;
                string hostDesc = null;
                // A named face takes precedence over both hostLinkInstanceId and hostElementId.
                // ResolveHostFaceId checks that any of them given also agree with the face.
                if (faceId != null)
                {
                    pickedFace = ResolveHostFaceId(
                        doc, faceId, insertPoint, faceHint, ref hostIdV, ref linkIdV);
                    hostDesc = "face " + faceId;
                }
                else if (linkIdV.HasValue)
                {
                    // With a link but no faceId, the link instance is looked up in this document
                    // and the host element is then looked up inside the linked file.
                    RevitLinkInstance link = doc.GetElement(linkIdV.Value.MakeElementId()) as RevitLinkInstance;
                    if (link == null)
                        throw new McpException(NotFoundError,
                            $"hostLinkInstanceId {linkIdV.Value} is not a RevitLinkInstance (got {DescribeElement(doc, linkIdV.Value)}).",
                            new JObject { ["kind"] = "NotALinkInstance" });
                    // GetLinkDocument gives null for an unloaded link; there is then no linked
                    // geometry to pick a face from, so the call stops as a precondition failure.
                    Document linkedDoc = link.GetLinkDocument();
                    if (linkedDoc == null)
                    {
                        throw new McpException(PreconditionFailed,
                            $"Linked document for link instance {linkIdV.Value} is not loaded; load/reload the link to host onto it.",
                            new JObject { ["kind"] = "LinkNotLoaded" });
                    }
                    // In this branch hostElementId names an element inside the linked file, not in
                    // this document, so it cannot be omitted.
                    if (!hostIdV.HasValue)
                        throw new McpException(InvalidParams,
                            "hostElementId (the wall's id in the linked document) is required when hostLinkInstanceId is set.");
                    Element raw = linkedDoc.GetElement(hostIdV.Value.MakeElementId());
                    if (raw == null)
                    {
                        throw new McpException(NotFoundError,
                            $"hostElementId {hostIdV.Value} not found in linked document '{linkedDoc.Title}'.",
                            new JObject { ["kind"] = "NotFound" });
                    }
                    {
                        Element e = raw;
                        // The link is passed so PickHostFace can move the point into link
                        // coordinates and hand back a link reference. A null result becomes a
                        // NoHostFace precondition error through the throw expression.
                        pickedFace = PickHostFace(e, link, insertPoint, faceHint)
                            ?? throw NoHostFace(hostIdV.Value, $"linked element {hostIdV.Value} ('{e.Name}')", faceHint, insertPoint);
                        hostDesc = $"linked element {hostIdV.Value}";
                    }
                }
                else if (hostIdV.HasValue)
                {
                    // In-document host: the element must exist in this document. The family's
                    // placement type and the face hint then decide between face picking and the
                    // element-hosting overload.
                    Element e = doc.GetElement(hostIdV.Value.MakeElementId());
                    if (e == null)
                    {
                        throw new McpException(NotFoundError,
                            $"hostElementId {hostIdV.Value} not found.",
                            new JObject { ["kind"] = "NotFound" });
                    }
                    // Face-based families are placed on a picked face of the host; the host-based
                    // NewFamilyInstance(point, symbol, host, structuralType) overload is for
                    // families that host on the element itself.
                    if (sym.Family.FamilyPlacementType == FamilyPlacementType.WorkPlaneBased || faceHint != null)
                    {
                        // A face hint also forces face picking, so a family that is not
                        // work-plane-based but is given TopFace or BottomFace is still placed by
                        // face reference below. If Revit refuses it, the face-hosting error
                        // explains the mismatch.
                        pickedFace = PickHostFace(e, null, insertPoint, faceHint)
                            ?? throw NoHostFace(hostIdV.Value, $"host element {e.Id.GetIdValue()} ('{e.Name}')", faceHint, insertPoint);
                        hostDesc = $"element {e.Id.GetIdValue()} ('{e.Name}')";
                    }
                    else
                    {
                        // Element-hosted overload: Revit chooses the attachment on e itself.
                        // Whatever it bound to is compared with hostElementId after creation,
                        // because it may be a different element.
                        try { fi = doc.Create.NewFamilyInstance(insertPoint, sym, e, StructuralType.NonStructural); }
                        catch (Exception ex)
                        {
                            throw new McpException(RevitApiError,
                                $"Hosting '{label}' on element {e.Id.GetIdValue()} ('{e.Name}') failed: {ex.Message}.",
                                new JObject { ["kind"] = "RevitApiFailed" });
                        }
                    }
                }

                // Face-hosted placement (faceId, hostLinkInstanceId, or a face-based family on a host).
                if (pickedFace != null)
                {
                    try
                    {
                        // The reference, point and reference direction come from the picked or
                        // named face and are already in this document's coordinates; for a linked
                        // face the reference is a link reference.
                        fi = doc.Create.NewFamilyInstance(pickedFace.Reference, pickedFace.Point, pickedFace.RefDir, sym);
                    }
                    catch (Exception ex)
                    {
                        throw new McpException(RevitApiError,
                            $"Face-hosting '{label}' on {hostDesc} failed: {ex.Message}. "
                            + "Face hosting needs a face-based (work-plane-based) family; a wall- or ceiling-based family cannot host across a link or onto a named face.",
                            new JObject { ["kind"] = "RevitApiFailed" });
                    }
                    // A face-hosted instance spins about the face normal through the snapped face
                    // point, so rotationZ turns it within the plane of the face rather than about
                    // world Z.
                    rotationAxis = pickedFace.Normal;
                    rotationPoint = pickedFace.Point;
                }
                else if (!hostIdV.HasValue)
                {
                    // A hosted family with no host given: only a ceiling is tried. A family meant
                    // for a wall or any other host ends in the HostRequired error.
                    if (sym.Family.FamilyPlacementType == FamilyPlacementType.OneLevelBasedHosted)
                    {
                        // A hosted family with no host given: try the nearest ceiling at or above the point.
                        Element ceiling = TryFindHostCeilingAbove(doc, insertPoint);
                        bool placed = false;
                        if (ceiling != null)
                        {
                            try
                            {
                                // The instance is created on the ceiling first and kept only if,
                                // after regeneration, it reports a host. A throw from creation or
                                // from reading Host counts as not bound.
                                fi = doc.Create.NewFamilyInstance(insertPoint, sym, ceiling, StructuralType.NonStructural);
                                doc.Regenerate();
                                Element bound = null; try { bound = fi.Host; } catch { }
                                placed = bound != null;
                            }
                            catch { placed = false; }
                        }
                        // Both cases end here: no ceiling found, or a ceiling the family would not
                        // bind to. The throw leaves the transaction uncommitted and the outer
                        // group rolls back, so an instance just created on the ceiling does not
                        // survive.
                        if (!placed)
                        {
                            // Nothing bound to a ceiling: fail by name rather than leave a
                            // free-standing hosted family.
                            throw new McpException(
                                PreconditionFailed,
                                $"'{label}' is a hosted family (placement type OneLevelBasedHosted) and needs a host, " +
                                (ceiling == null
                                    ? $"but no hostElementId was given and no ceiling was found above the point ({Fmt(insertPoint)})."
                                    : $"but it would not bind to the ceiling ({ceiling.Id.GetIdValue()}) found above the point — it likely hosts on a different category (e.g. a wall).") +
                                " Pass hostElementId = the element to host onto (a ceiling for a ceiling-based fixture), or model a host there first.",
                                new JObject { ["kind"] = "HostRequired" });
                        }
                        // Reached only when placed is true, which needs a non-null ceiling, so the
                        // ceiling id in the warning is always available.
                        warnings.Add($"No hostElementId was given; auto-hosted '{label}' to ceiling {ceiling.Id.GetIdValue()} found above the placement point. Pass hostElementId explicitly to control which ceiling is used.");
                    }
                    else if (sym.Family.FamilyPlacementType == FamilyPlacementType.WorkPlaneBased && hostingNormal != null)
                    {
                        // Give the family a plane that already carries the requested normal: a
                        // reference plane through the point, facing that way. This PLACES ON the
                        // plane, so there is no Z left to correct afterwards.
                        placedUnhosted = true;
                        placedOnWorkPlane = true;
                        // The reference plane made by WorkPlaneThrough stays in the model as the
                        // instance's work plane, and its id is reported as workPlaneId.
                        ReferencePlane hostPlane = WorkPlaneThrough(doc, insertPoint, hostingNormal);
                        // cutVector is the horizontal in-plane direction, Z cross normal; a normal
                        // of (1,0,0) gives (0,1,0). The BasisX branch covers a straight-down
                        // normal, where that cross product would vanish.
                        XYZ cutVector = Math.Abs(hostingNormal.Z) > 0.999
                            ? XYZ.BasisX
                            : XYZ.BasisZ.CrossProduct(hostingNormal).Normalize();
                        try
                        {
                            fi = doc.Create.NewFamilyInstance(
                                hostPlane.GetReference(), insertPoint, cutVector, sym);
                        }
                        catch (Exception ex)
                        {
                            throw new McpException(RevitApiError,
                                $"Placing '{label}' on a work plane facing ({FmtDir(hostingNormal)}) failed: {ex.Message}.",
                                new JObject { ["kind"] = "RevitApiFailed" });
                        }
                        // rotationZ then spins the instance about the plane's normal. The pivot
                        // stays at insertPoint, which lies on the new plane.
                        rotationAxis = hostingNormal;
                        workPlaneId = hostPlane.Id.GetIdValue();
                        // Called here because the later level association skips every work-plane
                        // placement.
                        SetScheduleLevelIfPossible(fi, level);
                    }
                    else if (sym.Family.FamilyPlacementType == FamilyPlacementType.WorkPlaneBased)
                    {
                        // A work-plane-based family with no host: place it on a horizontal sketch
                        // plane at the target elevation.
                        placedUnhosted = true;
                        placedOnWorkPlane = true;
                        // A horizontal plane at the target elevation. The instance is created on a
                        // new sketch plane there, so there is no Z left to correct.
                        Plane p = Plane.CreateByNormalAndOrigin(XYZ.BasisZ, new XYZ(insertPoint.X, insertPoint.Y, placedElevation));
                        SketchPlane sp = SketchPlane.Create(doc, p);
                        try
                        {
                            // Casting the sketch plane to Element selects the NewFamilyInstance
                            // overload that takes a host element, here the sketch plane itself.
                            fi = doc.Create.NewFamilyInstance(insertPoint, sym, (Element)sp, StructuralType.NonStructural);
                        }
                        catch (Exception ex)
                        {
                            throw new McpException(RevitApiError,
                                $"Work-plane placement of '{label}' at ({Fmt(insertPoint)}) failed: {ex.Message}. The family is work-plane-based; it needs a horizontal work plane at the target elevation.",
                                new JObject { ["kind"] = "RevitApiFailed" });
                        }
                        // A family placed on a sketch plane reports no level of its own; set the
                        // writable level parameter so it has one.
                        SetScheduleLevelIfPossible(fi, level);
                    }
                    else
                    {
                        placedUnhosted = true;
                        // Unhosted placement: associate the instance to the resolved level explicitly,
                        // so Revit does not default to the active view/nearest level.
                        try
                        {
                            fi = doc.Create.NewFamilyInstance(insertPoint, sym, level, StructuralType.NonStructural);
                        }
                        catch (Exception ex)
                        {
                            throw new McpException(RevitApiError,
                                $"Unhosted placement of '{label}' at ({Fmt(insertPoint)}) on level '{level.Name}' failed: {ex.Message}.",
                                new JObject { ["kind"] = "RevitApiFailed" });
                        }
                    }
                }

                // A level-placed instance may settle at a different Z than asked; move it there.
                if (placedUnhosted && !placedOnWorkPlane)
                {
                    // Regenerate first so the location reflects where Revit settled the instance.
                    // Example: placedElevation 13 and a settled Z of 10 give delta 3 and a move of
                    // (0,0,3). Differences of 1e-9 or less are ignored.
                    doc.Regenerate();
                    // An instance whose location is a curve or nothing at all is left where it was
                    // created.
                    LocationPoint lp = fi.Location as LocationPoint;
                    if (lp != null)
                    {
                        double delta = placedElevation - lp.Point.Z;
                        if (Math.Abs(delta) > 1e-9)
                            ElementTransformUtils.MoveElement(doc, fi.Id, new XYZ(0, 0, delta));
                    }
                }

                // Linked host: read back what the instance actually bound to.
                if (hostIdV.HasValue && linkIdV.HasValue)
                {
                    // Linked-host check after regeneration. If no linked host can be read back, or
                    // the bound element or link differs from the request, the result is a warning,
                    // or an error with requireHostElementId.
                    doc.Regenerate();
                    if (!TryResolveLinkedHost(fi, out long? boundLinkId, out long? boundElementId))
                    {
                        string notHosted = $"Requested hosting '{label}' on linked element {hostIdV.Value} via link {linkIdV.Value}, "
                            + "but the placed instance reports no resolvable linked host face — it may not be hosted at all.";
                        if (requireHostV)
                            throw new McpException(PreconditionFailed,
                                notHosted + " requireHostElementId=true, so the placement was rolled back.",
                                new JObject
                                {
                                    ["kind"] = "HostElementNotApplied",
                                    ["requestedHostElementId"] = hostIdV.Value,
                                    ["requestedHostLinkInstanceId"] = linkIdV.Value,
                                    ["familyPlacementType"] = sym.Family.FamilyPlacementType.ToString()
                                });
                        warnings.Add(notHosted);
                    }
                    else if (boundElementId.Value != hostIdV.Value
                             || (boundLinkId.HasValue && boundLinkId.Value != linkIdV.Value))
                    {
                        // A bound link id that could not be read is not counted as a mismatch.
                        // Only a different linked element, or a different link when one was read,
                        // leads here.
                        string mismatch = $"Requested hosting '{label}' on linked element {hostIdV.Value} (link {linkIdV.Value}) "
                            + $"but it bound to linked element {boundElementId.Value}"
                            + (boundLinkId.HasValue ? $" via link {boundLinkId.Value}" : "")
                            + ".";
                        if (requireHostV)
                            throw new McpException(PreconditionFailed,
                                mismatch + " requireHostElementId=true, so the placement was rolled back.",
                                new JObject
                                {
                                    ["kind"] = "HostElementMismatch",
                                    ["requestedHostElementId"] = hostIdV.Value,
                                    ["requestedHostLinkInstanceId"] = linkIdV.Value,
                                    ["hostLinkedElementId"] = boundElementId.Value,
                                    ["hostLinkInstanceId"] = boundLinkId.HasValue ? (JToken)boundLinkId.Value : JValue.CreateNull()
                                });
                        // The same text as the error, with advice appended; the instance stays as
                        // Revit placed it.
                        warnings.Add(mismatch + " Check hostLinkedElementId in the response; pass requireHostElementId=true to make this an error instead.");
                    }
                }

                // In-document host: the host this placement bound to, checked against the request.
                if (hostIdV.HasValue && !linkIdV.HasValue)
                {
                    // In-document host check after regeneration; a throw from Host is treated the
                    // same as no host at all.
                    doc.Regenerate();
                    Element resolvedHost = null;
                    try { resolvedHost = fi.Host; } catch { }
                    if (resolvedHost == null)
                    {
                        string notHosted = $"Requested hosting on element {hostIdV.Value} but the placed '{label}' is NOT hosted "
                            + $"(family placement type '{sym.Family.FamilyPlacementType}'); it was left free-standing.";
                        if (requireHostV)
                            throw new McpException(PreconditionFailed,
                                notHosted + " requireHostElementId=true, so the placement was rolled back.",
                                new JObject
                                {
                                    ["kind"] = "HostElementNotApplied",
                                    ["requestedHostElementId"] = hostIdV.Value,
                                    ["familyPlacementType"] = sym.Family.FamilyPlacementType.ToString()
                                });
                        warnings.Add(notHosted);
                    }
                    else
                    {
                        // An explicit hostElementId that bound to something else — including a
                        // curtain panel of the requested curtain wall — reads as the mismatch it is.
                        if (resolvedHost.Id != hostIdV.Value.MakeElementId())
                        {
                            // PickHostFace offers a curtain wall's panel faces, so a binding to a
                            // panel or mullion of the requested wall is labelled as related
                            // instead of unexplained. With requireHostElementId it is still an
                            // error.
                            bool relatedHost = IsCurtainPanelOf(doc, hostIdV.Value, resolvedHost.Id);
                            string hostReality = $"Requested hosting '{label}' on element {hostIdV.Value} ({DescribeHost(doc.GetElement(hostIdV.Value.MakeElementId()))}) "
                                + $"but Revit hosted it to element {resolvedHost.Id.GetIdValue()} ({DescribeHost(resolvedHost)})" +
                                (relatedHost
                                    ? " — a curtain panel of the requested curtain wall. A curtain wall has no hostable face of its own, so the device binds to the panel under the placement point (glazing, an infill, or a door)."
                                    : ".");
                            if (requireHostV)
                            {
                                throw new McpException(PreconditionFailed,
                                    hostReality + " requireHostElementId=true, so the placement was rolled back. Pass hostElementId = the element that should carry the device "
                                    + "(e.g. the specific curtain panel, or a basic wall next to the glazing), or omit requireHostElementId to accept Revit's choice.",
                                    new JObject
                                    {
                                        ["kind"] = "HostElementMismatch",
                                        ["requestedHostElementId"] = hostIdV.Value,
                                        ["hostId"] = resolvedHost.Id.GetIdValue(),
                                        ["hostCategory"] = FieldEngine.SafeStr(() => resolvedHost.Category?.Name),
                                        ["hostName"] = FieldEngine.SafeStr(() => resolvedHost.Name),
                                        ["hostIsCurtainPanelOfRequestedHost"] = relatedHost
                                    });
                            }
                            warnings.Add(hostReality + " Check hostCategory in the response; pass requireHostElementId=true to make this an error instead.");
                        }
                        // Runs for every resolved host, matching or not. An Offset-from-Host above
                        // 0.5 in Revit's internal length unit, the foot, is read as a sign that
                        // the instance attached to type geometry. The message converts the value
                        // with McpGeom.Len to the display unit.
                        Parameter hostOffset = fi.get_Parameter(BuiltInParameter.INSTANCE_FREE_HOST_OFFSET_PARAM);
                        if (hostOffset != null && hostOffset.StorageType == StorageType.Double && Math.Abs(hostOffset.AsDouble()) > 0.5)
                            warnings.Add($"Placed '{label}' hosted to element {resolvedHost.Id.GetIdValue()} ('{resolvedHost.GetType().Name}') "
                                + "with an unexpectedly large Offset-from-Host of " + McpUnits.Inv(McpGeom.Len(hostOffset.AsDouble())) + " " + McpUnits.LengthSymbol
                                + " — it may be bound to a symbol/type plane rather than the placed host instance.");
                    }
                }

                // Associate the placed element with the resolved level when Revit did not
                // already do so.
                if (!placedOnWorkPlane && ArgParse.ResolveLevel(doc, fi) == null)
                {
                    // Work-plane placements are skipped here; they already had their schedule
                    // level written. Other placements get one only when ArgParse.ResolveLevel
                    // finds none, and are re-checked afterwards to decide whether to warn.
                    SetScheduleLevelIfPossible(fi, level);
                    if (ArgParse.ResolveLevel(doc, fi) == null)
                        warnings.Add($"'{label}' was placed with no level association, and no writable level parameter was found to set it to '{level.Name}'.");
                }

                // Parameters first, rotation last.
                applied = null;
                // Parameters are applied before rotation and phase, so the rotation pivot and the
                // report already reflect any size or shape change they cause.
                if (parameters != null)
                {
                    applied = new JArray();
                    // Each entry must be an object with a name and a value. Unknown or read-only
                    // parameters give warnings through ApplyParameter. A value that does not
                    // parse, or a managed parameter, throws and aborts the whole placement.
                    foreach (JToken tok in parameters)
                    {
                        // A scalar `"parameters": [1]` is nothing, not an exception.
                        if (!(tok is JObject spec))
                            continue;
                        string pname = spec.Value<string>("name");
                        string pvalue = spec.Value<string>("value");
                        if (string.IsNullOrEmpty(pname))
                            continue;
                        // value is read with Value<string>, so a JSON number such as 3.5 arrives
                        // as its text "3.5" and is parsed by storage type inside ApplyParameter.
                        JObject result = ApplyParameter(fi, pname, pvalue, warnings);
                        if (result != null)
                        {
                            applied.Add(result);
                            // Only entries ApplyParameter accepted are queued for
                            // VerifyParameters; the dynamo slot is left null on this path.
                            applyParams.Add((pname, pvalue, result, null));
                        }
                    }
                }

                // Angles within 1e-9 radians of zero skip both the regenerate and the rotation,
                // leaving appliedRotation out of the report.
                if (rotationZRad.HasValue && Math.Abs(rotationZRad.Value) > 1e-9)
                {
                    // Regenerate first, so the pivot is the instance's real location rather than
                    // a stale one read right after creation.
                    doc.Regenerate();
                    // The regenerated location point is preferred. rotationPoint, which is
                    // insertPoint or the snapped face point, is used only when that location is
                    // missing or suspect.
                    XYZ rotPt = ResolveRotationPivot(fi, rotationPoint, label, warnings);
                    bool isHostedForRot = false;
                    try
                    {
                        // A throw from Host reads as not hosted. Any linked placement is flagged
                        // to RotateInPlace together with hosted ones, whether or not Revit reports
                        // a host.
                        isHostedForRot = fi.Host != null;
                    }
                    catch
                    {
                    }
                    rotationApplied = TransformHelpers.RotateInPlace(
                        doc, fi, rotPt, rotationAxis, rotationZRad.Value,
                        isHostedForRot || linkIdV.HasValue, warnings);
                }

                // Phase created.
                if (phaseId.HasValue)
                {
                    // phaseId is written as an element id without checking that it names a phase;
                    // a missing or read-only parameter gives a warning instead.
                    Parameter phaseParam = fi.get_Parameter(BuiltInParameter.PHASE_CREATED);
                    if (phaseParam == null)
                        warnings.Add("phaseId given but instance has no PHASE_CREATED parameter.");
                    else if (phaseParam.IsReadOnly)
                        warnings.Add("PHASE_CREATED is read-only on this instance.");
                    else
                        phaseParam.Set(phaseId.Value.MakeElementId());
                }

                // Regenerate once more so the echoed fields reflect every post-placement adjustment
                // (elevation, rotation, phase) — the location read below must not be a pre-adjustment
                // snapshot.
                doc.Regenerate();
                // A parameter the family drives may be rewritten by regeneration; check the
                // requested values against the regenerated element.
                if (applyParams.Count > 0)
                    VerifyParameters(doc, fi, applyParams, warnings);
                // Built from the regenerated instance. AddPlacement contributes location,
                // rotation, host, link-host and level fields; workPlaneId, hostFace,
                // appliedParameters and appliedRotation are added only when they apply.
                placement = new JObject();
                AddPlacement(placement, fi);
                if (workPlaneId.HasValue)
                {
                    // The normal is read from the instance's total transform rather than echoed
                    // from the request; a failure to read it simply leaves workPlaneNormal out.
                    placement["workPlaneId"] = workPlaneId.Value;
                    // Through the instance transform, so it reports what the family really faces.
                    try { placement["workPlaneNormal"] = McpGeom.Direction(fi.GetTotalTransform().BasisZ); } catch { }
                }
                if (pickedFace != null)
                    placement["hostFace"] = DescribeHostFace(doc, pickedFace);
                if (applied != null && applied.Count > 0)
                    placement["appliedParameters"] = applied;
                if (rotationApplied != null)
                    placement["appliedRotation"] = rotationApplied;
                // Commit goes through the write scope. If it throws, the exception leaves
                // InsertOneCore and the caller's group rolls back.
                guard.Commit(t, "Insert family instance");
            }
            return fi;
        }

        // ------------------------------------------------------------------ insert into a FAMILY

        /// <summary>
        /// Places one family symbol into the OPEN FAMILY document — a nested family, parameter
        /// controlled when its instance parameters are bound to family parameters/formulas.
        /// </summary>
        /// <remarks>
        /// Only VIEW-based (detail/annotation) and OneLevelBased (unhosted model) placement types
        /// are placed inside a family; the project-only arguments (level, host, face, phase) fail
        /// by name.
        /// </remarks>
        private static FamilyInstance InsertIntoFamily(
            Document doc, JObject args, long symbolId, XYZ point, McpWriteScope guard,
            List<string> warnings, out JObject placement)
        {
            // Each project-only key that is present and not JSON null throws
            // ArgumentNotApplicable. The loop stops at the first such key, so only that one is
            // named in the error.
            foreach (string projectOnly in new[]
            {
                "heightAboveLevel", "heightAboveLevelFeet", "heightAboveLevelMeters",
                "hostElementId", "hostLinkInstanceId", "hostFaceHint", "hostFaceId",
                "phaseId", "requireHostElementId"
            })
            {
                if (args[projectOnly] != null && args[projectOnly].Type != JTokenType.Null)
                    throw new McpException(InvalidParams,
                        $"'{projectOnly}' does not apply inside a family document — a family has no levels, phases or hosts to place against. Omit it; give `location` in the family's own coordinates (the family's length unit, ft or m; origin = where the family's origin reference planes cross).",
                        new JObject { ["kind"] = "ArgumentNotApplicable", ["argument"] = projectOnly });
            }
            // levelId alone is tolerated with a warning, so a request shaped for a project still
            // runs in a family.
            if (args["levelId"] != null && args["levelId"].Type != JTokenType.Null)
                warnings.Add("levelId is ignored inside a family document (a family has no levels to place on).");
            ArgParse.RejectUnitlessAngle(args, "rotationZ", "rotationZDegrees", "rotationZRadians");
            double? rotationZRad = ArgParse.ReadAngleRadians(args, "rotationZDegrees", "rotationZRadians");
            JArray parameters = args["parameters"] as JArray;
            // viewId is read for every family, but only a ViewBased family uses it; for a
            // OneLevelBased family it is ignored without a warning.
            long? viewIdV = args.Value<long?>("viewId");

            FamilySymbol sym = doc.GetElement(symbolId.MakeElementId()) as FamilySymbol;
            if (sym == null)
                throw new McpException(NotFoundError,
                    $"symbolId {symbolId} is not a FamilySymbol loaded in this family (got {DescribeElement(doc, symbolId)}). " +
                    "Load the family to nest with manage_families op load_file (familyDocument = this family), then list_family_symbols " +
                    "with the same familyDocument for its type ids.",
                    new JObject { ["kind"] = "NotAFamilySymbol" });
            string label = $"{((ElementType)sym).FamilyName}:{((Element)sym).Name}";
            // ViewBased needs a view, OneLevelBased is placed unhosted, and every other placement
            // type is refused before the transaction starts.
            FamilyPlacementType pt = sym.Family.FamilyPlacementType;

            View placementView = null;
            if (pt == FamilyPlacementType.ViewBased)
            {
                if (viewIdV.HasValue)
                {
                    // A missing element and a non-view element both read as null and give
                    // NotAView; DescribeElement tells them apart in the message.
                    View chosen = doc.GetElement(viewIdV.Value.MakeElementId()) as View;
                    if (chosen == null)
                    {
                        throw new McpException(NotFoundError,
                            $"viewId {viewIdV.Value} is not a View in this family (got {DescribeElement(doc, viewIdV.Value)}).",
                            new JObject { ["kind"] = "NotAView" });
                    }
                    placementView = chosen;
                }
                else
                {
                    // Without viewId, DocumentTarget.FamilyDrawingView supplies the view; a null
                    // result ends the call with a precondition failure that asks for viewId.
                    View fallback = DocumentTarget.FamilyDrawingView(doc);
                    if (fallback == null)
                    {
                        throw new McpException(PreconditionFailed,
                            "This family has no printable view to place a view-based (detail / annotation) family in; pass viewId.",
                            new JObject { ["kind"] = "NoActiveView" });
                    }
                    placementView = fallback;
                }
            }
            else if (pt != FamilyPlacementType.OneLevelBased)
            {
                throw new McpException(PreconditionFailed,
                    $"'{label}' is placement type {pt}. Inside a family document this tool places " +
                    "ViewBased families (detail items, annotations — the 2D content of riser and single-line graphics) and unhosted OneLevelBased model families only; place a hosted or work-plane-based nested family in Revit's family editor.",
                    new JObject { ["kind"] = "PlacementTypeUnsupported", ["placementType"] = pt.ToString() });
            }

            placement = null;
            FamilyInstance fi;
            using (Transaction t = new Transaction(doc, "Insert family instance"))
            {
                t.Start();
                if (!sym.IsActive) sym.Activate();
                try
                {
                    // With a view, the view overload places a detail or annotation instance in it.
                    // Otherwise the structural-type overload places a model instance at point,
                    // given in the family's own coordinates.
                    fi = placementView != null
                        ? doc.FamilyCreate.NewFamilyInstance(point, sym, placementView)
                        : doc.FamilyCreate.NewFamilyInstance(point, sym, StructuralType.NonStructural);
                }
                catch (Exception ex)
                {
                    throw new McpException(RevitApiError,
                        $"Placing '{label}' at ({Fmt(point)}) in this family failed: {ex.Message}.",
                        new JObject { ["kind"] = "RevitApiFailed" });
                }
                // A null return without an exception is reported under its own kind, distinct from
                // a Revit API failure.
                if (fi == null)
                    throw new McpException(RevitApiError,
                        $"Revit returned no instance placing '{label}'.",
                        new JObject { ["kind"] = "RevitReturnedNothing" });

                // The same per-entry rules as in InsertOneCore apply, but no verification pass
                // follows in a family document.
                JArray applied = null;
                if (parameters != null)
                {
                    applied = new JArray();
                    foreach (JToken tok in parameters)
                    {
                        if (!(tok is JObject spec)) continue;
                        string pname = spec.Value<string>("name");
                        string pvalue = spec.Value<string>("value");
                        if (string.IsNullOrEmpty(pname)) continue;
                        JObject result = ApplyParameter(fi, pname, pvalue, warnings);
                        if (result != null) applied.Add(result);
                    }
                }
                // Spin AFTER the parameters, about the instance's own location point (the
                // requested point only when the instance reports none usable).
                JObject rotationApplied = null;
                // Always about world Z, with the hosted flag false, because hosted and
                // work-plane-based families were refused above.
                if (rotationZRad.HasValue && Math.Abs(rotationZRad.Value) > 1e-9)
                {
                    doc.Regenerate();
                    XYZ rotPt = ResolveRotationPivot(fi, point, label, warnings);
                    rotationApplied = TransformHelpers.RotateInPlace(
                        doc, fi, rotPt, XYZ.BasisZ, rotationZRad.Value, false, warnings);
                }
                // A final regenerate so AddPlacement reads the rotated location and the
                // parameter-driven geometry.
                doc.Regenerate();
                placement = new JObject();
                AddPlacement(placement, fi);
                if (placementView != null)
                {
                    placement["viewId"] = placementView.Id.GetIdValue();
                    placement["viewName"] = ((Element)placementView).Name;
                }
                // Marks the report as coming from a family document. AddPlacement still writes its
                // host and level keys, which will normally be null here.
                placement["documentIsFamily"] = true;
                if (applied != null && applied.Count > 0)
                    placement["appliedParameters"] = applied;
                if (rotationApplied != null)
                    placement["appliedRotation"] = rotationApplied;
                guard.Commit(t, "Insert family instance");
            }
            return fi;
        }

        /// <summary>The recognized spellings, normalized. Anything else fails at the boundary.</summary>
        private static string NormalizeFaceHint(string hint)
        {
            // Blank input and Auto both become null, which FacesAsHinted reads as near-vertical
            // faces only. Matching ignores case and surrounding whitespace, so " topface " gives
            // TopFace.
            if (string.IsNullOrWhiteSpace(hint))
                return null;
            string t = hint.Trim();
            if (t.Equals("TopFace", StringComparison.OrdinalIgnoreCase)) return "TopFace";
            if (t.Equals("BottomFace", StringComparison.OrdinalIgnoreCase)) return "BottomFace";
            if (t.Equals("Auto", StringComparison.OrdinalIgnoreCase)) return null;
            const int code = InvalidParams;
            // The message quotes the hint exactly as given, untrimmed, and the data object lists
            // the three accepted spellings.
            string message =
                "hostFaceHint '" + hint + "' is not one of TopFace, BottomFace, Auto. " +
                "It selects between the two horizontal faces of a ceiling/floor/slab; omit it (or pass Auto) for wall hosting and for level-only placement, and Revit picks the face.";
            var data = new JObject
            {
                ["kind"] = "HostFaceHintInvalid",
                ["validValues"] = new JArray("TopFace", "BottomFace", "Auto")
            };
            throw new ZallaNix.MCP.McpException(code, message, data);
        }

        /// <summary>
        /// Tries the three built-in level parameters in order and stops after the first successful
        /// Set. A parameter that is missing, read-only, not an ElementId or whose Set throws is
        /// skipped. Nothing is reported from here; the level-association step re-checks with
        /// ArgParse.ResolveLevel when it needs to warn.
        /// </summary>
        private static void SetScheduleLevelIfPossible(FamilyInstance fi, Level level)
        {
            // Writes the first writable level parameter the instance carries.
            foreach (BuiltInParameter bip in new[]
            {
                BuiltInParameter.SCHEDULE_LEVEL_PARAM,
                BuiltInParameter.INSTANCE_SCHEDULE_ONLY_LEVEL_PARAM,
                BuiltInParameter.FAMILY_LEVEL_PARAM
            })
            {
                Parameter lp = fi.get_Parameter(bip);
                if (lp == null || lp.IsReadOnly || lp.StorageType != StorageType.ElementId) continue;
                // A throw from Set moves on to the next candidate instead of ending the search.
                try { lp.Set(level.Id); } catch (Exception) { continue; }
                break;
            }
        }

        /// <summary>
        /// The point to rotate about: the instance's own location point, or the requested point
        /// when it has none or still reports the project origin right after creation.
        /// </summary>
        private static XYZ ResolveRotationPivot(FamilyInstance fi, XYZ intended, string symbolLabel, List<string> warnings)
        {
            // A throw while reading the location, or a location that is not a point, both fall
            // back to the intended point with a warning.
            XYZ reported = null;
            try { reported = (fi.Location as LocationPoint)?.Point; } catch { }
            if (reported == null)
            {
                warnings.Add($"'{symbolLabel}' has no location point to rotate about; rotated about the requested placement point ({Fmt(intended)}).");
                return intended;
            }
            // The reported origin is distrusted only when the intended point lies more than 1.0
            // from the origin. Example: a reported (0,0,0) with an intended (10,5,0), of length
            // about 11.2, returns (10,5,0). An intended (0.5,0,0) keeps the reported origin.
            if (reported.GetLength() < 1e-6 && intended != null && intended.GetLength() > 1.0)
            {
                warnings.Add($"'{symbolLabel}' reported its location as the project origin immediately after creation; rotated about the requested placement point ({Fmt(intended)}) instead of (0,0,0).");
                return intended;
            }
            return reported;
        }

        /// <summary>
        /// Writes the report fields every placement shares into target. Location, rotation, host
        /// and level keys are always present, as JSON null when unavailable; link keys appear only
        /// when the instance has a linked host face.
        /// </summary>
        internal static void AddPlacement(JObject target, FamilyInstance fi)
        {
            LocationPoint lp = fi.Location as LocationPoint;
            if (lp != null)
            {
                target["location"] = McpGeom.Point(lp.Point);
                try
                {
                    // Reading Rotation can throw for some instances; both rotation keys then
                    // become null while location stays.
                    target["rotationRadians"] = lp.Rotation;
                    target["rotationDegrees"] = ArgParse.Degrees(lp.Rotation);
                }
                catch
                {
                    target["rotationRadians"] = JValue.CreateNull();
                    target["rotationDegrees"] = JValue.CreateNull();
                }
            }
            else
            {
                target["location"] = JValue.CreateNull();
                target["rotationRadians"] = JValue.CreateNull();
                target["rotationDegrees"] = JValue.CreateNull();
            }
            Element host = null;
            try { host = fi.Host; } catch { }
            // hostId, hostCategory and hostName are all null together when Host is null or throws;
            // category and name go through FieldEngine.SafeStr.
            target["hostId"] = host != null ? (JToken)host.Id.GetIdValue() : JValue.CreateNull();
            target["hostCategory"] = host != null ? (JToken)FieldEngine.SafeStr(() => host.Category?.Name) : JValue.CreateNull();
            target["hostName"] = host != null ? (JToken)FieldEngine.SafeStr(() => host.Name) : JValue.CreateNull();
            // The link keys come from the instance's host face reference. The document title and
            // element details are added only when the link is loaded and the element is found, and
            // any failure there just omits them.
            if (TryResolveLinkedHost(fi, out long? linkInstanceId, out long? linkedElementId))
            {
                target["hostLinkInstanceId"] = linkInstanceId.HasValue ? (JToken)linkInstanceId.Value : JValue.CreateNull();
                target["hostLinkedElementId"] = linkedElementId.Value;
                try
                {
                    RevitLinkInstance link = linkInstanceId.HasValue
                        ? fi.Document.GetElement(linkInstanceId.Value.MakeElementId()) as RevitLinkInstance
                        : null;
                    Document linkedDoc = link?.GetLinkDocument();
                    Element linkedElem = linkedDoc?.GetElement(linkedElementId.Value.MakeElementId());
                    if (linkedDoc != null) target["hostLinkedDocumentTitle"] = linkedDoc.Title;
                    if (linkedElem != null)
                    {
                        target["hostLinkedElementCategory"] = FieldEngine.SafeStr(() => linkedElem.Category?.Name);
                        target["hostLinkedElementName"] = FieldEngine.SafeStr(() => linkedElem.Name);
                    }
                }
                catch { }
            }
            // levelId comes from the same ArgParse.ResolveLevel that InsertOneCore uses to decide
            // whether to write a schedule level.
            Level level = ArgParse.ResolveLevel(fi.Document, fi);
            target["levelId"] = level != null ? (JToken)level.Id.GetIdValue() : JValue.CreateNull();
        }

        /// <summary>The link instance and linked element an instance's host face points into, if any.</summary>
        private static bool TryResolveLinkedHost(FamilyInstance fi, out long? linkInstanceId, out long? linkedElementId)
        {
            // Returns true only when the host face reference carries a linked element id. For an
            // in-document face the reference's ElementId is still copied into linkInstanceId, but
            // the result is false, and every caller then ignores both outputs.
            linkInstanceId = null;
            linkedElementId = null;
            try
            {
                // A null fi, a missing host face and a throw from HostFace all give false.
                Reference hostFace = fi?.HostFace;
                if (hostFace == null) return false;
                if (hostFace.ElementId != null && hostFace.ElementId != ElementId.InvalidElementId)
                    linkInstanceId = hostFace.ElementId.GetIdValue();
                if (hostFace.LinkedElementId != null && hostFace.LinkedElementId != ElementId.InvalidElementId)
                    linkedElementId = hostFace.LinkedElementId.GetIdValue();
            }
            catch
            {
                return false;
            }
            return linkedElementId.HasValue;
        }

        /// <summary>
        /// Turns a face reference taken from a family symbol's geometry into the same face on the
        /// placed instance, by rewriting its stable representation with the instance id.
        /// </summary>
        private static bool TryPromoteToInstanceReference(Document doc, Reference symbolRef, ElementId instanceId, out Reference instRef)
        {
            // Any null input, or a failed conversion to a stable string, gives false with instRef
            // left null.
            instRef = null;
            if (doc == null || symbolRef == null || instanceId == null) return false;
            string stable;
            try { stable = symbolRef.ConvertToStableRepresentation(doc); }
            catch { return false; }
            // At least 36 characters are needed, because the first 36 are reused as the prefix of
            // each candidate string.
            if (string.IsNullOrEmpty(stable) || stable.Length < 36) return false;
            string uniquePrefix = stable.Substring(0, 36);
            // The instance id is written in lowercase hex padded to at least eight digits; example
            // id 4660 gives 00001234.
            string idHex = instanceId.GetIdValue().ToString("x8", CultureInfo.InvariantCulture);
            // Up to eight candidates are tried, differing only in the index after the id. The
            // first that parses to a reference whose ElementId equals instanceId wins, and parse
            // failures move on to the next index.
            for (int index = 0; index < 8; index++)
            {
                // Candidate shape: prefix, a dash, the hex id, the index, INSTANCE, then the whole
                // original stable string, separated by colons.
                string candidate = string.Format("{0}-{1}:{2}:INSTANCE:{3}", uniquePrefix, idHex, index, stable);
                try
                {
                    Reference r = Reference.ParseFromStableRepresentation(doc, candidate);
                    if (r != null && r.ElementId == instanceId)
                    {
                        instRef = r;
                        return true;
                    }
                }
                catch { }
            }
            return false;
        }

        // ------------------------------------------------------------------ face picking

        private static void CollectHostableFaces(Element element, List<(Face, Reference)> outList)
        {
            // ComputeReferences must be on, or faces carry no Reference and PickHostFace skips
            // them. Fine detail and visible-only geometry decide which solids appear.
            Options options = new Options
            {
                ComputeReferences = true,
                IncludeNonVisibleObjects = false,
                DetailLevel = ViewDetailLevel.Fine
            };
            // Null geometry adds nothing. The caller's list is only appended to, so candidates
            // from several panels accumulate in one list.
            GeometryElement geom = element.get_Geometry(options);
            if (geom == null) return;
            CollectHostableFacesRec(geom, outList);
        }

        /// <summary>
        /// Recurses into nested instance geometry through GetInstanceGeometry. Solids with no faces
        /// are skipped, and curves, points and other objects are ignored.
        /// </summary>
        private static void CollectHostableFacesRec(GeometryElement geom, List<(Face, Reference)> outList)
        {
            foreach (GeometryObject obj in geom)
            {
                Solid solid = obj as Solid;
                if (solid != null && solid.Faces.Size > 0)
                {
                    foreach (Face f in solid.Faces)
                        outList.Add((f, f.Reference));
                }
                else if (obj is GeometryInstance gi)
                {
                    CollectHostableFacesRec(gi.GetInstanceGeometry(), outList);
                }
            }
        }

        /// <summary>
        /// The host face nearest the placement point that faces as hinted (vertical when no hint).
        /// A curtain wall offers its panels' faces. For a link, the point is taken into the link
        /// and the picked face, point and directions are brought back out.
        /// </summary>
        private static HostFace PickHostFace(Element host, RevitLinkInstance link, XYZ hostPoint, string hint)
        {
            // For a link, the point is moved into the linked file's coordinates by the inverse
            // transform; faces are searched there and the result is mapped back out.
            Transform linkTransform = link?.GetTotalTransform();
            XYZ localPoint = linkTransform == null ? hostPoint : linkTransform.Inverse.OfPoint(hostPoint);
            var candidates = new List<(Face face, Reference reference, ElementId ownerId)>();

            // Local helper: collects one element's faces and tags each with that element's id, the
            // owner a promoted reference must point to.
            void AddCandidates(Element owner)
            {
                var faces = new List<(Face, Reference)>();
                CollectHostableFaces(owner, faces);
                foreach ((Face face, Reference reference) in faces)
                    candidates.Add((face, reference, owner.Id));
            }

            // A curtain wall contributes only its panels' faces, never its own. Panels are looked
            // up in host.Document, which is the linked file for a linked host, and a panel that
            // does not resolve is skipped.
            Wall wall = host as Wall;
            if (wall != null && wall.CurtainGrid != null)
            {
                foreach (ElementId panelId in wall.CurtainGrid.GetPanelIds())
                {
                    Element panel = host.Document.GetElement(panelId);
                    if (panel != null) AddCandidates(panel);
                }
            }
            else
            {
                AddCandidates(host);
            }

            Reference bestRef = null;
            ElementId bestOwner = null;
            XYZ bestPoint = null, bestNormal = null, bestRefDir = null;
            // The search keeps the face with the smallest projection distance among those whose
            // normal matches the hint.
            double bestDistance = double.PositiveInfinity;
            foreach ((Face face, Reference reference, ElementId ownerId) in candidates)
            {
                if (reference == null) continue;
                IntersectionResult hit = null;
                try { hit = face.Project(localPoint); } catch { }
                // Null references, failed projections and faces no nearer than the current best
                // are skipped before any normal is computed.
                if (hit == null || hit.Distance >= bestDistance) continue;
                XYZ localNormal, refDir, normal;
                try
                {
                    PlanarFace planar = face as PlanarFace;
                    // Planar faces use their constant normal; curved faces use the normal at the
                    // projected UV point. If reading either fails, the face is skipped.
                    localNormal = planar != null ? planar.FaceNormal : face.ComputeNormal(hit.UVPoint);
                    refDir = HostingRefDir(face, hit.UVPoint, localNormal);
                }
                catch
                {
                    continue;
                }
                // The hint is judged on the normal in this document's coordinates, so a rotated
                // link's ceiling underside still reads as facing down.
                normal = linkTransform == null ? localNormal : linkTransform.OfVector(localNormal).Normalize();
                // A face whose normal does not match the hint is skipped even when nearer, and
                // does not tighten bestDistance for the faces after it.
                if (!FacesAsHinted(normal, hint)) continue;
                bestDistance = hit.Distance;
                bestRef = reference;
                bestOwner = ownerId;
                bestPoint = hit.XYZPoint;
                bestNormal = normal;
                bestRefDir = refDir;
            }
            if (bestRef == null) return null;
            // A reference whose ElementId differs from its owner points at shared type geometry.
            // It is rewritten to point at the owner when TryPromoteToInstanceReference succeeds,
            // and kept unchanged otherwise.
            if (bestRef.ElementId != bestOwner
                && TryPromoteToInstanceReference(host.Document, bestRef, bestOwner, out Reference promoted))
                bestRef = promoted;
            if (link != null)
            {
                // CreateLinkReference turns the linked-file reference into one this document can
                // host on; a null result means no face is returned at all.
                bestRef = bestRef.CreateLinkReference(link);
                if (bestRef == null) return null;
            }
            // Point and RefDir are mapped out through the link transform here; Normal was already
            // mapped during the search.
            return new HostFace
            {
                Reference = bestRef,
                Point = linkTransform == null ? bestPoint : linkTransform.OfPoint(bestPoint),
                Normal = bestNormal,
                RefDir = linkTransform == null ? bestRefDir : linkTransform.OfVector(bestRefDir).Normalize()
            };
        }

        /// <summary>Reference direction for face hosting: horizontal along a side face, the face's own X axis otherwise.</summary>
        private static XYZ HostingRefDir(Face f, UV uv, XYZ normal)
        {
            // A side face, whose normal has a Z under 0.5 in size, gets the horizontal direction Z
            // cross normal; a normal of (1,0,0) gives (0,1,0). Flatter faces take the planar
            // face's XVector, or the surface's U derivative at the point.
            if (Math.Abs(normal.Z) < 0.5)
                return XYZ.BasisZ.CrossProduct(normal).Normalize();
            PlanarFace planar = f as PlanarFace;
            return planar != null ? planar.XVector : f.ComputeDerivatives(uv).BasisX.Normalize();
        }

        /// <summary>
        /// TopFace accepts normals with Z of at least 0.5 and BottomFace Z of at most -0.5. No hint
        /// accepts Z between -0.5 and 0.5. The bands meet at exactly 0.5 and -0.5, where a face
        /// counts as both a side and a top or bottom.
        /// </summary>
        private static bool FacesAsHinted(XYZ normal, string hint)
        {
            if (hint == "TopFace") return normal.Z >= 0.5;
            if (hint == "BottomFace") return normal.Z <= -0.5;
            return Math.Abs(normal.Z) <= 0.5;
        }

        /// <summary>
        /// Builds the exception without throwing it, so callers can use it in a throw expression
        /// after ??. The message differs for a hinted ceiling or floor search versus the default
        /// vertical-face search.
        /// </summary>
        private static McpException NoHostFace(long hostId, string what, string hint, XYZ point) =>
            new ZallaNix.MCP.McpException(
                PreconditionFailed,
                hint != null
                    ? $"No {hint} of {what} lies over/under the placement point ({Fmt(point)}). Pass a location whose x/y falls inside the ceiling/floor's footprint."
                    : $"No vertical face of {what} was found at the placement point ({Fmt(point)}): the point must project onto a face of the wall, not past its end. Pass a location on (or just off) the face the device belongs on — get_face_references with nearPoint lists them — or pass hostFaceHint = BottomFace/TopFace for a ceiling or floor.",
                new JObject { ["kind"] = "NoHostFace", ["hostElementId"] = hostId });

        /// <summary>
        /// hostFaceId: the caller names the face by its stable reference. The point is projected
        /// onto that face and the insertion point snapped there; the reference direction is the
        /// face's own.
        /// </summary>
        private static HostFace ResolveHostFaceId(
            Document doc, string faceId, XYZ hostPoint, string hint,
            ref long? hostElementId, ref long? hostLinkInstanceId)
        {
            // Naming a face and also hinting a face side are refused outright, rather than letting
            // one override the other.
            if (hint != null)
                throw new McpException(InvalidParams,
                    "Pass hostFaceId or hostFaceHint, not both — the faceId already names the face.",
                    new JObject { ["kind"] = "ConflictingSelectors" });
            Reference r = null;
            // A parse failure and a null result both mean the string is not a reference in this
            // document.
            try { r = Reference.ParseFromStableRepresentation(doc, faceId); } catch { }
            if (r == null)
                throw new McpException(InvalidParams,
                    $"hostFaceId '{faceId}' is not a face reference in this document. Use a faceId from get_face_references.",
                    new JObject { ["kind"] = "HostFaceIdInvalid" });
            Face face = null;
            // The link's transform maps link-local geometry into THIS document's coordinates;
            // null for an in-document face.
            Transform upTransform = null;
            long faceElementId;
            long? faceLinkId = null;
            // A valid LinkedElementId marks a link reference: its ElementId is the link instance,
            // and LinkedElementId is the element inside the linked file.
            if (r.LinkedElementId != null && r.LinkedElementId != ElementId.InvalidElementId)
            {
                // A LinkedElementId means the element is NOT in this document; resolve it through
                // the file it points at.
                var linkInstance = doc.GetElement(r.ElementId) as RevitLinkInstance;
                Document linkedDoc = linkInstance?.GetLinkDocument();
                if (linkedDoc == null)
                {
                    throw new McpException(PreconditionFailed,
                        $"hostFaceId '{faceId}' is in a link that is not loaded; load/reload the link first.",
                        new JObject { ["kind"] = "LinkNotLoaded" });
                }
                // The face is fetched from the linked element through the link-local form of the
                // reference; any failure leaves face null, which is reported below.
                try { face = linkedDoc.GetElement(r.LinkedElementId)?.GetGeometryObjectFromReference(r.CreateReferenceInLink()) as Face; }
                catch { }
                // Only reached when linkedDoc is non-null, so linkInstance is non-null here as
                // well.
                upTransform = linkInstance.GetTotalTransform();
                faceElementId = r.LinkedElementId.GetIdValue();
                faceLinkId = linkInstance.Id.GetIdValue();
            }
            else
            {
                Element e = doc.GetElement(r.ElementId);
                // Faces of a type's geometry are refused, because hosting needs a placed element;
                // the message points to hostElementId with a location instead.
                if (e is ElementType)
                    throw new McpException(PreconditionFailed,
                        $"hostFaceId '{faceId}' belongs to a family TYPE's geometry, not a placed element (curtain panels report their faces this way). Host it with hostElementId = the panel (or its curtain wall) and a location on the face instead.",
                        new JObject { ["kind"] = "HostFaceIdTypeScoped" });
                // e may be null for an id that no longer exists; face then stays null and the
                // request is reported as not resolving to a face.
                try { face = e?.GetGeometryObjectFromReference(r) as Face; }
                catch { }
                faceElementId = r.ElementId.GetIdValue();
            }
            if (face == null)
                throw new McpException(InvalidParams,
                    $"hostFaceId '{faceId}' does not resolve to a face.",
                    new JObject { ["kind"] = "HostFaceIdInvalid" });
            // Any host/link the caller also named must agree with the face.
            if ((hostElementId.HasValue && hostElementId.Value != faceElementId)
                || (hostLinkInstanceId.HasValue && hostLinkInstanceId != faceLinkId))
                throw new McpException(InvalidParams,
                    $"hostFaceId belongs to element {faceElementId}" +
                    (faceLinkId.HasValue ? $" in link {faceLinkId.Value}" : "") +
                    ", which contradicts hostElementId/hostLinkInstanceId. Omit those, or pass the matching ones.",
                    new JObject { ["kind"] = "ConflictingSelectors", ["faceElementId"] = faceElementId });
            // The caller's selectors are replaced only after the agreement check. InsertOneCore's
            // host checks then compare against the face's own element and link, and an in-document
            // face sets the link id to null.
            hostElementId = faceElementId;
            hostLinkInstanceId = faceLinkId;
            // The projection is done in the face's own coordinates, which are link-local for a
            // linked face.
            XYZ surfacePoint = (upTransform == null)
                ? hostPoint
                : upTransform.Inverse.OfPoint(hostPoint);
            IntersectionResult onSurface = null;
            try { onSurface = face.Project(surfacePoint); } catch { }
            // Face.Project gives null when the point has no projection inside the face, which is
            // reported as NoHostFace.
            if (onSurface == null)
                throw new McpException(PreconditionFailed,
                    $"The placement point ({Fmt(hostPoint)}) does not project onto face hostFaceId — it lies outside the face's boundary.",
                    new JObject { ["kind"] = "NoHostFace" });
            XYZ normal, refDir;
            try
            {
                PlanarFace planar = face as PlanarFace;
                normal = planar != null ? planar.FaceNormal : face.ComputeNormal(onSurface.UVPoint);
                refDir = HostingRefDir(face, onSurface.UVPoint, normal);
            }
            catch (Exception ex)
            {
                throw new McpException(InvalidParams,
                    $"hostFaceId '{faceId}' names a face whose orientation could not be read at the placement point ({ex.Message}). Pick another face, or host with hostElementId and a location on the face.",
                    new JObject { ["kind"] = "HostFaceIdInvalid" });
            }
            // The returned Reference is r exactly as parsed; Point, Normal and RefDir are mapped
            // into this document's coordinates.
            return new HostFace
            {
                Reference = r,
                Point = upTransform == null ? onSurface.XYZPoint : upTransform.OfPoint(onSurface.XYZPoint),
                Normal = upTransform == null ? normal : upTransform.OfVector(normal).Normalize(),
                RefDir = upTransform == null ? refDir : upTransform.OfVector(refDir).Normalize()
            };
        }

        /// <summary>Placement report for the face a placement hosted to: <c>faceId</c> (its stable
        /// reference), <c>normal</c> (outward unit normal) and <c>facesInto</c>, the Room or Space
        /// just across the face along that normal.</summary>
        private static JObject DescribeHostFace(Document doc, HostFace hf)
        {
            var doc2 = new JObject();
            // faceId becomes JSON null when the reference cannot be turned back into a stable
            // string.
            try { doc2["faceId"] = hf.Reference.ConvertToStableRepresentation(doc); }
            catch { doc2["faceId"] = JValue.CreateNull(); }
            doc2["normal"] = McpGeom.Direction(hf.Normal);
            // An enclosure just across the face along its outward normal — inset a touch so a
            // point ON the face still resolves into the room beyond it.
            Enclosure enc = EnclosureAt(doc, hf.Point + hf.Normal * 0.5);
            doc2["facesInto"] = enc == null
                ? (JToken)JValue.CreateNull()
                : new JObject { ["kind"] = enc.Kind, ["id"] = enc.Id, ["name"] = enc.Name };
            return doc2;
        }

        // ------------------------------------------------------------------ work planes

        /// <summary>
        /// A reference plane through <paramref name="origin"/> whose outward face points toward
        /// <paramref name="normal"/>: the work plane an unhosted face-based family is placed on
        /// when asked to face a given way.
        /// </summary>
        internal static ReferencePlane WorkPlaneThrough(Document doc, XYZ origin, XYZ normal)
        {
            // inPlane is a horizontal direction in the plane, or X for a near-vertical normal, and
            // bubble is normal cross inPlane. Together they span the plane. Example: normal
            // (1,0,0) gives inPlane (0,1,0) and bubble (0,0,1).
            normal = normal.Normalize();
            XYZ inPlane = Math.Abs(normal.Z) > 0.999 ? XYZ.BasisX : XYZ.BasisZ.CrossProduct(normal).Normalize();
            XYZ bubble = normal.CrossProduct(inPlane).Normalize();

            // A reference plane is created in a VIEW; prefer the active view, then any plan, then
            // a 3D view.
            var candidates = new List<View>();
            // Candidates in order: the active view if it is not a template, up to three
            // non-template plan views, then one non-template 3D view.
            if (doc.ActiveView != null && !doc.ActiveView.IsTemplate)
                candidates.Add(doc.ActiveView);
            candidates.AddRange(new FilteredElementCollector(doc).OfClass(typeof(ViewPlan)).Cast<View>()
                .Where(v => !v.IsTemplate).Take(3));
            candidates.AddRange(new FilteredElementCollector(doc).OfClass(typeof(View3D)).Cast<View>()
                .Where(v => !v.IsTemplate).Take(1));

            Exception last = null;
            // Each view is tried in turn. The first that creates the plane wins, and the last
            // exception is kept for the error message.
            foreach (View v in candidates)
            {
                try
                {
                    // The plane contains the line from origin - inPlane to origin + inPlane and
                    // the direction bubble, so its normal is parallel to the requested one; Flip
                    // corrects its sign when it points the other way.
                    var rp = doc.Create.NewReferencePlane(origin - inPlane, origin + inPlane, bubble, v);
                    if (rp.Normal.DotProduct(normal) < 0) rp.Flip();
                    return rp;
                }
                catch (Exception ex) { last = ex; }
            }
            // Reached only when every candidate view failed, or there was none, in which case the
            // message says so.
            throw new McpException(RevitApiError,
                $"Could not create a work plane through ({Fmt(origin)}) facing ({FmtDir(normal)}): {last?.Message ?? "no view to create it in"}.",
                new JObject { ["kind"] = "RevitApiFailed" });
        }

        // ------------------------------------------------------------------ parameters

        /// <summary>What the instance shows for a parameter, as text; null when it cannot be read.</summary>
        private static string Shown(Parameter p)
        {
            // Strings come back as stored. Other types use the display-formatted value, or the
            // invariant raw value when there is none, and any throw gives null.
            if (p == null) return null;
            try
            {
                if (p.StorageType == StorageType.String) return p.AsString();
                return p.AsValueString() ?? Convert.ToString(RawValue(p), CultureInfo.InvariantCulture);
            }
            catch { return null; }
        }

        /// <summary>
        /// What the instance holds for a parameter: the unit-aware value for a length, the raw
        /// string for text, the integer, and the id for an element link.
        /// </summary>
        private static JToken Applied(Parameter p)
        {
            // Doubles use McpUnits.ParamValue, falling back to the raw internal number when that
            // gives null; an unhandled storage type or a throw gives null.
            if (p == null) return null;
            try
            {
                switch (p.StorageType)
                {
                    case StorageType.Double: return McpUnits.ParamValue(p) ?? (JToken)p.AsDouble();
                    case StorageType.String: return p.AsString();
                    case StorageType.Integer: return p.AsInteger();
                    case StorageType.ElementId: return p.AsElementId().GetIdValue();
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Used as Shown's fallback when no formatted value exists; doubles here stay in internal
        /// units.
        /// </summary>
        private static object RawValue(Parameter p)
        {
            if (p == null) return null;
            try
            {
                switch (p.StorageType)
                {
                    case StorageType.String: return p.AsString();
                    case StorageType.Integer: return p.AsInteger();
                    case StorageType.Double: return p.AsDouble();
                    case StorageType.ElementId: return p.AsElementId().GetIdValue();
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// The placement's closing check: the same parameters read back from the REGENERATED
        /// instance. Values that no longer hold are written once more; those that hold then are
        /// marked reapplied, and whatever still does not hold comes back as a warning naming the
        /// request and the value the instance shows.
        /// </summary>
        private static void VerifyParameters(
            Document doc, Element instance,
            List<(string name, string requested, JObject target, object dynamo)> set,
            List<string> warnings)
        {
            // held lists the entries whose requested value did not survive regeneration; each of
            // them is written once more below.
            List<(string name, string requested, JObject target, object dynamo)> held =
                set.Where(s => !Holds(doc, ArgParse.ResolveParameterOnElement(instance, s.name), s.requested)).ToList();
            foreach ((string name, string requested, JObject target, object dynamo) s in held)
            {
                // Rewrites use the same parsing as ApplyParameter but swallow every failure.
                // Read-only and ElementId parameters are not rewritten here.
                Parameter p = ArgParse.ResolveParameterOnElement(instance, s.name);
                try
                {
                    if (p != null && !p.IsReadOnly)
                    {
                        if (p.StorageType == StorageType.Double)
                            p.Set(SetParameterTool.ParseDouble(doc, p.Definition, s.requested, s.name));
                        else if (p.StorageType == StorageType.String)
                            p.Set(s.requested ?? "");
                        else if (p.StorageType == StorageType.Integer
                                 && ArgParse.TryParseInteger(s.requested, out int intValue))
                            p.Set(intValue);
                    }
                }
                catch { }
            }
            // One regenerate covers all rewrites, so the second check sees how the family responds
            // to them.
            if (held.Count > 0) doc.Regenerate();

            // Every entry gets its applied value refreshed from the regenerated instance. Only
            // entries that failed the first check are then marked reapplied, or held false with a
            // warning.
            foreach ((string name, string requested, JObject target, object dynamo) s in set)
            {
                Parameter p = ArgParse.ResolveParameterOnElement(instance, s.name);
                string actual = Shown(p);
                JToken appliedValue = Applied(p);
                if (appliedValue != null) s.target["applied"] = appliedValue;
                if (!held.Contains(s))
                    continue;
                if (Holds(doc, p, s.requested))
                {
                    s.target["reapplied"] = true;
                    s.target["note"] =
                        "Regeneration put the family's value back; it was written again after placement and now holds.";
                    continue;
                }
                // held false plus a warning naming the requested and shown values; the wording
                // depends on whether the parameter has become read-only.
                s.target["held"] = false;
                bool readOnly = false;
                try { readOnly = p != null && p.IsReadOnly; } catch { }
                warnings.Add(
                    $"Parameter '{s.name}' did not keep {s.requested}: after placement it reads {actual}. " +
                    (readOnly
                        ? "It became read-only — a formula or the type drives it."
                        : "The family drives it on regenerate (a formula, a type parameter or a lookup) — set the parameter that drives it, or choose a type with that value."));
            }
        }

        /// <summary>True when the instance still holds the requested value.</summary>
        private static bool Holds(Document doc, Parameter p, string value)
        {
            // Any doubt reads as holding: a missing parameter, a value that does not parse for its
            // type, or a read that throws. Doubles use a tolerance of 1e-6 times the wanted value,
            // never tighter than 1e-9. Example: wanting 10 allows a difference of up to 1e-5.
            if (p == null) return true;
            try
            {
                switch (p.StorageType)
                {
                    case StorageType.String:
                        // Null and empty are treated as equal; otherwise the comparison is exact
                        // and case-sensitive.
                        return string.Equals(p.AsString() ?? "", value ?? "", StringComparison.Ordinal);
                    case StorageType.Integer:
                        return !ArgParse.TryParseInteger(value, out int i) || p.AsInteger() == i;
                    case StorageType.ElementId:
                        return !long.TryParse(value,
                                   NumberStyles.Integer, CultureInfo.InvariantCulture, out long id)
                               || p.AsElementId().GetIdValue() == id;
                    case StorageType.Double:
                        double want;
                        try
                        {
                            want = SetParameterTool.ParseDouble(doc, p.Definition, value, p.Definition?.Name);
                        }
                        catch
                        {
                            return true;     // not numeric at all — nothing to hold the readback against
                        }
                        return Math.Abs(p.AsDouble() - want)
                               <= 1e-6 * Math.Max(1e-3, Math.Abs(want));
                }
            }
            catch { }
            return true;
        }

        /// <summary>
        /// Sets one named instance parameter from its string value and returns a report object. A
        /// missing, read-only or unsupported parameter gives null with a warning. A value that
        /// fails to parse, or a parameter the product manages, throws instead and aborts the whole
        /// placement.
        /// </summary>
        private static JObject ApplyParameter(
            Element instance, string name, string value, List<string> warnings)
        {
            // The lookup is by name on the instance; the type is consulted only to make the
            // warning name the right remedy.
            Parameter p = ArgParse.ResolveParameterOnElement(instance, name);
            if (p == null)
            {
                // Not an instance parameter — is it a TYPE one? Name the mechanism so the fix is a
                // type choice or a type edit, not a retry.
                Parameter typeParam = null;
                try
                {
                    if (instance is FamilyInstance fiHint && fiHint.Symbol != null)
                        typeParam = ArgParse.ResolveParameterOnElement(fiHint.Symbol, name);
                }
                catch { }
                // The type parameter is never written here, so a type-level value requested per
                // instance always comes back as a warning, never as a change.
                if (typeParam != null)
                    warnings.Add($"Parameter '{name}' is a TYPE parameter of " +
                        $"'{(instance as FamilyInstance)?.Symbol?.FamilyName}: {(instance as FamilyInstance)?.Symbol?.Name}' " +
                        $"(now {typeParam.AsValueString() ?? typeParam.AsString()}), not an instance " +
                        "one, so it was not set here: setting it changes every instance of that type. " +
                        "Pick (list_family_symbols) or make (edit_family op create_type) a type with that size and place " +
                        "that symbolId, or set_parameter on the type id if every instance should change.");
                else
                    warnings.Add($"Parameter '{name}' not found on instance {instance.Id.GetIdValue()}.");
                return null;
            }
            // Output parameters are computed by the product and cannot be set.
            if (ManagedParameters.IsManagedOutput(p))
                throw new McpException(ManagedParameterError,
                    $"parameters: '{name}' is an output/display parameter computed by {McpServerHost.Product} — it is derived from the model's inputs and can't be set directly, on a new instance or an existing one. Drop it from `parameters`. {SetParameterTool.InputHint()}",
                    new JObject { ["kind"] = "ManagedOutputParameter", ["parameter"] = name });
            // A stock parameter the product owns — rejected with what DOES drive it.
            if (ManagedParameters.TryGetNativeRule(p, out ManagedParameters.NativeParameterRule nativeRule))
                throw new McpException(ManagedParameterError,
                    $"parameters: '{name}' is a stock Revit parameter whose value {McpServerHost.Product} owns — " +
                    $"setting it on the new instance would not change the design. Drop it from `parameters`. " +
                    $"{ManagedParameters.GuidanceFor(nativeRule, instance.Document)}",
                    new JObject { ["kind"] = "ProductOwnedParameter", ["parameter"] = name });
            // A read-only parameter is a warning, not an error, so the remaining parameters in the
            // request are still applied.
            if (p.IsReadOnly) { warnings.Add($"Parameter '{name}' is read-only."); return null; }
            switch (p.StorageType)
            {
                case StorageType.String:
                    // A null value writes an empty string.
                    p.Set(value ?? "");
                    break;
                case StorageType.Integer:
                    // "true"/"false" are recognized on yes/no integer slots,
                    // the same as SetParameterTool recognizes them.
                    if (!ArgParse.TryParseInteger(value, out int iv))
                        throw new McpException(InvalidParams,
                            $"parameters: '{value}' is not an integer for parameter '{name}'. Yes/No parameters also accept true/false.",
                            new JObject { ["kind"] = "ParameterValueInvalid", ["parameter"] = name });
                    // Integer parsing goes through ArgParse.TryParseInteger, which the error
                    // message says also accepts true and false for Yes/No parameters.
                    p.Set(iv);
                    break;
                case StorageType.Double:
                    // A malformed number is a task error, not an exception.
                    double dv;
                        try
                        {
                            // Only an McpException from ParseDouble is rewrapped as InvalidParams
                            // naming the parameter; other exception types pass through unchanged.
                            dv = SetParameterTool.ParseDouble(instance.Document, p.Definition, value, name);
                        }
                        catch (McpException ex)
                        {
                            throw new McpException(InvalidParams, "parameters: " + ex.Message,
                                new JObject { ["kind"] = "ParameterValueInvalid", ["parameter"] = name });
                        }
                    p.Set(dv);
                    break;
                case StorageType.ElementId:
                    // Element links are strict: a non-numeric value is a caller
                    // mistake, not something to coerce.
                    if (!long.TryParse(value, NumberStyles.Integer,
                            CultureInfo.InvariantCulture, out long eid))
                        throw new McpException(InvalidParams,
                            $"parameters: '{value}' is not an ElementId for parameter '{name}'.",
                            new JObject { ["kind"] = "ParameterValueInvalid", ["parameter"] = name });
                    // The id is written as given, without checking that it names an existing
                    // element.
                    p.Set(eid.MakeElementId());
                    break;
                default:
                    warnings.Add($"Parameter '{name}' has unsupported storage type {p.StorageType}.");
                    return null;
            }

            // The report keeps the requested text verbatim with the storage type name. applied and
            // unit details are added next, and VerifyParameters may later add applied, reapplied,
            // note or held to this same object.
            JObject result = new JObject
            {
                ["name"] = name,
                ["requested"] = value,
                ["storageType"] = p.StorageType.ToString()
            };
            // What Revit actually holds, so a caller sees the resolved state without re-reading
            // the instance.
            JToken applied = Applied(p);
            if (applied != null) result["applied"] = applied;
            SetParameterTool.AddUnitApplied(result, instance.Document, p, value);
            return result;
        }

        // ------------------------------------------------------------------ ceiling search

        /// <summary>
        /// The ceiling whose horizontal face lies directly over (or just under) the point, the
        /// nearest one above it winning.
        /// </summary>
        private static Element TryFindHostCeilingAbove(Document doc, XYZ point)
        {
            // References are off here because faces are only measured, never hosted on.
            Options options = new Options
            {
                ComputeReferences = false,
                IncludeNonVisibleObjects = false,
                DetailLevel = ViewDetailLevel.Fine
            };
            Element best = null;
            double bestRise = double.PositiveInfinity;
            FilteredElementCollector ceilings = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_Ceilings)
                .WhereElementIsNotElementType();
            // Every ceiling instance in the document is checked, and each of its horizontal faces
            // is projected from the point.
            foreach (Element ceiling in ceilings)
            {
                GeometryElement geom = null;
                try { geom = ceiling.get_Geometry(options); } catch { }
                if (geom == null) continue;
                foreach (PlanarFace face in EnumerateHorizontalPlanarFaces(geom))
                {
                    IntersectionResult hit = null;
                    try { hit = face.Project(point); } catch { }
                    if (hit == null) continue;
                    XYZ onFace = hit.XYZPoint;
                    // The projected point must fall within 0.02 of the point in both X and Y, so
                    // only a face directly over or under it counts.
                    if (Math.Abs(onFace.X - point.X) > 0.02 || Math.Abs(onFace.Y - point.Y) > 0.02)
                        continue;
                    // rise is the face's height above the point, and faces up to 0.1 below still
                    // count. Example: a point at Z 8 with an underside at 9 and a top at 9.5 gives
                    // rises 1 and 1.5, so 1 is kept. A face at 7.95 gives -0.05 and would beat
                    // both.
                    double rise = onFace.Z - point.Z;
                    if (rise < -0.1)
                        continue;
                    if (rise < bestRise)
                    {
                        bestRise = rise;
                        best = ceiling;
                    }
                }
            }
            return best;
        }

        /// <summary>
        /// Yields planar faces whose normal has a Z above 0.9 in size, both tops and undersides,
        /// from solids and from nested instance geometry alike.
        /// </summary>
        private static IEnumerable<PlanarFace> EnumerateHorizontalPlanarFaces(GeometryElement geom)
        {
            foreach (GeometryObject obj in geom)
            {
                Solid solid = obj as Solid;
                if (solid != null && solid.Faces.Size > 0)
                {
                    foreach (Face f in solid.Faces)
                    {
                        PlanarFace pf = f as PlanarFace;
                        if (pf != null && Math.Abs(pf.FaceNormal.Z) > 0.9)
                            yield return pf;
                    }
                }
                else if (obj is GeometryInstance gi)
                {
                    foreach (PlanarFace pf in EnumerateHorizontalPlanarFaces(gi.GetInstanceGeometry()))
                        yield return pf;
                }
            }
        }

        /// <summary>
        /// A room at the point wins over a space. A lookup that throws counts as not found, and the
        /// next kind is tried.
        /// </summary>
        private static Enclosure EnclosureAt(Document doc, XYZ p)
        {
            try
            {
                Room room = doc.GetRoomAtPoint(p);
                if (room != null)
                    return new Enclosure { Id = room.Id.GetIdValue(), Name = FieldEngine.SafeStr(() => room.Name), Kind = "room" };
            }
            catch { }
            try
            {
                Space space = doc.GetSpaceAtPoint(p);
                if (space != null)
                    return new Enclosure { Id = space.Id.GetIdValue(), Name = FieldEngine.SafeStr(() => space.Name), Kind = "space" };
            }
            catch { }
            return null;
        }

        // ------------------------------------------------------------------ formatting

        private static string Fmt(XYZ p) =>
            McpGeom.Len(p.X).ToString(CultureInfo.InvariantCulture) + ", "
            + McpGeom.Len(p.Y).ToString(CultureInfo.InvariantCulture) + ", "
            + McpGeom.Len(p.Z).ToString(CultureInfo.InvariantCulture) + " " + McpUnits.LengthSymbol;

        /// <summary>
        /// Fmt and FmtDir use the invariant culture so messages always use a dot decimal. Fmt
        /// converts through McpGeom.Len and appends the length symbol, while directions stay
        /// unitless through McpGeom.Vec.
        /// </summary>
        private static string FmtDir(XYZ v) =>
            McpGeom.Vec(v.X).ToString(CultureInfo.InvariantCulture) + ", "
            + McpGeom.Vec(v.Y).ToString(CultureInfo.InvariantCulture) + ", "
            + McpGeom.Vec(v.Z).ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Used inside error messages; an absent id gives the text no such element instead of
        /// throwing.
        /// </summary>
        private static string DescribeElement(Document doc, long id)
        {
            Element e = doc.GetElement(id.MakeElementId());
            if (e == null) return "no such element";
            return $"{e.GetType().Name} '{e.Name}'";
        }

        /// <summary>
        /// Falls back to the .NET type name when the category name is empty or missing.
        /// </summary>
        private static string DescribeHost(Element e)
        {
            if (e == null) return "no such element";
            string category = FieldEngine.SafeStr(() => e.Category?.Name);
            string name = FieldEngine.SafeStr(() => e.Name);
            return $"category '{(string.IsNullOrEmpty(category) ? e.GetType().Name : category)}', name '{name}'";
        }

        /// <summary>
        /// True when candidateId is a panel or a mullion of the given wall's curtain grid. A
        /// non-wall, a wall without a grid, or any failure gives false.
        /// </summary>
        private static bool IsCurtainPanelOf(Document doc, long wallId, ElementId candidateId)
        {
            try
            {
                Wall wall = doc.GetElement(wallId.MakeElementId()) as Wall;
                if (wall == null) return false;
                CurtainGrid grid = wall.CurtainGrid;
                if (grid == null) return false;
                foreach (ElementId panelId in grid.GetPanelIds())
                    if (panelId == candidateId) return true;
                foreach (ElementId mullionId in grid.GetMullionIds())
                    if (mullionId == candidateId) return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// The face chosen for hosting. Point, Normal and RefDir are in this document's
        /// coordinates, and Reference is the one passed to NewFamilyInstance, a link reference for
        /// a linked face.
        /// </summary>
        private sealed class HostFace
        {
            public Reference Reference;
            public XYZ Point;
            public XYZ Normal;
            public XYZ RefDir;
        }

        /// <summary>
        /// The room or space reported as facesInto; Kind is room or space.
        /// </summary>
        private sealed class Enclosure
        {
            public long Id;
            public string Name;
            public string Kind;
        }
    }
}
