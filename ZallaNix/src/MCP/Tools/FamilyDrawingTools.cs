/*
 * Two tools turn a JSON list of items into family annotations inside one Revit write transaction:
 * linear dimensions (optionally made equal, locked or labelled with a Length parameter) and
 * alignment locks between two references. Each tool reads its items array first, then runs on the
 * Revit thread, resolves the document and view, and builds each item through
 * FamilyDrawingShared.Item so a failure is tied to its item index. The dimension tool works in
 * stages: create every dimension, snapshot per-type values of the labelled parameters, apply the
 * labels, regenerate, diff the values, then read each placed dimension back. The alignment tool
 * first tries a direct lock; if that fails, it may move the target across the reference's normal,
 * retry, and report the move.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ZallaNix.Utilities.Extensions;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;

namespace ZallaNix.MCP.Tools
{
// ===========================================================================
//  Family drawing — dimensions.
//
//  Each item dimensions two or more references along a direction
//  (horizontal, vertical or derived from the first reference plane / whole
//  line). A multi-segment dimension can be made equal (EQ); any dimension can
//  be locked. A single-segment dimension can be labelled with a Length family
//  parameter: Revit then sets that parameter to the measured distance, and the
//  per-type values that changed are reported in labelParameterChanges.
//
//  All items share one write transaction — a throw rolls everything back.
// ===========================================================================
internal static class CreateDimensionTool
{
	public static Task<JToken> ExecuteAsync(JObject args)
	{
		JArray items = FamilyDrawingShared.RequireItems(args, "dimensions");
		return RevitDispatcher.RunAsync<JToken>((UIApplication uiapp) => {
			UIDocument uidocument = FamilyDrawingShared.Resolve(uiapp, args);
			Document doc = uidocument.Document;
			View view = AnnotationShared.ResolveView(uidocument, args.Value<long?>("viewId"));
			JObject result = FamilyDrawingShared.Result(doc, view);
			string label = "Create dimensions";
			return McpWriteScope.Write(uiapp, doc, label, delegate {
				JArray rows = new JArray();
				// Labels are only collected here and applied after every dimension exists, so the
				// parameter values can be snapshotted before any label makes Revit overwrite them.
				List<(int Index, Dimension Dim, string Label)> labels = new List<(int, Dimension, string)>();
				for (int i = 0; i < items.Count; i++) {
					// Copied so each delegate keeps its own index rather than sharing the loop
					// variable.
					int capturedIndex = i;
					rows.Add(FamilyDrawingShared.Item("dimensions", capturedIndex, delegate {
						JObject spec = items[capturedIndex] as JObject ?? throw new McpException(McpErrorCodes.InvalidParams, "must be an object.");
						JArray refTokens = spec["references"] as JArray;
						if (refTokens == null || refTokens.Count < 2) {
							throw new McpException(McpErrorCodes.InvalidParams, "references needs at least 2 reference tokens.");
						}
						ReferenceArray referenceArray = new ReferenceArray();
						List<Reference> refs = new List<Reference>();
						for (int j = 0; j < refTokens.Count; j++) {
							// References are appended in token order; the order of the tokens sets
							// the order of the segments in a multi-segment dimension.
							Reference item = FamilyRefs.Resolve(doc, refTokens[j]?.ToString(), $"references[{j}]");
							referenceArray.Append(item);
							refs.Add(item);
						}
						XYZ direction = Direction(doc, spec.Value<string>("direction"), refs);
						// With no "at", the dimension line starts at the model origin. Its length
						// is the unit length of the direction vector, so it only fixes position
						// and orientation.
						XYZ at = ((spec["at"] == null) ? XYZ.Zero : FamilyDrawingShared.Pt(spec["at"], "at"));
						Line curve = Line.CreateBound(at, at + direction);
						DimensionType dimensionType = ResolveDimensionType(doc, spec.Value<string>("dimensionType"));
						Dimension dimension;
						try {
							// A null dimension type lets Revit choose its default type.
							dimension = ((dimensionType != null) ? FamilyDrawingShared.Factory(doc).NewDimension(view, curve, referenceArray, dimensionType) : FamilyDrawingShared.Factory(doc).NewDimension(view, curve, referenceArray));
						}
						catch (Exception ex) {
							throw new McpException(McpErrorCodes.StateConflict, string.Format("Revit could not dimension these references along ({0}, {1}): {2} ", McpGeom.Vec(direction.X), McpGeom.Vec(direction.Y), ex.Message) + "The references must be parallel to each other and perpendicular to the dimension direction.", new JObject {
								["kind"] = "CannotDimension"
							});
						}
						if (dimension == null) {
							throw new McpException(McpErrorCodes.StateConflict, "Revit created no dimension (the references are probably not parallel, or coincide).", new JObject {
								["kind"] = "CannotDimension"
							});
						}
						// EQ is checked against the created dimension's segment count, not the
						// token count, so references that Revit merges can still fail this rule.
						if (spec.Value<bool?>("equal").GetValueOrDefault()) {
							if (dimension.NumberOfSegments < 2) {
								throw new McpException(McpErrorCodes.InvalidParams, "equal (EQ) needs at least 3 references (2 segments).", new JObject {
									["kind"] = "EqualNeedsSegments"
								});
							}
							dimension.AreSegmentsEqual = true;
						}
						if (spec.Value<bool?>("locked").GetValueOrDefault()) {
							dimension.IsLocked = true;
						}
						string labelName = spec.Value<string>("label");
						if (!string.IsNullOrWhiteSpace(labelName)) {
							labels.Add((capturedIndex, dimension, labelName));
						}
						return new JObject {
							["id"] = dimension.Id.GetIdValue()
						};
					}, "Nothing was created (rolled back)."));
				}
				JArray labelChanges = new JArray();
				// Keyed by parameter name with ordinal comparison, so two items labelled with the
				// same parameter are snapshotted only once.
				Dictionary<string, Dictionary<string, double?>> before = new Dictionary<string, Dictionary<string, double?>>(StringComparer.Ordinal);
				if (doc.IsFamilyDocument) {
					for (int num = 0; num < labels.Count; num++) {
						(int, Dimension, string) tuple = labels[num];
						string paramName = tuple.Item3;
						FamilyParameter parameter = FamilyManagerCommon.FindParameter(doc, paramName);
						// The name comes from the parameter's definition, not from the request, so
						// it is the name Revit actually uses.
						if (parameter != null && !before.ContainsKey(parameter.Definition.Name)) {
							before[parameter.Definition.Name] = TypeValues(doc, parameter);
						}
					}
				}
				foreach (var item in labels) {
					int itemIndex = item.Index;
					Dimension dim = item.Dim;
					string lab = item.Label;
					// The return value is discarded because the row for this index was already
					// added. Item is used only so any throw is attributed to the dimension's
					// index.
					FamilyDrawingShared.Item("dimensions", itemIndex, delegate {
						if (!doc.IsFamilyDocument) {
							throw new McpException(McpErrorCodes.InvalidParams, "label applies only in a family document.", new JObject {
								["kind"] = "ArgumentNotApplicable"
							});
						}
						FamilyParameter familyParameter = FamilyManagerCommon.RequireParameter(doc, lab);
						if (!FamilyGraphicsShared.IsSpec(familyParameter, SpecTypeId.Length)) {
							throw new McpException(McpErrorCodes.InvalidParams, "label '" + lab + "' is not a Length parameter.", new JObject {
								["kind"] = "WrongParameterType"
							});
						}
						// A multi-segment dimension is refused here even though it was created
						// successfully. Because all items share the transaction, that throw rolls
						// everything back.
						if (dim.NumberOfSegments > 1) {
							throw new McpException(McpErrorCodes.InvalidParams, "a label goes on a single-segment dimension (a multi-segment one takes equal:true instead).", new JObject {
								["kind"] = "LabelNeedsOneSegment"
							});
						}
						// Revit sets the parameter to the measured distance, so labelling changes
						// values rather than geometry.
						dim.FamilyLabel = familyParameter;
						return 0;
					}, "Nothing was created (rolled back).");
				}
				// Regeneration makes the label-driven parameter values and the dimension values
				// current before they are read back.
				doc.Regenerate();
				foreach (KeyValuePair<string, Dictionary<string, double?>> entry in before) {
					FamilyParameter labelled = FamilyManagerCommon.FindParameter(doc, entry.Key);
					Dictionary<string, double?> after = TypeValues(doc, labelled);
					foreach (KeyValuePair<string, double?> typeValue in after) {
						// A family type that has no entry in the snapshot leaves value null, so it
						// is reported with from = null.
						entry.Value.TryGetValue(typeValue.Key, out var value);
						// Values within 1e-9 are treated as unchanged. For example, a type whose
						// value moves from 2.0 to 3.5 yields one change row, while a type still at
						// 2.0 yields nothing.
						if (value.HasValue && typeValue.Value.HasValue && Math.Abs(value.Value - typeValue.Value.Value) < 1E-09) {
							continue;
						}
						JObject change = new JObject();
						change["parameter"] = entry.Key;
						change["familyType"] = typeValue.Key;
						change["from"] = (value.HasValue ? (JToken)McpGeom.Len(value.Value) : JValue.CreateNull());
						change["to"] = ((typeValue.Value != null) ? (JToken)McpGeom.Len(typeValue.Value.Value) : JValue.CreateNull());
						labelChanges.Add(change);
					}
				}
				for (int l = 0; l < rows.Count; l++) {
					JObject row = (JObject)rows[l];
					// Each row holds only the id at this point; the element is fetched again so
					// the values reflect the post-regeneration state.
					Dimension placed = (Dimension)doc.GetElement(row.Value<long>("id").MakeElementId());
					if (placed.NumberOfSegments > 1) {
						// A segment with no value is written as 0.0, so the array always has one
						// entry per segment.
						row["segmentValues"] = new JArray(placed.Segments.Cast<DimensionSegment>().Select((DimensionSegment s) => (JToken)(s.Value.HasValue ? McpGeom.Len(s.Value.Value) : 0.0)).ToArray());
						// Each read-back property is guarded separately, so a property that throws
						// just leaves its key out of the row instead of failing the whole write.
						try {
							if (placed.AreSegmentsEqual) {
								row["equal"] = true;
							}
						}
						catch {
						}
					}
					else {
						if (placed.Value.HasValue) {
							row["value"] = McpGeom.Len(placed.Value.Value);
						}
						try {
							if (placed.FamilyLabel != null) {
								row["label"] = placed.FamilyLabel.Definition.Name;
							}
						}
						catch {
						}
					}
					try {
						if (placed.IsLocked) {
							row["locked"] = true;
						}
					}
					catch {
					}
				}
				result["dimensions"] = rows;
				// The note and the change list appear only when labelling actually changed some
				// type's value.
				if (labelChanges.Count > 0) {
					result["labelParameterChanges"] = labelChanges;
					result["note"] = "Labelling does not move anything: Revit set the parameter to the distance the dimension MEASURED, on the types listed in labelParameterChanges. From now on the parameter drives the geometry — set it with edit_family op set_parameter (types that kept a different value flex to it when made current).";
				}
				return result;
			});
		});
	}

	/// <summary>
	/// Maps each family type name to its double value of fp, or to null when the type has no value
	/// or the read throws. A null type name becomes "", and when two types share a name, the first
	/// one wins. A null parameter gives an empty map.
	/// </summary>
	private static Dictionary<string, double?> TypeValues(Document doc, FamilyParameter fp)
	{
		Dictionary<string, double?> dictionary = new Dictionary<string, double?>(StringComparer.Ordinal);
		if (fp == null) {
			return dictionary;
		}
		foreach (FamilyType type in doc.FamilyManager.Types) {
			string text = type?.Name ?? "";
			if (!dictionary.ContainsKey(text)) {
				try {
					dictionary[text] = (type.HasValue(fp) ? type.AsDouble(fp) : null);
				}
				catch {
					dictionary[text] = null;
				}
			}
		}
		return dictionary;
	}

	/// <summary>
	/// "horizontal" measures along x and "vertical" along y. "auto", which is also the default when
	/// arg is null, takes the direction from the first reference, in list order, that is a
	/// reference plane or a whole straight line.
	/// </summary>
	private static XYZ Direction(Document doc, string arg, List<Reference> refs)
	{
		string text = (arg ?? "auto").Trim().ToLowerInvariant();
		switch (text) {
			case "horizontal":
				return XYZ.BasisX;
			case "vertical":
				return XYZ.BasisY;
		}
		if (text != "auto") {
			throw new McpException(McpErrorCodes.InvalidParams, "direction '" + arg + "' must be 'horizontal' (measures along x), 'vertical' (along y) or 'auto'.");
		}
		foreach (Reference reference in refs) {
			Element element = doc.GetElement(reference.ElementId);
			ReferencePlane referencePlane = element as ReferencePlane;
			if (referencePlane != null) {
				XYZ normal = referencePlane.Normal;
				// A reference plane's normal is flattened into the XY plane and renormalized, so
				// the dimension measures across the plane.
				return new XYZ(normal.X, normal.Y, 0.0).Normalize();
			}
			Line line;
			CurveElement curveElement;
			// A line's own direction is rotated 90° in XY. For example, a line running along x,
			// (1,0,0), yields (0,1,0), so the dimension measures along y across the line.
			if ((curveElement = element as CurveElement) != null && (line = curveElement.GeometryCurve as Line) != null && FamilyDrawingShared.IsWholeLine(doc, curveElement, reference)) {
				XYZ direction = line.Direction;
				return new XYZ(0.0 - direction.Y, direction.X, 0.0).Normalize();
			}
		}
		// Only reached in auto mode when no reference qualifies, for example when every reference
		// is a face or an end point.
		throw new McpException(McpErrorCodes.InvalidParams, "Cannot tell which way to measure (no reference plane or whole line among the references); pass direction 'horizontal' or 'vertical'.", new JObject {
			["kind"] = "DirectionRequired"
		});
	}

	/// <summary>
	/// Returns null for a blank argument, which means use the default type. Otherwise the argument
	/// is matched against linear-style dimension types only, first as a numeric element id and then
	/// as a case-insensitive trimmed name.
	/// </summary>
	private static DimensionType ResolveDimensionType(Document doc, string arg)
	{
		if (string.IsNullOrWhiteSpace(arg)) {
			return null;
		}
		// Types whose StyleType throws are excluded rather than failing the lookup.
		List<DimensionType> list = new FilteredElementCollector(doc).OfClass(typeof(DimensionType)).Cast<DimensionType>().Where(delegate (DimensionType t) {
			try {
				return t.StyleType == DimensionStyleType.Linear;
			}
			catch {
				return false;
			}
		}).ToList();
		// A number that matches no id falls through to the name match, so a type whose name is a
		// number can still be found.
		if (long.TryParse(arg, out var result)) {
			DimensionType dimensionType = list.FirstOrDefault((DimensionType t) => t.Id.GetIdValue() == result);
			if (dimensionType != null) {
				return dimensionType;
			}
		}
		DimensionType dimensionType2 = list.FirstOrDefault((DimensionType t) => string.Equals(t.Name, arg.Trim(), StringComparison.OrdinalIgnoreCase));
		if (dimensionType2 == null) {
			// The error lists the distinct, sorted names of the linear types so the caller can
			// pick a valid one.
			throw new McpException(McpErrorCodes.InvalidParams, "dimensionType '" + arg + "' is not a linear dimension type here. Available: " + string.Join(", ", from s in (from t in list
					select t.Name).Distinct()
				orderby s
				select s) + ".", new JObject {
				["kind"] = "DimensionTypeNotFound"
			});
		}
		return dimensionType2;
	}
}

// ===========================================================================
//  Family alignment — an alignment lock between two references.
//
//  Each item locks `target` to `reference`. If Revit refuses and moveTarget
//  is true (the default), the target element is first moved across the
//  reference's normal until the measured gap is zero, then the lock is
//  retried. A target already held across that direction by another lock,
//  locked or labelled dimension is refused (kind "TargetHeld").
// ===========================================================================
internal static class CreateAlignmentTool
{
	public static Task<JToken> ExecuteAsync(JObject args)
	{
		JArray items = FamilyDrawingShared.RequireItems(args, "alignments");
		return RevitDispatcher.RunAsync<JToken>((UIApplication uiapp) => {
			UIDocument uidocument = FamilyDrawingShared.Resolve(uiapp, args);
			Document doc = uidocument.Document;
			View view = AnnotationShared.ResolveView(uidocument, args.Value<long?>("viewId"));
			JObject result = FamilyDrawingShared.Result(doc, view);
			string label = "Create alignments";
			return McpWriteScope.Write(uiapp, doc, label, delegate {
				JArray rows = new JArray();
				for (int i = 0; i < items.Count; i++) {
					int capturedIndex = i;
					rows.Add(FamilyDrawingShared.Item("alignments", capturedIndex, delegate {
						JObject spec = items[capturedIndex] as JObject ?? throw new McpException(McpErrorCodes.InvalidParams, "must be an object.");
						string referenceToken = spec.Value<string>("reference");
						string targetToken = spec.Value<string>("target");
						// Both tokens are resolved before anything is created, so a bad token
						// fails the item before any element changes.
						Reference first = FamilyRefs.Resolve(doc, referenceToken, "reference");
						Reference second = FamilyRefs.Resolve(doc, targetToken, "target");
						// Moving the target is the default and has to be turned off explicitly.
						bool moveTarget = spec.Value<bool?>("moveTarget") ?? true;
						JObject outcome = new JObject {
							["reference"] = referenceToken,
							["target"] = targetToken
						};
						Dimension dimension = TryAlign(doc, view, first, second, out var error);
						if (dimension == null && moveTarget) {
							// The move direction comes from the reference, not the target, which
							// is why the error below suggests swapping them.
							XYZ normal = Normal(doc, first);
							if (normal == null) {
								throw new McpException(McpErrorCodes.InvalidParams, "To move the target into line, `reference` must be a reference plane or a whole line (its direction is what the target moves across). Swap reference and target, or pass moveTarget false with references that already coincide.", new JObject {
									["kind"] = "ReferenceNotPlanar"
								});
							}
							XYZ pt = MoveOnto(doc, view, first, second, normal);
							outcome["moved"] = FamilyGraphicsShared.P(pt);
							// The retry overwrites error, so a final failure reports the second
							// attempt's message.
							dimension = TryAlign(doc, view, first, second, out error);
						}
						if (dimension == null) {
							throw new McpException(McpErrorCodes.StateConflict, "Revit would not lock these references: " + error + " They must be parallel and lie on the same line" + (moveTarget ? "." : " — pass moveTarget true (the default) to move the target there first."), new JObject {
								["kind"] = "CannotAlign"
							});
						}
						outcome["id"] = dimension.Id.GetIdValue();
						return outcome;
					}, "Nothing was created (rolled back)."));
				}
				result["alignments"] = rows;
				return result;
			});
		});
	}

	/// <summary>
	/// Never throws. A failure is returned as null with the reason in error, so the caller can
	/// retry after moving the target.
	/// </summary>
	private static Dimension TryAlign(Document doc, View view, Reference a, Reference b, out string error)
	{
		error = null;
		try {
			Dimension result = FamilyDrawingShared.Factory(doc).NewAlignment(view, a, b);
			if (result != null) {
				return result;
			}
			error = "NewAlignment returned nothing.";
		}
		catch (Exception ex) {
			error = ex.Message;
		}
		return null;
	}

	/// <returns>Null when the reference has no direction to drag along.</returns>
	private static XYZ Normal(Document doc, Reference r)
	{
		Element element = doc.GetElement(r.ElementId);
		ReferencePlane referencePlane = element as ReferencePlane;
		if (referencePlane != null) {
			return referencePlane.Normal.Normalize();
		}
		Line line;
		CurveElement curveElement;
		if ((curveElement = element as CurveElement) != null && (line = curveElement.GeometryCurve as Line) != null && FamilyDrawingShared.IsWholeLine(doc, curveElement, r)) {
			return new XYZ(0.0 - line.Direction.Y, line.Direction.X, 0.0).Normalize();
		}
		return null;
	}

	/// <summary>
	/// The target is moved along the normal by the measured gap; if the
	/// re-measured gap is not zero, it is moved the same distance the other way
	/// instead.
	/// </summary>
	/// <returns>
	/// The move applied (zero when the references were already in line).
	/// </returns>
	private static XYZ MoveOnto(Document doc, View view, Reference reference, Reference target, XYZ n)
	{
		// The target's whole element is moved, not just the referenced face or edge.
		ElementId elementId = target.ElementId;
		if (elementId == reference.ElementId) {
			throw new McpException(McpErrorCodes.InvalidParams, "reference and target are on the same element.", new JObject {
				["kind"] = "SameElement"
			});
		}
		// The measured gap is an unsigned distance, so it does not say which way the target lies.
		// That is why up to two moves are tried below.
		double gap = Measure(doc, view, reference, target, n);
		// When no temporary dimension can be made, Measure returns 0 as well, so that case also
		// returns a zero move and the lock retry decides the outcome.
		if (gap < 1E-09) {
			return XYZ.Zero;
		}
		// Holders are checked before moving, so a target already held across this direction is
		// refused before it is touched.
		List<long> holders = HeldBy(doc, elementId, reference.ElementId, n);
		if (holders.Count > 0) {
			throw new McpException(McpErrorCodes.StateConflict, $"Element {elementId.GetIdValue()} is already held across this direction by {string.Join(", ", holders)} (an alignment lock, locked or labelled dimension). Delete that lock first (delete_elements), or lock to the plane it is held by.", new JObject {
				["kind"] = "TargetHeld",
				["heldByIds"] = new JArray(holders.Cast<object>().ToArray())
			});
		}
		XYZ move = n.Multiply(gap);
		ElementTransformUtils.MoveElement(doc, elementId, move);
		doc.Regenerate();
		if (Measure(doc, view, reference, target, n) < 1E-06) {
			return move;
		}
		// Moving by -2·move from the first position leaves a net shift of -gap. For example, with
		// gap 3 along n, the target goes +3, then -6, so it ends up at -3 from where it started.
		ElementTransformUtils.MoveElement(doc, elementId, move.Negate().Multiply(2.0));
		doc.Regenerate();
		if (Measure(doc, view, reference, target, n) < 1E-06) {
			return move.Negate();
		}
		// Neither direction closed the gap. The target is left at the second trial position and
		// the throw rolls back the shared transaction.
		throw new McpException(McpErrorCodes.StateConflict, $"Element {elementId.GetIdValue()} did not move into line (another lock or a labelled dimension holds it in place).", new JObject {
			["kind"] = "TargetHeld"
		});
	}

	/// <returns>
	/// Ids of alignment locks and locked or labelled dimensions that reference
	/// `targetId` together with another reference parallel to `n`, not
	/// counting `referenceId`.
	/// </returns>
	private static List<long> HeldBy(Document doc, ElementId targetId, ElementId referenceId, XYZ n)
	{
		List<long> holders = new List<long>();
		foreach (Dimension item in new FilteredElementCollector(doc).OfClass(typeof(Dimension)).Cast<Dimension>()) {
			// An element with no category gets 0 and so never counts as a holder.
			long categoryId = item.Category?.Id.GetIdValue() ?? 0;
			// Dimensions in the first matched category count as holding outright. Those in the
			// second count only if they are locked, or if they have a single segment with a family
			// label.
			bool holds = categoryId == -2000262;
			if (!holds && categoryId == -2000260) {
				try {
					holds = item.IsLocked;
				}
				catch {
				}
				if (!holds) {
					try {
						holds = item.NumberOfSegments <= 1 && item.FamilyLabel != null;
					}
					catch {
					}
				}
			}
			if (!holds) {
				continue;
			}
			List<Reference> refs = new List<Reference>();
			// A dimension whose references cannot be read is skipped rather than failing the
			// check.
			try {
				foreach (Reference reference in item.References) {
					refs.Add(reference);
				}
			}
			catch {
				continue;
			}
			if (!refs.Any((Reference r) => r.ElementId == targetId)) {
				continue;
			}
			foreach (Reference other in refs) {
				// Only references other than the target and the lock's own reference can be
				// holders, so an existing lock to the same reference does not block the move.
				if (other.ElementId == targetId || other.ElementId == referenceId) {
					continue;
				}
				Element element = doc.GetElement(other.ElementId);
				XYZ normal = null;
				if (element is ReferencePlane referencePlane) {
					normal = referencePlane.Normal;
				}
				else if (element is CurveElement curveElement && curveElement.GeometryCurve is Line line) {
					XYZ direction = line.Direction;
					normal = new XYZ(0.0 - direction.Y, direction.X, 0.0);
				}
				// The absolute dot product accepts parallel or opposite normals within about 2.6°,
				// the angle whose cosine is 0.999.
				if (normal != null && Math.Abs(normal.Normalize().DotProduct(n)) > 0.999) {
					holders.Add(item.Id.GetIdValue());
					// One matching reference is enough; each dimension's id is added at most once.
					break;
				}
			}
		}
		return holders;
	}

	/// <summary>
	/// Creates a temporary two-reference dimension along n at the origin, reads its value and
	/// deletes it inside the same transaction. It returns 0 when Revit throws or creates nothing,
	/// and when the dimension has no value.
	/// </summary>
	private static double Measure(Document doc, View view, Reference a, Reference b, XYZ n)
	{
		ReferenceArray referenceArray = new ReferenceArray();
		referenceArray.Append(a);
		referenceArray.Append(b);
		Dimension dimension;
		try {
			dimension = FamilyDrawingShared.Factory(doc).NewDimension(view, Line.CreateBound(XYZ.Zero, n), referenceArray);
		}
		catch {
			return 0.0;
		}
		if (dimension == null) {
			return 0.0;
		}
		double result = dimension.Value.GetValueOrDefault();
		doc.Delete(dimension.Id);
		return result;
	}
}
}
