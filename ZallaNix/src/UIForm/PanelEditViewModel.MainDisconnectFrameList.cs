/*
 * Builds the choice list, the current selection and each panel's starting value for the main
 * disconnect frame size when several panels are edited together. The item source getter merges the
 * model's frame ampacity list with a shared-parameter option, an optional family-default entry and
 * a Varies entry. It then picks the selection by comparing the stored frame code, wire ampacity
 * key and shared-parameter flag across the selected panels. Assigning the selection updates
 * shared-parameter visibility, passes the value to SaveField with MainDisconnectAmpsFrameSave, and
 * refreshes the one-line view. The init method derives the same kind of string for one panel and
 * records it through InitPanelState_Add.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Collections.Generic;
using System.Linq;

namespace ZallaNix.UIForm
{
    public partial class PanelEditViewModel
    {
        /// <summary>
        /// Set by the item source getter, followed each time by a change notification: false when
        /// any selected panel is MLO, true otherwise.
        /// </summary>
        public bool MainDisconnectAmpsFrameIsEnabled { get; set; }
        public bool MainDisconnectAmpsFrameVisible => !SelectedPanelsContainsXFMR;

        /// <summary>
        /// Returns the frame value that the panel's family type defines, as display text. The type
        /// row index comes from the family info, keyed by the type name. A shared-parameter flag on
        /// that row wins over the frame setting, setting 2 gives the bus amps label, and any other
        /// setting gives the family ampacity number, so 225 becomes "225".
        /// </summary>
        private string GetMainDisconnectFrameFamilyValueAsString(PanelListItem pli)
        {
            int index = pli.InfoFamilyClassObject.Info.GetInt(DMFamily.TypeName(pli.fi.Symbol.Name));
            int iMainDisconnectFrame = pli.InfoFamilyClassObject.Info.GetInt(index, ElementInfo.FamilyFields.iPanel_DisconnectFrameSetting);
            int iMainDisconnectFrameAmpacity = pli.InfoFamilyClassObject.Info.GetInt(index, ElementInfo.FamilyFields.iPanel_DisconnectFrameAmpacity);
            int iMainDisconnectFrame_SharedParameter = pli.InfoFamilyClassObject.Info.GetInt(index, ElementInfo.FamilyFields.iPanel_DisconnectFrame_SharedParameter);
            string sMainDisconnectFrame_SharedParameter = pli.InfoFamilyClassObject.Info.GetString(index, ElementInfo.FamilyFields.sPanel_DisconnectFrame_SharedParameter);
            if (iMainDisconnectFrame_SharedParameter == FamilyOptions.iSharedParameter_UseParameter)
            {
                var sharedParam = new DMSharedParameterClass(pli.fi, sMainDisconnectFrame_SharedParameter);
                return sharedParam.ToString();
            }
            else if (iMainDisconnectFrame == 2) //bus amps
                return Display_Strings.sMainFrameBusAmps;
            else
                return iMainDisconnectFrameAmpacity.ToString();
        }

        /// <summary>
        /// This getter has side effects: besides returning the list, it sets
        /// MainDisconnectAmpsFrameSelectedItem, the enabled flag and shared-parameter visibility,
        /// so every read derives the selection again. It returns null when nothing is selected or
        /// when a transformer is in the selection.
        /// </summary>
        public List<string> MainDisconnectAmpsFrameItemSource
        {
            get
            {
                if (SelectedPanels.Count < 1) return null;
                if (SelectedPanelsContainsXFMR) return null;

                // The selected-item assignments below run between this call and
                // TurnOff_IgnoreSave_UpdatingField(b), and the returned flag is handed back on
                // both return paths.
                bool b = TurnOn_IgnoreSave_UpdatingField();
                List<string> collection = new List<string>(Model.WireAmpacitiesMainBreakerFrame);
                // The shared-parameter option goes second, after the first model entry, and later
                // inserts at index 0 push it further down. For example, [A, B] becomes [A,
                // UseParameter, B], then [FamilyDefault, A, UseParameter, B] for family panels.
                collection.Insert(1, FamilyOptions.sSharedParameter_UseParameter);

                // Any MLO panel replaces the whole list with one disabled entry: the MLO label
                // when all panels are MLO, Varies for a mix.
                if (SelectedPanelsContainsMLO)
                {
                    if (SelectedPanelsOnlyMLO)
                    {
                        MainDisconnectAmpsFrameSelectedItem = DistributionEquipment.sMainMLO;
                    }
                    else
                    {
                        MainDisconnectAmpsFrameSelectedItem = EditMultiUtil.Varies;
                    }

                    collection = new List<string> { MainDisconnectAmpsFrameSelectedItem };
                    MainDisconnectAmpsFrameIsEnabled = false;
                    RaisePropertyChanged("MainDisconnectAmpsFrameIsEnabled");
                    TurnOff_IgnoreSave_UpdatingField(b);

                    return collection;
                }
                else
                {
                    MainDisconnectAmpsFrameIsEnabled = true;
                    RaisePropertyChanged("MainDisconnectAmpsFrameIsEnabled");
                    bool IsFamilyPanel = false;
                    // The family-default entry is offered only when every selected panel's family
                    // is a panel device. If the family values differ, such as "200" and "400", the
                    // entry wraps the Varies label instead.
                    if (SelectedPanels.All(x => x.InfoFamilyClassObject.GetInt(FK.iDeviceType) == FamilyOptions.iDevice_panel))
                    {
                        IsFamilyPanel = true;
                        string familyDefault = GetMainDisconnectFrameFamilyValueAsString(FirstSelectedPanelListItem);
                        if (!SelectedPanels.All(x => GetMainDisconnectFrameFamilyValueAsString(x) == familyDefault))
                        {
                            familyDefault = EditMultiUtil.Varies;
                        }
                        collection.Insert(0, DMFamily.FamilyDefault(familyDefault));
                    }
                    // The first panel's values are the reference that the other panels are
                    // compared with below.
                    int iMainDisconnectFrame = FirstSelectedPanelListItem.InfoPanelClassObject.GetInt(FK.iSizeMainBreakerFrame);
                    string sxWireAmpacityMainBreakerFrame = FirstSelectedPanelListItem.InfoPanelClassObject.GetString(FK.sxWireAmpacityMainBreakerFrame);

                    MainDisconnectFrameSharedParameterIsVisible = false;
                    // The selection is chosen in this order: all panels use a shared parameter,
                    // then only some do (Varies), then all have the same frame code and ampacity
                    // key, and otherwise the values are mixed.
                    if (SelectedPanels.All(x => x.InfoPanelClassObject.GetInt(PanelFields.iSizeMainBreakerFrame_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter))
                    {
                        MainDisconnectFrameSharedParameterIsVisible = true;
                        MainDisconnectAmpsFrameSelectedItem = FamilyOptions.sSharedParameter_UseParameter;
                        var sizeFrame_SharedParameter = FirstSelectedPanelListItem.InfoPanelClassObject.GetString(PanelFields.sSizeMainBreakerFrame_SharedParameter);
                        // A real shared parameter object is built only when every panel names the
                        // same parameter. Otherwise a placeholder set to Varies feeds
                        // MainDisconnectFrameSharedParameterText.
                        if (SelectedPanels.All(x => x.InfoPanelClassObject.GetString(PanelFields.sSizeMainBreakerFrame_SharedParameter) == sizeFrame_SharedParameter))
                        {
                            mainDisconnectFrameSharedParameterClassObject = new DMSharedParameterClass(FirstSelectedFamilyInstance, sizeFrame_SharedParameter);
                            RaisePropertyChanged("MainDisconnectFrameSharedParameterText");
                        }
                        else
                        {
                            mainDisconnectFrameSharedParameterClassObject = new DMSharedParameterClass() { Name = EditMultiUtil.Varies };
                            mainDisconnectFrameSharedParameterClassObject.SetValueToVaries();
                            RaisePropertyChanged("MainDisconnectFrameSharedParameterText");
                        }
                    }
                    else if (SelectedPanels.Any(x => x.InfoPanelClassObject.GetInt(PanelFields.iSizeMainBreakerFrame_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter))
                    {
                        collection.Insert(0, EditMultiUtil.Varies);
                        MainDisconnectAmpsFrameSelectedItem = EditMultiUtil.Varies;
                    }
                    else if (SelectedPanels.All(x => x.InfoPanelClassObject.GetInt(FK.iSizeMainBreakerFrame) == iMainDisconnectFrame && x.InfoPanelClassObject.GetString(FK.sxWireAmpacityMainBreakerFrame) == sxWireAmpacityMainBreakerFrame))
                    {
                        // On family panels, frame codes 2 and 3 select the first list entry, which
                        // is the family-default entry inserted above. Code 4, or code 2 on a
                        // non-family panel, selects the bus amps label.
                        if (IsFamilyPanel && (iMainDisconnectFrame == 2 || iMainDisconnectFrame == 3))
                        {
                            MainDisconnectAmpsFrameSelectedItem = collection.First();
                        }
                        else if (iMainDisconnectFrame == 4 || iMainDisconnectFrame == 2)
                        {
                            MainDisconnectAmpsFrameSelectedItem = Display_Strings.sMainTripBusAmps;
                        }
                        else
                        {
                            // A stored ampacity key is turned into its ampacity number through the
                            // model's wire ampacity table. An empty key falls back to the first
                            // list entry.
                            if (sxWireAmpacityMainBreakerFrame != "")
                            {
                                var index = Model.tblWireAmpacity.GetFieldInt(FK.sxWireAmpacity, sxWireAmpacityMainBreakerFrame, "", ref bDisplayError);
                                MainDisconnectAmpsFrameSelectedItem = Model.tblWireAmpacity.GetFieldInt(FK.iAmpacity, index).ToString();
                            }
                            else
                            {
                                MainDisconnectAmpsFrameSelectedItem = collection.First();
                            }
                        }
                    }
                    else
                    {
                        // With mixed values, the family-default entry is still picked when every
                        // panel is a family panel on code 2 or 3. IsFamilyPanel is the same for
                        // all panels, so when it is false this always falls through to Varies.
                        if (SelectedPanels.All(x => IsFamilyPanel && (x.InfoPanelClassObject.GetInt(FK.iSizeMainBreakerFrame) == 2 || x.InfoPanelClassObject.GetInt(FK.iSizeMainBreakerFrame) == 3)))
                        {
                            MainDisconnectAmpsFrameSelectedItem = collection.First();
                        }
                        else
                        {
                            collection.Insert(0, EditMultiUtil.Varies);
                            MainDisconnectAmpsFrameSelectedItem = EditMultiUtil.Varies;
                        }
                    }
                    TurnOff_IgnoreSave_UpdatingField(b);
                    return collection;
                }
            }
        }
        /// <summary>
        /// The setter has no equality check, so assigning the same value again, including from the
        /// item source getter, still calls SaveField and UpdateOneLine.
        /// </summary>
        public string MainDisconnectAmpsFrameSelectedItem
        {
            get
            {
                return _mainDisconnectAmpsFrameSelectedItem;
            }
            set
            {
                _mainDisconnectAmpsFrameSelectedItem = value;
                if (value == FamilyOptions.sSharedParameter_UseParameter)
                {
                    MainDisconnectFrameSharedParameterIsVisible = true;
                }
                else
                {
                    MainDisconnectFrameSharedParameterIsVisible = false;
                }
                SaveField(MainDisconnectAmpsFrameSave, value);
                RaisePropertyChanged("MainDisconnectAmpsFrameSelectedItem");

                UpdateOneLine();
            }
        }
        /// <summary>
        /// Computes one panel's starting frame string with the same code rules as the item source
        /// getter, and records it with InitPanelState_Add against MainDisconnectAmpsFrameSave.
        /// </summary>
        private void MainDisconnectAmpsFrameInitValue(PanelListItem pli)
        {
            bool IsFamilyPanel = pli.InfoFamilyClassObject.GetInt(FK.iDeviceType) == FamilyOptions.iDevice_panel;
            int iMainDisconnectFrame = pli.InfoPanelClassObject.GetInt(FK.iSizeMainBreakerFrame);

            string value = "";
            if (pli.InfoPanelClassObject.GetInt(PanelFields.iSizeMainBreakerFrame_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter)
            {
                value = FamilyOptions.sSharedParameter_UseParameter;
            }
            else if (IsFamilyPanel && (iMainDisconnectFrame == 2 || iMainDisconnectFrame == 3))
            {
                // Uses a fixed text inside the family-default wrapper rather than the family's own
                // value.
                value = DMFamily.FamilyDefault("Does not matter");
            }
            else if (iMainDisconnectFrame == 4 || iMainDisconnectFrame == 2)
            {
                value = Display_Strings.sMainFrameBusAmps;
            }
            else
            {
                string sxWireAmpacityMainBreakerFrame = pli.InfoPanelClassObject.GetString(FK.sxWireAmpacityMainBreakerFrame);
                // Looks the key up in a wire ampacity table built from the document's data storage
                // instead of Model.tblWireAmpacity. The lookup runs even when the key is empty.
                DMTable tblWireAmpacity = new DMTable(ElectricalSchemas.GetWireAmpacitySchema(), (ElementInfo.GetDocumentDataStorage(doc)));
                var index = tblWireAmpacity.GetFieldInt(FK.sxWireAmpacity, sxWireAmpacityMainBreakerFrame, "", ref bDisplayError);
                value = tblWireAmpacity.GetFieldInt(FK.iAmpacity, index).ToString();
            }

            InitPanelState_Add(pli.fi, MainDisconnectAmpsFrameSave, value);
        }
    }
}
