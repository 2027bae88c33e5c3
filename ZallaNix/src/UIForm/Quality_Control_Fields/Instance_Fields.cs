/*
 * Builds the rows of a Quality Control grid from electrical family instances in a Revit document.
 * BuildList gathers instances from several equipment, fixture and device categories through
 * GetProjectFamilyInstances and wraps each one in a QC_Instance that caches its instance info,
 * family info and device-type flags. Only branch circuit devices go on. For each of those, every
 * row class in QC_Class_Types is built by reflection around the same QC_Instance, and a
 * Quality_ControlRow is added to the static Fields_List only when that row reports a manually set
 * value. Each row class pairs one stored field name with a label, a value formatter, a comment
 * kept under "sComment_" plus that field name, and an edit action that opens the instance editor
 * for the device.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using ZallaNix.Utilities.Extensions;
using System;
using System.Collections.Generic;
using System.Windows;

namespace ZallaNix.UIForm.Quality_Control_Fields
{
	/// <summary>
	/// Each field is a different check (column) on the main Quality Control page, here is the field specific
	/// code that is responsible for filling the cell data in each row for that field/column.
	/// </summary>
	class Instance_Fields
	{
		/// <summary>
		/// For devices that are instances of a device family
		/// </summary>
		public class QC_Instance
		{
			/// <summary>
			/// Static and shared by all callers. BuildList assigns a new list before collecting, so
			/// a cancelled build leaves only the rows gathered so far.
			/// </summary>
			public static List<Quality_ControlRow> Fields_List;
			/// <summary>
			/// Index of this instance's family type inside the family info. QC_Instance_OCPTrip
			/// uses it to read a per-type setting rather than the instance setting.
			/// </summary>
			public int ixFamilyType { get; private set; } = 0;
			/// <summary>
			/// BuildList creates these within the same class. Statement order matters: InfoFamily
			/// must be assigned before the type index is looked up through it.
			/// </summary>
			protected QC_Instance(FamilyInstance _devicefi, QC_Project project)
			{
				Project = project;
				DeviceObject = _devicefi;
				InfoInstance = ElementInfo.GetFamilyInstanceInfo(DeviceObject);
				InfoFamily = ElementInfo.GetFamilyInfo(DeviceObject);
				// The type name comes from the symbol name through DMFamily.TypeName, and the
				// lookup key depends on that result.
				ixFamilyType = InfoFamily.GetInt(DMFamily.TypeName(DeviceObject.Symbol.Name));
				iDeviceType = InfoFamily.GetInt("iDeviceType");
			}
			/// <summary>
			/// iDeviceType is tested as a bit mask here. The two checks below compare the whole
			/// value for equality, so a device with extra bits set can pass this test and still
			/// fail them.
			/// </summary>
			public bool IsBranchCircuitDevice() { // Other branch circuits, or equipment
				return(iDeviceType & FamilyOptions.iDevice_branchCircuitDevice) != 0;
			}
			/// <summary>
			/// True only when iDeviceType equals the flag exactly. ShowOnOneLine, FLA, MCA, MOCP,
			/// OCPTrip and Conductor rows use this check or IsEquipment to decide whether they
			/// apply at all.
			/// </summary>
			public bool IsOtherBranchCircuit()
			{
				return iDeviceType == FamilyOptions.iDevice_otherBranchCircuit;
			}
			public bool IsEquipment()
			{
				return iDeviceType == FamilyOptions.iDevice_equipment;
			}
			/// <summary>
			/// Read once from the family info "iDeviceType" value in the constructor and not
			/// refreshed afterwards.
			/// </summary>
			private int iDeviceType { get; set; }

			public ElementId ID
			{
				get
				{
					return DeviceObject.Id;
				}
			}
			public DMElementInfo InfoFamily { get; set; }
			public DMElementInfo InfoInstance { get; set; }
			/// <summary>
			/// Key of the boolean instance setting that GetProjectFamilyInstances checks when
			/// bCheckForAvailable is true.
			/// </summary>
			public static string EligibilityString { get { return "QC Eligible"; } }
			public QC_Project Project { get; set; }
			public FamilyInstance DeviceObject { get; private set; }
			/// <summary>
			/// Label made of the family name and type name. For example, family "Panel" with type
			/// "208V" gives "Panel (208V)".
			/// </summary>
			public string Device
			{
				get
				{
					return DeviceObject.Symbol.FamilyName + " (" + DeviceObject.Symbol.Name + ")";
				}
			}
			/// <summary>
			/// Category name of the device's family, produced by the MapToString extension on the
			/// family category id.
			/// </summary>
			public string DeviceType // Name of category of device
			{
				get
				{
					return DeviceObject.Symbol.Family.FamilyCategoryId.MapToString();
				}
			}
			/// <summary>
			/// Opens the instance editor on a one-element list holding this device, in the device's
			/// own document.
			/// </summary>
			public void EditInstanceField(string sField)
			{
				EditInstance.InstanceEditCommandWithDeviceIdList(DeviceObject.Document, new List<ElementId> { DeviceObject.Id });
			}

			/// <summary>
			/// Builds a fresh list on each read, and its order sets the order in which a device's
			/// rows are added. BuildList invokes the first constructor of each type with a single
			/// QC_Instance argument, so every type added here needs a public constructor taking
			/// exactly that.
			/// </summary>
			private static List<Type> QC_Class_Types
			{
				get
				{
					return new List<Type>
					{
						typeof(QC_Instance_CircuitDescription),
						typeof(QC_Instance_IsolatedGround),
						typeof(QC_Instance_OCPGraphic),
						typeof(QC_Instance_OCPType),
						typeof(QC_Instance_FeederIDGraphic),
						typeof(QC_Instance_FeederIDType),
						typeof(QC_Instance_ShowOnOneLine),
						typeof(QC_Instance_FLA),
						typeof(QC_Instance_MCA),
						typeof(QC_Instance_MOCP),
						typeof(QC_Instance_OCPTrip),
						typeof(QC_Instance_Conductor),
					};
				}
			}
			/// <summary>
			/// FamilyInstances: based on categories
			/// </summary>
			public static List<FamilyInstance> GetProjectFamilyInstances(Document Doc, bool bCheckForAvailable=true)
			{
				// Each category gets its own collector restricted to FamilyInstance, and every
				// collector is then unioned into this first one. The result is one set covering
				// all eight categories.
				var collector = new FilteredElementCollector(Doc);
				collector.OfCategory(BuiltInCategory.OST_ElectricalEquipment);
				collector.OfClass(typeof(FamilyInstance));

				var collectorA = new FilteredElementCollector(Doc);
				collectorA.OfCategory(BuiltInCategory.OST_ElectricalCircuit);
				collectorA.OfClass(typeof(FamilyInstance));
				collector.UnionWith(collectorA);

				var collectorB = new FilteredElementCollector(Doc);
				collectorB.OfCategory(BuiltInCategory.OST_Wire);
				collectorB.OfClass(typeof(FamilyInstance));
				collector.UnionWith(collectorB);

				var collectorC = new FilteredElementCollector(Doc);
				collectorC.OfCategory(BuiltInCategory.OST_ElectricalFixtures);
				collectorC.OfClass(typeof(FamilyInstance));
				collector.UnionWith(collectorC);

				var collectorD = new FilteredElementCollector(Doc);
				collectorD.OfCategory(BuiltInCategory.OST_LightingDevices);
				collectorD.OfClass(typeof(FamilyInstance));
				collector.UnionWith(collectorD);

				var collectorE = new FilteredElementCollector(Doc);
				collectorE.OfCategory(BuiltInCategory.OST_LightingFixtures);
				collectorE.OfClass(typeof(FamilyInstance));
				collector.UnionWith(collectorE);

				var collectorF = new FilteredElementCollector(Doc);
				collectorF.OfCategory(BuiltInCategory.OST_MechanicalEquipment);
				collectorF.OfClass(typeof(FamilyInstance));
				collector.UnionWith(collectorF);

				var collectorG = new FilteredElementCollector(Doc);
				collectorG.OfCategory(BuiltInCategory.OST_SpecialityEquipment);
				collectorG.OfClass(typeof(FamilyInstance));
				collector.UnionWith(collectorG);

				List<FamilyInstance> deviceFamilyInstanceList = new List<FamilyInstance>();
				// check for Version none or otherwise unknown
				foreach (FamilyInstance fi in collector.ToElements())
				{
					// Reading info in read-only mode is enough here, because the loop only
					// inspects values.
					DMElementInfo info = ElementInfo.GetElementInfoReadOnly(fi);
					// An instance whose version value is 0 is dropped before its eligibility is
					// checked.
					if (info.GetInt("iVersionFamilyInstance") == 0) // normal for non-device family instances
						continue;
					// With the default bCheckForAvailable = true, only instances whose eligibility
					// flag is true are kept. With false, every versioned instance is returned.
					if (bCheckForAvailable && info.GetBool(EligibilityString) == false)
						continue;
					deviceFamilyInstanceList.Add(fi);
				}

				return deviceFamilyInstanceList;
			}

			/// <summary>
			/// make list for given doc
			/// </summary>
			public static void BuildList(DMProgressBar progressBar, QC_Project qc_project)
			{
				Document Doc = qc_project.Doc;
				Fields_List = new List<Quality_ControlRow>();
				// Uses the default eligibility check, so BuildList sees only eligible devices.
				var DeviceList = GetProjectFamilyInstances(qc_project.Doc);
				foreach (var deviceFi in DeviceList)
				{
					// Cancel is checked once per device, before its rows are built. Returning here
					// keeps the partial Fields_List.
					if (progressBar.Cancel)
						return;
					// One QC_Instance per device is shared by all of that device's row objects, so
					// the info is read once per device.
					Instance_Fields.QC_Instance device = new Instance_Fields.QC_Instance(deviceFi, qc_project);
					// Uses the bit-mask test, so devices without the branch-circuit bit produce no
					// rows at all.
					if (!device.IsBranchCircuitDevice()) // OtherBranchCircuit, EquipmentFed
						continue;
					foreach (Type t in QC_Class_Types)
					{
						// GetConstructors returns the public instance constructors. Each row class
						// in this file declares exactly one, taking a QC_Instance.
						var constructors = t.GetConstructors();
						var qc_row = constructors[0].Invoke(new object[] { device });
						// The cast relies on every listed type implementing IQuality_ControlRow,
						// which all twelve do. Rows at default values are skipped, so the grid
						// lists only overrides.
						if ((qc_row as IQuality_ControlRow).Is_Manually_Set()) // Ignore default fields
							Fields_List.Add(new Quality_ControlRow((qc_row as IQuality_ControlRow), Doc));
					}
				}
			}
		}
		/// <summary>
		/// Row for the instance's circuit description. It appears only when the project setting
		/// "iDMCircuitDescriptions" equals Options.iCircuitDescription_DM and the instance flag
		/// named by Field is true.
		/// </summary>
		public class QC_Instance_CircuitDescription : IQuality_ControlRow
		{
			public QC_Instance_CircuitDescription(QC_Instance instance)
			{
				QC_Instance_Object = instance;
			}
			private QC_Instance QC_Instance_Object
			{
				get;
				set;
			}
			public String GetProperty()
			{ // Overriden naming is a custom name for this
				return "Circuit Description";
			}
			/// <summary>
			/// Serves both as the flag tested in Is_Manually_Set and as the base of the comment
			/// key.
			/// </summary>
			private static String Field
			{
				get
				{
					return "bInstanceCircuitDescription";
				}
			}
			public bool Is_Workshare_Status_Ok()
			{
				return QC_Instance_Object.DeviceObject.IsEditable();
			}
			public bool Is_Manually_Set()
			{
				// Both conditions must hold: the project-wide setting comes from Project.InfoDoc,
				// and the per-device flag comes from InfoInstance.
				return QC_Instance_Object.Project.InfoDoc.GetInt("iDMCircuitDescriptions") == Options.iCircuitDescription_DM && QC_Instance_Object.InfoInstance.GetBool(Field);
			}
			public string GetValue()
			{
				// Shows the stored "sCircuitDescription" text rather than the flag that made the
				// row appear.
				return QC_Instance_Object.InfoInstance.GetString("sCircuitDescription");
			}
			/// <summary>
			/// Gives "sComment_bInstanceCircuitDescription" here. Each row class builds its key
			/// from its own Field, so a device keeps a separate comment per check.
			/// </summary>
			public string Comment_Field
			{
				get { return "sComment_" + Field; }
			}
			public String GetDevice()
			{
				return QC_Instance_Object.Device;
			}
			public String GetDeviceType()
			{
				return QC_Instance_Object.DeviceType;
			}
			public ElementId GetId()
			{
				return QC_Instance_Object.ID;
			}

			public String GetComment()
			{
				return QC_Instance_Object.InfoInstance.GetString(Comment_Field);
			}
			/// <summary>
			/// Writes the comment into the instance info and saves it straight away.
			/// </summary>
			public void SetComment(String comment)
			{
				QC_Instance_Object.InfoInstance.SetString(Comment_Field, comment);
				QC_Instance_Object.InfoInstance.SaveDuringTransaction();
			}
			public void DoEdit()
			{
				QC_Instance_Object.EditInstanceField(Field);
			}
		}
		/// <summary>
		/// Row for the isolated ground setting, stored as an int under "device_iIG".
		/// </summary>
		public class QC_Instance_IsolatedGround : IQuality_ControlRow
		{
			public QC_Instance_IsolatedGround(QC_Instance instance)
			{
				QC_Instance_Object = instance;
			}
			private QC_Instance QC_Instance_Object
			{
				get;
				set;
			}
			public String GetProperty()
			{ // Overriden naming is a custom name for this
				return "Isolated Ground";
			}
			private static String Field
			{
				get
				{
					return "device_iIG";
				}
			}
			public bool Is_Workshare_Status_Ok()
			{
				return QC_Instance_Object.DeviceObject.IsEditable();
			}
			public bool Is_Manually_Set()
			{
				// Any nonzero stored value counts as an override.
				return QC_Instance_Object.InfoInstance.GetInt(Field) != 0;
			}
			public string GetValue()
			{
				// A value of 0 shows as blank. Otherwise the displayed Yes or No comes from
				// Circuit.ResolveDeviceIG, using instance info, the element and family info, and
				// not from the raw stored number.
				int value = QC_Instance_Object.InfoInstance.GetInt(Field);
				if (value == 0)
				{
					return "";
				}
				else return Circuit.ResolveDeviceIG(QC_Instance_Object.InfoInstance, QC_Instance_Object.DeviceObject, QC_Instance_Object.InfoFamily) == true ? "Yes" : "No";
			}
			public string Comment_Field
			{
				get { return "sComment_" + Field; }
			}
			public String GetDevice()
			{
				return QC_Instance_Object.Device;
			}
			public String GetDeviceType()
			{
				return QC_Instance_Object.DeviceType;
			}
			public ElementId GetId()
			{
				return QC_Instance_Object.ID;
			}

			public String GetComment()
			{
				return QC_Instance_Object.InfoInstance.GetString(Comment_Field);
			}
			public void SetComment(String comment)
			{
				QC_Instance_Object.InfoInstance.SetString(Comment_Field, comment);
				QC_Instance_Object.InfoInstance.SaveDuringTransaction();
			}
			public void DoEdit()
			{
				QC_Instance_Object.EditInstanceField(Field);
			}
		}
		/// <summary>
		/// Row for the over-current protection graphic choice on the one-line diagram.
		/// </summary>
		public class QC_Instance_OCPGraphic : IQuality_ControlRow
		{
			public QC_Instance_OCPGraphic(QC_Instance instance)
			{
				QC_Instance_Object = instance;
			}
			private QC_Instance QC_Instance_Object
			{
				get;
				set;
			}
			public String GetProperty()
			{ // Overriden naming is a custom name for this
				return "OCP Graphic";
			}
			private static String Field
			{
				get
				{
					return OneLineDiagram.OCPFieldName.iFamily;
				}
			}
			public bool Is_Workshare_Status_Ok()
			{
				return QC_Instance_Object.DeviceObject.IsEditable();
			}
			public bool Is_Manually_Set()
			{
				// Counts as set only when the stored choice equals
				// OneLineDiagram.OCPFieldValue.iCustom.
				return QC_Instance_Object.InfoInstance.GetInt(Field) == OneLineDiagram.OCPFieldValue.iCustom;
			}
			public string GetValue()
			{
				// The graphic is stored as a file name and translated to the display name of the
				// matching entry in OCPGraphicListWithNone. When no entry's File matches, the raw
				// file name is shown instead.
				string sGraphicFileName = QC_Instance_Object.InfoInstance.GetString(OneLineDiagram.OCPFieldName.sFamily);
				foreach (OneLineDiagram.FeederGraphics.OneLine fir in OneLineDiagram.FeederGraphics.OCPGraphicListWithNone)
				{
					if (sGraphicFileName == fir.File)
					{
						return fir.Name;
					}
				}
				return sGraphicFileName;
			}
			public string Comment_Field
			{
				get { return "sComment_" + Field; }
			}
			public String GetDevice()
			{
				return QC_Instance_Object.Device;
			}
			public String GetDeviceType()
			{
				return QC_Instance_Object.DeviceType;
			}
			public ElementId GetId()
			{
				return QC_Instance_Object.ID;
			}

			public String GetComment()
			{
				return QC_Instance_Object.InfoInstance.GetString(Comment_Field);
			}
			public void SetComment(String comment)
			{
				QC_Instance_Object.InfoInstance.SetString(Comment_Field, comment);
				QC_Instance_Object.InfoInstance.SaveDuringTransaction();
			}
			public void DoEdit()
			{
				QC_Instance_Object.EditInstanceField(Field);
			}
		}
		/// <summary>
		/// Row for the OCP type text. Its Field is the sType key, but whether it appears depends on
		/// the graphic settings.
		/// </summary>
		public class QC_Instance_OCPType : IQuality_ControlRow
		{
			public QC_Instance_OCPType(QC_Instance instance)
			{
				QC_Instance_Object = instance;
			}
			private QC_Instance QC_Instance_Object
			{
				get;
				set;
			}
			public String GetProperty()
			{ // Overriden naming is a custom name for this
				return "OCP Type";
			}
			private static String Field
			{
				get
				{
					return OneLineDiagram.OCPFieldName.sType;
				}
			}
			public bool Is_Workshare_Status_Ok()
			{
				return QC_Instance_Object.DeviceObject.IsEditable();
			}
			public bool Is_Manually_Set()
			{
				// Requires a custom OCP graphic whose file is not the NoneFile. A custom choice of
				// "none" therefore hides this row even when the graphic row is shown.
				return (QC_Instance_Object.InfoInstance.GetInt(OneLineDiagram.OCPFieldName.iFamily) == OneLineDiagram.OCPFieldValue.iCustom && QC_Instance_Object.InfoInstance.GetString(OneLineDiagram.OCPFieldName.sFamily) != OneLineDiagram.FeederGraphics.NoneFile);
			}
			public string GetValue()
			{
				return QC_Instance_Object.InfoInstance.GetString(Field);
			}

			public string Comment_Field
			{
				get { return "sComment_" + Field; }
			}
			public String GetDevice()
			{
				return QC_Instance_Object.Device;
			}
			public String GetDeviceType()
			{
				return QC_Instance_Object.DeviceType;
			}
			public ElementId GetId()
			{
				return QC_Instance_Object.ID;
			}

			public String GetComment()
			{
				return QC_Instance_Object.InfoInstance.GetString(Comment_Field);
			}
			public void SetComment(String comment)
			{
				QC_Instance_Object.InfoInstance.SetString(Comment_Field, comment);
				QC_Instance_Object.InfoInstance.SaveDuringTransaction();
			}
			public void DoEdit()
			{
				QC_Instance_Object.EditInstanceField(Field);
			}
		}
		/// <summary>
		/// Row for the feeder ID graphic, built on the same pattern as the OCP graphic row but with
		/// the FeederId field names and list.
		/// </summary>
		public class QC_Instance_FeederIDGraphic : IQuality_ControlRow
		{
			public QC_Instance_FeederIDGraphic(QC_Instance instance)
			{
				QC_Instance_Object = instance;
			}
			private QC_Instance QC_Instance_Object
			{
				get;
				set;
			}
			public String GetProperty()
			{ // Overriden naming is a custom name for this
				return "Feeder ID Graphic";
			}
			private static String Field
			{
				get
				{
					return OneLineDiagram.FeederIdFieldName.iFamily;
				}
			}
			public bool Is_Workshare_Status_Ok()
			{
				return QC_Instance_Object.DeviceObject.IsEditable();
			}
			public bool Is_Manually_Set()
			{
				// Set only when the stored feeder ID choice equals FeederIdFieldValue.iCustom.
				return QC_Instance_Object.InfoInstance.GetInt(Field) == OneLineDiagram.FeederIdFieldValue.iCustom;
			}
			public string GetValue()
			{
				// File name to display name through FeederIdGraphicListWithNone. An unmatched file
				// name is returned unchanged.
				string sGraphicFileName = QC_Instance_Object.InfoInstance.GetString(OneLineDiagram.FeederIdFieldName.sFamily);
				foreach (OneLineDiagram.FeederGraphics.OneLine fir in OneLineDiagram.FeederGraphics.FeederIdGraphicListWithNone)
				{
					if (sGraphicFileName == fir.File)
					{
						return fir.Name;
					}
				}
				return sGraphicFileName;
			}
			public string Comment_Field
			{
				get { return "sComment_" + Field; }
			}
			public String GetDevice()
			{
				return QC_Instance_Object.Device;
			}
			public String GetDeviceType()
			{
				return QC_Instance_Object.DeviceType;
			}
			public ElementId GetId()
			{
				return QC_Instance_Object.ID;
			}

			public String GetComment()
			{
				return QC_Instance_Object.InfoInstance.GetString(Comment_Field);
			}
			public void SetComment(String comment)
			{
				QC_Instance_Object.InfoInstance.SetString(Comment_Field, comment);
				QC_Instance_Object.InfoInstance.SaveDuringTransaction();
			}
			public void DoEdit()
			{
				QC_Instance_Object.EditInstanceField(Field);
			}
		}
		/// <summary>
		/// Row for the feeder ID type text, shown under the same conditions as the feeder ID
		/// graphic override plus a file other than NoneFile.
		/// </summary>
		public class QC_Instance_FeederIDType : IQuality_ControlRow
		{
			public QC_Instance_FeederIDType(QC_Instance instance)
			{
				QC_Instance_Object = instance;
			}
			private QC_Instance QC_Instance_Object
			{
				get;
				set;
			}
			public String GetProperty()
			{ // Overriden naming is a custom name for this
				return "Feeder ID Type";
			}
			private static String Field
			{
				get
				{
					return OneLineDiagram.FeederIdFieldName.sType;
				}
			}
			public bool Is_Workshare_Status_Ok()
			{
				return QC_Instance_Object.DeviceObject.IsEditable();
			}
			public bool Is_Manually_Set()
			{
				// Checks the feeder ID graphic fields, not this row's own sType field.
				return (QC_Instance_Object.InfoInstance.GetInt(OneLineDiagram.FeederIdFieldName.iFamily) == OneLineDiagram.FeederIdFieldValue.iCustom && QC_Instance_Object.InfoInstance.GetString(OneLineDiagram.FeederIdFieldName.sFamily) != OneLineDiagram.FeederGraphics.NoneFile);
			}
			public string GetValue()
			{
				return QC_Instance_Object.InfoInstance.GetString(Field);
			}

			public string Comment_Field
			{
				get { return "sComment_" + Field; }
			}
			public String GetDevice()
			{
				return QC_Instance_Object.Device;
			}
			public String GetDeviceType()
			{
				return QC_Instance_Object.DeviceType;
			}
			public ElementId GetId()
			{
				return QC_Instance_Object.ID;
			}

			public String GetComment()
			{
				return QC_Instance_Object.InfoInstance.GetString(Comment_Field);
			}
			public void SetComment(String comment)
			{
				QC_Instance_Object.InfoInstance.SetString(Comment_Field, comment);
				QC_Instance_Object.InfoInstance.SaveDuringTransaction();
			}
			public void DoEdit()
			{
				QC_Instance_Object.EditInstanceField(Field);
			}
		}
		/// <summary>
		/// Row for whether the device is shown on the single-line diagram.
		/// </summary>
		public class QC_Instance_ShowOnOneLine : IQuality_ControlRow
		{
			public QC_Instance_ShowOnOneLine(QC_Instance instance)
			{
				QC_Instance_Object = instance;
			}
			private QC_Instance QC_Instance_Object
			{
				get;
				set;
			}
			public String GetProperty()
			{ // Overriden naming is a custom name for this
				return "Show on Single-Line Diagram";
			}
			private static String Field
			{
				get
				{
					return "iShowOnOneLine";
				}
			}
			public bool Is_Workshare_Status_Ok()
			{
				return QC_Instance_Object.DeviceObject.IsEditable();
			}
			public bool Is_Manually_Set()
			{
				// Applies only to devices whose type is exactly other branch circuit or equipment.
				// For any other device this row never appears.
				if (!(QC_Instance_Object.IsOtherBranchCircuit() || QC_Instance_Object.IsEquipment()))
					return false;
				// A nonzero value means the setting was overridden.
				return QC_Instance_Object.InfoInstance.GetInt(Field) != 0;
			}
			public string GetValue()
			{
				int value = QC_Instance_Object.InfoInstance.GetInt(Field);
				if (value == 0)
				{
					return "";
				}
				else
				{
					// The resolver can return null. That case is shown as blank, just like a
					// stored value of 0.
					bool? showOnOneLine = Circuit.ResolveShowOnOneLine(QC_Instance_Object.InfoInstance, QC_Instance_Object.DeviceObject, QC_Instance_Object.InfoFamily);
					if (showOnOneLine == null)
						return "";
					return showOnOneLine == true ? "Yes" : "No";
				}
			}
			public string Comment_Field
			{
				get { return "sComment_" + Field; }
			}
			public String GetDevice()
			{
				return QC_Instance_Object.Device;
			}
			public String GetDeviceType()
			{
				return QC_Instance_Object.DeviceType;
			}
			public ElementId GetId()
			{
				return QC_Instance_Object.ID;
			}

			public String GetComment()
			{
				return QC_Instance_Object.InfoInstance.GetString(Comment_Field);
			}
			public void SetComment(String comment)
			{
				QC_Instance_Object.InfoInstance.SetString(Comment_Field, comment);
				QC_Instance_Object.InfoInstance.SaveDuringTransaction();
			}
			public void DoEdit()
			{
				QC_Instance_Object.EditInstanceField(Field);
			}
		}
		/// <summary>
		/// Row for the FLA / BCSC override, displaying the stored dFLA value.
		/// </summary>
		public class QC_Instance_FLA : IQuality_ControlRow
		{
			public QC_Instance_FLA(QC_Instance instance)
			{
				QC_Instance_Object = instance;
			}
			private QC_Instance QC_Instance_Object
			{
				get;
				set;
			}
			public String GetProperty()
			{ // Overriden naming is a custom name for this
				return "FLA / BCSC";
			}
			private static String Field
			{
				get
				{
					return InstanceFields.iFLAOverride;
				}
			}
			public bool Is_Workshare_Status_Ok()
			{
				return QC_Instance_Object.DeviceObject.IsEditable();
			}
			public bool Is_Manually_Set()
			{
				if (!(QC_Instance_Object.IsOtherBranchCircuit() || QC_Instance_Object.IsEquipment()))
					return false;
				// Only stored override values 1 and 3 count as manual. Any other value, 0
				// included, leaves the row out.
				return QC_Instance_Object.InfoInstance.GetInt(Field) == 1 || QC_Instance_Object.InfoInstance.GetInt(Field) == 3;
			}
			public string GetValue()
			{
				// Formatted by double.ToString, so the decimal separator follows the current
				// culture.
				return QC_Instance_Object.InfoInstance.GetDouble(InstanceFields.dFLA).ToString();
			}

			public string Comment_Field
			{
				get { return "sComment_" + Field; }
			}
			public String GetDevice()
			{
				return QC_Instance_Object.Device;
			}
			public String GetDeviceType()
			{
				return QC_Instance_Object.DeviceType;
			}
			public ElementId GetId()
			{
				return QC_Instance_Object.ID;
			}

			public String GetComment()
			{
				return QC_Instance_Object.InfoInstance.GetString(Comment_Field);
			}
			public void SetComment(String comment)
			{
				QC_Instance_Object.InfoInstance.SetString(Comment_Field, comment);
				QC_Instance_Object.InfoInstance.SaveDuringTransaction();
			}
			public void DoEdit()
			{
				QC_Instance_Object.EditInstanceField(Field);
			}
		}
		/// <summary>
		/// Row for the MCA override, built on the same pattern as FLA but using iMCAOverride and
		/// dMCA.
		/// </summary>
		public class QC_Instance_MCA : IQuality_ControlRow
		{
			public QC_Instance_MCA(QC_Instance instance)
			{
				QC_Instance_Object = instance;
			}
			private QC_Instance QC_Instance_Object
			{
				get;
				set;
			}
			public String GetProperty()
			{ // Overriden naming is a custom name for this
				return "MCA";
			}
			private static String Field
			{
				get
				{
					return InstanceFields.iMCAOverride;
				}
			}
			public bool Is_Workshare_Status_Ok()
			{
				return QC_Instance_Object.DeviceObject.IsEditable();
			}
			public bool Is_Manually_Set()
			{
				if (!(QC_Instance_Object.IsOtherBranchCircuit() || QC_Instance_Object.IsEquipment()))
					return false;
				// Only stored values 1 and 3 count as manual, as in the FLA row.
				return QC_Instance_Object.InfoInstance.GetInt(Field) == 1 || QC_Instance_Object.InfoInstance.GetInt(Field) == 3;
			}
			public string GetValue()
			{
				return QC_Instance_Object.InfoInstance.GetDouble(InstanceFields.dMCA).ToString();
			}
			public string Comment_Field
			{
				get { return "sComment_" + Field; }
			}
			public String GetDevice()
			{
				return QC_Instance_Object.Device;
			}
			public String GetDeviceType()
			{
				return QC_Instance_Object.DeviceType;
			}
			public ElementId GetId()
			{
				return QC_Instance_Object.ID;
			}

			public String GetComment()
			{
				return QC_Instance_Object.InfoInstance.GetString(Comment_Field);
			}
			public void SetComment(String comment)
			{
				QC_Instance_Object.InfoInstance.SetString(Comment_Field, comment);
				QC_Instance_Object.InfoInstance.SaveDuringTransaction();
			}
			public void DoEdit()
			{
				QC_Instance_Object.EditInstanceField(Field);
			}
		}
		/// <summary>
		/// Row for the MOCP override, which can also come from a shared parameter.
		/// </summary>
		public class QC_Instance_MOCP : IQuality_ControlRow
		{
			public QC_Instance_MOCP(QC_Instance instance)
			{
				QC_Instance_Object = instance;
			}
			private QC_Instance QC_Instance_Object
			{
				get;
				set;
			}
			public String GetProperty()
			{ // Overriden naming is a custom name for this
				return "MOCP";
			}
			private static String Field
			{
				get
				{
					return InstanceFields.iMOCPOverride;
				}
			}
			public bool Is_Workshare_Status_Ok()
			{
				return QC_Instance_Object.DeviceObject.IsEditable();
			}
			public bool Is_Manually_Set()
			{
				if (!(QC_Instance_Object.IsOtherBranchCircuit() || QC_Instance_Object.IsEquipment()))
					return false;
				// Besides override values 1 and 3, the row also appears when the instance uses a
				// shared parameter for MOCP.
				return QC_Instance_Object.InfoInstance.GetInt(Field) == 1 || QC_Instance_Object.InfoInstance.GetInt(Field) == 3
					|| QC_Instance_Object.InfoInstance.GetInt(InstanceFields.iMOCP_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter;
			}
			public string GetValue()
			{
				// In shared-parameter mode the cell shows the parameter's name, resolved through
				// DMSharedParameterClass, instead of the stored dMOCP number.
				if (QC_Instance_Object.InfoInstance.GetInt(InstanceFields.iMOCP_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter)
				{
					string sSharedParameter = QC_Instance_Object.InfoInstance.GetString(InstanceFields.sMOCP_SharedParameter);
					DMSharedParameterClass ps = new DMSharedParameterClass(QC_Instance_Object.DeviceObject, sSharedParameter);
					return ps.Name;
				}
				return QC_Instance_Object.InfoInstance.GetDouble(InstanceFields.dMOCP).ToString();
			}
			public string Comment_Field
			{
				get { return "sComment_" + Field; }
			}
			public String GetDevice()
			{
				return QC_Instance_Object.Device;
			}
			public String GetDeviceType()
			{
				return QC_Instance_Object.DeviceType;
			}
			public ElementId GetId()
			{
				return QC_Instance_Object.ID;
			}

			public String GetComment()
			{
				return QC_Instance_Object.InfoInstance.GetString(Comment_Field);
			}
			public void SetComment(String comment)
			{
				QC_Instance_Object.InfoInstance.SetString(Comment_Field, comment);
				QC_Instance_Object.InfoInstance.SaveDuringTransaction();
			}
			public void DoEdit()
			{
				QC_Instance_Object.EditInstanceField(Field);
			}
		}
		/// <summary>
		/// Row for the over-current protection trip rule, shown as a rule description or a custom
		/// size.
		/// </summary>
		public class QC_Instance_OCPTrip : IQuality_ControlRow
		{
			public QC_Instance_OCPTrip(QC_Instance instance)
			{
				QC_Instance_Object = instance;
			}
			private QC_Instance QC_Instance_Object
			{
				get;
				set;
			}
			public String GetProperty()
			{ // Overriden naming is a custom name for this
				return "OCP Trip";
			}
			private static String Field
			{
				get
				{
					return InstanceFields.iBreakerSizeOverride;
				}
			}
			public bool Is_Workshare_Status_Ok()
			{
				return QC_Instance_Object.DeviceObject.IsEditable();
			}
			public bool Is_Manually_Set()
			{
				if (!(QC_Instance_Object.IsOtherBranchCircuit() || QC_Instance_Object.IsEquipment()))
					return false;
				// Manual unless the stored value is 14 or 6. The shared-parameter test here reads
				// the family type's setting through ixFamilyType, while GetValue reads the
				// instance's own setting.
				return (QC_Instance_Object.InfoInstance.GetInt(Field) != 14 && QC_Instance_Object.InfoInstance.GetInt(Field) != 6
					&& QC_Instance_Object.InfoFamily.GetInt(QC_Instance_Object.ixFamilyType, InstanceFields.iBreakerSize_SharedParameter) != FamilyOptions.iSharedParameter_UseParameter);
			}
			public string GetValue()
			{
				// When the instance uses a shared parameter, the parameter name is shown and the
				// switch below is skipped.
				if (QC_Instance_Object.InfoInstance.GetInt(InstanceFields.iBreakerSize_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter)
				{
					string sSharedParameter = QC_Instance_Object.InfoInstance.GetString(InstanceFields.sBreakerSize_SharedParameter);
					DMSharedParameterClass ps = new DMSharedParameterClass(QC_Instance_Object.DeviceObject, sSharedParameter);
					return ps.Name;
				}
				else
				{
					// Values n and n + 8 map to the same label; for example, both 1 and 9 give the
					// 175% of BCSC rule. Values 7 and 15 show the stored custom text
					// sxBreakerSize. Values 6 and 14 have no case and fall through to the blank
					// result.
					switch (QC_Instance_Object.InfoInstance.GetInt(Field))
					{
						case 0:
							return "Motor-compressor, <= MOCP                                                   NEC 440.22(C)";
						case 8:
							return "Motor-compressor, <= MOCP                                                   NEC 440.22(C)";
						case 1:
							return "Motor-compressor, <= 175% of BCSC, <= MOCP                     NEC 440.22(A) & (C)";
						case 9:
							return "Motor-compressor, <= 175% of BCSC, <= MOCP                     NEC 440.22(A) & (C)";
						case 2:
							return "Motor-compressor, <= 225% of BCSC, <= MOCP                     NEC 440.22(A)(Ex No.2) & (C)";
						case 10:
							return "Motor-compressor, <= 225% of BCSC, <= MOCP                     NEC 440.22(A)(Ex No.2) & (C)";
						case 3:
							return "Motor, dual element fuse, <= 175% of FLA                               NEC 430.52";
						case 11:
							return "Motor, dual element fuse, <= 175% of FLA                               NEC 430.52";
						case 4:
							return "Motor, dual element fuse, <= 225% of FLA                               NEC 430.52(C)(1)(b)(2)";
						case 12:
							return "Motor, dual element fuse, <= 225% of FLA                               NEC 430.52(C)(1)(b)(2)";
						case 5:
							return "Motor, inverse time breaker, <= 250% of FLA                           NEC 430.52";
						case 13:
							return "Motor, inverse time breaker, <= 250% of FLA                           NEC 430.52";
						case 7:
							return QC_Instance_Object.InfoInstance.GetString(InstanceFields.sxBreakerSize);
						case 15:
							return QC_Instance_Object.InfoInstance.GetString(InstanceFields.sxBreakerSize);
					}
				}
				// Reached for any stored value without a case, including 6 and 14.
				return "";
			}
			public string Comment_Field
			{
				get { return "sComment_" + Field; }
			}
			public String GetDevice()
			{
				return QC_Instance_Object.Device;
			}
			public String GetDeviceType()
			{
				return QC_Instance_Object.DeviceType;
			}
			public ElementId GetId()
			{
				return QC_Instance_Object.ID;
			}

			public String GetComment()
			{
				return QC_Instance_Object.InfoInstance.GetString(Comment_Field);
			}
			public void SetComment(String comment)
			{
				QC_Instance_Object.InfoInstance.SetString(Comment_Field, comment);
				QC_Instance_Object.InfoInstance.SaveDuringTransaction();
			}
			public void DoEdit()
			{
				QC_Instance_Object.EditInstanceField(Field);
			}
		}
		/// <summary>
		/// Row for the conductor sizing rule or custom wire size.
		/// </summary>
		public class QC_Instance_Conductor : IQuality_ControlRow
		{
			public QC_Instance_Conductor(QC_Instance instance)
			{
				QC_Instance_Object = instance;
			}
			private QC_Instance QC_Instance_Object
			{
				get;
				set;
			}
			public String GetProperty()
			{ // Overriden naming is a custom name for this
				return "Conductor";
			}
			private static String Field
			{
				get
				{
					return InstanceFields.iWireSizeOverride;
				}
			}
			public bool Is_Workshare_Status_Ok()
			{
				return QC_Instance_Object.DeviceObject.IsEditable();
			}
			public bool Is_Manually_Set()
			{
				if (!(QC_Instance_Object.IsOtherBranchCircuit() || QC_Instance_Object.IsEquipment()))
					return false;
				// Manual unless the stored value is 11 or 5.
				return QC_Instance_Object.InfoInstance.GetInt(Field) != 11 && !(QC_Instance_Object.InfoInstance.GetInt(Field) == 5);
			}
			public string GetValue()
			{
				// Values n and n + 6 map to the same label; for example, 2 and 8 both give "Size
				// based upon loads". Values 4 and 10 show the custom text sxWireSize. Values 5 and
				// 11, and anything else unlisted, give blank.
				switch (QC_Instance_Object.InfoInstance.GetInt(Field))
				{
					case 0:
						return "Multimotor, >= MCA                                     NEC 440.35";
					case 6:
						return "Multimotor, >= MCA                                     NEC 440.35";
					case 1:
						return "Motor-compressor, >= 100% of BCSC + 25% of max BCSC    NEC 440.32 & 33";
					case 7:
						return "Motor-compressor, >= 100% of BCSC + 25% of max BCSC    NEC 440.32 & 33";
					case 2:
						return "Size based upon loads";
					case 8:
						return "Size based upon loads";
					case 3:
						return "Size based upon breaker";
					case 9:
						return "Size based upon breaker";
					case 4:
						return QC_Instance_Object.InfoInstance.GetString(InstanceFields.sxWireSize);
					case 10:
						return QC_Instance_Object.InfoInstance.GetString(InstanceFields.sxWireSize);
					default:
						return "";
				}
			}

			public string Comment_Field
			{
				get { return "sComment_" + Field; }
			}
			public String GetDevice()
			{
				return QC_Instance_Object.Device;
			}
			public String GetDeviceType()
			{
				return QC_Instance_Object.DeviceType;
			}
			public ElementId GetId()
			{
				return QC_Instance_Object.ID;
			}

			public String GetComment()
			{
				return QC_Instance_Object.InfoInstance.GetString(Comment_Field);
			}
			public void SetComment(String comment)
			{
				QC_Instance_Object.InfoInstance.SetString(Comment_Field, comment);
				QC_Instance_Object.InfoInstance.SaveDuringTransaction();
			}
			public void DoEdit()
			{
				// Like every row here, the edit opens the general instance editor for this device,
				// whichever field is named.
				QC_Instance_Object.EditInstanceField(Field);
			}
		}
	}
}
