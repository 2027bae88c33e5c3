/*
 * Implements two one-line diagram commands, each linking graphic family instances to the model
 * electrical equipment they stand for. ConnectUI_Impl has the user pick a downstream graphic and
 * then an upstream graphic. It resolves each pick to a model device, or the upstream pick to a
 * circuit, and connects them in the model. It then redraws the feeder graphics in every view
 * showing the pair. CreateDeviceImpl gathers choices from a dialog, creates the model equipment
 * and has the user place its one-line graphic. It then sets electrical parameters and links the
 * two. Each command runs inside a TransactionGroup so its sub-transactions can be merged or rolled
 * back together.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using ZallaNix;
using ZallaNix.Utilities.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZallaNix
{
	public static partial class OneLineDiagram
	{
		/// <summary>
		/// The getter returns a fixed parameter-name string on every call; SegmentVertical below
		/// works the same way.
		/// </summary>
		public static string SegmentLength
		{
			get { return "DME_SegmentLength"; }
		}

		public static string SegmentVertical
		{
			get { return "DME_SegmentVertical"; }
		}

		#region ConnectImpl

		/// <summary>
		/// The user picks twice, downstream first and then upstream. Cancelling either pick exits
		/// silently. An InvalidOperationException from PickObject means the active view does not
		/// allow picking, so a message is shown before exiting.
		/// </summary>
		public static void ConnectUI_Impl(UIDocument uidoc, string commandName)
		{
			Document doc = uidoc.Document;
			View currentView = doc.ActiveView;
			ElementId downstreamDeviceId; //Device to be powered by the upstream device.
			try
			{
				Reference r = uidoc.Selection.PickObject(ObjectType.Element, "Select distribution equipment or device to be powered:");
				downstreamDeviceId = r.ElementId;
			}
			catch (Autodesk.Revit.Exceptions.OperationCanceledException)
			{
				return;
			}
			catch (Autodesk.Revit.Exceptions.InvalidOperationException)
			{
				DMUtil.MessageBox("You cannot run this command in the current view.");
				return;
			}
			// The picked element is reduced to a family instance and then to its linked model
			// device. Without a device the command stops before the second pick, so nothing has
			// been changed.
			Element downstreamDevice = doc.GetElement(downstreamDeviceId);
			FamilyInstance downstreamOneLine = DMUtil.GetFamilyInstanceFromElement(downstreamDevice);

			FamilyInstance downstreamModelDevice = DeviceModelFromOneLine(downstreamOneLine);
			if (downstreamModelDevice == null)
			{
				DMUtil.MessageBox("Selected device is not connected to equipment in the model.");
				return;
			}
			ElementId upstreamOrSystemId;
			try
			{
				Reference r2 = uidoc.Selection.PickObject(ObjectType.Element, "Select upstream distribution equipment or circuit to power it from:");
				upstreamOrSystemId = r2.ElementId;
			}
			catch (Autodesk.Revit.Exceptions.OperationCanceledException)
			{
				return;
			}
			catch (Autodesk.Revit.Exceptions.InvalidOperationException)
			{
				DMUtil.MessageBox("You cannot run this command in the current view.");
				return;
			}
			Element upstreamDeviceOrCircuit = doc.GetElement(upstreamOrSystemId);

			// The upstream pick may resolve to a device, a circuit or both. If a device is found,
			// the branch below uses it and the circuit is ignored.
			FamilyInstance upstreamFi = DMUtil.GetFamilyInstanceFromElement(upstreamDeviceOrCircuit);
			FamilyInstance upstreamModelDevice = DeviceModelFromOneLine(upstreamFi);
			ElectricalSystem upstreamCircuit = CircuitModelFromOneLine(upstreamFi);
			if (upstreamModelDevice == null && upstreamCircuit == null)
			{
				DMUtil.MessageBox("Selected device is not connected to equipment in the model.");
				return;
			}
			using (TransactionGroup trans = new TransactionGroup(doc, commandName))
			{
				trans.Start();
				ElectricalSystem circuit = null;
				if (upstreamModelDevice != null)
				{
					// If CanConnect fails, the group is rolled back and the command exits without
					// a message.
					if (DistributionEquipment.CanConnect(upstreamModelDevice, downstreamModelDevice) == false)
					{
						trans.RollBack();
						return;
					}
					circuit = DistributionEquipment.Connect(upstreamModelDevice, downstreamModelDevice);
					if (circuit != null)
					{
						using (Transaction t4 = new Transaction(doc, "Connect single-line"))
						{
							t4.Start();
							// For a panel, its panel and feeder parameters are updated. Any other
							// device has only the returned circuit updated. The ref flag's result
							// is discarded.
							if (DistributionEquipment.IsPanel(downstreamModelDevice) == true)
							{
								bool unused = false;
								DistributionEquipment.UpdatePanelAndFeederParameters(downstreamModelDevice, ref unused);
							}
							else
							{
								DistributionEquipment.UpdateCircuit(circuit);
							}
							t4.Commit();
						}
						using (Transaction t5 = new Transaction(doc, "t"))
						{
							t5.Start();
							// The format is 2 only when the new circuit is the second feeder of
							// the downstream device. For feeders [A, new] it is 2; for [new] or
							// [new, B] it stays 1.
							List<ElectricalSystem> feeders = DistributionEquipment.FindFeeders(downstreamModelDevice);
							int singleLine2Format = 1;
							if (feeders.Count > 1)
							{
								if (feeders[1].Id == circuit.Id)
								{
									singleLine2Format = 2;
								}
							}
							// The downstream device's existing feeder graphics are deleted in
							// every view before new ones are inserted further down.
							foreach (FamilyInstance oneLineToDelete in GetDownStreamOLD_AllView(downstreamModelDevice))
							{
								DeleteFeeder(oneLineToDelete, downstreamModelDevice, oneLineToDelete.OwnerViewId, singleLine2Format, null);
							}
							t5.Commit();
						}
					}
				}
				else
				{
					// Here the downstream device is added to the picked circuit. For a non-panel,
					// the picked circuit is updated rather than the returned one.
					circuit = DistributionEquipment.Connect(upstreamCircuit, downstreamModelDevice);
					if (circuit != null)
					{
						using (Transaction t4 = new Transaction(doc, "Connect single-line"))
						{
							t4.Start();
							if (DistributionEquipment.IsPanel(downstreamModelDevice) == true)
							{
								bool unused = false;
								DistributionEquipment.UpdatePanelAndFeederParameters(downstreamModelDevice, ref unused);
							}
							else
							{
								DistributionEquipment.UpdateCircuit(upstreamCircuit);
							}
							t4.Commit();
						}
						// upstreamFi is replaced by the current view's graphic for the circuit's
						// base equipment, so the pairing below starts from the equipment graphic.
						// Without base equipment it keeps the picked graphic.
						FamilyInstance baseEquipmentInstance = circuit.BaseEquipment;
						if (baseEquipmentInstance != null)
						{
							upstreamFi = DeviceFromModel(baseEquipmentInstance, currentView.Id);
						}
					}
				}
				if (circuit != null)
				{
					// Each pair is drawn in the view that owns its downstream graphic. A pair is
					// skipped if that view cannot be resolved.
					List<Tuple<FamilyInstance, FamilyInstance>> oneLinePair = GetUpstream_DownstreamOLDPair_AllView(upstreamFi, downstreamOneLine);
					if (oneLinePair == null) return;
					foreach (Tuple<FamilyInstance, FamilyInstance> pair in oneLinePair)
					{
						upstreamFi = pair.Item1;
						downstreamOneLine = pair.Item2;
						currentView = doc.GetElement(downstreamOneLine.OwnerViewId) as View;
						if (currentView == null || !currentView.IsValidObject) continue;
						if (upstreamModelDevice != null)
						{
							// Every one-line on the circuit in this view is collected, not only
							// the picked one.
							List<Tuple<FamilyInstance, FamilyInstance>> oneLines
								= GetDevicesOnCircuitInOneLine(circuit, currentView.Id);
							//If more than one one-line on this circuit, insert the feeders in order of distance from the upstream device.
							if (oneLines.Count > 1)
							{
								List<FamilyInstance> oneLines2 = oneLines.Select(x => x.Item2).ToList();
								//Find the closest one-line to the panel
								LocationPoint locationPanel = upstreamFi.Location as LocationPoint;
								if (locationPanel != null)
								{
									// Each pass removes the graphic closest to the upstream
									// location, inserts its feeder and carries the rest to the
									// next pass. With distances 5, 3, 8: pass one keeps 5, then
									// replaces it with 3 and defers 5 and 8. Passes two and three
									// take 5 and then 8, giving the order 3, 5, 8.
									while (oneLines2.Count > 0)
									{
										FamilyInstance closestOneLine = null;
										List<FamilyInstance> oneLinesTemp = new List<FamilyInstance>();

										double distanceFromUpstream = 0;

										foreach (FamilyInstance element in oneLines2)
										{
											// Invalid elements are not added to oneLinesTemp, so
											// they drop out of later passes.
											if (element == null || !element.IsValidObject) continue;

											LocationPoint location = element.Location as LocationPoint;

											if (location != null)
											{
												if (distanceFromUpstream == 0 || locationPanel.Point.DistanceTo(location.Point) < distanceFromUpstream)
												{
													if (closestOneLine != null)
													{
														oneLinesTemp.Add(closestOneLine);
													}
													closestOneLine = element;
													distanceFromUpstream = locationPanel.Point.DistanceTo(location.Point);
												}
												else
												{
													oneLinesTemp.Add(element);
												}
											}
											else
											{
												// A graphic without a location point is taken as
												// closest only while no located graphic has been
												// chosen; otherwise it waits for a later pass.
												if (distanceFromUpstream == 0 && (closestOneLine == null || !closestOneLine.IsValidObject))
												{
													closestOneLine = element;
												}
												else
												{
													oneLinesTemp.Add(element);
												}
											}
										}

										// The feeder is drawn in this view first. The model data
										// is then copied onto the graphic in its own transaction.
										InsertFeeder(upstreamFi, closestOneLine, false, circuit, false, false, false, currentView, null, null);
										using (
											Transaction trans5 = new Transaction(doc, "trans"))
										{
											trans5.Start();
											TransferData(DeviceModelFromOneLine(closestOneLine), closestOneLine, true);
											trans5.Commit();
										}

										// The loop ends once a pass leaves nothing deferred.
										oneLines2 = oneLinesTemp;
									}
								}
							}
							else
							{
								InsertFeeder(upstreamFi, downstreamOneLine, false, circuit, false, false, false, currentView, null, null);
								using (Transaction trans5 = new Transaction(doc, "trans"))
								{
									trans5.Start();
									TransferData(DeviceModelFromOneLine(downstreamOneLine), downstreamOneLine, true);
									trans5.Commit();
								}
							}
						}
						else
						{
							InsertFeeder(upstreamFi, downstreamOneLine, false, circuit, false, false, false, currentView, null, null);
							using (Transaction trans5 = new Transaction(doc, "trans"))
							{
								trans5.Start();
								TransferData(DeviceModelFromOneLine(downstreamOneLine), downstreamOneLine, true);
								trans5.Commit();
							}
						}
					}
				}
				// The whole group becomes one undo step only if a circuit was produced; otherwise
				// every sub-transaction is undone.
				if (circuit != null)
				{
					trans.Assimilate();
				}
				else
				{
					trans.RollBack();
				}
			}
		}

		#endregion ConnectImpl

		#region CreateDeviceImpl

		/// <summary>
		/// The Caches scope covers the whole command. If the dialog fails to initialise or is not
		/// accepted, the command returns before any transaction starts.
		/// </summary>
		public static void CreateDeviceImpl(ExternalCommandData commandData, string errorName)
		{
			using (new Caches())
			{
				Document doc = commandData.Application.ActiveUIDocument.Document;
				View currentView = doc.ActiveView;
				ZallaNix.UIForm.CreateEquipmentModel model = new ZallaNix.UIForm.CreateEquipmentModel(doc);
				ZallaNix.UIForm.CreateEquipmentViewModel vm = new ZallaNix.UIForm.CreateEquipmentViewModel();
				if (!vm.Init(model, doc, commandData.Application.ActiveUIDocument)) return;

				ZallaNix.UIForm.CreateEquipment view = new ZallaNix.UIForm.CreateEquipment(vm);
				if (!view.ShowDialog().GetValueOrDefault()) return;

				using (TransactionGroup trans = new TransactionGroup(doc, errorName))
				{
					trans.Start();
					FamilySymbol equipmentSymbol = null;
					FamilyInstance equipmentInstance = null;
					using (var trans1 = new Transaction(commandData.Application.ActiveUIDocument.Document, "Create Distribution Equipment"))
					{
						trans1.Start();
						// If the symbol is missing or placement fails, both the transaction and
						// the group are rolled back and a message is shown.
						equipmentSymbol = model.ModelFamilySymbol(doc);
						if (equipmentSymbol == null || !equipmentSymbol.IsValidObject)
						{
							DMUtil.MessageBox(
								"No \"Model Family\" was selected. Equipment cannot be created.");
							trans1.RollBack();
							trans.RollBack();
							return;
						}
						equipmentInstance = CreateModelDevice(equipmentSymbol, doc, model.InsertLevel);
						if (equipmentInstance == null || !equipmentInstance.IsValidObject)
						{
							DMUtil.MessageBox(
								"Error creating \"Model Family\". Equipment cannot be created.");
							trans1.RollBack();
							trans.RollBack();
							return;
						}
						// Document-level settings read through the new instance decide which
						// graphics defaults build the settings saved to the panel.
						DMElementInfo myElementInfo2 = ElementInfo.GetDocumentInfo(equipmentInstance);
						// The document's default-graphics setting picks the one-line defaults over
						// the riser defaults.
						bool useOneLineDefaults = myElementInfo2.GetInt("OLD_default_graphics") == Options.iOLD_default_graphics_OneLine;
						GenerateSingleLine.GenerateSettings.GenerateOneLineFamilySettings newFormat =
							new GenerateSingleLine.GenerateSettings.GenerateOneLineFamilySettings(
								myElementInfo2, useOneLineDefaults);
						if (newFormat != null && vm?.Model != null)
						{
							// The settings are stored on the new equipment together with the
							// graphic file and type chosen in the dialog.
							SaveGraphicsToPanel(doc, newFormat, equipmentInstance,
								vm.Model.OneLineGraphic.File, vm.Model.OneLineType);
						}

						trans1.Commit();
					}

					// The user places the graphic between the two transactions. If placement fails
					// or is cancelled, the group is rolled back, which also removes the equipment
					// created above.
					FamilyInstance oneLineFi = InsertGraphicFamilyPrompt(model.OneLineGraphic.File,
						model.OneLineType, commandData.Application);
					if (oneLineFi == null || !oneLineFi.IsValidObject)
					{
						trans.RollBack();
						return;
					}
					using (var trans2 = new Transaction(commandData.Application.ActiveUIDocument.Document, "Create Distribution Equipment"))
					{
						trans2.Start();
						// Only families in the electrical equipment category get the naming scheme
						// and distribution system parameters.
						int familyCategoryInt = equipmentSymbol.Family.FamilyCategoryId.GetIntValue();
						if (familyCategoryInt == (int)BuiltInCategory.OST_ElectricalEquipment)
						{
							DMUtil.SetParam(equipmentInstance, BuiltInParameter.RBS_ELEC_CIRCUIT_NAMING_SCHEME_PARAM, model.Callout);
							if (!model.IsDistributionSystemNone)
							{
								Parameter param2 = equipmentInstance.get_Parameter(BuiltInParameter.RBS_FAMILY_CONTENT_DISTRIBUTION_SYSTEMS);
								if (model.DistributionSystem != null && param2 != null)
								{
									// The open transaction is committed and a new one started just
									// before the distribution system is written, so earlier
									// changes are committed on their own first.
									trans2.Commit();
									trans2.Start();
									DMUtil.SetParam(equipmentInstance, BuiltInParameter.RBS_FAMILY_CONTENT_DISTRIBUTION_SYSTEMS, model.DistributionSystem.Id);
								}
							}
							if (!model.IsSecondaryDistributionSystemNone)
							{
								Parameter distStyleParam = equipmentSymbol.Family.get_Parameter(
									BuiltInParameter.RBS_ELEC_DISTRIBUTION_STYLE);
								if (distStyleParam != null)
								{
									int distStyleValue = distStyleParam.AsInteger();
									// The secondary distribution system is written only when the
									// family's distribution style parameter equals 15 and the
									// instance exposes that parameter.
									if (distStyleValue == 15)
									{
										Parameter param3 = equipmentInstance.get_Parameter(BuiltInParameter.RBS_ELEC_SECONDARY_DISTRIBUTION_SYSTEM);
										if (model.SecondaryDistributionSystem != null && param3 != null)
										{
											trans2.Commit();
											trans2.Start();
											DMUtil.SetParam(equipmentInstance, BuiltInParameter.RBS_ELEC_SECONDARY_DISTRIBUTION_SYSTEM, model.SecondaryDistributionSystem.Id);
										}
									}
								}
							}
						}
						// The graphic is tied to the equipment through the chosen group and file
						// before any data is copied onto it.
						InitOneLineInstance(oneLineFi, equipmentInstance,
							model.OneLineGraphic.GroupId, model.OneLineGraphic.File, true);
						trans2.Commit();
						// When a distribution system was chosen, data is copied first and
						// ConnectAfterCreation runs with no transaction open from this method.
						if (!model.IsDistributionSystemNone)
						{
							trans2.Start();
							TransferData(equipmentInstance, oneLineFi, true);
							trans2.Commit();
							ConnectAfterCreation(equipmentInstance, oneLineFi,
								commandData.Application.ActiveUIDocument, currentView);
						}

						//Update electrical model parameters
						trans2.Start();
						TransferData(equipmentInstance, oneLineFi, true);
						trans2.Commit();
					}
					// Merges every committed sub-transaction into a single undo step named
					// errorName.
					trans.Assimilate();
				}
				
			}
		}

		#endregion CreateDeviceImpl
	}
}
