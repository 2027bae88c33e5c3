/*
 * Records which OCP and feeder ID graphics belong on one-line diagram feeder segments, and fills
 * them in where they are missing. FeederGraphicSegment wraps one feeder instance. It writes a
 * chosen family and type into either the downstream panel's stored info or its circuit, then
 * refreshes the segment's flags. The upstream and downstream updater classes receive feeder
 * instances through AddFeeder and group them by connection number and view, or by circuit and
 * view. Their UpdateMissing then converts or splits a segment to carry a missing OCP graphic and
 * adds missing feeder ID segments. Caches creates the shared dictionaries when the first instance
 * is built and clears them, closing opened graphic documents, when the last instance is disposed.
 */
using System;
using System.IO;
using System.Xml.XPath;
using System.Xml.Xsl;
using System.Security;
using System.Collections.Generic;
using System.Collections;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media.Media3D;
using Newtonsoft.Json;
using Autodesk.Revit.UI;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using View = Autodesk.Revit.DB.View;




namespace ZallaNix
{
	public static partial class OneLineDiagram
	{
		public partial class FeederGraphicSegment
		{
			/// <summary>
			/// Starts its own Transaction, so it must be called while no other transaction is open
			/// on the feeder's document.
			/// </summary>
			public void UpdatePanelFeederId(string sFamily, string sType)
			{
				// ModelDownstreamPanel is recomputed on each access; with no valid panel
				// downstream, nothing is written.
				if (ModelDownstreamPanel == null || !ModelDownstreamPanel.IsValidObject) { return; }

				DMElementInfo eiPanelInfo = ElementInfo.GetPanelInfo(ModelDownstreamPanel);
				string sConnectionNumber = "";
				// Connection numbers other than 2 use the unsuffixed keys; for example, connection
				// 2 writes "sFeederIdFamily2" and connection 1 writes "sFeederIdFamily".
				if (iConnectionNumber == 2) sConnectionNumber = "2";
				using (Transaction tr = new Transaction(Feeder.Document, "UpdatePanelFeederId"))
				{
					tr.Start();
					// Marks the feeder ID source as custom before the family and type are stored
					// beside it.
					eiPanelInfo.SetInt("iFeederIdFamily" + sConnectionNumber, OneLineDiagram.FeederIdFieldValue.iCustom);
					eiPanelInfo.SetString("sFeederIdFamily" + sConnectionNumber, sFamily);
					eiPanelInfo.SetString("sFeederIdType" + sConnectionNumber, sType);
					// The info is saved inside the open transaction, before Commit, so the changes
					// become part of it.
					eiPanelInfo.SaveDuringTransaction();
					tr.Commit();
				}
			}

			public void UpdateCircuitOCP(string sFamily, string sType)
			{
				SetOCPFamilyAndType(this.ModelCircuit, sFamily, sType);
			}

			public void UpdateCircuitFeederId(string sFamily, string sType)
			{
				SetFeederIdFamilyAndType(this.ModelCircuit, sFamily, sType);
			}

			/// <summary>
			/// A downstream panel takes precedence over the circuit; with neither, only the segment
			/// flags below are updated.
			/// </summary>
			public void UpdateModelandFeederOCP(string sFamily, string sType, int iGroupId)
			{
				if (ModelDownstreamPanel != null)
				{
					UpdatePanelOCP(sFamily, sType);
				}
				else if (ModelCircuit != null)
				{
					UpdateCircuitOCP(sFamily, sType);
				}

				// Flag updates run even when no model element was changed, each in its own
				// transaction.
				UpdateIsDefaultSegment(sFamily, iGroupId);
				UpdateIsOCPSegment();
			}


			public void UpdateModelandFeederId(string sFamily, string sType, int iGroupId)
			{
				if (ModelDownstreamPanel != null)
				{
					UpdatePanelFeederId(sFamily, sType);
				}
				else if (ModelCircuit != null)
				{
					UpdateCircuitFeederId(sFamily, sType);
				}

				UpdateIsDefaultSegment(sFamily, iGroupId);
				UpdateIsFeederIdSegment();
			}


