/*
 * Imports a saved electrical customization text file into the active Revit document, replacing the
 * stored wire, conduit, ampacity, sizing option and transformer protection tables and applying
 * document options. DoImport opens the dialog and one transaction, then calls PopulateUsedLists to
 * record which existing table rows panels and circuits still reference. It then reads the file tag
 * by tag, handing each record to a Build method or to ImportOption. After reading, the selected
 * Import methods merge the parsed rows with the referenced rows, renumber them and overwrite each
 * Extensible Storage entity. The methods share the static document, version, used lists and sizing
 * option maps, so PopulateUsedLists must run before any record is built, and ImportWireAmpacity
 * must run before ImportSizingOptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;


using ZallaNix;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix {
	/// <summary>
	/// All import state lives in static members shared by the methods below; DoImport sets the
	/// document and the version, and PopulateUsedLists replaces the used lists and sizing option
	/// maps at the start of each run.
	/// </summary>
	[TransactionAttribute(TransactionMode.Manual)]
	class ImportCustomization {

		/// <summary>
		/// Format version read from the file's first line; BuildWireSize, BuildWireAmpacity and
		/// DoImportVersion choose record layouts from it, so it must be set before any record is
		/// parsed.
		/// </summary>
		private static int iVersion { get; set; }

		/// <summary>
		/// Document being imported into, assigned first in DoImport and read by every other method.
		/// </summary>
		private static Document Doc { get; set; }

		/// <summary>
		/// Pairs a parsed or existing table row with the slot index it must keep in the rewritten
		/// table; -1 marks a row that takes the next free slot after the kept ones.
		/// </summary>
		private class UsedItem : IComparable<UsedItem>, IEquatable<UsedItem> {
			public int Index { get; private set; }
			public object UsedObject { get; private set; }

			public UsedItem(int index, object obj) {
				Index = index;
				UsedObject = obj;
			}

			/// <summary>
			/// Sorts kept indices ascending and places every -1 item after them. Example: indices
			/// 3, -1 and 0 sort as 0, 3, -1, so the renumbering loops give -1 items the slots that
			/// follow the highest kept index.
			/// </summary>
			public int CompareTo(UsedItem other) {
				if (this.Index == -1 && other.Index == -1) return 0;
				if (this.Index == -1 && other.Index != -1) return 1;
				if (this.Index != -1 && other.Index == -1) return -1;
				if (this.Index > other.Index) return 1;
				if (this.Index < other.Index) return -1;
				return 0;
			}
			/// <summary>
			/// Rejects null and arguments that are not a UsedItem before deferring to the typed
			/// overload.
			/// </summary>
			public override bool Equals(object obj) {
				if (obj == null) return false;
				UsedItem objAsUsedItem = obj as UsedItem;
				if (objAsUsedItem == null) return false;
				return Equals(objAsUsedItem);
			}
			public bool Equals(UsedItem other) {
				if (other == null) return false;
				else if (this == other) return true;
				return false;
			}
			public override int GetHashCode() {
				return this.GetHashCode();
			}
			/// <summary>
			/// Casting to object keeps the null checks from calling this operator again; two nulls
			/// compare equal, and one null compares unequal.
			/// </summary>
			public static bool operator ==(UsedItem info1, UsedItem info2) {
				if (((object)info1 == null) || ((object)info2 == null))
					return object.Equals(info1, info2);

				return info1.Equals(info2);
			}
			public static bool operator !=(UsedItem info1, UsedItem info2) {
				if ((object)info1 == null || (object)info2 == null)
					return !object.Equals(info1, info2);

				return !(info1.Equals(info2));
			}
		}
		/// <summary>
		/// Rows of each table that the document still references, filled by PopulateUsedLists with
		/// their current indices and later merged with the parsed rows by the matching Import
		/// method.
		/// </summary>
		private static List<ImportCustomization.UsedItem> UsedWireAmpacityList { get; set; }
		private static List<ImportCustomization.UsedItem> UsedConduitSizeGroupList { get; set; }
		private static List<ImportCustomization.UsedItem> UsedConduitSizeList { get; set; }
		private static List<ImportCustomization.UsedItem> UsedWireSizeGroupList { get; set; }
		private static List<ImportCustomization.UsedItem> UsedWireSizeList { get; set; }
		private static List<ImportCustomization.UsedItem> UsedSizingOptionStandardList { get; set; }
		private static List<ImportCustomization.UsedItem> UsedSizingOptionList { get; set; }
		private static List<ImportCustomization.UsedItem> UsedXfmrSizeList { get; set; }
		private static List<ImportCustomization.UsedItem> UsedXfmrSizeGroupList { get; set; }

		/// <summary>
		/// Maps each sizing option key to its index: existing names from the document at their
		/// stored index, and keys first seen in the file at a negative index built from
		/// iSizingOption.
		/// </summary>
		private static IDictionary<string, int> sizingOption_sxSizingOption { get; set; }
		/// <summary>
		/// The document's stored index-to-name table of sizing options, as read by
		/// PopulateUsedLists.
		/// </summary>
		private static IDictionary<int, string> sizingOption_sName { get; set; }
		/// <summary>
		/// Counter for new option indices; it starts at the number of existing options and grows by
		/// one per new key, so with 2 existing options the first two new keys get -2 and -3.
		/// </summary>
		private static int iSizingOption { get; set; }
		/// <summary>
		/// Active option index: read from the document, replaced by BuildSizingOption when a file
		/// option is flagged active, and translated to its new slot by ImportSizingOptions.
		/// </summary>
		private static int iActiveSizingOption { get; set; }
		/// <summary>
		/// Name of the document's active option, used by ImportSizingOptions when the active index
		/// has no entry in its remapping.
		/// </summary>
		private static string sActiveSizingOption { get; set; }

		/// <summary>
		/// Runs the whole import inside one transaction. Cancelling the dialog, an empty path, a
		/// folder or a missing file rolls it back. Once reading starts, a caught exception also
		/// rolls it back, so no table is left partly written in the document.
		/// </summary>
		public static void DoImport(UIDocument uidoc) {
			
			ImportCustomization.Doc = uidoc.Document;
            
            // Every write, including options applied while the file is still being read, happens
            // inside this one transaction, so each rollback path below discards all of them
            // together.
            using (Transaction t = new Transaction(Doc, "Import ElectroBIM information")) {
				t.Start();

				// The model keeps the chosen path and the Include_ flags that decide which tables
				// and option groups are written.
				UIForm.Export_Import_OptionsModel GUI_model = new UIForm.Export_Import_OptionsModel(uidoc, true);
				UIForm.Export_Import_Options GUI = new UIForm.Export_Import_Options(GUI_model);
				if (GUI.ShowDialog() != true) {
					t.RollBack();
					return;
				}

				string filepath = GUI_model.FilePath;
				// A null path passes this test but fails File.Exists below, which rolls back the
				// same way.
				if (filepath == "") {
					t.RollBack();
					return;
				}
				// Tested before File.Exists so that a folder gets its own message instead of the
				// missing-file one.
				if (System.IO.Directory.Exists(filepath)) {
					DMUtil.MessageBox("This is a folder, not a customization file:\n\n" + filepath + "\n\nChoose the customization file inside it.");
					t.RollBack();
					return;
				}
				if (!System.IO.File.Exists(filepath)) {
					DMUtil.MessageBox("This customization file cannot be found:\n\n" + filepath + "\n\nCheck the file location and try again.");
					t.RollBack();
					return;
				}

				try {
					using (System.IO.StreamReader fImport = new System.IO.StreamReader(filepath)) {
						// Group tables are keyed by the index written in the file; a repeated
						// index makes Add throw, and the catch below turns that into a rollback.
						IDictionary<int, string> conduitSizeGroup_List = new Dictionary<int, string>();
						List<ConduitSize> conduitSize_List = new List<ConduitSize>();
						IDictionary<int, string> wireSizeGroup_List = new Dictionary<int, string>();
						List<WireSize> wireSize_List = new List<WireSize>();
						List<WireAmpacity> wireAmpacity_List = new List<WireAmpacity>();
						List<SizingOption> sizingOption_List = new List<SizingOption>();
						List<SizingOptionStandard> sizingOptionStandard_List = new List<SizingOptionStandard>();
						IDictionary<int, string> xfmrSizeGroup_List = new Dictionary<int, string>();
						List<XfmrSize> xfmrSize_List = new List<XfmrSize>();

						// Must run before the loop: it fills the used lists and the sizing option
						// maps that BuildSizingOption and BuildSizingOptionStandard extend and
						// read.
						PopulateUsedLists();

						// The first line holds the format version; a version newer than the
						// exporter writes stops the import, returning without a commit, before any
						// record is read.
						iVersion = DMUtil.atoi(fImport.ReadLine());
						if (iVersion > ExportCustomization.iVersion) {
							DMUtil.MessageBox("This customization file cannot be imported.\n\nIt is from a new version of ElectroBIM.");
							return;
						}
						DoImportVersion();

						string sLine;
						// Each tag line starts a record whose fields follow on the next lines; the
						// handler consumes those lines, so the loop resumes at the line after the
						// record. Lines matching no tag are skipped, and only one tag can match a
						// given line.
						while ((sLine = fImport.ReadLine()) != null) {
							// Options are written to the document as they are read, unlike the
							// tables, which are collected here and written after the loop.
							if (sLine == "<OPTIONS>") {
								ImportOption(fImport, GUI_model);
							}

							// WireSize
							if (sLine == "<CONDUITSIZEGROUP>") {
								// A group record is two lines, name then index; if the index line
								// is not an integer, both lines are still consumed and the group
								// is dropped.
								string name = fImport.ReadLine();
								int index;
								if (Int32.TryParse(fImport.ReadLine(), out index)) {
									conduitSizeGroup_List.Add(index, name);
								}
							}
							if (sLine == "<CONDUITSIZE>") {
								// BuildConduitSize throws on an unreadable area, which ends the
								// import through the catch below.
								conduitSize_List.Add(BuildConduitSize(fImport));
							}
							if (sLine == "<WIRESIZEGROUP>") {
								string name = fImport.ReadLine();
								int index;
								if (Int32.TryParse(fImport.ReadLine(), out index)) {
									wireSizeGroup_List.Add(index, name);
								}
							}
							if (sLine == "<WIRESIZE>") {
								// The version decides whether a conductor area line follows the
								// wire area.
								wireSize_List.Add(BuildWireSize(fImport, iVersion));
							}

							// XfmrSize
							if (sLine == "<XFMROCPSIZEGROUP>") {
								// Same two-line name and index layout as the conduit and wire size
								// groups.
								string name = fImport.ReadLine();
								int index;
								if (Int32.TryParse(fImport.ReadLine(), out index)) {
									xfmrSizeGroup_List.Add(index, name);
								}
							}
							if (sLine == "<XFMROCPSIZE>") {
								xfmrSize_List.Add(BuildXfmrSize(fImport, iVersion));
							}

							if (sLine == "<WIREAMPACITY>") {
								// Null means the key rebuilt from the record's fields did not
								// match its stored key, and the record is skipped.
								WireAmpacity wire = BuildWireAmpacity(fImport);
								if (wire != null)
									wireAmpacity_List.Add(wire);
							}

							if (sLine == "<SIZINGOPTION>") {
								// Reading this record also registers its option key and may change
								// the active option, even if the sizing tables are never written.
								SizingOption so = BuildSizingOption(fImport);
								if (so != null)
									sizingOption_List.Add(so);
							}
							if (sLine == "<SIZINGOPTIONSTANDARD>") {
								// A standard whose option key is unknown at this point comes back
								// null, so a standard must follow its option's record in the file
								// unless that option already exists in the document.
								SizingOptionStandard sos = BuildSizingOptionStandard(fImport);
								if (sos != null) {
									sizingOptionStandard_List.Add(sos);
								}
							}
						}
						// All four wire and conduit tables are written together, and
						// ImportWireAmpacity must come before ImportSizingOptions because the
						// latter builds standards from the merged UsedWireAmpacityList. Parsed
						// rows of excluded categories are read but discarded.
						if (GUI_model.Include_Wires_Conduits_Amps) {
							// Wires only
							ImportConduitSize(conduitSizeGroup_List, conduitSize_List);
							ImportWireSize(wireSizeGroup_List, wireSize_List);

							// Wires and Conduits
							ImportWireAmpacity(wireAmpacity_List);
							ImportSizingOptions(sizingOption_List, sizingOptionStandard_List);
						}
						// Transformer sizes have their own group and used lists, so they are
						// written independently of the wire tables.
						if (GUI_model.Include_XFMR_OCP) {
							// XFMR OCP
							ImportXfmrSize(xfmrSizeGroup_List, xfmrSize_List);
						}

						fImport.Close();
					}
				} catch(Exception ex) {
					string message = "Failed to import customization file: \n\n";
					message += filepath;
					message += "\n\n";
					message += ex.ToString();

					// Failed number conversions in the Build methods and duplicate keys in the
					// rebuilt tables end here; rolling back also discards options already applied
					// during reading.
					DMCommand.HandleExceptionMessage("Failed to import customization file:\n" + filepath, "Import Customization", "Import Customization", ex);
					t.RollBack();
					return;
				}

				// Reached only after the whole file was read and every selected table written.
				t.Commit();
			}
		}

		/// <summary>
		/// Reads the document's current group, wire size and sizing option tables and records which
		/// rows panels and circuits reference, so the Import methods can keep those rows at their
		/// existing indices. Sizing options in use pull in their flagged standards, the ampacities
		/// those name, and each ampacity's conduit group, wire sizes and wire size groups.
		/// Ampacities named directly by panels or circuits pull in the same dependents. Conduit
		/// sizes are kept when their group is kept; the two transformer lists are left empty.
		/// </summary>
		private static void PopulateUsedLists() {
			DataStorage docDS = ElementInfo.GetDocumentDataStorage(Doc);

			Schema conduitSizeGroupSchema = ElectricalSchemas.GetConduitSizeGroupSchema();
			Entity entConduitSizeGroup = docDS.GetEntity(conduitSizeGroupSchema);
			// A document without this table yet gets a new empty entity, so the Get calls below
			// read from a valid entity.
			if (!entConduitSizeGroup.IsValid()) {
				entConduitSizeGroup = new Entity(conduitSizeGroupSchema);
			}
			// Two views of the group table, key to index and index to display name; the used lists
			// store the name.
			IDictionary<string, int> sxConduitSizeGroup = entConduitSizeGroup.Get<IDictionary<string, int>>(conduitSizeGroupSchema.GetField("sxConduitSizeGroup"));
			IDictionary<int, string> nConduitSizeGroup_sName = entConduitSizeGroup.Get<IDictionary<int, string>>(conduitSizeGroupSchema.GetField("sName"));

			Schema wireSizeGroupSchema = ElectricalSchemas.GetWireSizeGroupSchema();
			Entity entWireSizeGroup = docDS.GetEntity(wireSizeGroupSchema);
			if (!entWireSizeGroup.IsValid()) {
				entWireSizeGroup = new Entity(wireSizeGroupSchema);
			}
			IDictionary<string, int> sxWireSizeGroup = entWireSizeGroup.Get<IDictionary<string, int>>(wireSizeGroupSchema.GetField("sxWireSizeGroup"));
			IDictionary<int, string> nWireSizeGroup_sName = entWireSizeGroup.Get<IDictionary<int, string>>(wireSizeGroupSchema.GetField("sName"));

			Schema wireSizeSchema = ElectricalSchemas.GetWireSizeSchema();
			Entity entWireSize = docDS.GetEntity(wireSizeSchema);
			if (!entWireSize.IsValid()) {
				entWireSize = new Entity(wireSizeSchema);
			}
			IDictionary<string, int> sxWireSize = entWireSize.Get<IDictionary<string, int>>(wireSizeSchema.GetField("sxWireSize"));

			Schema sizingOptionSchema = ElectricalSchemas.GetSizingOptionSchema();
			Entity entSizingOption = docDS.GetEntity(sizingOptionSchema);
			if (!entSizingOption.IsValid()) {
				entSizingOption = new Entity(sizingOptionSchema);
			}
			// Rebuilt on each run from the document's names; BuildSizingOption later adds keys
			// from the file.
			sizingOption_sxSizingOption = new Dictionary<string, int>();
			sizingOption_sName = entSizingOption.Get<IDictionary<int, string>>(sizingOptionSchema.GetField("sName"));
			iActiveSizingOption = entSizingOption.Get<int>("ixSizingOptionActive");
			// Inverts the index-to-name table into name-to-index and records the name of the
			// active option.
			foreach (KeyValuePair<int, string> option in sizingOption_sName) {
				sizingOption_sxSizingOption.Add(option.Value, option.Key);
				if (option.Key == iActiveSizingOption)
					sActiveSizingOption = option.Value;
			}
			// Seeds the negative-index counter with the number of existing options.
			iSizingOption = sizingOption_sxSizingOption.Count;

			Schema sizingOptionStandardSchema = ElectricalSchemas.GetSizingOptionStandardSchema();
			Entity entStd = docDS.GetAddEntity(sizingOptionStandardSchema);
			// The standard table is stored as parallel dictionaries keyed by standard index.
			IDictionary<int, int> ixWireSizingOption = entStd.Get<IDictionary<int, int>>(sizingOptionStandardSchema.GetField("ixWireSizingOption"));
			IDictionary<int, string> sxWireAmpacity = entStd.Get<IDictionary<int, string>>(sizingOptionStandardSchema.GetField("sxWireAmpacity"));
			IDictionary<int, bool> bStandardBranchCircuit = entStd.Get<IDictionary<int, bool>>(sizingOptionStandardSchema.GetField("bStandardBranchCircuit"));
			IDictionary<int, bool> bStandardEquipment = entStd.Get<IDictionary<int, bool>>(sizingOptionStandardSchema.GetField("bStandardEquipment"));
			IDictionary<int, bool> bStandardFeeder = entStd.Get<IDictionary<int, bool>>(sizingOptionStandardSchema.GetField("bStandardFeeder"));
	
			UsedWireAmpacityList = new List<ImportCustomization.UsedItem>();
			UsedConduitSizeGroupList = new List<ImportCustomization.UsedItem>();
			UsedConduitSizeList = new List<ImportCustomization.UsedItem>();
			UsedWireSizeGroupList = new List<ImportCustomization.UsedItem>();
			UsedWireSizeList = new List<ImportCustomization.UsedItem>();
			UsedSizingOptionList = new List<ImportCustomization.UsedItem>();
			UsedSizingOptionStandardList = new List<ImportCustomization.UsedItem>();
			UsedXfmrSizeGroupList = new List<ImportCustomization.UsedItem>();
			UsedXfmrSizeList = new List<ImportCustomization.UsedItem>();

			// Row objects from the document, searched below to turn keys and indices into objects.
			List<WireSize> wires = WireSize.GetList(Doc);
			List<SizingOptionStandard> stds = SizingOptionStandard.GetList(Doc);
			List<SizingOption> sos = SizingOption.GetList(Doc);
			List<WireAmpacity> ampacities = WireAmpacity.GetList(Doc);

			#region MainSizing Used Options
			// First pass: rows reached through sizing options that panels or circuits use.
			foreach(int ixSizingOption in UsedWireSizingOptions()) {
				string sName;
				// An option index with no name in the table, or a name with no matching row
				// object, is skipped.
				if (sizingOption_sName.TryGetValue(ixSizingOption, out sName)) {
					SizingOption so = sos.Find(x => x.sxSizingOption == sName);
					if(so != null) {
						#region Used Sizing Option
						UsedSizingOptionList.Add(new UsedItem(ixSizingOption, so));
						#endregion Used Sizing Option
					
						foreach(KeyValuePair<int, int> std in ixWireSizingOption) {
							int ixStd = std.Key;
							int ixOpt = std.Value;
							if(ixOpt == ixSizingOption) {
								string sxWire;
								bool branch, feeder, equ;
								// Only standards flagged for branch circuits, feeders or equipment
								// count; a missing flag counts as false.
								if((bStandardBranchCircuit.TryGetValue(ixStd, out branch) && branch) ||
									(bStandardFeeder.TryGetValue(ixStd, out feeder) && feeder) ||
									(bStandardEquipment.TryGetValue(ixStd, out equ) && equ)) {

									// The standard's ampacity key must name an existing ampacity
									// row.
									if (sxWireAmpacity.TryGetValue(ixStd, out sxWire) && ampacities.Any(x => x.sxWireAmpacity() == sxWire)) {
										WireAmpacity wire = ampacities.Find(x => x.sxWireAmpacity() == sxWire);

										#region Used Wire Ampacity
										// Ampacities are deduplicated by index here, while the
										// second pass compares the objects.
										if (!(UsedWireAmpacityList.Any(x => x.Index == wire.ixWireAmpacity)) && wire != null) {
											UsedWireAmpacityList.Add(new UsedItem(wire.ixWireAmpacity, wire));
										}
										#endregion Used Wire Ampacity

										#region Used ConduitSizeGroup
										string sConduitSizeGroupName;
										// Resolves the ampacity's group key to an index and then
										// to the group's name; the name is what the used list
										// holds and what ImportConduitSize matches against file
										// groups.
										if(sxConduitSizeGroup.TryGetValue(wire.sxConduitSizeGroup, out int ixgroup) && nConduitSizeGroup_sName.TryGetValue(ixgroup, out sConduitSizeGroupName)) {
											if (!UsedConduitSizeGroupList.Any(x => ((x.UsedObject as string) == sConduitSizeGroupName))) {
												UsedConduitSizeGroupList.Add(new UsedItem(ixgroup, sConduitSizeGroupName));
											}
										}
										#endregion Used ConduitSizeGroup


										#region Used Wire Sizes
										// The conductor size and both ground sizes are looked up
										// the same way; keys missing from the wire size table are
										// skipped.
										List<string> sxSizes = new List<string>();
										sxSizes.Add(wire.sxWireSize);
										sxSizes.Add(wire.sxWireSizeEquGround);
										sxSizes.Add(wire.sxWireSizeSvcGround);
										foreach(string sxSize in sxSizes) {
											int ixWireSize;
											if(sxWireSize.TryGetValue(sxSize, out ixWireSize)) {
												bool existWireSize = wires.Any(x => x.ixWireSize == ixWireSize);
												WireSize newWireSize = wires.Find(x => x.ixWireSize == ixWireSize);
												if (existWireSize && !(UsedWireSizeList.Any(x => ((x.UsedObject as WireSize) == newWireSize)))) {
													string sWireSizeGroupName;
													UsedWireSizeList.Add(new UsedItem(newWireSize.ixWireSize, newWireSize));
													// A wire size's group is added only once, matched by
													// name.
													if(sxWireSizeGroup.TryGetValue(newWireSize.sxWireSizeGroup, out int ixWireSizeGroup) && nWireSizeGroup_sName.TryGetValue(ixWireSizeGroup, out sWireSizeGroupName) && !UsedWireSizeGroupList.Any(x => ((x.UsedObject as string) == sWireSizeGroupName))) {
														UsedWireSizeGroupList.Add(new UsedItem(ixWireSizeGroup, sWireSizeGroupName));
													}
												}
											}
										}

										#region Used Standards
										// The standard recorded under index ixStd is the row whose
										// ampacity key and option index both match.
										bool existSizingOptionStandard = stds.Any(x => x.sxWireAmpacity == wire.sxWireAmpacity() && x.ixWireSizingOption == ixSizingOption);
										SizingOptionStandard newSizingOptionStandard = stds.Find(x => x.sxWireAmpacity == wire.sxWireAmpacity() && x.ixWireSizingOption == ixSizingOption);
										if (existSizingOptionStandard && !(UsedSizingOptionStandardList.Any(x => ((x.UsedObject as SizingOptionStandard) == newSizingOptionStandard)))) {
											UsedSizingOptionStandardList.Add(new UsedItem(ixStd, newSizingOptionStandard));
										}
										#endregion Used Standards

										#endregion
									}
								}
							}
						}
					}
				}
			}
			#endregion MainSizing Used Options

			// Second pass: ampacities named directly in panel or circuit fields, with the same
			// dependent rows. IsUsedWireAmpacity scans every panel and circuit for each ampacity,
			// so the work grows as the number of ampacities times the number of panels and
			// circuits.
			foreach (WireAmpacity wire in ampacities) {
				if (IsUsedWireAmpacity(wire) && !(UsedWireAmpacityList.Any(x => ((x.UsedObject as WireAmpacity) == wire)))) {
					UsedWireAmpacityList.Add(new UsedItem(wire.ixWireAmpacity, wire));

					#region Used ConduitSizeGroup
					string sConduitSizeGroupName;
					if (sxConduitSizeGroup.TryGetValue(wire.sxConduitSizeGroup, out int ixgroup) && nConduitSizeGroup_sName.TryGetValue(ixgroup, out sConduitSizeGroupName)) {
						if (!UsedConduitSizeGroupList.Any(x => ((x.UsedObject as string) == sConduitSizeGroupName))) {
							UsedConduitSizeGroupList.Add(new UsedItem(ixgroup, sConduitSizeGroupName));
						}
					}
					#endregion Used ConduitSizeGroup

					#region Used Wire Sizes
					List<string> sxSizes = new List<string>();
					sxSizes.Add(wire.sxWireSize);
					sxSizes.Add(wire.sxWireSizeEquGround);
					sxSizes.Add(wire.sxWireSizeSvcGround);
					foreach (var sxSize in sxSizes) {
						int ixWireSize = 0;
						// A size key of None is not looked up.
						if (sxSize != "None" && sxWireSize.TryGetValue(sxSize, out ixWireSize)) {
							WireSize newWireSize = wires.Find(x => x.ixWireSize == ixWireSize);
							if (newWireSize != null && !(UsedWireSizeList.Any(x => ((x.UsedObject as WireSize) == newWireSize)))) {
								string sName;
								UsedWireSizeList.Add(new UsedItem(newWireSize.ixWireSize, newWireSize));
								if(sxWireSizeGroup.TryGetValue(newWireSize.sxWireSizeGroup, out int ixWireSizeGroup) && nWireSizeGroup_sName.TryGetValue(ixWireSizeGroup, out sName) && !UsedWireSizeGroupList.Any(x => ((x.UsedObject as string) == sName))) {
									UsedWireSizeGroupList.Add(new UsedItem(ixWireSizeGroup, sName));
								}
							}
						}
					}
					#endregion Used Wire Sizes
				}
			}
			// Last, every existing conduit size whose group was found in use is kept, so this step
			// depends on the group list and must follow both passes.
			List<ConduitSize> conduitSizes = ConduitSize.GetList(Doc);
			foreach(ConduitSize cs in conduitSizes) {
				if (sxConduitSizeGroup.TryGetValue(cs.SxConduitSizeGroup, out int ixConduitSizeGroup) && UsedConduitSizeGroupList.Exists(x => x.Index == ixConduitSizeGroup)) {
					UsedConduitSizeList.Add(new UsedItem(cs.IxConduitSize, cs));
				}
			}
		}
		
		/// <summary>
		/// This checks the Version of the ElectroBIM file that has been loaded and updates the Doc accordingly.
		/// </summary>
		private static void DoImportVersion() {
			// Only files before version 3 trigger a change; later versions leave the document as
			// it is.
			if(iVersion < 3) {
				DMElementInfo DocInfo = ElementInfo.GetDocumentInfo(Doc);
				DocInfo.SetInt("iDMCircuitDescriptions", 1);
			}
		}
		
		/// <summary>
		/// Reads a three-line record: option key, display name and active flag. A key not yet known
		/// gets the next index counting down from -iSizingOption, while a known key keeps its
		/// index. When flagged active, the option's index becomes the active one, so the last
		/// active record in the file wins.
		/// </summary>
		private static SizingOption BuildSizingOption(System.IO.StreamReader fImport) {
			string sxSizingOption = fImport.ReadLine();
			string sName = fImport.ReadLine();
			bool active = ReadLineBool(fImport);
			SizingOption so = new SizingOption();
			so.sxSizingOption = sxSizingOption;
			so.sName = sName;
			if (!sizingOption_sxSizingOption.ContainsKey(sxSizingOption)) {
				sizingOption_sxSizingOption.Add(sxSizingOption, -iSizingOption);
				iSizingOption++;
			}
			if(active) {
				int ix;
				if(sizingOption_sxSizingOption.TryGetValue(sxSizingOption, out ix)) {
					iActiveSizingOption = ix;
				}
			}

			return so;
		}

		/// <summary>
		/// Reads five lines: option key, ampacity key and the branch circuit, feeder and equipment
		/// flags. The option key must already be in sizingOption_sxSizingOption, from the document
		/// or an earlier sizing option record; otherwise the lines are consumed and null is
		/// returned. The stored option index is the pre-import one, which ImportSizingOptions
		/// remaps.
		/// </summary>
		private static SizingOptionStandard BuildSizingOptionStandard(System.IO.StreamReader fImport) {
			string sxOption = fImport.ReadLine();
			string sxAmpacity = fImport.ReadLine();
			bool branchCircuit = ReadLineBool(fImport);
			bool Feeder = ReadLineBool(fImport);
			bool equipment = ReadLineBool(fImport);
			if(sizingOption_sxSizingOption.TryGetValue(sxOption, out int ixOption)) {
				SizingOptionStandard std = new SizingOptionStandard();
				std.ixWireSizingOption = ixOption;
				std.sxWireAmpacity = sxAmpacity;
				std.bStandardBranchCircuit = branchCircuit;
				std.bStandardFeeder = Feeder;
				std.bStandardEquipment = equipment;
				return std;
			}else
				return null;
		}


		/// <summary>
		/// Reads a conduit size in one of two layouts. If the fourth line parses as a number, it is
		/// the trade size and a fifth line holds the standard flag; otherwise the fourth line is
		/// itself the flag and no fifth line is read. Example: a fourth line of 1.5 reads one more
		/// flag line, while T sets standard and leaves trade at 0. A trade size of zero or less is
		/// estimated from the name and area.
		/// </summary>
		private static ConduitSize BuildConduitSize(System.IO.StreamReader fImport) {
			string sName = fImport.ReadLine();
			string group = fImport.ReadLine();
			string area = fImport.ReadLine();
			double dArea = Convert.ToDouble(area); // use real area for EstimateTradeSize
			string trade = fImport.ReadLine();
			double dTrade = 0.0;
			bool standard = false;
			if(double.TryParse(trade, out dTrade))
				standard = ReadLineBool(fImport);
			else {
				if(trade == "T")
					standard = true;
			}
			if(dTrade <= 0) {
				dTrade = ConduitSize.EstimateTradeSize(sName, dArea);
			}
			ConduitSize cs = new ConduitSize() { Name = sName, SxConduitSizeGroup = group, Area = dArea, RevitTradeSize = dTrade, IsStandard = standard };

			return cs;
		}

		/// <summary>
		/// Reads four lines: group key, kVA, and the one-phase and three-phase protection values.
		/// Values that are not numbers throw and end the import.
		/// </summary>
		private static XfmrSize BuildXfmrSize(System.IO.StreamReader fImport, int iVersion) {
			string sxSize = fImport.ReadLine();
			string kVA = fImport.ReadLine();
			string iOcpOne = fImport.ReadLine();
			string iOcpThree = fImport.ReadLine();
			XfmrSize xfmr = new XfmrSize();
			xfmr.sxXfmrSizeGroup = sxSize;
			xfmr.DkVA = Convert.ToDouble(kVA);
			xfmr.IOcpOne = Convert.ToInt32(iOcpOne);
			xfmr.IOcpThree = Convert.ToInt32(iOcpThree);
			return xfmr;
		}

		/// <summary>
		/// Reads a wire size: name, group key and area, plus conductor area on its own line from
		/// version 2 on. Version 1 records have no conductor area line and are one line shorter, so
		/// the conductor area is derived from the name and area instead.
		/// </summary>
		private static WireSize BuildWireSize(System.IO.StreamReader fImport, int iVersion) {
			string sName = fImport.ReadLine();
			string nGroup = fImport.ReadLine();
			string dArea = fImport.ReadLine();
			double Area = Convert.ToDouble(dArea);
			double ConAre = 0;
			WireSize ws;
			if (iVersion > 1) {
				string tmpConAre = fImport.ReadLine();
				ConAre = Convert.ToDouble(tmpConAre);
			} else {
				ConAre = ElectricalSchemas.UpdateSchema21_getWireAreaConductor(sName, Area);
			}
			ws = new WireSize();
			ws.sName = sName;
			ws.sxWireSizeGroup = nGroup;
			ws.dArea = Area;
			ws.dAreaConductor = ConAre;
			return ws;
		}

		private static WireAmpacity BuildWireAmpacity(System.IO.StreamReader fImport) {
			// The row's stored key, checked against the rebuilt key at the end.
			string sTest = fImport.ReadLine();
			string sAmp = fImport.ReadLine();
			string sWireAmp = sAmp;
			string sTempRate = "60";
			if (iVersion >= 4) {
				sWireAmp = fImport.ReadLine();
				sTempRate = fImport.ReadLine();
			}
			string sSort = fImport.ReadLine();
			string sWireSize = fImport.ReadLine();
			// The first ground line fills the service ground and the second fills the equipment
			// ground.
			string sWireSizeG = fImport.ReadLine();
			string sWireSizeE = fImport.ReadLine();
			string sNumParal = fImport.ReadLine();
			string sDesc = fImport.ReadLine();
			string nConGroup = fImport.ReadLine();
			string dReac = fImport.ReadLine();
			string dRes = fImport.ReadLine();

			WireAmpacity wa = new WireAmpacity();
			wa.doc = Doc;

			int iAmp;
			int iNumParal;

			try {
				if (Int32.TryParse(sAmp, out iAmp)) {
					wa.iAmpacity = iAmp;
				}
			} catch (FormatException e) {
				DMCommand.LogHandledException("TryParse " + sAmp, e);
			}
			try {
				if (Int32.TryParse(sWireAmp, out int iWireAmp)) {
					wa.iWireAmpacity = iWireAmp;
				}
			} catch (FormatException e) {
				DMCommand.LogHandledException("TryParse " + sWireAmp, e);
			}
			try {
				if (Int32.TryParse(sTempRate, out int iTempRate)) {
					wa.iTempRating = iTempRate;
				}
			} catch (FormatException e) {
				DMCommand.LogHandledException("TryParse " + sTempRate, e);
			}
			try {
				if (Int32.TryParse(sSort, out int iSortOrder)) {
					wa.iSortOrder = iSortOrder;
				}
			} catch (FormatException e) {
				DMCommand.LogHandledException("TryParse " + sSort, e);
			}
			wa.sxWireSize = sWireSize;
			wa.sxWireSizeSvcGround = sWireSizeG;
			wa.sxWireSizeEquGround = sWireSizeE;
			try {
				if (Int32.TryParse(sNumParal, out iNumParal)) {
					wa.iParallelRuns = iNumParal;
					// For files before version 4, the wire ampacity is divided by the run count
					// and rounded down: 500 over 3 runs gives 166. A run count of 0 divides to
					// infinity, and Convert.ToInt32 then throws OverflowException, which this
					// catch does not take, so the import rolls back.
					if (iVersion < 4)
						wa.iWireAmpacity = Convert.ToInt32(Math.Floor((double)wa.iWireAmpacity / (double)iNumParal));
				}
			} catch (FormatException e) {
				DMCommand.LogHandledException("TryParse " + sNumParal, e);
			}
			wa.sDescription = sDesc;
			wa.sxConduitSizeGroup = nConGroup;
			wa.dX = Convert.ToDouble(dReac);
			wa.dR = Convert.ToDouble(dRes);
			
			// Returns null when the key rebuilt from the fields differs from the record's first
			// line.
			if (wa.sxWireAmpacity() != sTest)
				return null;
			
			return wa;
		}

		/// <summary>
		/// Reads one option record after an options tag: name, type and value lines. A blank name
		/// or the end of the file stops without reading further. The option is skipped when it
		/// belongs to a category whose Include_ flag is off; options in no listed category are
		/// always written. Values go into the document info and are saved within the running
		/// transaction.
		/// </summary>
		private static void ImportOption(System.IO.StreamReader fImport, UIForm.Export_Import_OptionsModel import_model) {
			DMElementInfo DocInfo = ElementInfo.GetDocumentInfo(Doc);
			string sOption = fImport.ReadLine();
			if (String.IsNullOrEmpty(sOption))
				return;
			string sType = fImport.ReadLine();
			// If the line after a name is another options tag, that name is discarded and the next
			// name and type are read in its place.
			while (sType == "<OPTIONS>") {
				sOption = fImport.ReadLine();
				if (String.IsNullOrEmpty(sOption))
					return;
				sType = fImport.ReadLine();
			}
			if (sType == null)
				return;
			string sValue = fImport.ReadLine();
			if (sValue == null)
				return;

			if (Options.OptionsRow.GeneralRows().Contains(sOption) && !import_model.Include_Options_General) { return; }
			if (Options.OptionsRow.WireCalloutsRows().Contains(sOption) && !import_model.Include_Options_WireCallouts) { return; }
			if (Options.OptionsRow.CircuitDescriptionsRows().Contains(sOption) && !import_model.Include_Options_CircuitDescriptions) { return; }
			if (Options.OptionsRow.LengthsRows().Contains(sOption) && !import_model.Include_Options_Lengths) { return; }
			if (Options.OptionsRow.VoltageDropRows().Contains(sOption) && !import_model.Include_Options_VoltageDrop) { return; }
			if (Options.OptionsRow.SCGRows().Contains(sOption) && !import_model.Include_Options_SCG) { return; }
			if (Options.OptionsRow.OLDRows().Contains(sOption) && !import_model.Include_Options_OLD) { return; }
			// Generated one-line diagram and riser options share the OLD flag, and panel schedule
			// options share the schedules flag.
			if (Options.OptionsRow.Generate_OLDRows().Contains(sOption) && !import_model.Include_Options_OLD) { return; }
			if (Options.OptionsRow.Generate_RiserRows().Contains(sOption) && !import_model.Include_Options_OLD) { return; }
			if (Options.OptionsRow.FeederIdRows().Contains(sOption) && !import_model.Include_Options_FeederId) { return; }
			if (Options.OptionsRow.SchedulesRows().Contains(sOption) && !import_model.Include_Options_Schedules) { return; }
			if (Options.OptionsRow.PanelScheduleRows().Contains(sOption) && !import_model.Include_Options_Schedules) { return; }

			if (sType == "BOOL") {
				bool bValue;
				// Only T is true; any other text stores false.
				if (sValue == "T") {
					bValue = true;
				} else {
					bValue = false;
				}
				DocInfo.SetBool(sOption, bValue);
			}
			if (sType == "INT") {
				int iValue;
				if (Int32.TryParse(sValue, out iValue)) {
					DocInfo.SetInt(sOption, iValue);
				}
			}
			if (sType == "DOUBLE") {
				double dValue;
				if (Double.TryParse(sValue, out dValue)) {
					DocInfo.SetDouble(sOption, dValue);
				}
			}
			// Percentages are stored as plain doubles, the same way as DOUBLE.
			if (sType == "PERCENTAGE") {
				double dValue;
				if (Double.TryParse(sValue, out dValue)) {
					DocInfo.SetDouble(sOption, dValue);
				}
			}


			if (sType == "STR") {
				// The drafting view name is written only while the document still holds None, so
				// an existing choice is kept.
				if (sOption != "OLD_drafting_view" || (sOption == "OLD_drafting_view" && DocInfo.GetString(sOption) == "None")) {
					DocInfo.SetString(sOption, sValue);
				}
			}

			// Saved even when the type matched none of the cases above.
			DocInfo.SaveDuringTransaction();
		}

		/// <summary>
		/// Only the exact text T is true; other text and the end of the file give false. One line
		/// is read either way.
		/// </summary>
		private static bool ReadLineBool(System.IO.StreamReader fImport) {
			bool test = false;
			string sBool = fImport.ReadLine();
			if (sBool == "T")
				test = true;
			return test;
		}

		/// <summary>
		/// Rewrites the conduit size group and conduit size tables from the used lists merged with
		/// the parsed rows.
		/// </summary>
		private static void ImportConduitSize(IDictionary<int, string> conduitSizeGroup_List, List<ConduitSize> conduitSize_List) {
			// Import ConduitSizeGroup table
			// make "sxConduitSizeGroup" name index map to old "sxConduitSizeGroup" values
			// make "new conduitSizeGroup" table
			IDictionary<string, int> sxConduitSizeGroup = new Dictionary<string, int>();
			IDictionary<int, string> conduitSizeGroup = new Dictionary<int, string>();

			#region Used ConduitSize Group
			// Drops used groups whose name also comes from the file; the i++ then RemoveAt(--i)
			// pair leaves i on the next unchecked item after a removal. Those groups are re-added
			// below as -1 items, so only used groups absent from the file keep their index.
			for (int i = 0; i < UsedConduitSizeGroupList.Count;) {
				ImportCustomization.UsedItem used = UsedConduitSizeGroupList[i];
				i++;
				foreach (KeyValuePair<int, string> group in conduitSizeGroup_List) {
					if (group.Value == used.UsedObject as string) {
						UsedConduitSizeGroupList.RemoveAt(--i);
						break;
					}
				}
			}
			foreach (KeyValuePair<int, string> item in conduitSizeGroup_List) {
				if (!UsedConduitSizeGroupList.Exists(x => ((x.UsedObject as string) == item.Value)))
					UsedConduitSizeGroupList.Add(new UsedItem(-1, item.Value));
			}
			#endregion Used ConduitSize Group
			// After sorting, a kept item moves the counter to its own index and a -1 item takes
			// the counter's value. Example: kept indices 0 and 4 plus two file groups give slots
			// 0, 4, 5 and 6. A repeated slot or name makes Add throw, which rolls back the import.
			UsedConduitSizeGroupList.Sort();
			int ixsxConduitSizeGroup = 0;
			foreach (UsedItem used in UsedConduitSizeGroupList) {
				if (used.Index > -1)
					ixsxConduitSizeGroup = used.Index;

				conduitSizeGroup.Add(ixsxConduitSizeGroup, used.UsedObject as string);
				sxConduitSizeGroup.Add(used.UsedObject as string, ixsxConduitSizeGroup);
				ixsxConduitSizeGroup++;
			}

			// The new entity replaces the stored group table completely, so groups that are
			// neither used nor in the file disappear.
			Entity entCSG = new Entity(ElectricalSchemas.GetConduitSizeGroupSchema());
			entCSG.Set<IDictionary<int, string>>("sName", conduitSizeGroup);
			entCSG.Set<IDictionary<string, int>>("sxConduitSizeGroup", sxConduitSizeGroup);
			ElementInfo.GetDocumentDataStorage(Doc).SetEntity(entCSG);

			// Import ConduitSize table
			IDictionary<int, string> sName = new Dictionary<int, string>();
			// make "sxConduitSizeGroup" name index map to "nConduitSizeGroup" values
			IDictionary<int, string> sxConduitSizeGroup2 = new Dictionary<int, string>();
			IDictionary<int, double> dArea = new Dictionary<int, double>();
			IDictionary<int, bool> bStandard = new Dictionary<int, bool>();

			#region Used Conduit Size
			// Removes used sizes that equal a parsed size under ==, then adds parsed sizes not yet
			// present as -1 items, numbered after the kept ones.
			for (int i = 0; i < UsedConduitSizeList.Count; ) {
				ImportCustomization.UsedItem item = UsedConduitSizeList[i];
				if (conduitSize_List.Exists(x => (x == item.UsedObject as ConduitSize))) {
					UsedConduitSizeList.RemoveAt(i);
				} else {
					i++;
				}
			}
			foreach(ConduitSize cs in conduitSize_List) {
				if (!UsedConduitSizeList.Exists(x => ((x.UsedObject as ConduitSize) == cs)))
					UsedConduitSizeList.Add(new UsedItem(-1, cs));
			}
			#endregion Used Conduit Size
			UsedConduitSizeList.Sort();
			int ixsxConduitSize = 0;
			foreach (UsedItem used in UsedConduitSizeList) {
				ConduitSize cs = used.UsedObject as ConduitSize;
				if (used.Index > -1)
					ixsxConduitSize = used.Index;

				sName.Add(ixsxConduitSize, cs.Name);
				sxConduitSizeGroup2.Add(ixsxConduitSize, cs.SxConduitSizeGroup);
				dArea.Add(ixsxConduitSize, cs.Area);
				bStandard.Add(ixsxConduitSize, cs.IsStandard);
				ixsxConduitSize++;
			}

			Entity entConduitSize = new Entity(ElectricalSchemas.GetConduitSizeSchema());

			entConduitSize.Set<IDictionary<int, string>>("sName", sName);
			entConduitSize.Set<IDictionary<string, int>>("sxConduitSize", DMUtil.CreateIndexMap(sName));
			entConduitSize.Set<IDictionary<int, string>>("sxConduitSizeGroup", sxConduitSizeGroup2);
			entConduitSize.Set<IDictionary<int, double>>("dArea", dArea, UnitTypeId.SquareInches);
			entConduitSize.Set<IDictionary<int, bool>>("bStandard", bStandard);
			ElementInfo.GetDocumentDataStorage(Doc).SetEntity(entConduitSize);

		}

		/// <summary>
		/// Rewrites the transformer group and size tables with the same merge and numbering as
		/// ImportConduitSize. PopulateUsedLists leaves both transformer used lists empty, so every
		/// row comes from the file and slots run upward from 0.
		/// </summary>
		private static void ImportXfmrSize(IDictionary<int, string> xfmrSizeGroup_List, List<XfmrSize> xfmrSize_List) {
			// Import XfmrSizeGroup table
			// make "sxXfmrSizeGroup" name index map to old "sxXfmrSizeGroup" values
			// make "new xfmrSizeGroup" table
			IDictionary<string, int> sxXfmrSizeGroup = new Dictionary<string, int>();
			IDictionary<int, string> xfmrSizeGroup = new Dictionary<int, string>();

			#region Used XfmrSizeGroup
			for (int i = 0; i < UsedXfmrSizeGroupList.Count;) {
				ImportCustomization.UsedItem used = UsedXfmrSizeGroupList[i];
				i++;
				foreach (KeyValuePair<int, string> groups in xfmrSizeGroup_List) {
					if (groups.Value == used.UsedObject as string) {
						UsedXfmrSizeGroupList.RemoveAt(--i);
						break;
					}
				}
			}
			foreach (KeyValuePair<int, string> item in xfmrSizeGroup_List) {
				if (!UsedXfmrSizeGroupList.Exists(x => ((x.UsedObject as string) == item.Value)))
					UsedXfmrSizeGroupList.Add(new UsedItem(-1, item.Value));
			}
			#endregion Used XfmrSizeGroup
			UsedXfmrSizeGroupList.Sort();
			int ixsxXfmrSizeGroup = 0;
			foreach (UsedItem used in UsedXfmrSizeGroupList) {
				if (used.Index > -1)
					ixsxXfmrSizeGroup = used.Index;

				xfmrSizeGroup.Add(ixsxXfmrSizeGroup, used.UsedObject as string);
				sxXfmrSizeGroup.Add(used.UsedObject as string, ixsxXfmrSizeGroup);
				ixsxXfmrSizeGroup++;
			}

			Entity entCSG = new Entity(ElectricalSchemas.GetXfmrSizeGroupSchema());
			// The group names are stored under this schema's sVoltage field.
			entCSG.Set<IDictionary<int, string>>("sVoltage", xfmrSizeGroup);
			entCSG.Set<IDictionary<string, int>>("sxXfmrSizeGroup", sxXfmrSizeGroup);
			ElementInfo.GetDocumentDataStorage(Doc).SetEntity(entCSG);

			// Import XfmrSize table
			// make "sxXfmrSizeGroup" name index map to "nXfmrSizeGroup" values
			IDictionary<int, string> sxXfmrSizeGroup2 = new Dictionary<int, string>();
			IDictionary<int, double> dkVA = new Dictionary<int, double>();
			IDictionary<int, int> iOcpOne = new Dictionary<int, int>();
			IDictionary<int, int> iOcpThree = new Dictionary<int, int>();

			#region Used XfmrSize
			for (int i = 0; i < UsedXfmrSizeList.Count;) {
				ImportCustomization.UsedItem item = UsedXfmrSizeList[i];
				if (xfmrSize_List.Exists(x => (x == item.UsedObject as XfmrSize))) {
					UsedXfmrSizeList.RemoveAt(i);
				} else {
					i++;
				}
			}
			foreach (XfmrSize xs in xfmrSize_List) {
				if (!UsedXfmrSizeList.Exists(x => ((x.UsedObject as XfmrSize) == xs)))
					UsedXfmrSizeList.Add(new UsedItem(-1, xs));
			}
			#endregion Used XfmrSize
			UsedXfmrSizeList.Sort();
			int ixsxXfmrSize = 0;
			foreach (UsedItem used in UsedXfmrSizeList) {
				XfmrSize xfmr = used.UsedObject as XfmrSize;
				if (used.Index > -1)
					ixsxXfmrSize = used.Index;

				sxXfmrSizeGroup2.Add(ixsxXfmrSize, xfmr.sxXfmrSizeGroup);
				dkVA.Add(ixsxXfmrSize, xfmr.DkVA);
				iOcpOne.Add(ixsxXfmrSize, xfmr.IOcpOne);
				iOcpThree.Add(ixsxXfmrSize, xfmr.IOcpThree);
				ixsxXfmrSize++;
			}

			Entity entWS = new Entity(ElectricalSchemas.GetXfmrSizeSchema());
			entWS.Set<IDictionary<int, string>>("sxXfmrSizeGroup", sxXfmrSizeGroup2);
			entWS.Set<IDictionary<int, double>>("dkVA", dkVA, UnitTypeId.Custom);
			entWS.Set<IDictionary<int, int>>("iOcpOne", iOcpOne);
			entWS.Set<IDictionary<int, int>>("iOcpThree", iOcpThree);
			ElementInfo.GetDocumentDataStorage(Doc).SetEntity(entWS);
		}

		/// <summary>
		/// Rewrites the wire size group and wire size tables with the same merge and numbering as
		/// ImportConduitSize, keeping used rows that are missing from the file at their current
		/// index.
		/// </summary>
		private static void ImportWireSize(IDictionary<int, string> wireSizeGroup_List, List<WireSize> wireSize_List) {
			// Import WireSizeGroup table
			// make "sxWireSizeGroup" name index map to old "sxWireSizeGroup" values
			// make "new wireSizeGroup" table
			IDictionary<string, int> sxWireSizeGroup = new Dictionary<string, int>();
			IDictionary<int, string> wireSizeGroup = new Dictionary<int, string>();

			#region Used WireSizeGroup
			for (int i = 0; i < UsedWireSizeGroupList.Count; ) {
				ImportCustomization.UsedItem used = UsedWireSizeGroupList[i];
				i++;
				foreach (KeyValuePair<int, string> group in wireSizeGroup_List) {
					if (group.Value == used.UsedObject as string) {
						UsedWireSizeGroupList.RemoveAt(--i);
						break;
					}
				}
			}
			foreach (KeyValuePair<int, string> item in wireSizeGroup_List) {
				if (!UsedWireSizeGroupList.Exists(x => ((x.UsedObject as string) == item.Value)))
					UsedWireSizeGroupList.Add(new UsedItem(-1, item.Value));
			}
			#endregion Used WireSizeGroup
			UsedWireSizeGroupList.Sort();
			int ixsxWireSizeGroup = 0;
			foreach (UsedItem used in UsedWireSizeGroupList) {
				if (used.Index > -1)
					ixsxWireSizeGroup = used.Index;

				wireSizeGroup.Add(ixsxWireSizeGroup, used.UsedObject as string);
				sxWireSizeGroup.Add(used.UsedObject as string, ixsxWireSizeGroup);
				ixsxWireSizeGroup++;
			}

			Entity entWSG = new Entity(ElectricalSchemas.GetWireSizeGroupSchema());
			entWSG.Set<IDictionary<int, string>>("sName", wireSizeGroup);
			entWSG.Set<IDictionary<string, int>>("sxWireSizeGroup", sxWireSizeGroup);
			ElementInfo.GetDocumentDataStorage(Doc).SetEntity(entWSG);

			// Import WireSize table
			// make "sxWireSize" name index map to "nWireSizeGroup" values
			IDictionary<int, string> sName = new Dictionary<int, string>();
			IDictionary<int, string> sxWireSizeGroup2 = new Dictionary<int, string>();
			IDictionary<int, double> dArea = new Dictionary<int, double>();
			IDictionary<int, double> dAreaConductor = new Dictionary<int, double>();

			#region Used WireSize
			for (int i = 0; i < UsedWireSizeList.Count;) {
				ImportCustomization.UsedItem item = UsedWireSizeList[i];
				if (wireSize_List.Exists(x => (x == item.UsedObject as WireSize))) {
					UsedWireSizeList.RemoveAt(i);
				} else {
					i++;
				}
			}
			foreach (WireSize ws in wireSize_List) {
				if (!UsedWireSizeList.Exists(x => ((x.UsedObject as WireSize) == ws)))
					UsedWireSizeList.Add(new UsedItem(-1, ws));
			}
			#endregion Used WireSize
			UsedWireSizeList.Sort();
			int ixsxWireSize = 0;
			// Both areas are written per slot; the conductor area was read or derived in
			// BuildWireSize.
			foreach (UsedItem used in UsedWireSizeList) {
				WireSize ws = used.UsedObject as WireSize;
				if (used.Index > -1)
					ixsxWireSize = used.Index;

				sName.Add(ixsxWireSize, ws.sName);
				sxWireSizeGroup2.Add(ixsxWireSize, ws.sxWireSizeGroup);
				dArea.Add(ixsxWireSize, ws.dArea);
				dAreaConductor.Add(ixsxWireSize, ws.dAreaConductor);
				ixsxWireSize++;
			}

			Entity entWS = new Entity(ElectricalSchemas.GetWireSizeSchema());
			entWS.Set<IDictionary<int, string>>("sName", sName);
			entWS.Set<IDictionary<string, int>>("sxWireSize", DMUtil.CreateIndexMap(sName));
			entWS.Set<IDictionary<int, string>>("sxWireSizeGroup", sxWireSizeGroup2);
			entWS.Set<IDictionary<int, double>>("dArea", dArea, UnitTypeId.SquareInches);
			entWS.Set<IDictionary<int, double>>("dAreaConductor", dAreaConductor, UnitTypeId.Custom);
			ElementInfo.GetDocumentDataStorage(Doc).SetEntity(entWS);
		}

		/// <summary>
		/// Rewrites the ampacity table as parallel dictionaries keyed by slot, plus a key-to-slot
		/// map built from each row's rebuilt key. Used rows not matched by a parsed row keep their
		/// index, and parsed rows take the following slots. Two rows with the same key make Add
		/// throw and roll back the import.
		/// </summary>
		private static void ImportWireAmpacity(List<WireAmpacity> wireAmpacity_List) {
			IDictionary<string, int> sxWireAmpacity = new Dictionary<string, int>();
			IDictionary<int, int> iAmpacity = new Dictionary<int, int>();
			IDictionary<int, int> iWireAmpacity = new Dictionary<int, int>();
			IDictionary<int, int> iTempRating = new Dictionary<int, int>();
			IDictionary<int, int> iSortOrder = new Dictionary<int, int>();
			IDictionary<int, string> sxWireSize = new Dictionary<int, string>();
			IDictionary<int, string> sxWireSizeSvcGround = new Dictionary<int, string>();
			IDictionary<int, string> sxWireSizeEquGround = new Dictionary<int, string>();
			IDictionary<int, int> iParallelRuns = new Dictionary<int, int>();
			IDictionary<int, string> sxConduitSizeGroup = new Dictionary<int, string>();
			IDictionary<int, string> sDescription = new Dictionary<int, string>();
			IDictionary<int, double> dX = new Dictionary<int, double>();
			IDictionary<int, double> dR = new Dictionary<int, double>();

			#region Used WireAmpacity
			for (int i = 0; i < UsedWireAmpacityList.Count;) {
				ImportCustomization.UsedItem item = UsedWireAmpacityList[i];
				if (wireAmpacity_List.Exists(x => (x == item.UsedObject as WireAmpacity))) {
					UsedWireAmpacityList.RemoveAt(i);
				} else {
					i++;
				}
			}
			foreach (WireAmpacity wa in wireAmpacity_List) {
				if (!UsedWireAmpacityList.Exists(x => ((x.UsedObject as WireAmpacity) == wa))) {
					UsedWireAmpacityList.Add(new UsedItem(-1, wa));
				}
			}
			#endregion Used WireAmpacity
			// The merged and sorted list stays in UsedWireAmpacityList after this method, and
			// ImportSizingOptions reads it.
			UsedWireAmpacityList.Sort();
			int ixsxWireAmpacity = 0;
			foreach (UsedItem used in UsedWireAmpacityList) {
				WireAmpacity wa = used.UsedObject as WireAmpacity;
				if (used.Index > -1)
					ixsxWireAmpacity = used.Index;

				sxWireAmpacity.Add(wa.sxWireAmpacity(), ixsxWireAmpacity);
				iAmpacity.Add(ixsxWireAmpacity, wa.iAmpacity);
				iWireAmpacity.Add(ixsxWireAmpacity, wa.iWireAmpacity);
				iTempRating.Add(ixsxWireAmpacity, wa.iTempRating);
				iSortOrder.Add(ixsxWireAmpacity, wa.iSortOrder);
				sxWireSize.Add(ixsxWireAmpacity, wa.sxWireSize);
				sxWireSizeSvcGround.Add(ixsxWireAmpacity, wa.sxWireSizeSvcGround);
				sxWireSizeEquGround.Add(ixsxWireAmpacity, wa.sxWireSizeEquGround);
				iParallelRuns.Add(ixsxWireAmpacity, wa.iParallelRuns);
				sxConduitSizeGroup.Add(ixsxWireAmpacity, wa.sxConduitSizeGroup);
				sDescription.Add(ixsxWireAmpacity, wa.sDescription);
				dX.Add(ixsxWireAmpacity, wa.dX);
				dR.Add(ixsxWireAmpacity, wa.dR);
				ixsxWireAmpacity++;
			}

			Entity entWA = new Entity(ElectricalSchemas.GetWireAmpacitySchema());

			entWA.Set<IDictionary<string, int>>("sxWireAmpacity", sxWireAmpacity);
			entWA.Set<IDictionary<int, int>>("iAmpacity", iAmpacity);
			entWA.Set<IDictionary<int, int>>("iWireAmpacity", iWireAmpacity);
			entWA.Set<IDictionary<int, int>>("iTempRating", iTempRating);
			entWA.Set<IDictionary<int, int>>("iSortOrder", iSortOrder);
			entWA.Set<IDictionary<int, string>>("sxWireSize", sxWireSize);
			entWA.Set<IDictionary<int, string>>("sxWireSizeSvcGround", sxWireSizeSvcGround);
			entWA.Set<IDictionary<int, string>>("sxWireSizeEquGround", sxWireSizeEquGround);
			entWA.Set<IDictionary<int, int>>("iParallelRuns", iParallelRuns);
			entWA.Set<IDictionary<int, string>>("sxConduitSizeGroup", sxConduitSizeGroup);
			entWA.Set<IDictionary<int, string>>("sDescription", sDescription);
			entWA.Set<IDictionary<int, double>>("dX", dX, UnitTypeId.Custom);
			entWA.Set<IDictionary<int, double>>("dR", dR, UnitTypeId.Custom);
			ElementInfo.GetDocumentDataStorage(Doc).SetEntity(entWA);
		}
		
		/// <summary>
		/// Collects the distinct sizing option indices named by panels, two fields each, and
		/// circuits, one field each, in the order first met; negative values are skipped.
		/// </summary>
		private static List<int> UsedWireSizingOptions() {
			List<int> usedList = new List<int>();
			List<FamilyInstance> panels = DistributionEquipment.FindAllPanels(Doc, false, false, false);
			foreach (FamilyInstance inst in panels) {
				DMElementInfo panelInfo = ElementInfo.GetPanelInfo(inst);
				int ixOption = -1;
				ixOption = panelInfo.GetInt("iSizeConductorOption");
				if (ixOption > -1 && !usedList.Contains(ixOption)) {
					usedList.Add(ixOption);
				}
				ixOption = panelInfo.GetInt("iSizeConductorOption2");
				if (ixOption > -1 && !usedList.Contains(ixOption)) {
					usedList.Add(ixOption);
				}
			}
			List<Element> circuits = Circuit.FindAllCircuits(Doc);
			foreach (Element e in circuits) {
				ElectricalSystem circuit = (ElectricalSystem)e;
				DMElementInfo circuitInfo = ElementInfo.GetCircuitInfo(circuit);
				int ixOption = -1;
				ixOption = circuitInfo.GetInt("iSizeConductorOption");
				if (ixOption > -1 && !usedList.Contains(ixOption))
					usedList.Add(ixOption);
			}
			return usedList;
		}

		/// <summary>
		/// Reports whether any panel or circuit names this ampacity's key in one of eight panel
		/// fields or three circuit fields. It stops at the first match, checks panels before
		/// circuits, and fetches all panels and circuits again on every call.
		/// </summary>
		private static bool IsUsedWireAmpacity(WireAmpacity wire) {
			string sxAmpacity = wire.sxWireAmpacity();
			List<FamilyInstance> panels = DistributionEquipment.FindAllPanels(Doc, false, false, false);
			foreach (FamilyInstance inst in panels) {
				DMElementInfo panelInfo = ElementInfo.GetPanelInfo(inst);
				if (	panelInfo.GetString("sxWireAmpacityConductor") == sxAmpacity ||
						panelInfo.GetString("sxWireAmpacityConductor2") == sxAmpacity ||
						panelInfo.GetString("sxWireAmpacityOCP") == sxAmpacity ||
						panelInfo.GetString("sxWireAmpacityOCP2") == sxAmpacity ||
						panelInfo.GetString("sxWireAmpacityFrame") == sxAmpacity ||
						panelInfo.GetString("sxWireAmpacityFrame2") == sxAmpacity ||
						panelInfo.GetString("sxWireAmpacityMainBreakerTrip") == sxAmpacity ||
						panelInfo.GetString("sxWireAmpacityMainBreakerFrame") == sxAmpacity) {
					return true;
				}
			}
			List<Element> circuits = Circuit.FindAllCircuits(Doc);
			foreach (Element e in circuits) {
				ElectricalSystem circuit = (ElectricalSystem)e;
				DMElementInfo circuitInfo = ElementInfo.GetCircuitInfo(circuit);
				if (	circuitInfo.GetString("sxWireAmpacityBreaker") == sxAmpacity ||
						circuitInfo.GetString("sxWireAmpacityConductor") == sxAmpacity || 
						circuitInfo.GetString("sxWireAmpacityBreakerFrame") == sxAmpacity) {
					return true;
				}
			}

			return false;
		}
	
		/// <summary>
		/// Rewrites the sizing option and standard tables. Options in use keep their index, and
		/// parsed options fill later slots. The map dictionary then translates each option's
		/// pre-import index, from the document or the negative indices of BuildSizingOption, to its
		/// new slot. The active index and every standard's option index pass through that map.
		/// </summary>
		private static void ImportSizingOptions(List<SizingOption> sizingOption_List, List<SizingOptionStandard> sizingOptionStandard_List) {
			IDictionary<string, int> sxSizingOption = new Dictionary<string, int>();
			IDictionary<int, string> sName = new Dictionary<int, string>();
			

			#region Used SizingOption
			// Parsed options equal to a used one under == are not added again; unlike the other
			// Import methods, used options are not removed first.
			foreach (SizingOption so in sizingOption_List) {
				if (!UsedSizingOptionList.Exists(x => ((x.UsedObject as SizingOption) == so)))
					UsedSizingOptionList.Add(new UsedItem(-1, so));
			}
			#endregion
			UsedSizingOptionList.Sort();
			int ixsxSizingOption = 0;
			IDictionary<int, int> map = new Dictionary<int, int>();
			foreach (UsedItem used in UsedSizingOptionList) {
				SizingOption so = used.UsedObject as SizingOption;
				if (used.Index > -1)
					ixsxSizingOption = used.Index;

				// Names serve as both the keys and the display names of the rewritten table.
				sxSizingOption.Add(so.sName, ixsxSizingOption);
				sName.Add(ixsxSizingOption, so.sName);
				int id;
				// The lookup is by display name, so an option enters map only when its name is a
				// key of sizingOption_sxSizingOption.
				if (sizingOption_sxSizingOption.TryGetValue(so.sName, out id)) {
					map.Add(id, ixsxSizingOption);
				}
				ixsxSizingOption++;
			}
			// Three steps pick the active slot: translate the old active index through map;
			// otherwise take the slot whose name matches the document's previous active name; if
			// that result is still not a key of map and any option exists, take the first slot
			// enumerated from sxSizingOption.
			if (map.ContainsKey(iActiveSizingOption)) {
				int test;
				if (map.TryGetValue(iActiveSizingOption, out test)) {
					iActiveSizingOption = test;
				}
			} else {
				foreach (KeyValuePair<int, string> pair in sName) {
					if (pair.Value == sActiveSizingOption)
						iActiveSizingOption = pair.Key;
				}
				if (!map.ContainsKey(iActiveSizingOption) && sxSizingOption.Count > 0) {
					iActiveSizingOption = sxSizingOption.First().Value;
				}
			}
			#region Set Schema
			Entity ent = new Entity(ElectricalSchemas.GetSizingOptionSchema());
			ent.Set<IDictionary<string, int>>("sxSizingOption", sxSizingOption);
			ent.Set<IDictionary<int, string>>("sName", sName);
			ent.Set<int>("ixSizingOptionActive", iActiveSizingOption);
			ElementInfo.GetDocumentDataStorage(Doc).SetEntity(ent);
			#endregion Set Schema

			#region Used SizingOptionStandard
			foreach (SizingOptionStandard sos in sizingOptionStandard_List) {
				if (!UsedSizingOptionStandardList.Exists(x => ((x.UsedObject as SizingOptionStandard) == sos)))
					UsedSizingOptionStandardList.Add(new UsedItem(-1, sos));
			}
			#endregion Used SizingOptionStandard

			// Every used ampacity gets a standard for every used option, and pairs already present
			// under == are not added again. These generated standards carry only the ampacity key
			// and option index, with their flags left as newly constructed.
			foreach (UsedItem wireItem in UsedWireAmpacityList) {
				WireAmpacity wa = wireItem.UsedObject as WireAmpacity;
				foreach (UsedItem soItem in UsedSizingOptionList) {
					SizingOption so = soItem.UsedObject as SizingOption;
					SizingOptionStandard sos = new SizingOptionStandard();
					sos.sxWireAmpacity = wa.sxWireAmpacity();
					if(sizingOption_sxSizingOption.TryGetValue(so.sName, out int id)) {
						sos.ixWireSizingOption = id;
						if (!UsedSizingOptionStandardList.Exists(x => ((x.UsedObject as SizingOptionStandard) == sos))) {
							UsedSizingOptionStandardList.Add(new UsedItem(-1, sos));
						}
					}
				}
			}

			IDictionary<int, int> ixWireSizingOption = new Dictionary<int, int>();
			IDictionary<int, string> sxWireAmpacity = new Dictionary<int, string>();
			IDictionary<int, bool> bStandardBranchCircuit = new Dictionary<int, bool>();
			IDictionary<int, bool> bStandardFeeder = new Dictionary<int, bool>();
			IDictionary<int, bool> bStandardEquipment = new Dictionary<int, bool>();
			
			// Standards are renumbered like the other tables, but the counter also advances past a
			// standard that is null or whose option index is not in map, leaving that slot
			// unwritten. Example: with slots 0 and 1 kept, a -1 standard with an unmapped option
			// uses up slot 2, and the next -1 standard gets 3.
			UsedSizingOptionStandardList.Sort();
			ixsxSizingOption = 0;
			foreach (UsedItem used in UsedSizingOptionStandardList) {
				SizingOptionStandard sos = used.UsedObject as SizingOptionStandard;
				if(sos != null) {
					if (used.Index > -1)
						ixsxSizingOption = used.Index;
					int value;
					// Standards are written with the option's new slot, not the pre-import index
					// they were built with.
					if (map.TryGetValue(sos.ixWireSizingOption, out value)) {
						ixWireSizingOption.Add(ixsxSizingOption, value);
						sxWireAmpacity.Add(ixsxSizingOption, sos.sxWireAmpacity);
						bStandardBranchCircuit.Add(ixsxSizingOption, sos.bStandardBranchCircuit);
						bStandardFeeder.Add(ixsxSizingOption, sos.bStandardFeeder);
						bStandardEquipment.Add(ixsxSizingOption, sos.bStandardEquipment);
					}
				}
				ixsxSizingOption++;
			}
			#region Set Schema
			// Replaces the stored standard table, just as the option table was replaced above.
			Entity stdsEnt = new Entity(ElectricalSchemas.GetSizingOptionStandardSchema());
			stdsEnt.Set<IDictionary<int, int>>("ixWireSizingOption", ixWireSizingOption);
			stdsEnt.Set<IDictionary<int, string>>("sxWireAmpacity", sxWireAmpacity);
			stdsEnt.Set<IDictionary<int, bool>>("bStandardBranchCircuit", bStandardBranchCircuit);
			stdsEnt.Set<IDictionary<int, bool>>("bStandardFeeder", bStandardFeeder);
			stdsEnt.Set<IDictionary<int, bool>>("bStandardEquipment", bStandardEquipment);
			ElementInfo.GetDocumentDataStorage(Doc).SetEntity(stdsEnt);
			#endregion Set Schema
		}
	}
}
