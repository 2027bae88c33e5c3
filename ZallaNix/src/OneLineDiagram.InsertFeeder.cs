/*
 * Draws one feeder on a one-line diagram view as a chain of line-based family instances from an
 * upstream device to a downstream device, and returns the created segments, the line symbol used
 * and a breaker label. InsertFeeder first works out the spacing, the segment symbol, both
 * connection points and their side codes. If other circuits from the same upstream equipment
 * already feed the downstream device, those circuits are deleted and redrawn together with this
 * one through InsertParallelFeeder at spread angles, and the method returns early. Otherwise the
 * end point is offset away from any feeder already ending there, an OCP graphic is chosen for the
 * first segment, and a polyline is routed with FindClearPath in a branch chosen by the pair of
 * side codes. The segments are created in one transaction that also calls DeleteFeeder for the
 * circuit's earlier drawing; the feeder ID graphic is then added, or queued in feederIdInfoList.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Autodesk.Revit;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NPOI.HPSF;
using NPOI.HSSF.UserModel;
using NPOI.POIFS.FileSystem;
namespace ZallaNix
{
	public static partial class OneLineDiagram
	{
		/// <summary>
		/// pStart may be null, in which case the computed upstream point is used. A pListOverride
		/// with at least two points replaces all routing. A non-null feederIdInfoList defers the ID
		/// graphic to the caller. favorToAbove, favorToRight and bRiser only reach
		/// GetDefaultFeederStart.
		/// </summary>
		public static InsertFeederReturn InsertFeeder(FamilyInstance panelUpstream, FamilyInstance panelDownstream, bool panelDownstreamFixed, ElectricalSystem feederCircuit, XYZ pStart, FamilySymbol fsLine, bool bRiser, bool favorToAbove, bool favorToRight, Autodesk.Revit.DB.View viewOneLine, List<BoundingBoxXYZ> obstructionBoxes, List<InsertFeederIdSegmentInfo> feederIdInfoList = null, List<Tuple<List<FamilyInstance>, FamilyInstance, ElementId>> siblingFeederSegments = null, bool bForceSideConnection = false, List<XYZ> pListOverride = null)
		{
			// This result is returned unchanged on every early exit, so callers get the symbol but
			// no segments assigned when validation or routing fails.
			var result = new OneLineDiagram.InsertFeederReturn
			{
				fsLine = fsLine
			};
			
			// Deleted or missing elements end the call before any document lookup or transaction
			// is made.
			if (panelUpstream == null || !panelUpstream.IsValidObject || 
			    panelDownstream == null || !panelDownstream.IsValidObject ||
			    feederCircuit == null || !feederCircuit.IsValidObject)
			{
				return result;
			}
			
			// Boxes are computed from the view only when the caller passes none, so a caller
			// routing many feeders can build the list once and share it.
			if (obstructionBoxes == null)
			{
				obstructionBoxes = FindEquipmentDetailItems(viewOneLine);
			}
			
			var doc = panelDownstream.Document;
			var documentInfo = ElementInfo.GetDocumentInfo(doc);
			// The spacing comes from the document setting OLD_feeder_offset, scaled to the view by
			// Dimscale. It sets the gap between parallel runs, the clearance stubs outside device
			// boxes and the default first-segment length.
			double standardSpacing = DMUtil.Dimscale(viewOneLine, documentInfo.GetDouble("OLD_feeder_offset"));
			
			// A missing or zero setting falls back to 0.3, scaled the same way, so the routing
			// below does not work with a zero gap.
			if (standardSpacing == 0.0)
			{
				standardSpacing = DMUtil.Dimscale(viewOneLine, 0.3);
			}
			
			// With no usable symbol, the circuit's default segment graphic is loaded and written
			// back into result, so the caller learns which symbol was used.
			if (fsLine == null || !fsLine.IsValidObject)
			{
				fsLine = LoadDefaultFeederSegmentGraphic(feederCircuit, true);
				result.fsLine = fsLine;
			}
			
			// Without any segment symbol nothing can be drawn.
			if (fsLine == null || !fsLine.IsValidObject)
			{
				return result;
			}
			
			int conduitNumber;
			string to;
			FamilyInstance modelDownstreamOld;
			// Gives the downstream connection point and, through out parameters, the old model
			// device, the conduit number later handed to DeleteFeeder, and the side code 'to' for
			// how the feeder enters the device.
			var downstreamEnd = GetDefaultFeederEnd(panelDownstream, feederCircuit, out modelDownstreamOld, out conduitNumber, out to);
			string from;
			// Gives the upstream point and the side code 'from'. It receives the downstream end
			// just found, together with the riser and favor flags.
			XYZ upstreamStart = GetDefaultFeederStart(panelUpstream, feederCircuit, panelDownstream, downstreamEnd, viewOneLine, bRiser, favorToAbove, favorToRight, out from);
			
			// An explicit pStart overrides the computed upstream point; with neither available
			// there is no start and nothing is drawn.
			if (pStart == null)
			{
				if (panelUpstream != null)
				{
					pStart = upstreamStart;
				}
				
				if (pStart == null)
				{
					return result;
				}
			}
			
			// When no entry side is known, a branch-circuit connection point is requested near
			// pStart. With bForceSideConnection it is requested near pStart's X at the height of
			// the device insertion point instead.
			if (to == OneLineDiagram.Connection_FromNotFound)
			{
				XYZ pCircuitConnection;
				if (bForceSideConnection)
				{
					pCircuitConnection = new XYZ(pStart.X, DMUtil.InsertionPoint(panelDownstream).Y, 0.0);
				}
				else
				{
					pCircuitConnection = pStart;
				}
				
				XYZ circuitConnection = GetBranchCircuitConnection(panelDownstream, pCircuitConnection);
				
				// If that point differs from the default end, it becomes the end and the side is
				// taken from the larger axis offset from the insertion point. Example: insertion
				// (10,10) and connection (7,11) give deltaX 3 over deltaY 1, and 7 < 10, so 'to'
				// is FromLeft. A tie goes to the vertical test.
				if (!DMUtil.Eq(circuitConnection, downstreamEnd))
				{
					downstreamEnd = circuitConnection;
					XYZ endPoint = DMUtil.InsertionPoint(panelDownstream);
					double deltaX = Math.Abs(endPoint.X - downstreamEnd.X);
					double deltaY = Math.Abs(endPoint.Y - downstreamEnd.Y);
					
					if (deltaX > deltaY)
					{
						if (downstreamEnd.X < endPoint.X)
						{
							to = OneLineDiagram.Connection_FromLeft;
						}
						else
						{
							to = OneLineDiagram.Connection_FromRight;
						}
					}
					else if (downstreamEnd.Y < endPoint.Y)
					{
						to = OneLineDiagram.Connection_FromBelow;
					}
					else
					{
						to = OneLineDiagram.Connection_FromAbove;
					}
				}
			}
			
			// Collects the last drawn segment of every other circuit recorded on the downstream
			// device; these are the candidates for parallel feeders arriving at the same device.
			var devInfoDownstream = ElementInfo.GetOneLineInstanceDeviceInfo(panelDownstream);
			List<FamilyInstance> parallelFeederSegments = new List<FamilyInstance>();
			
			foreach (ElementId circuitInstanceDevice in devInfoDownstream.GetIdList("Circuit"))
			{
				var allSegments = FeederFromDeviceOneLine(panelDownstream, circuitInstanceDevice);
				
				if (circuitInstanceDevice != feederCircuit.Id)
				{
					FamilyInstance lastSegment = FindLastFeeder(allSegments, panelDownstream, circuitInstanceDevice);
					
					if (lastSegment != null)
					{
						parallelFeederSegments.Add(lastSegment);
					}
				}
			}
			
			// Parallel handling applies only to candidates whose stored upstream panel id equals
			// this circuit's base equipment and whose circuit still resolves to an
			// ElectricalSystem. If none qualify, the list stays empty and the single-feeder path
			// below runs.
			if (feederCircuit != null && feederCircuit.BaseEquipment != null)
			{
				var parallelWithDistance = new List<Tuple<FamilyInstance, ElectricalSystem, double>>();
				
				foreach (FamilyInstance feederSegment in parallelFeederSegments)
				{
					var idDictInfo = ElementInfo.GetElementInfoReadOnly(feederSegment);
					
					if (idDictInfo.GetId("idPanelUpstream") != feederCircuit.BaseEquipment.Id)
					{
						continue;
					}
					
					DMElementInfo circuitInfo = ElementInfo.GetOneLineInstanceElectricalSystemInfo(feederSegment);
					ElementId circuitId = circuitInfo.GetId("idCircuit");
					ElectricalSystem parallelCircuit = doc.GetElement(circuitId) as ElectricalSystem;
					
					if (parallelCircuit == null)
					{
						continue;
					}
					
					// The distance is the nearer end of that circuit's first segment to pStart;
					// circuits whose first segment can't be found keep double.MaxValue.
					double distance = double.MaxValue;
					var feederList = FeederFromFeederSegment(feederSegment);
					FamilyInstance firstFeeder = FindFirstFeeder(feederList, panelDownstream, circuitId);
					
					if (firstFeeder != null && GetFeederPoints(firstFeeder, out XYZ startPoint, out XYZ endPoint))
					{
						distance = Math.Min(startPoint.DistanceTo(pStart), endPoint.DistanceTo(pStart));
					}
					
					parallelWithDistance.Add(Tuple.Create(feederSegment, parallelCircuit, distance));
				}
				
				if (parallelWithDistance.Count > 0)
				{
					// After sorting on distance with CompareCoordThenId, with element ids as the
					// tie-breaker, the last entry stays in place as the reference and all others
					// are deleted and redrawn.
					parallelWithDistance.Sort((a, b) =>
						OneLineDiagram.CompareCoordThenId(a.Item3, b.Item3, false, a.Item1.Id, b.Item1.Id));
					
					FamilyInstance excludedSegment = parallelWithDistance[parallelWithDistance.Count - 1].Item1;
					var circuitsToRedraw = new List<Tuple<FamilyInstance, ElectricalSystem>>();
					
					// Entries go in from Count-2 down to 0, so circuitsToRedraw holds them in
					// reverse sorted order. Example: sorted entries A, B, C keep C and give the
					// list B, A.
					for (int i = parallelWithDistance.Count - 2; i >= 0; i--)
					{
						circuitsToRedraw.Add(Tuple.Create(
							parallelWithDistance[i].Item1,
							parallelWithDistance[i].Item2));
					}
					
					// The count includes the new circuit, and a quarter turn is split evenly among
					// them. Example: three qualifying parallels give 4 circuits and angleSpacing
					// π/8, so the loop draws steps of 22.5°, 45° and 67.5°.
					int numberOfCircuits = parallelWithDistance.Count + 1;
					double angleSpacing = (Math.PI / 2.0) / numberOfCircuits;
					FamilyInstance panelToDelete = null;
					
					// The old model device, if any, is looked up in this view with DeviceFromModel
					// and passed to every DeleteFeeder call below.
					if (modelDownstreamOld != null)
					{
						panelToDelete = DeviceFromModel(modelDownstreamOld, viewOneLine.Id);
					}
					
					// The deletions are committed in their own transaction, so the old segments
					// are gone before any InsertParallelFeeder call runs.
					using (Transaction tx = new Transaction(doc))
					{
						tx.Start("Delete parallel feeders for angle-redraw");
						
						foreach (var circuitTuple in circuitsToRedraw)
						{
							// The segment's stored iConnectionNumber is passed to DeleteFeeder as
							// the connection index for that circuit.
							int circuitIndex = ElementInfo.GetOneLineInstanceElectricalSystemInfo(circuitTuple.Item1).GetInt("iConnectionNumber");
							DeleteFeeder(panelToDelete, modelDownstreamOld, viewOneLine.Id, circuitIndex, circuitTuple.Item2);
						}
						
						tx.Commit();
					}
					
					ElementId modelOldId = null;
					
					if (modelDownstreamOld != null)
					{
						modelOldId = modelDownstreamOld.Id;
					}
					
					FamilyInstance referenceSegment = excludedSegment;
					OneLineDiagram.InsertFeederReturn finalResult = new OneLineDiagram.InsertFeederReturn
					{
						fsLine = fsLine
					};
					
					// i runs from 2 to numberOfCircuits. Each step before the last redraws one
					// deleted circuit; the last draws feederCircuit, and only its result is
					// returned. Step i uses the angle (i-1)·angleSpacing.
					for (int i = 2; i <= numberOfCircuits; i++)
					{
						ElectricalSystem circuitToUse;
						
						if (i < numberOfCircuits)
						{
							circuitToUse = circuitsToRedraw[i - 2].Item2;
						}
						else
						{
							circuitToUse = feederCircuit;
						}
						
						double angleStep = (i - 1) * angleSpacing;
						
						OneLineDiagram.InsertFeederReturn thisResult = InsertParallelFeeder(
							panelUpstream,
							panelDownstream,
							circuitToUse,
							modelOldId,
							referenceSegment,
							fsLine,
							standardSpacing,
							viewOneLine,
							obstructionBoxes,
							angleStep);
						
						// The last segment created for each redrawn circuit becomes
						// referenceSegment for the next call. If a call creates nothing, the
						// previous reference is reused.
						if (i < numberOfCircuits)
						{
							if (thisResult.segments != null && thisResult.segments.Count > 0)
							{
								FamilyInstance lastSegmentCreated = FindLastFeeder(thisResult.segments, panelDownstream, circuitToUse.Id);
								
								if (lastSegmentCreated != null)
								{
									referenceSegment = lastSegmentCreated;
								}
							}
						}
						else
						{
							finalResult = thisResult;
						}
					}
					
					return finalResult;
				}
			}
			
			// Single-feeder path. pointAfterLastFeeder keeps the unshifted end; it is appended to
			// the route later when the end gets offset from an existing feeder.
			FamilyInstance excludedPreviousSegment = null;
			XYZ pointAfterLastFeeder = downstreamEnd;
			
			foreach (FamilyInstance feederSegment2 in parallelFeederSegments)
			{
				XYZ segStart;
				XYZ segEnd;
				
				if (GetFeederPoints(feederSegment2, out segStart, out segEnd))
				{
					// If another circuit's segment already ends at this point, the end is first
					// pulled back one spacing along that segment's line by using a negative
					// distance. The break means only the first such segment is used.
					if (DMUtil.Eq(segStart, downstreamEnd) || DMUtil.Eq(segEnd, downstreamEnd))
					{
						excludedPreviousSegment = feederSegment2;
						double angle = DMUtil.Angle(segStart, segEnd);
						downstreamEnd = DMUtil.Polar(downstreamEnd, angle, -standardSpacing);
						
						DMElementInfo prevCircuitInfo = ElementInfo.GetOneLineInstanceElectricalSystemInfo(feederSegment2);
						ElementId prevCircuitId = prevCircuitInfo.GetId("idCircuit");
						
						if (prevCircuitId != null && prevCircuitId != ElementId.InvalidElementId)
						{
							List<FamilyInstance> prevFeederList = FeederFromDeviceOneLine(panelDownstream, prevCircuitId);
							FamilyInstance prevFirstFeeder = FindFirstFeeder(prevFeederList, panelDownstream, prevCircuitId);
							XYZ prevStartPoint;
							XYZ prevEndPoint;
							
							if (prevFirstFeeder != null && GetFeederPoints(prevFirstFeeder, out prevStartPoint, out prevEndPoint))
							{
								XYZ prevConnectionPoint;
								// Selects which end of the other circuit's first segment to
								// compare against: its start when FindNextFeeder returns nothing
								// there, otherwise its end.
								if (OneLineDiagram.FindNextFeeder(prevFeederList, prevStartPoint, prevFirstFeeder.Id) == null)
								{
									prevConnectionPoint = prevStartPoint;
								}
								else
								{
									prevConnectionPoint = prevEndPoint;
								}
								
								// polarPlus and polarMinus lie one spacing either side of the
								// pulled-back end, perpendicular to the existing segment. The dot
								// products measure how far pStart, and the other feeder's
								// connection point, lean toward the plus side.
								XYZ polarPlus = DMUtil.Polar(downstreamEnd, angle + Math.PI / 2.0, standardSpacing);
								XYZ polarMinus = DMUtil.Polar(downstreamEnd, angle - Math.PI / 2.0, standardSpacing);
								
								double dotPlusPStart = (polarPlus - downstreamEnd).DotProduct((pStart - downstreamEnd).Normalize());
								double dotPlusPConnection = (polarPlus - downstreamEnd).DotProduct((prevConnectionPoint - downstreamEnd).Normalize());
								
								// When both lean the same way, the side pStart leans toward more
								// strongly decides the choice; with opposite signs the end moves
								// to pStart's side. Example: 0.2 for pStart and 0.1 for the
								// connection give polarPlus, while 0.1 and 0.2 give polarMinus.
								if (dotPlusPConnection > 0.0 && dotPlusPStart > 0.0)
								{
									if (dotPlusPStart > dotPlusPConnection)
									{
										downstreamEnd = polarPlus;
									}
									else
									{
										downstreamEnd = polarMinus;
									}
								}
								else if (dotPlusPConnection < 0.0 && dotPlusPStart < 0.0)
								{
									if (dotPlusPStart < dotPlusPConnection)
									{
										downstreamEnd = polarMinus;
									}
									else
									{
										downstreamEnd = polarPlus;
									}
								}
								else if (dotPlusPConnection < 0.0 && dotPlusPStart > 0.0)
								{
									downstreamEnd = polarPlus;
								}
								else if (dotPlusPConnection > 0.0 && dotPlusPStart < 0.0)
								{
									downstreamEnd = polarMinus;
								}
								else
								{
									// A zero dot product, a missing first segment or an invalid
									// circuit id falls back to offsetting one spacing in the
									// RotateBelow direction of the segment angle.
									downstreamEnd = DMUtil.Polar(downstreamEnd, DMUtil.RotateBelow(angle), standardSpacing);
								}
							}
							else
							{
								downstreamEnd = DMUtil.Polar(downstreamEnd, DMUtil.RotateBelow(angle), standardSpacing);
							}
						}
						else
						{
							downstreamEnd = DMUtil.Polar(downstreamEnd, DMUtil.RotateBelow(angle), standardSpacing);
						}
						
						break;
					}
				}
			}
			
			// These defaults describe a plain first segment drawn with fsLine and one spacing
			// long; the OCP lookup below may replace them.
			bool isOcpSegmentFlag = true;
			bool bDefaultOCP = true;
			double ocpLength = standardSpacing;
			FamilySymbol typeOCP = fsLine;
			FamilySymbol typeBreaker = null;
			FamilySymbol typeId = null;
			int idOrientation = 0;
			string familyNameOCP = "";
			string familyNameId = "";
			bool bNoOCP = IsOCPNone(feederCircuit, panelUpstream);
			// Sides ending in FromSegment are treated as 90-degree taps. Those taps, and circuits
			// reported as having no OCP, get no OCP graphic on the first segment.
			bool is90Deg = from == Connection_ToAboveFromSegment || from == Connection_ToBelowFromSegment || from == Connection_ToLeftFromSegment || from == Connection_ToRightFromSegment;
			
			if (!bNoOCP && !is90Deg)
			{
				string typeOCPName = "";
				// The OCP family and type come from the circuit. If the symbol loads, its length
				// replaces ocpLength and the first segment is marked non-default. If it fails, the
				// miss is recorded through FamilyTypeErrorSingleton and the first segment stays
				// plain.
				GetOCPFamilyAndType(feederCircuit, out familyNameOCP, out typeOCPName);
				LoadFeederSegmentGraphic(familyNameOCP, typeOCPName, doc, out typeOCP, out typeBreaker, !OneLineDiagram.FamilyTypeErrorSingleton.Instance.FixTypeAndLogError);
				
				if (typeOCP != null)
				{
					ocpLength = GetOCPLength(typeOCP, viewOneLine);
					bDefaultOCP = false;
				}
				else
				{
					OneLineDiagram.FamilyTypeErrorSingleton.Instance.AddFeederPlainSegment(feederCircuit, familyNameOCP, typeOCPName);
					typeOCP = fsLine;
					isOcpSegmentFlag = false;
				}
			}
			else
			{
				// Circuits without an OCP are still recorded as plain-segment cases, except
				// 90-degree taps, which are not recorded.
				if (!is90Deg)
				{
					string ocpFamilyName;
					string ocpTypeName;
					
					GetOCPFamilyAndType(feederCircuit, out ocpFamilyName, out ocpTypeName);
					OneLineDiagram.FamilyTypeErrorSingleton.Instance.AddFeederPlainSegment(feederCircuit, ocpFamilyName, ocpTypeName);
				}
				
				isOcpSegmentFlag = false;
			}
			
			// The feeder ID symbol is loaded here, but it is placed only after the transaction,
			// using createdLines.
			LoadFeederIdGraphic(feederCircuit, doc, out familyNameId, out typeId);
			DMElementInfo panelInfo = ElementInfo.GetPanelInfo(panelUpstream);
			// fsLine is passed through MatchFamilySymbolType against the OCP symbol and then the
			// ID symbol; the result is used for every segment after the first.
			fsLine = MatchFamilySymbolType(fsLine, typeOCP);
			fsLine = MatchFamilySymbolType(fsLine, typeId);
			
			// The device boxes in this view set the clearance limits for the stub points computed
			// in each routing branch.
			BoundingBoxXYZ upstreamBoundingBox = DMUtil.BoundingBoxNotNull(panelUpstream, viewOneLine);
			BoundingBoxXYZ downstreamBoundingBox = DMUtil.BoundingBoxNotNull(panelDownstream, viewOneLine);
			FamilyInstance firstLine = null;
			List<FamilyInstance> createdLines = new List<FamilyInstance>();
			
			using (Transaction tx = new Transaction(doc, "Group"))
			{
				// Whether a transaction was opened here is kept in txStarted and handed to
				// CommitIfStarted at the end.
				bool txStarted = tx.StartIfModifiable(doc);
				List<XYZ> polylinePoints = null;
				
				// A caller-supplied list of at least two points is copied and used as the route,
				// skipping every branch below; the offset merge and RemoveProblemPoints still
				// apply.
				if (pListOverride != null && pListOverride.Count >= 2)
				{
					polylinePoints = new List<XYZ>(pListOverride);
				}
				else if ((from == OneLineDiagram.Connection_ToAboveLeft || from == OneLineDiagram.Connection_ToAboveRight || from == OneLineDiagram.Connection_ToAboveCentered || from == OneLineDiagram.Connection_ToAboveFromSegment) && to == OneLineDiagram.Connection_FromBelow || (from == OneLineDiagram.Connection_ToBelowLeft || from == OneLineDiagram.Connection_ToBelowRight || from == OneLineDiagram.Connection_ToBelowCentered || from == OneLineDiagram.Connection_ToBelowFromSegment) && to == OneLineDiagram.Connection_FromAbove)
				{
					// Top exit into a bottom entry, or bottom exit into a top entry. direction is
					// +1 upward and -1 downward, and both stub directions follow it.
					int direction = 1;
					OneLineDiagram.EndSecondaryDirection eDirUpstreamSec = OneLineDiagram.EndSecondaryDirection.Up;
					OneLineDiagram.EndSecondaryDirection eWireExitDir = OneLineDiagram.EndSecondaryDirection.Up;
					
					if ((from == OneLineDiagram.Connection_ToBelowLeft || from == OneLineDiagram.Connection_ToBelowRight || from == OneLineDiagram.Connection_ToBelowCentered || from == OneLineDiagram.Connection_ToBelowFromSegment) && to == OneLineDiagram.Connection_FromAbove)
					{
						direction = -1;
						eDirUpstreamSec = OneLineDiagram.EndSecondaryDirection.Down;
						eWireExitDir = OneLineDiagram.EndSecondaryDirection.Down;
					}
					
					// pfUpstream is where the first (OCP) segment ends: ocpLength from pStart, and
					// for device starts at least one spacing past the upstream box. Example:
					// pStart.Y 10, ocpLength 0.5, box top 10.8 and spacing 0.3 give Y 11.1.
					XYZ pfUpstream;
					
					if (from == OneLineDiagram.Connection_ToAboveFromSegment || from == OneLineDiagram.Connection_ToBelowFromSegment)
					{
						if (direction == 1)
						{
							pfUpstream = new XYZ(pStart.X, pStart.Y + ocpLength * direction, 0.0);
						}
						else
						{
							pfUpstream = new XYZ(pStart.X, pStart.Y + ocpLength * direction, 0.0);
						}
					}
					else if (direction == 1)
					{
						pfUpstream = new XYZ(pStart.X, Math.Max(pStart.Y + ocpLength * direction, upstreamBoundingBox.Max.Y + standardSpacing), 0.0);
					}
					else
					{
						pfUpstream = new XYZ(pStart.X, Math.Min(pStart.Y + ocpLength * direction, upstreamBoundingBox.Min.Y - standardSpacing), 0.0);
					}
					
					// otSecondary is the stub before the downstream entry, at least one spacing
					// outside that device's box.
					XYZ otSecondary;
					
					if (direction == 1)
					{
						otSecondary = new XYZ(downstreamEnd.X, Math.Min(downstreamEnd.Y - standardSpacing * direction, downstreamBoundingBox.Min.Y - standardSpacing), 0.0);
					}
					else
					{
						otSecondary = new XYZ(downstreamEnd.X, Math.Max(downstreamEnd.Y - standardSpacing * direction, downstreamBoundingBox.Max.Y + standardSpacing), 0.0);
					}
					
					// When start and end share X and the end lies ahead, the route runs from
					// pfUpstream to the end, with pStart put in front.
					if (DMUtil.EqualX(pStart, downstreamEnd) && (pStart.Y < downstreamEnd.Y && direction == 1 || pStart.Y > downstreamEnd.Y && direction == -1))
					{
						polylinePoints = OneLineDiagram.FindClearPath(pfUpstream, downstreamEnd, obstructionBoxes, standardSpacing, true, OneLineDiagram.EndSecondaryDirection.None, true, OneLineDiagram.EndSecondaryDirection.None, true);
						polylinePoints.Insert(0, pStart);
					}
					else if (Math.Abs(pStart.X - downstreamEnd.X) < standardSpacing)
					{
						// When X differs by less than one spacing and the downstream model is a
						// panel with more than one feeder, pStart snaps to the end's X. Otherwise
						// a movable downstream device is shifted sideways to line up with pStart.
						// A fixed or unmodifiable device is left alone, and the route takes the
						// small jog.
						FamilyInstance deviceModel = DeviceModelFromOneLine(panelDownstream);
						
						if (deviceModel != null && DistributionEquipment.IsPanel(deviceModel) && DistributionEquipment.FindFeeders(deviceModel).Count > 1)
						{
							pStart = new XYZ(downstreamEnd.X, pStart.Y, pStart.Z);
						}
						else if (!panelDownstreamFixed && panelDownstream.CanModifyOrReport())
						{
							DMUtil.Move(panelDownstream, new XYZ(pStart.X - downstreamEnd.X, 0.0, 0.0), false);
							
							// Invalidate cache since panel was moved
							if (PanelConnectionCache != null)
							{
								PanelConnectionCache.Remove(panelDownstream.Id.GetIntValue());
							}
							
							downstreamEnd = new XYZ(pStart.X, downstreamEnd.Y, downstreamEnd.Z);
						}
						
						polylinePoints = OneLineDiagram.FindClearPath(pStart, downstreamEnd, obstructionBoxes, standardSpacing, true, OneLineDiagram.EndSecondaryDirection.None, true, OneLineDiagram.EndSecondaryDirection.None, true);
					}
					else if (pfUpstream.Y < otSecondary.Y && direction == 1 || pfUpstream.Y > otSecondary.Y && direction == -1)
					{
						polylinePoints = OneLineDiagram.FindClearPath(pStart, downstreamEnd, obstructionBoxes, standardSpacing, true, OneLineDiagram.EndSecondaryDirection.None, true, OneLineDiagram.EndSecondaryDirection.None, true);
						
						if (polylinePoints.Count > 1 && (polylinePoints[1].Y < pfUpstream.Y && direction == 1 || polylinePoints[1].Y > pfUpstream.Y && direction == -1))
						{
							polylinePoints = OneLineDiagram.FindClearPath(pfUpstream, downstreamEnd, obstructionBoxes, standardSpacing, false, OneLineDiagram.EndSecondaryDirection.None, true, OneLineDiagram.EndSecondaryDirection.None, true);
							polylinePoints.Insert(0, pStart);
						}
					}
					else
					{
						// Otherwise the wire has to double back. Stubs closer than one spacing are
						// pushed apart equally. Example: spacing 0.3 and gap 0.1 give psCenter
						// 0.1, which moves each stub 0.1 and leaves a gap of 0.3.
						if (Math.Abs(pfUpstream.Y - otSecondary.Y) < standardSpacing)
						{
							double psCenter = (standardSpacing - Math.Abs(pfUpstream.Y - otSecondary.Y)) * 0.5;
							pfUpstream = new XYZ(pfUpstream.X, pfUpstream.Y + psCenter * direction, 0.0);
							otSecondary = new XYZ(otSecondary.X, otSecondary.Y - psCenter * direction, 0.0);
						}
						
						polylinePoints = OneLineDiagram.FindClearPath(pfUpstream, otSecondary, obstructionBoxes, standardSpacing, false, eDirUpstreamSec, false, eWireExitDir, true);
						polylinePoints.Insert(0, pStart);
						polylinePoints.Add(downstreamEnd);
					}
				}
				else if ((from == OneLineDiagram.Connection_ToAboveLeft || from == OneLineDiagram.Connection_ToAboveRight || from == OneLineDiagram.Connection_ToAboveCentered || from == OneLineDiagram.Connection_ToAboveFromSegment || from == OneLineDiagram.Connection_ToBelowLeft || from == OneLineDiagram.Connection_ToBelowRight || from == OneLineDiagram.Connection_ToBelowCentered || from == OneLineDiagram.Connection_ToBelowFromSegment) && (to == OneLineDiagram.Connection_FromLeft || to == OneLineDiagram.Connection_FromRight || to == OneLineDiagram.Connection_FromNotFound))
				{
					// Vertical exit into a side entry (left, right, or not found). directionLR is
					// +1 for entry from the left, with the stub left of the box, and -1 for entry
					// from the right.
					int direction = 1;
					OneLineDiagram.EndSecondaryDirection eDirUpstreamSec = OneLineDiagram.EndSecondaryDirection.Up;
					
					if (from == OneLineDiagram.Connection_ToBelowLeft || from == OneLineDiagram.Connection_ToBelowRight || from == OneLineDiagram.Connection_ToBelowCentered || from == OneLineDiagram.Connection_ToBelowFromSegment)
					{
						eDirUpstreamSec = OneLineDiagram.EndSecondaryDirection.Down;
						direction = -1;
					}
					
					int directionLR = 1;
					OneLineDiagram.EndSecondaryDirection eWireExitDir = OneLineDiagram.EndSecondaryDirection.Right;
					
					if (to == OneLineDiagram.Connection_FromRight)
					{
						directionLR = -1;
						eWireExitDir = OneLineDiagram.EndSecondaryDirection.Left;
					}
					
					XYZ pfUpstream;
					
					if (from == OneLineDiagram.Connection_ToBelowFromSegment || from == OneLineDiagram.Connection_ToAboveFromSegment)
					{
						if (direction == 1)
						{
							pfUpstream = new XYZ(pStart.X, pStart.Y + ocpLength * direction, 0.0);
						}
						else
						{
							pfUpstream = new XYZ(pStart.X, pStart.Y + ocpLength * direction, 0.0);
						}
					}
					else if (direction == 1)
					{
						pfUpstream = new XYZ(pStart.X, Math.Max(pStart.Y + ocpLength * direction, upstreamBoundingBox.Max.Y + standardSpacing), 0.0);
					}
					else
					{
						pfUpstream = new XYZ(pStart.X, Math.Min(pStart.Y + ocpLength * direction, upstreamBoundingBox.Min.Y - standardSpacing), 0.0);
					}
					
					XYZ otSecondary;
					
					if (directionLR == 1)
					{
						otSecondary = new XYZ(Math.Min(downstreamEnd.X - standardSpacing * directionLR, downstreamBoundingBox.Min.X - standardSpacing), downstreamEnd.Y, 0.0);
					}
					else
					{
						otSecondary = new XYZ(Math.Max(downstreamEnd.X - standardSpacing * directionLR, downstreamBoundingBox.Max.X + standardSpacing), downstreamEnd.Y, 0.0);
					}
					
					// When pfUpstream is already past the entry height, the route turns back
					// toward it. Within one spacing, pfUpstream is moved to one spacing beyond the
					// stub's height.
					if (pfUpstream.Y > downstreamEnd.Y && direction == 1 || pfUpstream.Y < downstreamEnd.Y && direction == -1)
					{
						if (Math.Abs(pfUpstream.Y - downstreamEnd.Y) < standardSpacing)
						{
							pfUpstream = new XYZ(pfUpstream.X, otSecondary.Y + standardSpacing * direction, 0.0);
						}
						
						polylinePoints = OneLineDiagram.FindClearPath(pfUpstream, otSecondary, obstructionBoxes, standardSpacing, false, eDirUpstreamSec, true, eWireExitDir, true);
						polylinePoints.Insert(0, pStart);
						polylinePoints.Add(downstreamEnd);
					}
					else if (pStart.X > otSecondary.X && directionLR == 1 || pStart.X < otSecondary.X && directionLR == -1)
					{
						// When pStart lies on the far side of the stub, the route goes straight to
						// the stub, and the short-leg repairs below may follow.
						polylinePoints = OneLineDiagram.FindClearPath(pStart, otSecondary, obstructionBoxes, standardSpacing, true, OneLineDiagram.EndSecondaryDirection.None, true, eWireExitDir, true);
						
						// A route of more than four points whose last leg is shorter than one
						// spacing is rebuilt to a point one spacing past the stub vertically, and
						// then the stub and the end are appended.
						if (polylinePoints.Count > 4 && polylinePoints.Last().DistanceTo(polylinePoints[polylinePoints.Count - 2]) < standardSpacing)
						{
							XYZ otExtension = new XYZ(otSecondary.X, otSecondary.Y + standardSpacing * direction, 0.0);
							polylinePoints = OneLineDiagram.FindClearPath(pStart, otExtension, obstructionBoxes, standardSpacing, true, OneLineDiagram.EndSecondaryDirection.None, false, OneLineDiagram.EndSecondaryDirection.None, true);
							polylinePoints.Add(otSecondary);
							polylinePoints.Add(downstreamEnd);
						}
						
						// A four-point route whose middle leg is shorter than one spacing keeps
						// its first two points and adds a sideways step, a turn at the end's
						// height, and the end. Example: p1 (5,8), spacing 0.3, directionLR 1 and
						// end (2,6) give (4.7,8), (4.7,6), (2,6).
						if (polylinePoints.Count == 4 && polylinePoints[1].DistanceTo(polylinePoints[2]) < standardSpacing)
						{
							polylinePoints.RemoveAt(2);
							polylinePoints.RemoveAt(2);
							polylinePoints.Add(new XYZ(polylinePoints[1].X - standardSpacing * directionLR, polylinePoints[1].Y, polylinePoints[1].Z));
							polylinePoints.Add(new XYZ(polylinePoints[2].X, downstreamEnd.Y, downstreamEnd.Z));
							polylinePoints.Add(downstreamEnd);
						}
						else
						{
							polylinePoints.Add(downstreamEnd);
						}
					}
					else
					{
						// Otherwise the OCP point and the stub are joined, with pStart and the end
						// added around the route.
						polylinePoints = OneLineDiagram.FindClearPath(pfUpstream, otSecondary, obstructionBoxes, standardSpacing, true, OneLineDiagram.EndSecondaryDirection.None, false, OneLineDiagram.EndSecondaryDirection.None, true);
						polylinePoints.Insert(0, pStart);
						polylinePoints.Add(downstreamEnd);
					}
				}
				else if ((from == OneLineDiagram.Connection_ToRightDown || from == OneLineDiagram.Connection_ToRightUp || from == OneLineDiagram.Connection_ToRightCentered || from == OneLineDiagram.Connection_ToRightFromSegment || from == OneLineDiagram.Connection_ToLeftDown || from == OneLineDiagram.Connection_ToLeftUp || from == OneLineDiagram.Connection_ToLeftCentered || from == OneLineDiagram.Connection_ToLeftFromSegment) && (to == OneLineDiagram.Connection_FromAbove || to == OneLineDiagram.Connection_FromBelow))
				{
					// Side exit into a top or bottom entry, the transpose of the previous case.
					// direction is +1 rightward; directionUD is -1 for entry from above, with the
					// stub over the box.
					int direction = 1;
					OneLineDiagram.EndSecondaryDirection eDirUpstreamSec = OneLineDiagram.EndSecondaryDirection.Right;
					
					if (from == OneLineDiagram.Connection_ToLeftDown || from == OneLineDiagram.Connection_ToLeftUp || from == OneLineDiagram.Connection_ToLeftCentered || from == OneLineDiagram.Connection_ToLeftFromSegment)
					{
						eDirUpstreamSec = OneLineDiagram.EndSecondaryDirection.Left;
						direction = -1;
					}
					
					int directionUD = -1;
					OneLineDiagram.EndSecondaryDirection eWireExitDir = OneLineDiagram.EndSecondaryDirection.Down;
					
					if (to == OneLineDiagram.Connection_FromBelow)
					{
						directionUD = 1;
						eWireExitDir = OneLineDiagram.EndSecondaryDirection.Up;
					}
					
					XYZ pfUpstream;
					
					if (from == OneLineDiagram.Connection_ToRightFromSegment || from == OneLineDiagram.Connection_ToLeftFromSegment)
					{
						if (direction == 1)
						{
							pfUpstream = new XYZ(pStart.X + ocpLength * direction, pStart.Y, 0.0);
						}
						else
						{
							pfUpstream = new XYZ(pStart.X + ocpLength * direction, pStart.Y, 0.0);
						}
					}
					else if (direction == 1)
					{
						pfUpstream = new XYZ(Math.Max(pStart.X + ocpLength * direction, upstreamBoundingBox.Max.X + standardSpacing), pStart.Y, 0.0);
					}
					else
					{
						pfUpstream = new XYZ(Math.Min(pStart.X + ocpLength * direction, upstreamBoundingBox.Min.X - standardSpacing), pStart.Y, 0.0);
					}
					
					XYZ otSecondary;
					
					if (directionUD == -1)
					{
						otSecondary = new XYZ(downstreamEnd.X, Math.Max(downstreamEnd.Y - standardSpacing * directionUD, downstreamBoundingBox.Max.Y + standardSpacing), 0.0);
					}
					else
					{
						otSecondary = new XYZ(downstreamEnd.X, Math.Min(downstreamEnd.Y - standardSpacing * directionUD, downstreamBoundingBox.Min.Y - standardSpacing), 0.0);
					}
					
					// When pfUpstream is already past the end's X, the route turns back. Within
					// one spacing, pfUpstream is moved to one spacing beyond the stub's X.
					if (pfUpstream.X > downstreamEnd.X && direction == 1 || pfUpstream.X < downstreamEnd.X && direction == -1)
					{
						if (Math.Abs(pfUpstream.X - downstreamEnd.X) < standardSpacing)
						{
							pfUpstream = new XYZ(otSecondary.X + standardSpacing * direction, pfUpstream.Y, 0.0);
						}
						
						polylinePoints = OneLineDiagram.FindClearPath(pfUpstream, otSecondary, obstructionBoxes, standardSpacing, true, eDirUpstreamSec, false, eWireExitDir, true);
						polylinePoints.Insert(0, pStart);
						polylinePoints.Add(downstreamEnd);
					}
					else if (otSecondary.Y > pStart.Y && directionUD == -1 || otSecondary.Y < pStart.Y && directionUD == 1)
					{
						// When the stub lies beyond pStart vertically, the route goes straight to
						// it, with the same short-leg repairs as the vertical case turned on their
						// side.
						polylinePoints = OneLineDiagram.FindClearPath(pStart, otSecondary, obstructionBoxes, standardSpacing, false, OneLineDiagram.EndSecondaryDirection.None, false, eWireExitDir, true);
						
						if (polylinePoints.Count > 4 && polylinePoints.Last().DistanceTo(polylinePoints[polylinePoints.Count - 2]) < standardSpacing)
						{
							XYZ otExtension = new XYZ(otSecondary.X + standardSpacing * direction, otSecondary.Y, 0.0);
							polylinePoints = OneLineDiagram.FindClearPath(pStart, otExtension, obstructionBoxes, standardSpacing, false, OneLineDiagram.EndSecondaryDirection.None, true, OneLineDiagram.EndSecondaryDirection.None, true);
							polylinePoints.Add(otSecondary);
							polylinePoints.Add(downstreamEnd);
						}
						
						if (polylinePoints.Count == 4 && polylinePoints[1].DistanceTo(polylinePoints[2]) < standardSpacing)
						{
							polylinePoints.RemoveAt(2);
							polylinePoints.RemoveAt(2);
							polylinePoints.Add(new XYZ(polylinePoints[1].X, polylinePoints[1].Y - standardSpacing * directionUD, polylinePoints[1].Z));
							polylinePoints.Add(new XYZ(downstreamEnd.X, polylinePoints[2].Y, downstreamEnd.Z));
							polylinePoints.Add(downstreamEnd);
						}
						else
						{
							polylinePoints.Add(downstreamEnd);
						}
					}
					else
					{
						// Otherwise the OCP point and the stub are joined, with pStart and the end
						// added around the route.
						polylinePoints = OneLineDiagram.FindClearPath(pfUpstream, otSecondary, obstructionBoxes, standardSpacing, false, OneLineDiagram.EndSecondaryDirection.None, true, OneLineDiagram.EndSecondaryDirection.None, true);
						polylinePoints.Insert(0, pStart);
						polylinePoints.Add(downstreamEnd);
					}
				}
				else if ((from == OneLineDiagram.Connection_ToAboveLeft || from == OneLineDiagram.Connection_ToAboveRight || from == OneLineDiagram.Connection_ToAboveCentered || from == OneLineDiagram.Connection_ToAboveFromSegment) && to == OneLineDiagram.Connection_FromAbove || (from == OneLineDiagram.Connection_ToBelowLeft || from == OneLineDiagram.Connection_ToBelowRight || from == OneLineDiagram.Connection_ToBelowCentered || from == OneLineDiagram.Connection_ToBelowFromSegment) && to == OneLineDiagram.Connection_FromBelow)
				{
					// Both ends use the same vertical side, for example top to top, so the route
					// forms a U over or under both devices.
					int direction = 1;
					OneLineDiagram.EndSecondaryDirection eDirUpstreamSec = OneLineDiagram.EndSecondaryDirection.Up;
					OneLineDiagram.EndSecondaryDirection eWireExitDir = OneLineDiagram.EndSecondaryDirection.Down;
					
					if ((from == OneLineDiagram.Connection_ToBelowLeft || from == OneLineDiagram.Connection_ToBelowRight || from == OneLineDiagram.Connection_ToBelowCentered || from == OneLineDiagram.Connection_ToBelowFromSegment) && to == OneLineDiagram.Connection_FromBelow)
					{
						direction = -1;
						eDirUpstreamSec = OneLineDiagram.EndSecondaryDirection.Down;
						eWireExitDir = OneLineDiagram.EndSecondaryDirection.Up;
					}
					
					XYZ ptHorizontalConnectionDevice;
					
					// For taps from a segment, the turning height is one spacing beyond both
					// pStart and the downstream box; for device starts, it is ocpLength beyond the
					// upstream box.
					if (from == OneLineDiagram.Connection_ToAboveFromSegment || from == OneLineDiagram.Connection_ToBelowFromSegment)
					{
						if (direction == 1)
						{
							ptHorizontalConnectionDevice = new XYZ(pStart.X, Math.Max(pStart.Y, downstreamBoundingBox.Max.Y) + standardSpacing, 0.0);
						}
						else
						{
							ptHorizontalConnectionDevice = new XYZ(pStart.X, Math.Min(pStart.Y, downstreamBoundingBox.Min.Y) - standardSpacing, 0.0);
						}
					}
					else if (direction == 1)
					{
						ptHorizontalConnectionDevice = new XYZ(pStart.X, upstreamBoundingBox.Max.Y + ocpLength, 0.0);
					}
					else
					{
						ptHorizontalConnectionDevice = new XYZ(pStart.X, upstreamBoundingBox.Min.Y - ocpLength, 0.0);
					}
					
					XYZ ptDownstreamSecondary;
					
					if (direction == 1)
					{
						ptDownstreamSecondary = new XYZ(downstreamEnd.X, downstreamBoundingBox.Max.Y + standardSpacing, 0.0);
					}
					else
					{
						ptDownstreamSecondary = new XYZ(downstreamEnd.X, downstreamBoundingBox.Min.Y - standardSpacing, 0.0);
					}
					
					// Whichever turning point is farther out decides which end has its stub
					// direction passed to FindClearPath; equal heights pass both directions.
					if (direction == 1 && ptHorizontalConnectionDevice.Y > ptDownstreamSecondary.Y || direction == -1 && ptHorizontalConnectionDevice.Y < ptDownstreamSecondary.Y)
					{
						polylinePoints = OneLineDiagram.FindClearPath(ptHorizontalConnectionDevice, ptDownstreamSecondary, obstructionBoxes, standardSpacing, false, eDirUpstreamSec, true, OneLineDiagram.EndSecondaryDirection.None, true);
					}
					else if (direction == 1 && ptHorizontalConnectionDevice.Y < ptDownstreamSecondary.Y || direction == -1 && ptHorizontalConnectionDevice.Y > ptDownstreamSecondary.Y)
					{
						polylinePoints = OneLineDiagram.FindClearPath(ptHorizontalConnectionDevice, ptDownstreamSecondary, obstructionBoxes, standardSpacing, true, OneLineDiagram.EndSecondaryDirection.None, false, eWireExitDir, true);
					}
					else
					{
						polylinePoints = OneLineDiagram.FindClearPath(ptHorizontalConnectionDevice, ptDownstreamSecondary, obstructionBoxes, standardSpacing, false, eDirUpstreamSec, false, eWireExitDir, true);
					}
					
					polylinePoints.Insert(0, pStart);
					polylinePoints.Add(downstreamEnd);
				}
				else if ((from == OneLineDiagram.Connection_ToLeftUp || from == OneLineDiagram.Connection_ToLeftDown || from == OneLineDiagram.Connection_ToLeftCentered || from == OneLineDiagram.Connection_ToLeftFromSegment) && (to == OneLineDiagram.Connection_FromLeft || to == OneLineDiagram.Connection_FromNotFound) || (from == OneLineDiagram.Connection_ToRightUp || from == OneLineDiagram.Connection_ToRightDown || from == OneLineDiagram.Connection_ToRightCentered || from == OneLineDiagram.Connection_ToRightFromSegment) && to == OneLineDiagram.Connection_FromRight)
				{
					// Both ends use the same horizontal side (left to left, including no entry
					// found, or right to right), mirroring the U case sideways.
					int direction = 1;
					OneLineDiagram.EndSecondaryDirection eDirUpstreamSec = OneLineDiagram.EndSecondaryDirection.Right;
					OneLineDiagram.EndSecondaryDirection eWireExitDir = OneLineDiagram.EndSecondaryDirection.Left;
					
					if (from == OneLineDiagram.Connection_ToLeftUp || from == OneLineDiagram.Connection_ToLeftDown || from == OneLineDiagram.Connection_ToLeftCentered || from == OneLineDiagram.Connection_ToLeftFromSegment)
					{
						direction = -1;
						eDirUpstreamSec = OneLineDiagram.EndSecondaryDirection.Left;
						eWireExitDir = OneLineDiagram.EndSecondaryDirection.Right;
					}
					
					XYZ ptVerticalConnectionDevice;
					
					if (from == OneLineDiagram.Connection_ToLeftFromSegment || from == OneLineDiagram.Connection_ToRightFromSegment)
					{
						if (direction == 1)
						{
							ptVerticalConnectionDevice = new XYZ(Math.Max(pStart.X, downstreamBoundingBox.Max.X) + standardSpacing, pStart.Y, 0.0);
						}
						else
						{
							ptVerticalConnectionDevice = new XYZ(Math.Min(pStart.X, downstreamBoundingBox.Min.X) - standardSpacing, pStart.Y, 0.0);
						}
					}
					else if (direction == 1)
					{
						ptVerticalConnectionDevice = new XYZ(upstreamBoundingBox.Max.X + ocpLength, pStart.Y, 0.0);
					}
					else
					{
						ptVerticalConnectionDevice = new XYZ(upstreamBoundingBox.Min.X - ocpLength, pStart.Y, 0.0);
					}
					
					XYZ ptDownstreamSecondary;
					
					if (direction == 1)
					{
						ptDownstreamSecondary = new XYZ(downstreamBoundingBox.Max.X + standardSpacing, downstreamEnd.Y, 0.0);
					}
					else
					{
						ptDownstreamSecondary = new XYZ(downstreamBoundingBox.Min.X - standardSpacing, downstreamEnd.Y, 0.0);
					}
					
					// As in the vertical U case, whichever point is farther out decides which end
					// has its stub direction passed to FindClearPath.
					if (direction == 1 && ptVerticalConnectionDevice.X > ptDownstreamSecondary.X || direction == -1 && ptVerticalConnectionDevice.X < ptDownstreamSecondary.X)
					{
						polylinePoints = OneLineDiagram.FindClearPath(ptVerticalConnectionDevice, ptDownstreamSecondary, obstructionBoxes, standardSpacing, true, eDirUpstreamSec, false, OneLineDiagram.EndSecondaryDirection.None, true);
					}
					else if (direction == 1 && ptVerticalConnectionDevice.X < ptDownstreamSecondary.X || direction == -1 && ptVerticalConnectionDevice.X > ptDownstreamSecondary.X)
					{
						polylinePoints = OneLineDiagram.FindClearPath(ptVerticalConnectionDevice, ptDownstreamSecondary, obstructionBoxes, standardSpacing, false, OneLineDiagram.EndSecondaryDirection.None, true, eWireExitDir, true);
					}
					else
					{
						polylinePoints = OneLineDiagram.FindClearPath(ptVerticalConnectionDevice, ptDownstreamSecondary, obstructionBoxes, standardSpacing, true, eDirUpstreamSec, true, eWireExitDir, true);
					}
					
					polylinePoints.Insert(0, pStart);
					polylinePoints.Add(downstreamEnd);
				}
				else
				{
					// Every remaining pair of side codes is routed horizontally; entry from the
					// right flips direction to -1 and both stub directions to Left.
					int direction = 1;
					OneLineDiagram.EndSecondaryDirection eDirUpstreamSec = OneLineDiagram.EndSecondaryDirection.Right;
					OneLineDiagram.EndSecondaryDirection eWireExitDir = OneLineDiagram.EndSecondaryDirection.Right;
					
					if (to == OneLineDiagram.Connection_FromRight)
					{
						direction = -1;
						eDirUpstreamSec = OneLineDiagram.EndSecondaryDirection.Left;
						eWireExitDir = OneLineDiagram.EndSecondaryDirection.Left;
					}
					
					XYZ ptVerticalConnectionDevice;
					
					if (from == OneLineDiagram.Connection_ToRightFromSegment || from == OneLineDiagram.Connection_ToLeftFromSegment)
					{
						if (direction == 1)
						{
							ptVerticalConnectionDevice = new XYZ(pStart.X + ocpLength * direction, pStart.Y, 0.0);
						}
						else
						{
							ptVerticalConnectionDevice = new XYZ(pStart.X + ocpLength * direction, pStart.Y, 0.0);
						}
					}
					else if (direction == 1)
					{
						ptVerticalConnectionDevice = new XYZ(Math.Max(pStart.X + ocpLength * direction, upstreamBoundingBox.Max.X + standardSpacing), pStart.Y, 0.0);
					}
					else
					{
						ptVerticalConnectionDevice = new XYZ(Math.Min(pStart.X + ocpLength * direction, upstreamBoundingBox.Min.X - standardSpacing), pStart.Y, 0.0);
					}
					
					XYZ ptDownstreamSecondary;
					
					if (direction == 1)
					{
						ptDownstreamSecondary = new XYZ(Math.Min(downstreamEnd.X - standardSpacing * direction, downstreamBoundingBox.Min.X - standardSpacing), downstreamEnd.Y, 0.0);
					}
					else
					{
						ptDownstreamSecondary = new XYZ(Math.Max(downstreamEnd.X - standardSpacing * direction, downstreamBoundingBox.Max.X + standardSpacing), downstreamEnd.Y, 0.0);
					}
					
					// When start and end share Y and the end lies ahead, the route runs from the
					// OCP point to the end, with pStart put in front.
					if (DMUtil.EqualY(pStart, downstreamEnd) && (pStart.X < downstreamEnd.X && direction == 1 || pStart.X > downstreamEnd.X && direction == -1))
					{
						polylinePoints = OneLineDiagram.FindClearPath(ptVerticalConnectionDevice, downstreamEnd, obstructionBoxes, standardSpacing, false, OneLineDiagram.EndSecondaryDirection.None, false, OneLineDiagram.EndSecondaryDirection.None, true);
						polylinePoints.Insert(0, pStart);
					}
					else if (Math.Abs(pStart.Y - downstreamEnd.Y) < standardSpacing)
					{
						// When Y differs by less than one spacing, the handling matches the
						// vertical case: pStart snaps to the end's height for multi-feeder panels,
						// or a movable downstream device is shifted vertically.
						FamilyInstance deviceModel2 = DeviceModelFromOneLine(panelDownstream);
						
						if (deviceModel2 != null && DistributionEquipment.IsPanel(deviceModel2) && DistributionEquipment.FindFeeders(deviceModel2).Count > 1)
						{
							pStart = new XYZ(pStart.X, downstreamEnd.Y, pStart.Z);
						}
						else if (!panelDownstreamFixed && panelDownstream.CanModifyOrReport())
						{
							DMUtil.Move(panelDownstream, new XYZ(0.0, pStart.Y - downstreamEnd.Y, 0.0), false);
							
							// Invalidate cache since panel was moved
							if (PanelConnectionCache != null)
							{
								PanelConnectionCache.Remove(panelDownstream.Id.GetIntValue());
							}
							
							downstreamEnd = new XYZ(downstreamEnd.X, pStart.Y, downstreamEnd.Z);
						}
						
						polylinePoints = OneLineDiagram.FindClearPath(pStart, downstreamEnd, obstructionBoxes, standardSpacing, false, OneLineDiagram.EndSecondaryDirection.None, false, OneLineDiagram.EndSecondaryDirection.None, true);
					}
					else if (ptVerticalConnectionDevice.X < ptDownstreamSecondary.X && direction == 1 || ptVerticalConnectionDevice.X > ptDownstreamSecondary.X && direction == -1)
					{
						polylinePoints = OneLineDiagram.FindClearPath(pStart, downstreamEnd, obstructionBoxes, standardSpacing, false, OneLineDiagram.EndSecondaryDirection.None, false, OneLineDiagram.EndSecondaryDirection.None, true);
					}
					else
					{
						// Stubs closer than one spacing are pushed apart equally. Example: spacing
						// 0.3 and gap 0.2 give offset 0.05 each, restoring a 0.3 gap.
						if (Math.Abs(ptVerticalConnectionDevice.X - ptDownstreamSecondary.X) < standardSpacing)
						{
							double offset = (standardSpacing - Math.Abs(ptVerticalConnectionDevice.X - ptDownstreamSecondary.X)) * 0.5;
							ptVerticalConnectionDevice = new XYZ(ptVerticalConnectionDevice.X + offset * direction, ptVerticalConnectionDevice.Y, 0.0);
							ptDownstreamSecondary = new XYZ(ptDownstreamSecondary.X - offset * direction, ptDownstreamSecondary.Y, 0.0);
						}
						
						polylinePoints = OneLineDiagram.FindClearPath(ptVerticalConnectionDevice, ptDownstreamSecondary, obstructionBoxes, standardSpacing, true, eDirUpstreamSec, true, eWireExitDir, true);
						polylinePoints.Insert(0, pStart);
						polylinePoints.Add(downstreamEnd);
					}
				}
				
				// Leaving the using block without CommitIfStarted means a transaction opened here
				// is disposed uncommitted, which Revit rolls back, together with any panel move
				// made above.
				if (polylinePoints == null)
				{
					return result;
				}
				
				// When the end was offset from an existing feeder, the unshifted end is appended
				// and IntersectFeederAndMakeParallel reshapes the route against that feeder's
				// segments.
				if (excludedPreviousSegment != null)
				{
					polylinePoints.Add(pointAfterLastFeeder);
					var allPrevSegments = FeederFromFeederSegment(excludedPreviousSegment);
					polylinePoints = IntersectFeederAndMakeParallel(polylinePoints, allPrevSegments, panelDownstream, feederCircuit.Id, standardSpacing);
				}
				
				// RemoveProblemPoints edits the list in place; fewer than two remaining points
				// cannot form a segment.
				OneLineDiagram.RemoveProblemPoints(ref polylinePoints);
				
				if (polylinePoints.Count < 2)
				{
					return result;
				}
				
				// The first segment uses the OCP symbol, or fsLine when there is no OCP. pStart is
				// then dropped, so InsertLines draws the rest with fsLine starting from the first
				// segment's end.
				firstLine = InsertLine(viewOneLine, polylinePoints[0], polylinePoints[1], typeOCP, true, tx);
				
				if (polylinePoints.Count > 2)
				{
					polylinePoints.RemoveAt(0);
					createdLines.AddRange(InsertLines(viewOneLine, polylinePoints, fsLine, tx));
				}
				
				ElementId modelOldId2 = null;
				FamilyInstance panelToDelete2 = null;
				
				if (modelDownstreamOld != null)
				{
					modelOldId2 = modelDownstreamOld.Id;
					panelToDelete2 = DeviceFromModel(modelDownstreamOld, viewOneLine.Id);
				}
				
				// DeleteFeeder runs inside the same transaction after the new lines exist, so
				// removing the old drawing and adding the new one commit or roll back together.
				DeleteFeeder(panelToDelete2, modelDownstreamOld, viewOneLine.Id, conduitNumber, feederCircuit);
				
				// firstLine is inserted at the front, so createdLines starts with the upstream
				// segment. The OCP flags are written only when a real OCP graphic or the loaded
				// OCP type was used.
				if (firstLine != null)
				{
					createdLines.Insert(0, firstLine);
					
					if (isOcpSegmentFlag)
					{
						SetIsDefaultSegment(firstLine, bDefaultOCP, familyNameOCP);
						SetIsFirstSegmentFromUpstream(firstLine, true);
						SetIsOCPSegment(firstLine, true);
					}
				}
				
				FamilyInstance panelUpstreamInstance = null;
				
				if (feederCircuit != null && feederCircuit.BaseEquipment != null)
				{
					panelUpstreamInstance = DeviceFromModel(feederCircuit.BaseEquipment, viewOneLine.Id);
				}
				
				// Every created segment is initialized with the downstream device, the upstream
				// device instance found from the circuit's base equipment, the old model id and
				// the conduit number.
				foreach (FamilyInstance line in createdLines)
				{
					InitializeLine(line, panelToDelete2, panelUpstreamInstance, feederCircuit, modelOldId2, conduitNumber, viewOneLine);
				}
				
				tx.CommitIfStarted(doc, txStarted);
			}
			
			// With no list given, the ID graphic is added now. Otherwise its data is added to
			// feederIdInfoList for the caller to place later.
			if (feederIdInfoList == null)
			{
				AddFeederIdSegment(feederCircuit, viewOneLine, typeId, familyNameId, idOrientation, ocpLength);
			}
			else
			{
				feederIdInfoList.Add(new OneLineDiagram.InsertFeederIdSegmentInfo(createdLines, feederCircuit, typeId, familyNameId, idOrientation, ocpLength));
			}
			
			AddFeederLinkIds(createdLines, true);
			
			// segments is assigned only when at least one line was created.
			if (createdLines.Count > 0)
			{
				result.segments = createdLines;
			}
			
			// InsertBreakerLabel receives firstLine even when no line was drawn, and its result is
			// returned as ocpLabel.
			result.ocpLabel = InsertBreakerLabel(firstLine, typeBreaker, viewOneLine.Id);
			
			return result;
		}
	}
}