			/// <summary>
			/// Returns the circuit's stored feeder ID when a circuit is found, otherwise the
			/// document default from FeederTagGroupModel; returns false with empty strings only
			/// when there is no feeder.
			/// </summary>
			public bool GetFeederIdFamilyAndType(out string sFamily, out string sType)
			{
				if (ModelCircuit != null)
				{
					OneLineDiagram.GetFeederIdFamilyAndType(ModelCircuit, out sFamily, out sType);
					return true;
				}
				else if (Feeder != null)
				{
					FeederTagGroupModel ftgm = new FeederTagGroupModel();
					ftgm.SetDefaultFamily(Feeder.Document);
					sFamily = ftgm.FeederIdGraphic;
					sType = ftgm.FeederIdType;
					return true;
				}
				sFamily = "";
				sType = "";
				return false;
			}

			/// <summary>
			/// Reads the connection number and circuit id from the feeder's info once; es keeps
			/// that circuit, while ModelCircuit looks it up again on every access.
			/// </summary>
			public FeederGraphicSegment(FamilyInstance fiFeeder)
			{
				Feeder = fiFeeder;
				DMElementInfo ei = ElementInfo.GetOneLineInstanceElectricalSystemInfo(Feeder);
				iConnectionNumber = ei.GetInt("iConnectionNumber");
				es = fiFeeder.Document.GetElement(ei.GetId("idCircuit")) as ElectricalSystem;
				IsDefaultSegment = GetIsDefaultSegment(Feeder);
				FeederGraphicSegmentImpl(ei);
			}

			/// <summary>
			/// Recomputed on each get; yields null when nothing is downstream or the downstream
			/// device is not a panel.
			/// </summary>
			public FamilyInstance ModelDownstreamPanel
			{
				get
				{
					FamilyInstance fi = DownStreamDeviceModelFromFeeder(Feeder);
					if (fi != null && DistributionEquipment.IsPanel(fi))
					{
						return fi;
					}
					return null;
				}
			}

            /// <summary>
            /// Re-reads idCircuit from the feeder's info on every access; null when the id does not
            /// resolve to an ElectricalSystem.
            /// </summary>
            public ElectricalSystem ModelCircuit
            {
                get
                {
					DMElementInfo ei = ElementInfo.GetOneLineInstanceElectricalSystemInfo(Feeder);
					return Feeder.Document.GetElement(ei.GetId("idCircuit")) as ElectricalSystem;
				}
            }

			ElectricalSystem es { get; set; }

			public bool IsDefaultSegment { get; set; }
			public FamilyInstance Feeder { get; set; }
			public int iConnectionNumber { get; set; }

			/// <summary>
			/// Writes the current IsDefaultSegment value with the given graphic and group id inside
			/// its own transaction, so no other transaction may be open.
			/// </summary>
			public void UpdateIsDefaultSegment(string sGraphics, int iGroupId)
			{
				using (Transaction trans = new Transaction(Feeder.Document, "UpdateIsDefaultSegment"))
				{
					trans.Start();
					SetIsDefaultSegment(Feeder, IsDefaultSegment, sGraphics, iGroupId);
					trans.Commit();
				}
			}
		}
		/// <summary>
		/// Collects the feeder segments upstream of fiModel, keyed by (connection number, owner
		/// view), then adds the OCP graphics and feeder ID segments missing from each key.
		/// </summary>
		private class UpdateUpstreamOCPAndFeederIdClass
		{
			public UpdateUpstreamOCPAndFeederIdClass(FamilyInstance _fiModel)
			{
				fiModel = _fiModel;
				IsPanel = DistributionEquipment.IsPanel(fiModel);
				fiOCPSegment = new Dictionary<Tuple<int, ElementId>, FamilyInstance>();
				fiFeederIdSegment = new Dictionary<Tuple<int, ElementId>, FamilyInstance>();
				fiFirstSegment = new Dictionary<Tuple<int, ElementId>, FamilyInstance>();
				segmentsInView = new Dictionary<Tuple<int, ElementId>, List<FamilyInstance>>();
				viewList0 = new List<ElementId>();
				viewList1 = new List<ElementId>();
				viewList2 = new List<ElementId>();
				viewList = new Dictionary<int, List<ElementId>>();
				sOCPFamily1 = ""; sOCPType1 = ""; sOCPFamily2 = ""; sOCPType2 = "";
			}

