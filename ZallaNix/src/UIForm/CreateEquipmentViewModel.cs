/*
 * Backs a dialog for placing electrical equipment in a Revit document: it exposes pick lists
 * (equipment groups, one-line graphics and their types, model families and types, distribution
 * systems, levels, bus sizes, disconnect types) and writes each choice straight into a
 * CreateEquipmentModel. Init must run first, because it loads the shared equipment graphics,
 * builds the name-to-element maps the setters look up, and then restores the last choices saved
 * for the document. Several getters fall back to the first item of their list and write that item
 * into the model. Setters raise change notices for dependent lists so the view re-reads them in a
 * chain: group, then graphic, then graphic type; family, then model types. SaveAndClose stores the
 * choices back per document, and LoadFamily loads an .rfa file, registers it as a model for every
 * matching group and selects it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using System.Collections.ObjectModel;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB.Electrical;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix.UIForm
{
    public class CreateEquipmentViewModel : ViewModelBase
    {
        /// <summary>
        /// Every Active* property reads and writes this model; while it is null the getters return
        /// empty or default values and most setters do nothing.
        /// </summary>
        public CreateEquipmentModel Model;
        /// <summary>
        /// Backing field for ActiveGroup; Init sets it to the first entry of GroupList, or null
        /// when that list is empty, which makes IsOther true.
        /// </summary>
        private OneLineDiagram.EquipmentGraphics.Group group;
        private List<string> dsNames;
        /// <summary>
        /// Maps each distribution system name to its element; after Init it also maps
        /// DefaultDistributionSystem to null.
        /// </summary>
        private Dictionary<string, DistributionSysType> dsMap;
        private ObservableCollection<string> _oneLineTypes;
        private List<string> levelNames;
        private Dictionary<string, Level> levelMap;


        /// <summary>
        /// Filled with the same names as dsNames and sorted the same way.
        /// </summary>
        private List<string> dsNamesSecondary;
        private Dictionary<string, DistributionSysType> dsMapSecondary;

        /// <summary>
        /// These lists are static, so they are built on first read and then shared by every
        /// instance of the view model.
        /// </summary>
        static ObservableCollection<string> _mainDisconnectType = null;
        static ObservableCollection<string> _busSizes = null;
        static ObservableCollection<string> _disconnectTypes = null;

        private Document doc { get; set; }
        private UIDocument uidoc { get; set; }

        /// <summary>
        /// Label placed first in both distribution lists; choosing it marks the model as having no
        /// distribution system rather than an unknown one.
        /// </summary>
        private string DefaultDistributionSystem { get { return "Family default"; } }
        /// <summary>
        /// Label placed last in the level list; it maps to the level named
        /// OneLineDiagram.DefaultLevelName, or to null when the document has no such level.
        /// </summary>
        private string DefaultLevelDisplay { get { return "Default DM Level"; } }

        /// <summary>
        /// Set by the view; SaveAndClose invokes it after saving, so it must be assigned before the
        /// Okay command runs.
        /// </summary>
        public Action CloseAction { get; set; }

        public ICommand OkayButton { get; set; }

        /// <summary>
        /// Only wires the two commands; the lists and maps stay null until Init is called.
        /// </summary>
        public CreateEquipmentViewModel()
        {
            LoadFamily_Click = new RelayCommand(LoadFamily);
            OkayButton = new RelayCommand(SaveAndClose);
        }
         
        /// <summary>
        /// Returns false, leaving every list and map unbuilt, when the equipment graphics cannot be
        /// loaded; the caller should not show the dialog in that case.
        /// </summary>
        public bool Init(CreateEquipmentModel m, Document _doc, UIDocument _uidoc)
        {
            Model = m;

            doc = _doc;
            uidoc = _uidoc;

            if (OneLineDiagram.EquipmentGraphics.Load(doc) == false) return false;
            group = OneLineDiagram.EquipmentGraphics.GroupList.FirstOrDefault();

            //Distribution System
            FilteredElementCollector col = new FilteredElementCollector(doc).OfClass(typeof(DistributionSysType));
            dsNames = new List<string>();
            dsMap = new Dictionary<string, DistributionSysType>();

            dsNamesSecondary = new List<string>();
            dsMapSecondary = new Dictionary<string, DistributionSysType>();

            // Dictionary.Add throws ArgumentException if two distribution system types share a
            // name.
            foreach (DistributionSysType dst in col)
            {
                dsNames.Add(dst.Name);
                dsMap.Add(dst.Name, dst);
                dsNamesSecondary.Add(dst.Name);
                dsMapSecondary.Add(dst.Name, dst);
            }

            using (DMUtil.NaturalComparer comparer = new DMUtil.NaturalComparer())
            {
                dsNames.Sort(comparer);
                dsNamesSecondary.Sort(comparer);

            }
            // The label is inserted after sorting so it stays at index 0 whatever the system names
            // are.
            dsNames.Insert(0, DefaultDistributionSystem);
            dsNamesSecondary.Insert(0, DefaultDistributionSystem);
            dsMap.Add(DefaultDistributionSystem, null);
            dsMapSecondary.Add(DefaultDistributionSystem, null);

            // Always true here, since the label was just inserted, so the primary system starts as
            // the label and the setter marks the model as having none.
            if (dsNames.Count > 0)
            {
                ActiveDistributionSystem = dsNames[0];
            }

            if (dsNamesSecondary.Count > 0)
            {
                ActiveSecondaryDistributionSystem = dsNamesSecondary[0];
            }


            //Level

            levelNames = new List<string>();
            levelMap = new Dictionary<string, Level>();

            FilteredElementCollector levels = new FilteredElementCollector(doc);
            levels.OfClass(typeof(Level));

            List<Level> levelList = new List<Level>();
            Level defaultLevel = null;
            // The default DM level is held apart so it never takes part in the elevation sort and
            // only appears under its display label.
            foreach (Element element in levels.ToElements())
            {
                if (element is Level lvl)
                {
                    if (lvl.Name == OneLineDiagram.DefaultLevelName)
                    {
                        defaultLevel = lvl;
                    }
                    else
                    {
                        levelList.Add(lvl);
                    }
                }
            }
            // Ascending elevation: levels at 3.5, 0 and -1 end up listed as -1, 0, 3.5.
            levelList.Sort((x, y) => x.Elevation.CompareTo(y.Elevation));

            foreach (Level lvl in levelList)
            {
                levelNames.Add(lvl.Name);
                levelMap.Add(lvl.Name, lvl);
            }

            levelNames.Add(DefaultLevelDisplay);
            levelMap.Add(DefaultLevelDisplay, defaultLevel); //so that if someone selects the display as "default DM" value we cache it to the default DM level just in case.

            // Always true because the label was appended; the lowest level is chosen, or the label
            // itself when the document has no other levels.
            if (levelNames.Count() > 0)
            {
                ActiveLevel = levelNames.First();
            }

            //Saved
            var saveItem = PerDocumentData.GetData(doc);
            if (saveItem.createEquipmentData.DoesSavedDataExists)
            {
                ActiveGroup = saveItem.createEquipmentData.Group;
                ActiveDistributionSystem = saveItem.createEquipmentData.DistributionSystem;
                ActiveSecondaryDistributionSystem = saveItem.createEquipmentData.SecondaryDistributionSystem;
                ActiveOneLineGraphic = saveItem.createEquipmentData.OneLineGraphic;
                ActiveOneLineType = saveItem.createEquipmentData.OneLineType;
                ActiveModelFamily = saveItem.createEquipmentData.ModelFamily;
                ActiveModelType = saveItem.createEquipmentData.ModelType;
                ActiveLevel = saveItem.createEquipmentData.Level;
            }
            // Bus size is not part of the saved data, so every opening starts at 100 whatever was
            // chosen before.
            ActiveBusSize = "100";
            return true;


        }
        #region Loading Family
        public ICommand LoadFamily_Click { get; set; }

        /// <summary>
        /// Writes back the resolved type: the ActiveOneLineType getter may return the family's
        /// default type without storing it in the model, and this line stores it.
        /// </summary>
        public void SaveAndClose(object obj)
        {
            if (Model != null) Model.OneLineType = ActiveOneLineType;
            var saveItem = PerDocumentData.GetData(doc);
            // Tells the next Init for this document to restore the values below.
            saveItem.createEquipmentData.DoesSavedDataExists = true;

            saveItem.createEquipmentData.DistributionSystem = this.ActiveDistributionSystem;

            saveItem.createEquipmentData.Group = ActiveGroup;
            saveItem.createEquipmentData.OneLineGraphic = ActiveOneLineGraphic;
            saveItem.createEquipmentData.OneLineType = ActiveOneLineType;
            saveItem.createEquipmentData.ModelFamily = ActiveModelFamily;
            saveItem.createEquipmentData.ModelType = ActiveModelType;

            saveItem.createEquipmentData.SecondaryDistributionSystem = ActiveSecondaryDistributionSystem;
            saveItem.createEquipmentData.Level = ActiveLevel;


            saveItem.SaveData();

            CloseAction.Invoke();
        }


        /// <summary>
        /// Asks for an .rfa file, loads it inside a transaction and, on success, registers it as a
        /// model family, picks a group of its type and makes it the active family.
        /// </summary>
        public void LoadFamily(object obj)
        {
            System.Windows.Forms.OpenFileDialog open = new System.Windows.Forms.OpenFileDialog();
            open.Title = "Select family to load";
            try
            {
                open.InitialDirectory = DMUtil.GetDirectoryPath(doc) + "\\";
            }
            catch (Exception)
            {
                //Probably bc doc hasnt been saved. no biggie
            }
            open.Filter = "RFA Files|*.rfa";
            open.RestoreDirectory = true;

            // Parents the dialog to the Revit main window so it opens modal over Revit.
            if (open.ShowDialog(new RevitWindowHandle(uidoc.Application)) == System.Windows.Forms.DialogResult.OK)
            {
                String sLocation = open.FileName;
                Family f = null;
                bool isLoaded = false;
                // Loading a family changes the document, so it needs an open transaction; the
                // transaction is committed even when nothing was loaded.
                using (Transaction t = new Transaction(doc, "Load Family"))
                {
                    t.Start();
                    isLoaded = doc.LoadFamily(sLocation, out f);
                    t.Commit();
                }

                // When LoadFamily reports false, nothing after this point runs and the selections
                // stay as they were.
                if (isLoaded)
                {
                    LoadNewFamily loadFamily = new LoadNewFamily(f, System.IO.Path.GetFileNameWithoutExtension(sLocation), doc);

                    // Captured before AddToModelList changes the shared model lists, so the loop
                    // below can find the current group again by Id.
                    int currentGroupId = ActiveGroup.Id;
                    string currentDistributionSystem = ActiveDistributionSystem;
                    // If the new family fits the current group's type, the dialog stays on that
                    // group; otherwise it moves to the first group of the family's type.
                    bool bIsSameTypeAsAny = (loadFamily.GroupType == ActiveGroup.Type);

                    loadFamily.AddToModelList();

                    //Change the active group
                    foreach (OneLineDiagram.EquipmentGraphics.Group g in OneLineDiagram.EquipmentGraphics.GroupList)
                    {
                        if (bIsSameTypeAsAny)
                        {
                            if (currentGroupId == g.Id)
                            {
                                ActiveGroup = g;
                                break;
                            }

                        }
                        else
                        {
                            if (g.Type == loadFamily.GroupType)
                            {
                                ActiveGroup = g;
                                break;
                            }
                        }
                    }
                    // Makes the view re-read the primary distribution system shown after the group
                    // change.
                    RaisePropertyChanged("ActiveDistributionSystem");

                    //Choose the model to what was just loaded
                    ActiveModelFamily = loadFamily.Model;
                }
            }
        }
        #endregion

        #region Level
        /// <summary>
        /// Level names sorted by elevation, with the default DM label at the end.
        /// </summary>
        public List<string> Level
        {
            get { return levelNames; }

        }
        /// <summary>
        /// The getter turns the model's level back into its display name, showing the default DM
        /// level, a missing level or a missing model as the label.
        /// </summary>
        public String ActiveLevel
        {
            get
            {
                if (Model == null) return DefaultLevelDisplay;
                if (Model.InsertLevel == null) return DefaultLevelDisplay;
                if (Model.InsertLevel.Name == OneLineDiagram.DefaultLevelName) return DefaultLevelDisplay;
                return Model.InsertLevel.Name;
            }
            set
            {
                // A name not in the level map, such as a saved level since renamed or deleted,
                // leaves the insert level as it is.
                if (value != null && levelMap.TryGetValue(value, out Level level))
                {
                    Model.InsertLevel = level;
                }
            }
        }
        #endregion

        #region Distribution Systems

        public List<string> DistributionSystems
        {
            get { return dsNames; }
        }

        /// <summary>
        /// Returns an empty string when the model has a null system that is not marked as none;
        /// that value is in no list, so the view shows no selection.
        /// </summary>
        public String ActiveDistributionSystem
        {
            get
            {
                if (Model == null)
                {
                    return DefaultDistributionSystem;
                }
                else if (Model.DistributionSystem == null && Model.IsDistributionSystemNone == true)
                {
                    return DefaultDistributionSystem;
                }
                else if (Model != null && Model.DistributionSystem != null)
                {
                    return Model.DistributionSystem.Name;
                }
                else
                {
                    return "";
                }
            }
            // Unknown names fall back to dsNames[0], which is the label mapped to null. For
            // example, a saved name "Old" that is absent gives DistributionSystem null with
            // IsDistributionSystemNone left false, so the getter then returns an empty string.
            set
            {
                DistributionSysType target_dsType = null;
                // Cleared first so that only the label branch below leaves the flag set.
                Model.IsDistributionSystemNone = false;
                if (value != null && value == DefaultDistributionSystem)
                {
                    Model.IsDistributionSystemNone = true;
                    Model.DistributionSystem = null;
                }
                else if (value != null && dsMap.TryGetValue(value, out target_dsType))
                {
                    Model.DistributionSystem = target_dsType;
                }
                else
                {
                    if (dsNames.Count > 0 && dsMap.TryGetValue(dsNames[0], out target_dsType))
                    {
                        Model.DistributionSystem = target_dsType;
                    }
                    else
                    {
                        Model.DistributionSystem = null;
                    }
                }
                // Raised after any change so the view re-reads the family and type lists and their
                // selections.
                RaisePropertyChanged("ModelFamilies");
                RaisePropertyChanged("ActiveModelFamily");
                RaisePropertyChanged("ModelTypes");
                RaisePropertyChanged("ActiveModelType");
            }
        }
        public List<string> SecondaryDistributionSystems
        {
            get { return dsNamesSecondary; }
        }

        /// <summary>
        /// Works like ActiveDistributionSystem but on the secondary fields of the model, and it
        /// raises no notices from its setter.
        /// </summary>
        public String ActiveSecondaryDistributionSystem
        {
            get
            {
                if (Model == null)
                {
                    return DefaultDistributionSystem;
                }
                else if (Model.SecondaryDistributionSystem == null && Model.IsSecondaryDistributionSystemNone == true)
                {
                    return DefaultDistributionSystem;
                }
                else if (Model != null && Model.SecondaryDistributionSystem != null)
                {
                    return Model.SecondaryDistributionSystem.Name;
                }
                else
                {
                    return "";
                }
            }
            set
            {
                DistributionSysType target_dsType = null;
                Model.IsSecondaryDistributionSystemNone = false;
                if (value != null && value == DefaultDistributionSystem)
                {
                    Model.IsSecondaryDistributionSystemNone = true;
                    Model.SecondaryDistributionSystem = null;
                }
                else if (dsMap.TryGetValue(value, out target_dsType))
                {
                    Model.SecondaryDistributionSystem = target_dsType;
                }
                else
                {
                    Model.SecondaryDistributionSystem = null;
                }
            }
        }
        #endregion


        #region Callout
        /// <summary>
        /// Plain pass-through to the model; the setter raises no change notice.
        /// </summary>
        public String Callout
        {
            get
            {
                if (Model != null)
                {
                    return Model.Callout;
                }
                else
                {
                    return "";
                }
            }
            set
            {
                if (Model != null)
                {
                    Model.Callout = value;
                }
            }
        }
        #endregion

        #region Group
        public ObservableCollection<OneLineDiagram.EquipmentGraphics.Group> Groups
        {
            get
            {
                return OneLineDiagram.EquipmentGraphics.GroupList;
            }
        }
        /// <summary>
        /// The group decides which graphics and families are offered, so the notices below make the
        /// view re-read all of them.
        /// </summary>
        public OneLineDiagram.EquipmentGraphics.Group ActiveGroup
        {
            get
            {
                return group;
            }
            set
            {
                // Clearing the graphic on a real change lets the ActiveOneLineGraphic getter pick
                // the first graphic of the new group.
                if (group != value && Model != null) Model.OneLineGraphic = null;
                group = value;
                RaisePropertyChanged("ActiveGroup");
                RaisePropertyChanged("IsPanel");
                RaisePropertyChanged("IsTransformer");
                RaisePropertyChanged("IsDistributionEquipment");
                RaisePropertyChanged("IsOther");
                RaisePropertyChanged("OneLineGraphics");
                RaisePropertyChanged("ModelFamilies");
                RaisePropertyChanged("ActiveOneLineGraphic");
            }
        }
        public bool IsPanel
        {
            get
            {
                if (group != null)
                {
                    return (group.Type == OneLineDiagram.EquipmentGraphics.Group.GroupType.PANEL);
                }
                return false;
            }
        }
        public bool IsTransformer
        {
            get
            {
                if (group != null)
                {
                    return (group.Type == OneLineDiagram.EquipmentGraphics.Group.GroupType.TRANSFORMER);
                }
                return false;
            }
        }
        public bool IsDistributionEquipment
        {
            get
            {
                return !IsOther;
            }
        }
        /// <summary>
        /// True when no group is set, which makes IsDistributionEquipment false in that case.
        /// </summary>
        public bool IsOther
        {
            get
            {
                if (group != null)
                {
                    return (group.Type == OneLineDiagram.EquipmentGraphics.Group.GroupType.OTHER);
                }
                return true;
            }
        }
        #endregion

        #region OneLine Graphics

        #region APM
        /// <summary>
        /// Returns the shared list stored under the group's Id, not a copy; it is null when no
        /// group is set or the group has no entry.
        /// </summary>
        public List<OneLineDiagram.EquipmentGraphics.OneLine> OneLineGraphics
        {
            get
            {
                if (ActiveGroup != null)
                {
                    if (OneLineDiagram.EquipmentGraphics.OneLineList.TryGetValue(ActiveGroup.Id, out List<OneLineDiagram.EquipmentGraphics.OneLine> val))
                    {
                        return val;
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// The getter has a side effect: when the model's graphic is missing or not in the current
        /// group's list, the first graphic is written into the model and returned.
        /// </summary>
        public OneLineDiagram.EquipmentGraphics.OneLine ActiveOneLineGraphic
        {
            get
            {
                if (Model == null)
                {
                    return null;
                }
                else if (Model.OneLineGraphic != null && OneLineGraphics != null && OneLineGraphics.Contains(Model.OneLineGraphic))
                {
                    return Model.OneLineGraphic;
                }
                else if (OneLineGraphics != null && OneLineGraphics.Count > 0)
                {
                    Model.OneLineGraphic = OneLineGraphics[0];
                    return OneLineGraphics[0];
                }
                else
                {
                    return null;
                }
            }
            set
            {
                if (Model != null)
                {
                    // Graphics are compared by Name, so picking one with the current name raises
                    // no notices.
                    if (Model.OneLineGraphic == null || Model.OneLineGraphic.Name != value.Name)
                    {
                        Model.OneLineGraphic = value;
                        RaisePropertyChanged("ActiveOneLineGraphic");
                        RaisePropertyChanged("OneLineTypes");
                        RaisePropertyChanged("ActiveOneLineType");
                    }
                }
            }
        }
        #endregion

        #region APM
        /// <summary>
        /// Re-reads the symbol names from the graphic's family file on every get, and
        /// ActiveOneLineType reads this property up to three times per call.
        /// </summary>
        public ObservableCollection<string> OneLineTypes
        {
            get
            {

                if (ActiveOneLineGraphic != null)
                {
                    _oneLineTypes = OneLineDiagram.LoadFamilySymbolList(ActiveOneLineGraphic.File, doc);
                    return _oneLineTypes;
                }
                else
                {
                    return null;
                }
            }
        }
        /// <summary>
        /// When the stored type is not in the list, the getter returns the family's default type
        /// without storing it; SaveAndClose writes it back into the model.
        /// </summary>
        public String ActiveOneLineType
        {
            get
            {
                if (Model == null)
                {
                    return "";
                }
                else if (OneLineTypes != null && OneLineTypes.Contains(Model.OneLineType))
                {
                    return Model.OneLineType;
                }
                else if (OneLineTypes != null && OneLineTypes.Count > 0)
                {
                    return OneLineDiagram.GetDefaultTypeFromFamily(ActiveOneLineGraphic.File, doc);
                }
                else
                {
                    return Model.OneLineType;
                }
            }
            set
            {
                if (Model != null)
                {
                    Model.OneLineType = value;
                }
                RaisePropertyChanged("ActiveOneLineType");
            }
        }

        #endregion
        #endregion

        #region Model Families

        /// <summary>
        /// Builds a new collection on every get, holding the same model objects as the shared list,
        /// so Contains checks in ActiveModelFamily still find them.
        /// </summary>
        public ObservableCollection<OneLineDiagram.EquipmentGraphics.Model> ModelFamilies
        {
            get
            {
                if (ActiveGroup != null)
                {
                    if (OneLineDiagram.EquipmentGraphics.ModelList.TryGetValue(ActiveGroup.Id, out List<OneLineDiagram.EquipmentGraphics.Model> val))
                    {
                        ObservableCollection<OneLineDiagram.EquipmentGraphics.Model> models = new ObservableCollection<OneLineDiagram.EquipmentGraphics.Model>(val);
                        
                        return models;
                    }
                }
                return null;
            }
        }
        /// <summary>
        /// Lists the type names of the model's family in the document, sorted with the natural
        /// comparer; when the family cannot be found it returns an empty list, not null.
        /// </summary>
        private ObservableCollection<string> GetModelTypeList(OneLineDiagram.EquipmentGraphics.Model m)
        {
            ObservableCollection<string> retVal;
            Family family = m.Family(doc);
            if (family != null)
            {
                List<string> list = new List<string>();
                foreach (ElementId eid in family.GetFamilySymbolIds())
                {
                    Element element = doc.GetElement(eid);
                    if (element is FamilySymbol fs)
                    {
                        list.Add(fs.Name);
                    }
                }
                using (DMUtil.NaturalComparer comparer = new DMUtil.NaturalComparer())
                {
                    list.Sort(comparer);
                }
                retVal = new ObservableCollection<string>(list);
            }
            else
            {
                retVal = new ObservableCollection<string>();
            }
            return retVal;
        }

        /// <summary>
        /// Like ActiveOneLineGraphic, the getter writes the first family into the model when the
        /// stored one is missing or not offered for the active group.
        /// </summary>
        public OneLineDiagram.EquipmentGraphics.Model ActiveModelFamily
        {
            get
            {
                if (Model == null)
                {
                    return null;
                }
                else if (Model.ModelFamily != null && ModelFamilies != null && ModelFamilies.Contains(Model.ModelFamily))
                {
                    return Model.ModelFamily;
                }
                else if (ModelFamilies != null && ModelFamilies.Count > 0)
                {
                    Model.ModelFamily = ModelFamilies.First();
                    return ModelFamilies.First();
                }
                else
                {
                    return null;
                }
            }
            set
            {
                if (Model != null)
                {
                    if (value == null)
                    {
                        Model.ModelFamily = null;
                    }
                    else if (Model.ModelFamily == null || Model.ModelFamily.FamilyName != value.FamilyName)
                    {
                        Model.ModelFamily = value;
                        // ModelTypes is read after Model.ModelFamily is set, so it lists the types
                        // of the newly chosen family.
                        if (ModelTypes != null && ModelTypes.Count > 0)
                        {
                            Model.ModelType = ModelTypes.First();
                        }
                    }

                    RaisePropertyChanged("ActiveModelFamily");
                    RaisePropertyChanged("ModelTypes");
                    RaisePropertyChanged("ActiveModelType");
                }
            }
        }
        /// <summary>
        /// Rebuilt from the document on every get, and null when no family is active.
        /// </summary>
        public ObservableCollection<String> ModelTypes
        {
            get
            {
                if (ActiveModelFamily == null)
                {
                    return null;
                }
                else
                    return GetModelTypeList(ActiveModelFamily);

            }
        }
        /// <summary>
        /// The getter writes the first type into the model when the stored type is not among the
        /// family's types; with no types it returns the stored value as it is.
        /// </summary>
        public String ActiveModelType
        {
            get
            {
                if (Model == null)
                {
                    return "";
                }
                else if (ModelTypes != null && ModelTypes.Contains(Model.ModelType))
                {
                    return Model.ModelType;
                }
                else if (ModelTypes != null && ModelTypes.Count > 0)
                {
                    Model.ModelType = ModelTypes[0];
                    return ModelTypes[0];
                }
                else
                {
                    return Model.ModelType;
                }
            }
            set
            {
                if (Model != null)
                {
                    Model.ModelType = value;
                }
                RaisePropertyChanged("ActiveModelType");
            }
        }
        #endregion

        #region Second Tab

        /// <summary>
        /// Static and shared, holding the three main disconnect options from DistributionEquipment.
        /// </summary>
        public ObservableCollection<string> MainDisconnectType
        {
            get
            {
                if (_mainDisconnectType == null)
                {
                    _mainDisconnectType = new ObservableCollection<string>()
                    {
                            DistributionEquipment.sMainMLO, DistributionEquipment.sMainBreaker, DistributionEquipment.sMainFuse
                    };
                }
                return _mainDisconnectType;
            }
        }

        public String SelectedMainDisconnectType
        {
            get
            {
                if (Model == null)
                {
                    return "";
                }
                else
                {
                    return Model.MainDisconnectType;
                }
            }
            set
            {
                if (Model != null)
                {
                    Model.MainDisconnectType = value;
                }
                RaisePropertyChanged("SelectedMainDisconnectType");
            }
        }

        /// <summary>
        /// Bus size choices as strings plus a Custom entry, built once and shared.
        /// </summary>
        public ObservableCollection<string> BusSizes
        {
            get
            {
                if (_busSizes == null)
                {
                    _busSizes = new ObservableCollection<string>
                    {
                        "60",
                        "100",
                        "125",
                        "150",
                        "200",
                        "225",
                        "250",
                        "300",
                        "400",
                        "600",
                        "800",
                        "1000",
                        "1200",
                        "1600",
                        "2000",
                        "2500",
                        "3000",
                        "3200",
                        "4000",
                        "5000",
                        "6000",
                        "Custom"
                    };
                }
                return _busSizes;
            }
        }
        /// <summary>
        /// The getter uses format F0, so a bus size of 1200.4 shows as "1200" and 100 shows as
        /// "100".
        /// </summary>
        public string ActiveBusSize
        {
            get
            {
                if (Model == null)
                {
                    return "";
                }
                else
                {
                    return Model.BusSize.ToString("F0");
                }
            }
            set
            {
                if (Model != null)
                {
                    Model.BusSize = DMUtil.atof(value);
                }
                RaisePropertyChanged("ActiveBusSize");
            }
        }
        /// <summary>
        /// Holds the same three options as MainDisconnectType, but as a separate collection.
        /// </summary>
        public ObservableCollection<string> DisconnectTypes
        {
            get
            {
                if (_disconnectTypes == null)
                {
                    _disconnectTypes = new ObservableCollection<string>()
                    {
                        DistributionEquipment.sMainMLO, DistributionEquipment.sMainBreaker, DistributionEquipment.sMainFuse
                    };
                }
                return _disconnectTypes;
            }
        }
        #endregion

        #region Errors
        /// <summary>
        /// Equipment in an OTHER group, or with no group at all, and equipment marked as having no
        /// system always count as valid; all others are checked by the model against the document.
        /// </summary>
        public bool IsDistributionSystemValid()
        {
            if (IsOther)
            {
                return true;
            }
            else if (Model.IsDistributionSystemNone)
            {
                return true;
            }
            else
            {
                return Model.IsDistributionSystemValid(doc);
            }
        }
        #endregion

        #region External Classes Needed
        /// <summary>
        /// Works out which group type a loaded family belongs to from its category and creates the
        /// matching model entry for the shared model lists.
        /// </summary>
        private class LoadNewFamily
        {
            private Document Doc {get;set;}
            public OneLineDiagram.EquipmentGraphics.Model Model { get; set; }
            public OneLineDiagram.EquipmentGraphics.Group.GroupType GroupType { get; set; }
            public string sFamilyName { get; set; }

            public LoadNewFamily(Family f, string familyname, Document doc)
            {
                Doc = doc;
                sFamilyName = familyname;
                // Families whose category matches none of the checks below stay PANEL.
                GroupType = OneLineDiagram.EquipmentGraphics.Group.GroupType.PANEL;
                if (f.FamilyCategoryId.GetIntValue() == -2001040) //"Electrical Equipment"
                {
                    Parameter family_type_param = f.get_Parameter(BuiltInParameter.FAMILY_CONTENT_PART_TYPE);
                    if (family_type_param != null)
                    {
                        // Only these content part type values change the result: 15 gives
                        // TRANSFORMER, 14, 16 and 17 give PANEL, and any other value keeps PANEL.
                        if (family_type_param.AsInteger() == 15) GroupType = OneLineDiagram.EquipmentGraphics.Group.GroupType.TRANSFORMER;
                        if (new List<int> { 14, 16, 17 }.Contains(family_type_param.AsInteger())) GroupType = OneLineDiagram.EquipmentGraphics.Group.GroupType.PANEL;
                    }
                }
                else if (f.FamilyCategoryId.GetIntValue() == -2001140 || f.FamilyCategoryId.GetIntValue() == -2001060) //MEP Fabrication Part or Generic Model
                {
                    GroupType = OneLineDiagram.EquipmentGraphics.Group.GroupType.OTHER;
                }
                else if (f.FamilyCategoryId.GetIntValue() == -2001350)//Mechanical Equipment
                {
                    GroupType = OneLineDiagram.EquipmentGraphics.Group.GroupType.OTHER;
                }
                // Built from the file name without its extension, so "Panel A.rfa" gives a model
                // named from "Panel A".
                Model = new OneLineDiagram.EquipmentGraphics.Model(sFamilyName);
            }

            /// <summary>
            /// Appends the model to the list of every group whose type matches, creating the list
            /// when a group has none; the list is removed and added back under the same Id, which
            /// leaves it under that key with the new model at its end.
            /// </summary>
            public void AddToModelList()
            {
                foreach (OneLineDiagram.EquipmentGraphics.Group g in OneLineDiagram.EquipmentGraphics.GroupList)
                {
                    if (g.Type == GroupType)
                    {
                        List<OneLineDiagram.EquipmentGraphics.Model> modelList = null;
                        if (OneLineDiagram.EquipmentGraphics.ModelList.TryGetValue(g.Id, out modelList))
                        {
                            OneLineDiagram.EquipmentGraphics.ModelList.Remove(g.Id);
                        }
                        else
                        {
                            modelList = new List<OneLineDiagram.EquipmentGraphics.Model>();
                        }
                        modelList.Add(Model);
                        OneLineDiagram.EquipmentGraphics.ModelList.Add(g.Id, modelList);
                    }
                }
            }
        }
        #endregion
    }
}