			private FamilyInstance fiModel { get; set; }
			private bool IsPanel { get; set; }
			/// <summary>
			/// For each key, only the first segment added with the matching flag is kept.
			/// </summary>
			private IDictionary<Tuple<int, ElementId>, FamilyInstance> fiOCPSegment { get; set; }
			private IDictionary<Tuple<int, ElementId>, FamilyInstance> fiFeederIdSegment { get; set; }
			private IDictionary<Tuple<int, ElementId>, FamilyInstance> fiFirstSegment { get; set; }
			private IDictionary<Tuple<int, ElementId>, List<FamilyInstance>> segmentsInView { get; set; }
			/// <summary>
			/// Distinct owner view ids per connection number; UpdateMissing gathers them into
			/// viewList under keys 0, 1 and 2.
			/// </summary>
			private List<ElementId> viewList0 { get; set; }
			private List<ElementId> viewList1 { get; set; }
			private List<ElementId> viewList2 { get; set; }
			private IDictionary<int, List<ElementId>> viewList { get; set; }

			/// <summary>
			/// Filled by GetFamilyAndType; slot 2 holds connection 2, and slot 1 holds every other
			/// connection.
			/// </summary>
			private string sOCPFamily1 { get; set; }
			private string sOCPType1 { get; set; }
			private string sOCPFamily2 { get; set; }
			private string sOCPType2 { get; set; }

			public void AddFeeder(FamilyInstance fiNewFeeder)
			{
				DMElementInfo ei = ElementInfo.GetOneLineInstanceDeviceInfo(fiNewFeeder);
				var iConnectionNumber = ei.GetInt("iConnectionNumber");
				// A feeder with connection number 0 is stored under 1, so it joins connection 1's
				// key and view list; for example, connection 0 in view V gives key (1, V).
				if (iConnectionNumber == 0) iConnectionNumber = 1;
				var tuple = new Tuple<int, ElementId>(iConnectionNumber, fiNewFeeder.OwnerViewId);
				// A later segment carrying the same flag for an existing key is ignored rather
				// than replacing the first.
				if (ei.GetBool("IsOCPSegment") && !fiOCPSegment.ContainsKey(tuple))
				{
					fiOCPSegment.Add(tuple, fiNewFeeder);
				}
				if (ei.GetBool("IsFeederIdSegment") && !fiFeederIdSegment.ContainsKey(tuple))
				{
					fiFeederIdSegment.Add(tuple, fiNewFeeder);
				}
				if (ei.GetBool("IsFirstSegmentFromUpstream") && !fiFirstSegment.ContainsKey(tuple))
				{
					fiFirstSegment.Add(tuple, fiNewFeeder);
				}

				// Every segment is also listed under its key in arrival order, whatever its flags.
				List<FamilyInstance> viewList = new List<FamilyInstance>();
				if (segmentsInView.ContainsKey(tuple))
				{
					viewList = segmentsInView[tuple];
				}
				viewList.Add(fiNewFeeder);
				segmentsInView[tuple] = viewList;

				switch (iConnectionNumber)
				{
					case 0:
						if (!viewList0.Contains(fiNewFeeder.OwnerViewId)) viewList0.Add(fiNewFeeder.OwnerViewId);
						break;
					case 1:
						if (!viewList1.Contains(fiNewFeeder.OwnerViewId)) viewList1.Add(fiNewFeeder.OwnerViewId);
						break;
					case 2:
						if (!viewList2.Contains(fiNewFeeder.OwnerViewId)) viewList2.Add(fiNewFeeder.OwnerViewId);
						break;
				}
			}

			/// <summary>
			/// Call once, after every AddFeeder: viewList.Add throws ArgumentException if the keys
			/// are already present from an earlier call.
			/// </summary>
			public void UpdateMissing()
			{
				if (fiModel == null || !fiModel.IsValidObject) return;
				viewList.Add(0, viewList0);
				viewList.Add(1, viewList1);
				viewList.Add(2, viewList2);

				// OCP runs first because UpdateMissingFeederId reads the OCP family and type names
				// that GetFamilyAndType sets during UpdateMissingOCP.
				UpdateMissingOCP();
				UpdateMissingFeederId();
			}

			/// <summary>
			/// A panel takes the upstream OCP stored for the given connection. Other devices take
			/// it from their circuits of type Circuit with base equipment, and the last matching
			/// circuit overwrites earlier ones. With no match, both names stay empty.
			/// </summary>
			private void GetFamilyAndType(int iConnectionNumber)
			{
				string FamilyName = "";
				string TypeName = "";
				if (IsPanel)
				{
					PanelUpstreamOCPFamilyAndType(fiModel, iConnectionNumber, out FamilyName, out TypeName);
				}
				if (!IsPanel)
				{
					MEPModel mm = fiModel.MEPModel;
					if (mm != null)
					{
						foreach (ElectricalSystem ec in mm.GetElectricalSystems())
						{
							if (ec.CircuitType == CircuitType.Circuit && ec.BaseEquipment != null)
							{
								GetOCPFamilyAndType(ec, out FamilyName, out TypeName);
							}
						}
					}
				}
				if (iConnectionNumber != 2)
				{
					sOCPFamily1 = FamilyName;
					sOCPType1 = TypeName;
				}
				else
				{
					sOCPFamily2 = FamilyName;
					sOCPType2 = TypeName;
				}
			}


			/// <summary>
			/// Tries the segments in list order and returns the first valid feeder produced by a
			/// successful split, or null when none splits.
			/// </summary>
			private FamilyInstance FindValidSegmentToSplit(List<FamilyInstance> segmentList)
			{
				foreach (FamilyInstance fiSegment in segmentList)
				{
					View vThisView = fiModel.Document.GetElement(fiSegment.OwnerViewId) as View;
					XYZ ptSplit = null;
					if (!OneLineDiagram.SplitSegment(fiSegment, vThisView, ref ptSplit, out FamilyInstance fiFeeder)) { continue; };
					if (fiFeeder != null && fiFeeder.IsValidObject)
					{
						return fiFeeder;
					}
				}
				return null;
			}

			/// <summary>
			/// Rejects the segment already holding the feeder ID for this key, so OCP and feeder ID
			/// never land on the same segment; otherwise only default segments qualify.
			/// </summary>
			private bool IsViableOCPSegment(FamilyInstance fiToTest, Tuple<int, ElementId> conViewPair)
			{
				if (fiFeederIdSegment.ContainsKey(conViewPair) && fiFeederIdSegment[conViewPair] == fiToTest) return false;
				else if (OneLineDiagram.GetIsDefaultSegment(fiToTest)) return true;
				else return false;
			}

			/// <summary>
			/// Only connections 1 and 2 are processed; views collected under 0 are not visited.
			/// </summary>
			public void UpdateMissingOCP()
			{
				List<int> list = new List<int>() { 1, 2 };
				foreach (int iConnectionNumber in list)
				{
					// Loads this connection's OCP family and type before they are tested in the
					// condition below.
					GetFamilyAndType(iConnectionNumber);
					foreach (ElementId veId in viewList[iConnectionNumber])
					{
						Tuple<int, ElementId> conView = new Tuple<int, ElementId>(iConnectionNumber, veId);
						// && binds tighter than ||, so the key is processed when this connection's
						// OCP family is not NoneFile and no OCP segment is recorded for it.
						if ((iConnectionNumber == 1 && sOCPFamily1 != FeederGraphics.NoneFile || iConnectionNumber == 2 && sOCPFamily2 != FeederGraphics.NoneFile) && !fiOCPSegment.ContainsKey(conView))
						{
							// Create possible segment list
							List<FamilyInstance> list2 = new List<FamilyInstance>();
							// list2 is the list stored in segmentsInView, not a copy, so the
							// insert below also changes that entry; it puts the first segment from
							// upstream at the front so it is tried first.
							if (segmentsInView.ContainsKey(conView)) list2 = segmentsInView[conView];
							if (fiFirstSegment.ContainsKey(conView)) list2.Insert(0, fiFirstSegment[conView]);

							// Find out if one of the possible segments is viable to convert
							FamilyInstance fiToConvert = null;
							foreach (FamilyInstance fi in list2)
							{
								if (IsViableOCPSegment(fi, conView))
								{
									fiToConvert = fi;
									break;
								}
							}
							// If not, split the first one that can be split.
							if (fiToConvert == null || !fiToConvert.IsValidObject)
							{
								// Only when no existing segment qualifies is a segment split to
								// make a new one; keys where nothing splits are skipped.
								fiToConvert = FindValidSegmentToSplit(list2);
							}
							if (fiToConvert == null || !fiToConvert.IsValidObject)
							{
								continue;
							}
							var eiSegment = ElementInfo.GetOneLineInstanceDeviceInfo(fiToConvert);
							// The upstream device is read from the chosen segment's
							// idPanelUpstream and is null when that id does not resolve to a
							// FamilyInstance.
							FamilyInstance fiUpstreamDevice = fiModel.Document.GetElement(eiSegment.GetId("idPanelUpstream")) as FamilyInstance;
							// Here fiModel is passed after the upstream device, whereas the
							// downstream class passes fiModel first.
							OneLineDiagram.UpdateOCPFeederGraphic(ref fiToConvert, fiUpstreamDevice, fiModel, false, true);
						}
					}
				}
			}
			/// <summary>
			/// Relies on UpdateMissing having filled viewList and on UpdateMissingOCP having set
			/// the OCP names used for the graphic length.
			/// </summary>
			public void UpdateMissingFeederId()
			{
				Document doc = fiModel.Document;
				// The first feeder circuit from FindFeeders is paired with connection 1, and every
				// later circuit with 2; for example, three feeders map to 1, 2, 2.
				int iConnectionNumber = 1;
				foreach (ElectricalSystem es in DistributionEquipment.FindFeeders(fiModel))
				{
					foreach (ElementId veId in viewList[iConnectionNumber])
					{
						Tuple<int, ElementId> conView = new Tuple<int, ElementId>(iConnectionNumber, veId);
						if (!fiFeederIdSegment.ContainsKey(conView))
						{
							string sFamily;
							FamilySymbol fsGraphic;
							int iCustomWidth = 0;
							// When no feeder ID symbol loads for the circuit, nothing is added for
							// this key.
							OneLineDiagram.LoadFeederIdGraphic(es, doc, out sFamily, out fsGraphic);
							if (fsGraphic != null)
							{
								if (segmentsInView.TryGetValue(conView, out List<FamilyInstance> fiSegmentList) && fiSegmentList.Count > 0)
								{
									// Stays 0 when the view id does not resolve to a View.
									double vLen = 0;
									View vThisView = doc.GetElement(veId) as View;
									if (vThisView != null)
									{
										FamilySymbol fsOCP2, fsOCP1;
										if (iConnectionNumber == 1)
										{
											LoadFeederSegmentGraphic(sOCPFamily1, sOCPType1, doc, out fsOCP2, out fsOCP1, true);
										}
										else
										{
											LoadFeederSegmentGraphic(sOCPFamily2, sOCPType2, doc, out fsOCP2, out fsOCP1, true);
										}
										// The length of the second OCP symbol in this view is
										// passed on to AddFeederIdSegment with the segment list.
										vLen = GetOCPLength(fsOCP2, vThisView);
									}
									OneLineDiagram.AddFeederIdSegment(fiSegmentList, fsGraphic, sFamily, iCustomWidth, vLen);
								}
							}
						}
					}
					iConnectionNumber = 2;
				}
			}
		}
		/// <summary>
		/// Collects feeder segments leading to downstream devices, with one record per (circuit id,
		/// view id) pair, then adds missing OCP graphics and feeder ID segments to each pair.
		/// </summary>
		private class UpdateDownstreamOCPAndFeederIdClass
		{
			public UpdateDownstreamOCPAndFeederIdClass(FamilyInstance _fiModel)
			{
				fiModel = _fiModel;
				doc = fiModel.Document;
				downstreamInfoDict = new Dictionary<Tuple<ElementId, ElementId>, DownStreamInfoClass>();
			}
			/// <summary>
			/// Accumulated state for one circuit and view: whether any segment already carries the
			/// OCP or the feeder ID, and which segment is first from upstream.
			/// </summary>
			private class DownStreamInfoClass
			{
				public DownStreamInfoClass()
				{
					iConnectionNumber = 0;
					idDownstreamDevice = null;
					idCircuit = null;
					OCPSegment_Found = false;
					FeederIdSegment_Found = false;
				}
				public int iConnectionNumber { get; set; }
				public ElementId idDownstreamDevice { get; set; }
				public ElementId idCircuit { get; set; }
				public bool OCPSegment_Found { get; set; }
				public bool FeederIdSegment_Found { get; set; }
				public FamilyInstance FirstSegment { get; set; }
			}

			private FamilyInstance fiModel { get; set; }
			private Document doc { get; set; }
			private IDictionary<Tuple<ElementId, ElementId>, DownStreamInfoClass> downstreamInfoDict { get; set; }

			/// <summary>
			/// Feeders with no downstream device are ignored. An existing record for the pair is
			/// reused, so the found flags only ever turn on, and the first feeder's downstream
			/// device id is kept.
			/// </summary>
			public void AddFeeder(FamilyInstance fiFeeder)
			{
				DMElementInfo ei = ElementInfo.GetOneLineInstanceDeviceInfo(fiFeeder);
				ElementId idCircuit = ei.GetId("idCircuit");
				var tuple = new Tuple<ElementId, ElementId>(idCircuit, fiFeeder.OwnerViewId);
				ElementId idDownstreamDevice = ei.GetId("idDeviceDownstream");
				if (idDownstreamDevice != ElementId.InvalidElementId)
				{
					DownStreamInfoClass di = new DownStreamInfoClass();
					di.idDownstreamDevice = idDownstreamDevice;
					if (downstreamInfoDict.ContainsKey(tuple))
					{
						di = downstreamInfoDict[tuple];
					}
					di.idCircuit = idCircuit;
					// The connection number is overwritten by each added feeder, so the last one
					// added for the pair is used.
					di.iConnectionNumber = ei.GetInt("iConnectionNumber");
					if (OneLineDiagram.GetIsOCPSegment(fiFeeder)) di.OCPSegment_Found = true;
					// The feeder ID flag is read as a parameter through DMUtil, unlike the OCP
					// flag and the first-segment flag.
					if (DMUtil.GetParamBool(fiFeeder, "IsFeederIdSegment")) di.FeederIdSegment_Found = true;
					if (ei.GetBool("IsFirstSegmentFromUpstream")) di.FirstSegment = fiFeeder;
					downstreamInfoDict[tuple] = di;
				}
			}

			/// <summary>
			/// For each pair, a resolved downstream device supplies its upstream OCP for the
			/// recorded connection; otherwise fiModel's downstream OCP is used.
			/// </summary>
			public void UpdateMissing()
			{
				string sFamilyName = "";
				string sTypeName = "";
				DMElementInfo ei = ElementInfo.GetPanelOrFamilyInstanceInfo(this.fiModel);
				foreach (var kvp in downstreamInfoDict)
				{
					var conView = kvp.Key;
					var vId = conView.Item2;
					var di = kvp.Value;
					FamilyInstance fiDevice = null;
					if (di.idDownstreamDevice != null)
					{
						fiDevice = doc.GetElement(di.idDownstreamDevice) as FamilyInstance;
					}
					if (fiDevice != null)
					{
						PanelUpstreamOCPFamilyAndType(fiDevice, di.iConnectionNumber, out sFamilyName, out sTypeName);
					}
					else
					{
						PanelDownStreamOCPFamilyAndType(this.fiModel, doc, out sFamilyName, out sTypeName);
					}
					// The OCP graphic is placed only when the type is not NoneName and no segment
					// of the pair has it yet; the first segment from upstream is preferred.
					if (sTypeName != FeederGraphics.NoneName && !di.OCPSegment_Found)
					{
						if (di.FirstSegment != null)
						{
							var fiFeeder = di.FirstSegment;
							// fiModel goes first as the upstream device; fiDevice may be null when
							// the downstream id did not resolve.
							OneLineDiagram.UpdateOCPFeederGraphic(ref fiFeeder, fiModel, fiDevice, false, true);
						}
						else
						{
							FamilyInstance fiFeeder = null;
							// Searches fiModel's OL_Circuit id list; ids that are not family
							// instances are skipped.
							foreach (ElementId idFeeder in ei.GetIdList("OL_Circuit"))
							{
								Element ele = doc.GetElement(idFeeder);
								FamilyInstance fiCheck = ele as FamilyInstance;
								if (fiCheck != null)
								{
									DMElementInfo da = ElementInfo.GetOneLineInstanceDeviceInfo(fiCheck);
									// Chooses the first one-line feeder in OL_Circuit, in this view
									// and circuit, that ends at the same downstream device.
									if (di.idDownstreamDevice == da.GetId("idDeviceDownstream") && da.GetBool("bOneLineFeeder") && fiCheck.OwnerViewId == vId && da.GetId("idCircuit") == di.idCircuit)
									{
										fiFeeder = fiCheck;
										break;
									}
								}
							}
							if (fiFeeder != null)
							{
								OneLineDiagram.UpdateOCPFeederGraphic(ref fiFeeder, fiModel, fiDevice, false, true);
							}
						}
					}

					// The feeder ID check runs for every pair, whether or not an OCP graphic was
					// placed above.
					ElectricalSystem es = null;
					if (di.idCircuit != null)
					{
						es = doc.GetElement(di.idCircuit) as ElectricalSystem;
					}
					if (es != null && !di.FeederIdSegment_Found)
					{
						string sFeederIdFamily;
						FamilySymbol fsFeederIdSymbol;
						int iCustomWidth = 0;

						OneLineDiagram.LoadFeederIdGraphic(es, doc, out sFeederIdFamily, out fsFeederIdSymbol);
						if (fsFeederIdSymbol != null)
						{
							View vThisView = doc.GetElement(vId) as View;
							if (vThisView != null)
							{
								// Uses the OCP family and type found for this pair to get the OCP
								// graphic's length in the view.
								LoadFeederSegmentGraphic(sFamilyName, sTypeName, doc, out FamilySymbol fsOCP2, out FamilySymbol fsOCP1, true);
								var vLen = OneLineDiagram.GetOCPLength(fsOCP2, vThisView);
								// This overload takes the circuit and view, where the upstream
								// class passes its segment list.
								OneLineDiagram.AddFeederIdSegment(es, vThisView, fsFeederIdSymbol, sFeederIdFamily, iCustomWidth, vLen);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// One tag record per entry: the tag's family symbol, its offset from the graphic, and a
		/// template tag; GraphicFileTagsCache keeps a list of them per string key.
		/// </summary>
		public class TagInfoCacheEntry
		{
			public FamilySymbol familySymbolTag;
			public XYZ tagOffsetFromGraphic;
			public IndependentTag itGraphicTemplate;

			public TagInfoCacheEntry()
			{
			}
		}

		/// <summary>
		/// Reference-counted through iCacheCount. For example, an outer instance raises the count
		/// to 1 and creates the caches, an inner one raises it to 2 and reuses them, and only the
		/// outer Dispose, returning it to 0, clears them.
		/// </summary>
		public class Caches : IDisposable
		{
			public Caches()
			{
				OneLineDiagram.iCacheCount++;
				// Only the first live instance creates the dictionaries; later ones share whatever
				// exists.
				if (OneLineDiagram.iCacheCount == 1)
				{
					OneLineDiagram.FeederIDGraphicCache = new Dictionary<string, FamilySymbol>();
					OneLineDiagram.FeederSegmentGraphicCache = new Dictionary<string, Tuple<FamilySymbol, FamilySymbol>>();
					OneLineDiagram.IDWidthCache = new Dictionary<int, Tuple<double, double>>();
					OneLineDiagram.PanelConnectionCache = new Dictionary<int, Tuple<OneLineDiagram.PanelConnectionInfo, OneLineDiagram.PanelConnectionInfo, OneLineDiagram.PanelConnectionInfo>>();
					OneLineDiagram.PanelConnectionFamilyExtractCache = new Dictionary<int, OneLineDiagram.PanelConnectionFamilyExtract>();
					cache_FamilySymbolList = new Dictionary<string, ObservableCollection<string>>();
					cache_DefaultSymbolList = new Dictionary<string, string>();
					OpenedGraphicProjectCache = new Dictionary<string, Document>();
					GraphicFileTagsCache = new Dictionary<string, List<TagInfoCacheEntry>>();
					SegmentBoxWidthCache = new Dictionary<int, double>();
				}
			}

			public void Dispose()
			{
				OneLineDiagram.iCacheCount--;
				// Testing <= 0 and resetting to 0 keeps an extra Dispose from leaving the count
				// negative.
				if (OneLineDiagram.iCacheCount <= 0)
				{
					OneLineDiagram.iCacheCount = 0;
					OneLineDiagram.FeederIDGraphicCache = null;
					OneLineDiagram.FeederSegmentGraphicCache = null;
					OneLineDiagram.IDWidthCache = null;
					OneLineDiagram.PanelConnectionCache = null;
					OneLineDiagram.PanelConnectionFamilyExtractCache = null;
					cache_FamilySymbolList = null;
					cache_DefaultSymbolList = null;
					OneLineDiagram.GraphicFileTagsCache = null;
					OneLineDiagram.SegmentBoxWidthCache = null;
					// Cached documents are closed without saving; an exception from one Close is
					// swallowed so the rest still close and the cache is cleared.
					if (OpenedGraphicProjectCache != null)
					{
						foreach (Document doc in OpenedGraphicProjectCache.Values)
						{
							if (doc != null && doc.IsValidObject)
							{
								try
								{
									doc.Close(false);
								}
								catch
								{
								}
							}
						}
						OpenedGraphicProjectCache = null;
					}
				}
			}

			public void PanelsMoved()
			{
				// Replaces only the panel connection cache with an empty dictionary; the other
				// caches keep their entries.
				PanelConnectionCache = null;
				PanelConnectionCache = new Dictionary<int, Tuple<PanelConnectionInfo, PanelConnectionInfo, PanelConnectionInfo>>();
			}
		}

		/// <summary>
		/// Checks that graphic files exist under the application data path and shows one error
		/// listing those not found; each call works on its own instance.
		/// </summary>
		public class CheckFamilyExistsClass
		{
			public static void CheckFamilyExists(Document doc, string sFamilyName, CallFromEnum callFrom = CallFromEnum.GENERAL)
			{
				// A single name is wrapped in a one-item list and goes through the same check.
				CheckFamilyExists(doc, new List<string>() { sFamilyName }, callFrom);
			}

			public static void CheckFamilyExists(Document doc, List<string> sFileNameList, CallFromEnum callFrom = CallFromEnum.GENERAL)
			{
				CheckFamilyExistsClass cfec = new CheckFamilyExistsClass(doc, sFileNameList, callFrom);
				// Checks first and then warns; WarnUser shows nothing when every file is found.
				cfec.CheckFamilies();
				cfec.WarnUser();
			}
			private List<string> sFamiliesToCheck = new List<string>();
			private List<string> sFamiliesNotFound = new List<string>();
			private Document doc = null;

			public enum CallFromEnum
			{
				TEXT_CUSTOMIZATION,
				GENERAL
			}
			private CallFromEnum callFrom = CallFromEnum.GENERAL;
			private CheckFamilyExistsClass(Document doc, List<string> sFileNameList, CallFromEnum callFrom = CallFromEnum.GENERAL)
			{
				// Distinct means a name given twice is checked and reported once.
				sFamiliesToCheck = sFileNameList.Distinct().ToList();
				this.doc = doc;
				this.callFrom = callFrom;
			}

			private void CheckFamilies()
			{
				foreach (string sFileName in sFamiliesToCheck)
				{
					if (sFileName == null || sFileName == "") { continue; }
					// The diagram placeholder name is skipped, so it is never reported as missing.
					if (sFileName == InsertedOnDiagramPlaceholder)
					{
						continue;
					}
					if (!DoesProjectFileExist(sFileName))
					{
						sFamiliesNotFound.Add(sFileName);
					}
				}
			}

			private void WarnUser()
			{
				if (sFamiliesNotFound == null || sFamiliesNotFound.Count == 0) return;
				string sMessage = "The following graphic files could not be found:\n\n";
				foreach (string sName in sFamiliesNotFound)
				{
					if (sName == null || sName == "") { continue; }
					sMessage += "- " + sName + "\n";
				}
				// TEXT_CUSTOMIZATION adds a spelling hint, and GENERAL appends the shared warning
				// text.
				if (callFrom == CallFromEnum.TEXT_CUSTOMIZATION)
				{
					sMessage += "\nCheck the spelling of the graphic file name and confirm that it exists in your customization folder.";
				}

				if (callFrom == CallFromEnum.GENERAL)
				{
					sMessage += OneLineDiagram.CheckFamilyExists_Warning;
				}
				DMUtil.MessageBoxError(sMessage);
			}

			/// <summary>
			/// A name counts as found when either its .rvt or its .rfa file exists at the
			/// application data path; an empty name is always reported missing.
			/// </summary>
			private bool DoesProjectFileExist(string sFileName)
			{
				string pPath = FileVersioning.AppDataFilePath(doc, sFileName, ".rvt", true);
				string sPath = FileVersioning.AppDataFilePath(doc, sFileName, ".rfa", true);
				if (sFileName == "" || (!System.IO.File.Exists(pPath) && !System.IO.File.Exists(sPath)))
				{
					return false;
				}
				return true;
			}
		}
		private partial class Edit_CheckListForDifferentTypeClass
		{
			private Document doc;
		}
	}
}
