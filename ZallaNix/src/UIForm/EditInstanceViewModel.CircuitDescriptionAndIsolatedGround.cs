/*
 * Drives the multi-device edit form's type, circuit description, load, isolated ground and
 * one-line fields for the devices in SelectedDevices. Each ItemSource getter builds a combo box
 * list, compares the stored values of all selected devices against the first one, and picks a
 * common entry or EditMultiUtil.Varies, setting selected items and visibility flags while a
 * SuspendFieldSave scope is held. The SelectedItem setters call SaveField with a callback taking a
 * PanelListItem, and these callbacks write instance info fields and then call
 * SaveDuringTransaction. The shared parameter buttons open a SelectSharedParamView dialog and keep
 * the chosen DMSharedParameterClass in a field that the matching save callback reads instead of
 * its value argument. The InitValue methods turn a device's stored state into the same combo box
 * strings and register them through InitPanelState_Add.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Input;

namespace ZallaNix.UIForm
{
    public partial class EditInstanceViewModel : ViewModelBase
    {
        #region Variables and Properties

        /// <summary>
        /// Finds the symbol in the first selected instance's family whose Name equals value, swaps
        /// every selected device to it inside one transaction, then refreshes the list, the
        /// one-line view and the selection. If no symbol name matches, no transaction is opened but
        /// the refresh steps at the end still run.
        /// </summary>
        private void SetFamilyTypeSelectedItem(string value)
        {
            // IsInChangeType is set by this method around SelectionChanged below, so a binding
            // that writes FamilyTypeSelectedItem again during that refresh returns here instead of
            // starting a second type change.
            if (IsInChangeType) return;
            // Save field
            this.familyTypeSelectedItem = value;
            RaisePropertyChanged("FamilyTypeSelectedItem");

            // Get the family type
            ISet<ElementId> setOfFamilyTypeIds = FirstSelectedFamilyInstance.Symbol.Family.GetFamilySymbolIds();
            // The symbol ids come from the first selected instance's family only, so the name
            // lookup is done within that one family.
            foreach(ElementId familyTypeId in setOfFamilyTypeIds)
            {
                FamilySymbol familySymbol = model.Doc.GetElement(familyTypeId) as FamilySymbol;
                if(familySymbol.Name == value)
                {
                    // The group wraps the inner transaction so that Assimilate merges it into one
                    // undo entry named after FamilyNameText.
                    using (TransactionGroup tg = new TransactionGroup(model.Doc, "Device Edit:" + FamilyNameText))
                    {
                        try
                        {
                            // Starting the group throws when Revit cannot open one at this point;
                            // the method then returns without the refresh calls at the end.
                            tg.Start();
                        }
                        catch (Autodesk.Revit.Exceptions.InvalidOperationException)
                        {
                            return;
                        }
                        try
                        {
                            using (Transaction t = new Transaction(model.Doc, "Device Edit: " + FamilyNameText))
                            {
                                t.Start();
                                // Failures while changing a device are caught inside the open
                                // transaction and reported, and the transaction is still
                                // committed, so devices changed before the failing one keep their
                                // new type.
                                try
                                {
                                    foreach (PanelListItem pli in SelectedDevices)
                                    {
                                        // Devices already on the target symbol are skipped, so
                                        // they get no write and keep their current Name.
                                        if (pli.fi.Symbol.Id == familySymbol.Id) continue;
                                        pli.fi.Symbol = familySymbol;
                                        // Rebuilds the list label in the form "family name: type
                                        // name" so it matches the new type.
                                        pli.Name = pli.fi.Symbol.FamilyName + ": " + familySymbol.Name;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    DMUtil.MessageBox("Could not change distribution equipment type.\n\nReason:\n\n" + ex.Message);
                                }

                                t.Commit();
                            }
                            // Assimilate merges the committed transaction into the group's single
                            // undo entry.
                            tg.Assimilate();
                        }
                        catch (Exception ex)
                        {
                            // Any failure outside the per-device loop, such as a transaction that
                            // cannot start or commit, rolls the group back through the helper
                            // before the message is shown.
                            DmExtensions.RollbackIfStarted(tg);
                            DMUtil.MessageBox("Could not change distribution equipment type.\n\nReason:\n\n" +
                                              ex.Message +
                                              "\n\nOther changes made in this command were not affected.");
                        }
                    }
                }
            }

            // Runs after the symbol loop whether or not a type changed, so the list and the
            // one-line view are redrawn either way.
            RaisePropertyChanged("FamilyInstanceListItemSource");
            UpdateOneLine();

            // The flag is held only around SelectionChanged; the guard at the top of this method
            // depends on it being true during that call and false again afterwards.
            IsInChangeType = true;
            SelectionChanged();
            IsInChangeType = false;
        }
        #endregion

        #region Circuit Description
        public bool CircuitDescriptionControlledByRevitIsVisible { get; set; }
        public bool CircuitDescriptionIsVisible { get; set; }
        /// <summary>
        /// Reads the document-level option "iDMCircuitDescriptions" from InfoDoc; when it equals
        /// the Revit-controlled option, the read-only panel is shown and the editable one hidden,
        /// otherwise the reverse, so the two flags are always opposite.
        /// </summary>
        private void IsCircuitDescriptionControlledByRevit()
        {
            if (InfoDoc.GetInt("iDMCircuitDescriptions") == Options.iCircuitDescription_Revit)
            {
                CircuitDescriptionControlledByRevitIsVisible = true;
                CircuitDescriptionIsVisible = false;
            }
            else
            {
                CircuitDescriptionControlledByRevitIsVisible = false;
                CircuitDescriptionIsVisible = true;
            }
            // The two visibility properties are plain auto-properties with no notification, so the
            // view only sees the new values through these explicit calls.
            RaisePropertyChanged("CircuitDescriptionControlledByRevitIsVisible");
            RaisePropertyChanged("CircuitDescriptionIsVisible");
        }

        public bool CircuitDescriptionTextIsEnabled { get; set; }
        private bool circuitDescriptionTextIsFocused { get; set; }
        /// <summary>
        /// Focus request for the circuit description text box. The setter does nothing while
        /// IgnoreSave_UpdatingField is set.
        /// </summary>
        public bool CircuitDescriptionTextIsFocused
        {
            get { return circuitDescriptionTextIsFocused; }
            set
            {
                if (IgnoreSave_UpdatingField) return;
                // When the new value equals the current one, the field is first flipped and
                // announced, so the view sees a real change; asking for focus while it is already
                // true sends false and then true.
                if (circuitDescriptionTextIsFocused == value)
                {
                    circuitDescriptionTextIsFocused = !value;
                    RaisePropertyChanged("CircuitDescriptionTextIsFocused");
                }
                circuitDescriptionTextIsFocused = value;
                RaisePropertyChanged("CircuitDescriptionTextIsFocused");
            }
        }
        /// <summary>
        /// Always true, so the circuit description combo box is never disabled by this property.
        /// </summary>
        public bool CircuitDescriptionComboBoxIsEnabled
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Gives the family-level circuit description text for one device, used as the family
        /// default entry and to compare devices. The family info column is found from the
        /// instance's type name; if that column says to use a shared parameter, the parameter's
        /// DialogDisplay is returned, and if building the parameter object throws, the code falls
        /// back to the plain family text.
        /// </summary>
        private string GetCircuitDescriptionFamilyDisplay(PanelListItem pli)
        {
            DMElementInfo infoFamily = ElementInfo.GetFamilyInfo(pli.fi);
            // The family class info stores, under the type name key, which column of the family
            // info holds this type's settings.
            int columnNumber = pli.InfoFamilyClassObject.Info.GetInt(DMFamily.TypeName(pli.fi.Symbol.Name));
            if (infoFamily.GetInt(columnNumber, ElementInfo.FamilyFields.iCircuitDescription_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter)
            {
                string sSharedParameterInfo = infoFamily.GetString(columnNumber, ElementInfo.FamilyFields.sCircuitDescription_SharedParameter);
                try
                {
                    DMSharedParameterClass sharedParameterObject = new DMSharedParameterClass(pli.fi, sSharedParameterInfo);
                    return sharedParameterObject.DialogDisplay;
                }
                catch
                {
                    // Just continue on if there is a problem with getting the shared parameter value
                }
            }

            // Otherwise
            string value = infoFamily.GetString(columnNumber, ElementInfo.FamilyFields.sCircuitDescription);
            // An empty family text falls back to the family name of the instance's symbol, so the
            // result is never empty unless that name is.
            if (value == "") // Take the family name
            {
                value = pli.fi.Symbol.FamilyName;
            }

            return value;
        }

        /// <summary>
        /// Getter with side effects: besides the list it sets CircuitDescriptionSelectedItem, the
        /// text and shared parameter visibility, and CircuitDescriptionText or the shared parameter
        /// object. The list is always family default, the instance option and the shared parameter
        /// option, with Varies put in front when devices disagree. Returns an empty list when
        /// nothing is selected.
        /// </summary>
        public List<string> CircuitDescriptionItemSource
        {
            get
            {
                if (SelectedDevices.Count == 0) return new List<string>();

                // The setters called in this block call SaveField; they run while the
                // SaveSuspension is held, and it is released when the using block disposes it.
                using (SaveSuspension saveSuspension = SuspendFieldSave())
                {
                    string familyDefault = GetCircuitDescriptionFamilyDisplay(FirstSelectedPanelListItem);
                    // Every device's family display is compared with the first device's; one
                    // difference turns the entry into Varies before it is wrapped by
                    // FamilyDefault.
                    if (!SelectedDevices.All(x => GetCircuitDescriptionFamilyDisplay(x) == familyDefault))
                    {
                        familyDefault = EditMultiUtil.Varies;
                    }

                    familyDefault = DMFamily.FamilyDefault(familyDefault);
                    List<string> items = new List<string>() { familyDefault, "Set circuit description in instance", FamilyOptions.sSharedParameter_UseParameter };

                    // The four flags classify the selection by instance storage: whether it uses a
                    // shared parameter, and whether it uses the instance description flag.
                    bool allSharedParameter = SelectedDevices.All(x =>
                        x.InfoFamilyInstanceClassObject.GetInt(InstanceFields.iCircuitDescription_SharedParameter) ==
                            FamilyOptions.iSharedParameter_UseParameter);
                    bool anySharedParameter = SelectedDevices.Any(x =>
                        x.InfoFamilyInstanceClassObject.GetInt(InstanceFields.iCircuitDescription_SharedParameter) ==
                            FamilyOptions.iSharedParameter_UseParameter);
                    bool allNotInstance = SelectedDevices.All(x =>
                        !x.InfoFamilyInstanceClassObject.GetBool(InstanceFields.bInstanceCircuitDescription));
                    bool anyNotInstance = SelectedDevices.Any(x =>
                        !x.InfoFamilyInstanceClassObject.GetBool(InstanceFields.bInstanceCircuitDescription));
                    // Example: three devices where only one uses a shared parameter gives any true
                    // and all false, so the selection is mixed and Varies is shown with both
                    // editors hidden.
                    if (
                            (anySharedParameter && !allSharedParameter)  // There are some devices using SP and some not
                            ||
                            (anyNotInstance && !allNotInstance)         // Some use the instance description and some do not
                       )
                    {
                        // Inserting at index 0 makes items.First() below the Varies entry rather
                        // than the family default.
                        items.Insert(0, EditMultiUtil.Varies);

                        CircuitDescriptionSelectedItem = items.First();
                        CircuitDescriptionTextIsVisible = false;
                        CircuitDescriptionSharedParameterIsVisible = false;
                        return items;
                    }

                    // Not mixed means either all or none use a shared parameter and either all or
                    // none use the instance flag, so the checks below fall through: all shared
                    // parameter, then all family default, then all instance defined.
                    if (allSharedParameter)
                    {
                        CircuitDescriptionSelectedItem = FamilyOptions.sSharedParameter_UseParameter;
                        CircuitDescriptionTextIsVisible = false;
                        CircuitDescriptionSharedParameterIsVisible = true;

                        // The first device's stored shared parameter string is the reference every
                        // other device is compared with.
                        string SP_String =
                            FirstSelectedPanelListItem.InfoFamilyInstanceClassObject.GetString(
                                InstanceFields.sCircuitDescription_SharedParameter);

                        // All are using the same shared parameter
                        if (SelectedDevices.All(x => x.InfoFamilyInstanceClassObject.GetString(InstanceFields.sCircuitDescription_SharedParameter) == SP_String))
                        {
                            // The shared parameter object is built from the first selected
                            // instance, and its DialogDisplay becomes
                            // CircuitDescriptionSharedParameterText.
                            circuitDescriptionSharedParameterClassObject = new DMSharedParameterClass(FirstSelectedFamilyInstance, SP_String);
                            RaisePropertyChanged("CircuitDescriptionSharedParameterText");
                        }
                        else    // All are not using the same shared parameter
                        {
                            // When devices use different shared parameters, a placeholder object
                            // named Varies with its value set to varies is shown instead.
                            circuitDescriptionSharedParameterClassObject = new DMSharedParameterClass
                                                                               {
                                                                                   Name = EditMultiUtil.Varies
                                                                               };
                            circuitDescriptionSharedParameterClassObject.SetValueToVaries();
                            RaisePropertyChanged("CircuitDescriptionSharedParameterText");
                        }

                        return items;
                    }

                    // No device uses a shared parameter or the instance flag, so the family
                    // default entry at index 0 is selected.
                    if (allNotInstance) // All are just the family name
                    {
                        CircuitDescriptionSelectedItem = items.First();
                        CircuitDescriptionTextIsVisible = false;
                        CircuitDescriptionSharedParameterIsVisible = false;
                        return items;
                    }

                    // All are using instance defined
                    CircuitDescriptionSelectedItem = "Set circuit description in instance";
                    CircuitDescriptionTextIsVisible = true;
                    CircuitDescriptionSharedParameterIsVisible = false;
                    string sCirDesc = FirstSelectedPanelListItem.InfoFamilyInstanceClassObject.GetString(InstanceFields.sCircuitDescription);
                    // The text box shows the shared instance text, or Varies when any device's
                    // text differs from the first one's.
                    if (!SelectedDevices.All(x => x.InfoFamilyInstanceClassObject.GetString(InstanceFields.sCircuitDescription) == sCirDesc))
                    {
                        sCirDesc = EditMultiUtil.Varies;
                    }

                    // Goes through the CircuitDescriptionText setter, which calls SaveField while
                    // saving is still suspended by the block above.
                    CircuitDescriptionText = sCirDesc;

                    return items;
                }
            }
        }
        private string circuitDescriptionText { get; set; }
        /// <summary>
        /// Setting the text notifies the view and passes the value to SaveField with
        /// CircuitDescriptionTextSave.
        /// </summary>
        public string CircuitDescriptionText
        {
            get { return circuitDescriptionText; }
            set
            {
                circuitDescriptionText = value;
                RaisePropertyChanged("CircuitDescriptionText");
                SaveField(CircuitDescriptionTextSave, value);
            }
        }
        private string circuitDescriptionSelectedItem { get; set; }
        /// <summary>
        /// Stores the choice, calls SaveField with CircuitDescriptionSave, then shows the shared
        /// parameter picker for the shared parameter entry, shows, enables and focuses the text box
        /// for the instance entry, and hides both for any other entry including Varies.
        /// </summary>
        public string CircuitDescriptionSelectedItem
        {
            get { return circuitDescriptionSelectedItem; }
            set
            {
                circuitDescriptionSelectedItem = value;
                SaveField(CircuitDescriptionSave, value);

                if (value == FamilyOptions.sSharedParameter_UseParameter)
                {
                    CircuitDescriptionTextIsVisible = false;
                    CircuitDescriptionSharedParameterIsVisible = true;
                }
                else if (value == "Set circuit description in instance")
                {
                    CircuitDescriptionTextIsVisible = true;
                    CircuitDescriptionSharedParameterIsVisible = false;
                    CircuitDescriptionTextIsEnabled = true;
                    RaisePropertyChanged("CircuitDescriptionTextIsEnabled");
                    // Goes through the focus setter, which forces a notification even when the box
                    // was already marked focused.
                    CircuitDescriptionTextIsFocused = true;
                }
                else
                {
                    CircuitDescriptionTextIsVisible = false;
                    CircuitDescriptionSharedParameterIsVisible = false;
                }
                RaisePropertyChanged("CircuitDescriptionSelectedItem");
            }
        }

        /// <summary>
        /// Turns the device's stored state into the combo box string recorded by
        /// InitPanelState_Add. The shared parameter setting is checked before the instance flag, so
        /// a device with both set starts as the shared parameter entry; otherwise the FamilyDefault
        /// string built from the fixed text is used.
        /// </summary>
        private void CircuitDescriptionInitValue(PanelListItem pli)
        {
            string familyDefault = DMFamily.FamilyDefault("does not matter");
            if (pli.InfoFamilyInstanceClassObject.GetInt(InstanceFields.iCircuitDescription_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter)
            {
                familyDefault = FamilyOptions.sSharedParameter_UseParameter;
            }

            else if (pli.InfoFamilyInstanceClassObject.GetBool(InstanceFields.bInstanceCircuitDescription))
            {
                familyDefault = "Set circuit description in instance";
            }

            InitPanelState_Add(pli.fi, CircuitDescriptionSave, familyDefault);
        }

        /// <summary>
        /// Records the device's stored instance description text as the starting value for
        /// CircuitDescriptionTextSave.
        /// </summary>
        private void CircuitDescriptionTextInitValue(PanelListItem pli)
        {
            InitPanelState_Add(pli.fi, CircuitDescriptionTextSave, pli.InfoFamilyInstanceClassObject.GetString(InstanceFields.sCircuitDescription));
        }

        /// <summary>
        /// Writes one device's circuit description mode; null values are ignored. The shared
        /// parameter entry sets the shared parameter option and clears the instance flag and the
        /// instance text; any other value sets standard input, and only the instance entry sets the
        /// instance flag, while the stored text is kept.
        /// </summary>
        private void CircuitDescriptionSave(PanelListItem pli, string value)
        {
            if (value == null) return;

            DMElementInfo infoInstance = pli.InfoFamilyInstanceClassObject.Info;

            if (value == FamilyOptions.sSharedParameter_UseParameter)
            {
                pli.InfoFamilyInstanceClassObject.SetInt(InstanceFields.iCircuitDescription_SharedParameter, FamilyOptions.iSharedParameter_UseParameter);
                pli.InfoFamilyInstanceClassObject.SetBool(InstanceFields.bInstanceCircuitDescription, false);
                pli.InfoFamilyInstanceClassObject.SetString(InstanceFields.sCircuitDescription, "");
                // SaveDuringTransaction persists the info fields set just above to the device.
                infoInstance.SaveDuringTransaction();
            }
            else
            {
                pli.InfoFamilyInstanceClassObject.SetInt(InstanceFields.iCircuitDescription_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
                if (value == "Set circuit description in instance")
                {
                    pli.InfoFamilyInstanceClassObject.SetBool(InstanceFields.bInstanceCircuitDescription, true);
                }
                else
                {
                    pli.InfoFamilyInstanceClassObject.SetBool(InstanceFields.bInstanceCircuitDescription, false);
                }
                infoInstance.SaveDuringTransaction();
            }
        }
        /// <summary>
        /// Writes the instance description text for one device; null is ignored, while an empty
        /// string is written as is.
        /// </summary>
        private void CircuitDescriptionTextSave(PanelListItem pli, string value)
        {
            if (value == null) return;
            DMElementInfo infoInstance = pli.InfoFamilyInstanceClassObject.Info;
            pli.InfoFamilyInstanceClassObject.SetString(InstanceFields.sCircuitDescription, value);
            infoInstance.SaveDuringTransaction();
        }

        private bool circuitDescriptionSharedParameterIsVisible { get; set; }
        public bool CircuitDescriptionSharedParameterIsVisible
        {
            get { return circuitDescriptionSharedParameterIsVisible; }
            set
            {
                circuitDescriptionSharedParameterIsVisible = value;
                RaisePropertyChanged("CircuitDescriptionSharedParameterIsVisible");
            }
        }

        /// <summary>
        /// Backing field for CircuitDescriptionTextIsVisible.
        /// </summary>
        private bool circuitDescriptionextIsVisible { get; set; }
        public bool CircuitDescriptionTextIsVisible
        {
            get { return circuitDescriptionextIsVisible; }
            set
            {
                circuitDescriptionextIsVisible = value;
                RaisePropertyChanged("CircuitDescriptionTextIsVisible");
            }
        }

        /// <summary>
        /// Current circuit description shared parameter; set by the item source getter and the
        /// picker dialog and read by the save callback and the text property.
        /// </summary>
        private DMSharedParameterClass circuitDescriptionSharedParameterClassObject { get; set; }
        /// <summary>
        /// Gives an empty string until a shared parameter object has been set.
        /// </summary>
        public string CircuitDescriptionSharedParameterText
        {
            get
            {
                if (circuitDescriptionSharedParameterClassObject == null) return "";
                return circuitDescriptionSharedParameterClassObject.DialogDisplay;
            }
        }
        /// <summary>
        /// Both shared parameter buttons in this part share SharedParameterButtonIsEnabled, so they
        /// are enabled or disabled together.
        /// </summary>
        public bool CircuitDescriptionSharedParameterIsEnabled
        {
            get
            {
                return SharedParameterButtonIsEnabled;
            }
        }

        public ICommand CircuitDescriptionSharedParameter_Click { get; set; }
        /// <summary>
        /// Opens the shared parameter picker for the first selected instance, seeded with the
        /// current object's SaveString, so the field must already hold an object when the command
        /// runs. Only a true DialogResult counts as OK; a null result is read as false by
        /// GetValueOrDefault.
        /// </summary>
        public void CircuitDescriptionSharedParameter(object obj)
        {
            SelectSharedParamModel model = new SelectSharedParamModel(Doc,
                FirstSelectedFamilyInstance,
                circuitDescriptionSharedParameterClassObject.SaveString);
            SelectSharedParamViewModel viewModel = new SelectSharedParamViewModel(model);
            SelectSharedParamView view = new SelectSharedParamView(viewModel);

            view.ShowDialog();
            if (view.DialogResult.GetValueOrDefault())
            {
                circuitDescriptionSharedParameterClassObject = model.SelectedParameter;
                RaisePropertyChanged("CircuitDescriptionSharedParameterText");
                // The Name is passed as the value, but CircuitDescriptionSharedParameterSave
                // ignores it and writes the object's SaveString.
                SaveField(CircuitDescriptionSharedParameterSave, circuitDescriptionSharedParameterClassObject.Name);
            }
        }

        /// <summary>
        /// Stores the SaveString of the current shared parameter object, not the value argument, in
        /// the device's instance field and persists it.
        /// </summary>
        private void CircuitDescriptionSharedParameterSave(PanelListItem pli, string value)
        {
            DMElementInfo infoInstance = pli.InfoFamilyInstanceClassObject.Info;
            pli.InfoFamilyInstanceClassObject.SetString(InstanceFields.sCircuitDescription_SharedParameter, circuitDescriptionSharedParameterClassObject.SaveString);
            infoInstance.SaveDuringTransaction();
        }

        #endregion

        #region Load Text

        /// <summary>
        /// Load shown as text, compared after formatting with kvaToString, so loads that format the
        /// same count as equal; gives "0.0" when there is no first instance and Varies when any
        /// device differs.
        /// </summary>
        public string LoadText
        {
            get
            {
                if (FirstSelectedFamilyInstance == null) return "0.0";
                string result = DMUtil.kvaToString(Device.GetLoad(FirstSelectedFamilyInstance));
                if (!SelectedDevices.All(x =>
                    DMUtil.kvaToString(Device.GetLoad(x.fi)) == result))
                    result = EditMultiUtil.Varies;

                return result;
            }
        }
        #endregion

        #region Load VA
        /// <summary>
        /// Load in VA, or empty when there is no first instance or any device's kVA differs from
        /// the first by 1e-09 or more. Example: 1.23456 kVA gives 1234.56, rounded to 1234.6 and
        /// shown as "1234.6"; 2 kVA gives "2000", since the "0.#" format drops a zero fraction.
        /// </summary>
        public string LoadVA
        {
            get
            {
                if (FirstSelectedFamilyInstance == null) return "";

                double dKva = Device.GetLoad(FirstSelectedFamilyInstance);
                if (!SelectedDevices.All(x =>
                    Math.Abs(Device.GetLoad(x.fi) - dKva) < 1e-09))
                    return "";

                // Invariant culture keeps the decimal point as '.' whatever the user's locale.
                return (Math.Round(dKva * 1000, 1)).ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
            }
        }
        #endregion

        #region Isolated Ground
        /// <summary>
        /// Gives the family-level isolated ground entry for one device, wrapped by FamilyDefault. A
        /// shared parameter setting returns that parameter's display; if reading it throws, the
        /// code falls through, where only the value 1 gives "Yes" and any other value gives "No".
        /// </summary>
        private string GetIsolatedGroundFamilyDefault(PanelListItem pli)
        {
            DMElementInfo infoFamily = ElementInfo.GetFamilyInfo(pli.fi);
            int columnNumber = pli.InfoFamilyClassObject.Info.GetInt(DMFamily.TypeName(pli.fi.Symbol.Name));
            int device_iIG = infoFamily.GetInt(columnNumber, ElementInfo.FamilyFields.device_iIG);
            if (device_iIG == FamilyOptions.iIG_SharedParameter)
            {
                string sSharedParameterInfo = infoFamily.GetString(columnNumber, ElementInfo.FamilyFields.device_sIG_SharedParameter);
                try
                {
                    DMSharedParameterClass sharedParameterObject = new DMSharedParameterClass(pli.fi, sSharedParameterInfo);
                    return DMFamily.FamilyDefault(sharedParameterObject.DialogDisplay);
                }
                catch
                {
                    // Just continue on if there is a problem with getting the shared parameter value
                }
            }
            if (device_iIG == 1)
            {
                return DMFamily.FamilyDefault("Yes");
            }
            return DMFamily.FamilyDefault("No");
        }
        /// <summary>
        /// Getter with side effects like CircuitDescriptionItemSource, but returns null rather than
        /// an empty list when nothing is selected. The list is always family default, Yes, No and
        /// the shared parameter option, with Varies in front when devices disagree.
        /// </summary>
        public List<string> IsolatedGroundItemSource
        {
            get
            {
                if (SelectedDevices.Count == 0)
                {
                    return null;
                }
                using (SaveSuspension saveSuspension = SuspendFieldSave())
                {
                    // Get the list for the combobox, includes shared parameters
                    string familyDefault = GetIsolatedGroundFamilyDefault(FirstSelectedPanelListItem);
                    // One device whose family default differs from the first device's turns the
                    // entry into the FamilyDefault-wrapped Varies.
                    if (!SelectedDevices.All(x => GetIsolatedGroundFamilyDefault(x) == familyDefault))
                    {
                        familyDefault = DMFamily.FamilyDefault(EditMultiUtil.Varies);
                    }

                    List<string> items = new List<string>() { familyDefault, "Yes", "No", FamilyOptions.sSharedParameter_UseParameter };
                    // End of Getting the list for the combobox including shared parameters

                    // Find the selected item from the list
                    int device_iIG = FirstSelectedPanelListItem.InfoFamilyInstanceClassObject.GetInt(InstanceFields.device_iIG);
                    // The instance isolated ground code is compared across the selection against
                    // the first device's code; any difference selects Varies.
                    bool allTheSame = selectedDevices.All(x => x.InfoFamilyInstanceClassObject.GetInt(InstanceFields.device_iIG) == device_iIG);

                    if (!allTheSame)
                    {
                        items.Insert(0, EditMultiUtil.Varies);
                        IsolatedGroundSelectedItem = EditMultiUtil.Varies;
                        IsolatedGroundSharedParameterIsVisible = false;
                        return items;
                    }

                    if (device_iIG == FamilyOptions.iIG_SharedParameter)
                    {
                        // items.Last() is the shared parameter entry, because nothing was inserted
                        // into the list on this path.
                        IsolatedGroundSelectedItem = items.Last();
                        IsolatedGroundSharedParameterIsVisible = true;
                        // Need to save the shared parameter object in the UI
                        string shared_string = FirstSelectedPanelListItem.InfoFamilyInstanceClassObject.GetString(InstanceFields.device_sIG_SharedParameter);
                        bool allTheSameSharedParameter = SelectedDevices.All(x => x.InfoFamilyInstanceClassObject.GetString(InstanceFields.device_sIG_SharedParameter) == shared_string);
                        if (allTheSameSharedParameter)
                        {
                            // All devices share one shared parameter string, so the object is
                            // built from the first selected instance and its display is shown.
                            isolatedGroundSharedParameterClassObject = new DMSharedParameterClass(FirstSelectedFamilyInstance,shared_string);
                            RaisePropertyChanged("IsolatedGroundSharedParameterText");
                        }
                        else
                        {
                            // Different shared parameter strings show a placeholder named Varies
                            // with its value set to varies.
                            isolatedGroundSharedParameterClassObject = new DMSharedParameterClass
                            {
                                Name = EditMultiUtil.Varies
                            };
                            isolatedGroundSharedParameterClassObject.SetValueToVaries();
                            RaisePropertyChanged("IsolatedGroundSharedParameterText");
                        }

                        return items;
                    }

                    IsolatedGroundSharedParameterIsVisible = false;
                    // Instance codes as written by IsolatedGroundSave: 0 is the family default, 1
                    // is Yes, 2 is No; any other code is also shown as No.
                    if (device_iIG == 0)
                    {
                        IsolatedGroundSelectedItem = items.First();
                    }
                    else if (device_iIG == 1)
                    {
                        IsolatedGroundSelectedItem = "Yes";
                    }
                    else
                    {
                        IsolatedGroundSelectedItem = "No";
                    }
                    return items;
                }
            }
        }
        /// <summary>
        /// Stores the choice, calls SaveField with IsolatedGroundSave, and shows the shared
        /// parameter picker only for the shared parameter entry.
        /// </summary>
        public string IsolatedGroundSelectedItem
        {
            get { return isolatedGroundSelectedItem; }
            set // After the combobox has been change
            {
                isolatedGroundSelectedItem = value;
                SaveField(IsolatedGroundSave, value);

                if (value == FamilyOptions.sSharedParameter_UseParameter)
                {
                    IsolatedGroundSharedParameterIsVisible = true;
                }
                else
                {
                    IsolatedGroundSharedParameterIsVisible = false;
                }
                RaisePropertyChanged("IsolatedGroundSelectedItem");
            }
        }
        /// <summary>
        /// Turns the stored isolated ground code into the combo box string for InitPanelState_Add;
        /// the shared parameter code is checked first, then 1 and 2, and any other code keeps the
        /// FamilyDefault string built from the fixed text.
        /// </summary>
        private void IsolatedGroundInitValue(PanelListItem pli)
        {
            string familyDefault = DMFamily.FamilyDefault("Does not matter");
            int device_iIG = pli.InfoFamilyInstanceClassObject.GetInt(InstanceFields.device_iIG);
            if (device_iIG == FamilyOptions.iIG_SharedParameter)
            {
                familyDefault = FamilyOptions.sSharedParameter_UseParameter;
            }
            else if (device_iIG == 1)
            {
                familyDefault = "Yes";
            }
            else if (device_iIG == 2)
            {
                familyDefault = "No";
            }
            InitPanelState_Add(pli.fi, IsolatedGroundSave, familyDefault);
        }
        /// <summary>
        /// Reverse of the item source mapping: "Yes" writes 1, "No" writes 2, the shared parameter
        /// entry writes its code, and any other string, such as the family default entry, writes 0.
        /// Null is ignored.
        /// </summary>
        private void IsolatedGroundSave(PanelListItem pli, string value)
        {
            if (value == null) return;

            DMElementInfo infoInstance = pli.InfoFamilyInstanceClassObject.Info;
            int set_iIG = 0;
            if (value == "Yes")
            {
                set_iIG = 1;
            }
            else if (value == "No")
            {
                set_iIG = 2;
            }
            else if (value == FamilyOptions.sSharedParameter_UseParameter)
            {
                set_iIG = FamilyOptions.iIG_SharedParameter;
            }

            pli.InfoFamilyInstanceClassObject.SetInt(InstanceFields.device_iIG, set_iIG);
            infoInstance.SaveDuringTransaction();
        }

        /// <summary>
        /// Backing field for IsolatedGroundSharedParameterIsVisible.
        /// </summary>
        private bool isolatedGroundSharedParameterIsVisible { get; set; }
        public bool IsolatedGroundSharedParameterIsVisible
        {
            get { return isolatedGroundSharedParameterIsVisible; }
            set
            {
                isolatedGroundSharedParameterIsVisible = value;
                RaisePropertyChanged("IsolatedGroundSharedParameterIsVisible");
            }
        }

        /// <summary>
        /// Current isolated ground shared parameter; set by the item source getter and the picker
        /// dialog and read by the save callback and the text property.
        /// </summary>
        private DMSharedParameterClass isolatedGroundSharedParameterClassObject { get; set; }
        public string IsolatedGroundSharedParameterText
        {
            get
            {
                if (isolatedGroundSharedParameterClassObject == null) return "";
                return isolatedGroundSharedParameterClassObject.DialogDisplay;
            }
        }
        public bool IsolatedGroundSharedParameterIsEnabled
        {
            get
            {
                return SharedParameterButtonIsEnabled;
            }
        }

        public ICommand IsolatedGroundSharedParameter_Click { get; set; }
        /// <summary>
        /// Same flow as the circuit description picker: it needs an existing object for its
        /// SaveString, and only a true DialogResult replaces the object and saves.
        /// </summary>
        public void IsolatedGroundSharedParameter(object obj)
        {
            SelectSharedParamModel model = new SelectSharedParamModel(Doc,
                FirstSelectedFamilyInstance,
                isolatedGroundSharedParameterClassObject.SaveString);
            SelectSharedParamViewModel viewModel = new SelectSharedParamViewModel(model);
            SelectSharedParamView view = new SelectSharedParamView(viewModel);

            view.ShowDialog();
            if (view.DialogResult.GetValueOrDefault())
            {
                isolatedGroundSharedParameterClassObject = model.SelectedParameter;
                RaisePropertyChanged("IsolatedGroundSharedParameterText");
                // The value passed is the Name, but IsolatedGroundSharedParameterSave writes the
                // object's SaveString instead.
                SaveField(IsolatedGroundSharedParameterSave, isolatedGroundSharedParameterClassObject.Name);
            }
        }

        /// <summary>
        /// Writes the current isolated ground shared parameter's SaveString to the device, ignoring
        /// the value argument.
        /// </summary>
        private void IsolatedGroundSharedParameterSave(PanelListItem pli, string value)
        {
            DMElementInfo infoInstance = pli.InfoFamilyInstanceClassObject.Info;
            pli.InfoFamilyInstanceClassObject.SetString(InstanceFields.device_sIG_SharedParameter, isolatedGroundSharedParameterClassObject.SaveString);
            infoInstance.SaveDuringTransaction();
        }
        #endregion

        #region Show on One-Line
        /// <summary>
        /// Same pattern as the isolated ground default: a shared parameter setting returns its
        /// display, a failure reading it falls through, 1 gives "Yes" and any other value gives
        /// "No", each wrapped by FamilyDefault.
        /// </summary>
        private string GetShowOnOneLineDefault(PanelListItem pli)
        {
            DMElementInfo infoFamily = ElementInfo.GetFamilyInfo(pli.fi);
            int columnNumber = pli.InfoFamilyClassObject.Info.GetInt(DMFamily.TypeName(pli.fi.Symbol.Name));
            int iShowOnOneLine = infoFamily.GetInt(columnNumber, ElementInfo.FamilyFields.iShowOnOneLine);
            if (iShowOnOneLine == FamilyOptions.iShowOnOneLine_SharedParameter)
            {
                string sSharedParameterInfo = infoFamily.GetString(columnNumber, ElementInfo.FamilyFields.sShowOnOneLine_SharedParameter);
                try
                {
                    DMSharedParameterClass sharedParameterObject = new DMSharedParameterClass(pli.fi, sSharedParameterInfo);
                    return DMFamily.FamilyDefault(sharedParameterObject.DialogDisplay);
                }
                catch
                {
                    // Just continue on if there is a problem with getting the shared parameter value
                }
            }
            if (iShowOnOneLine == 1)
            {
                return DMFamily.FamilyDefault("Yes");
            }
            else
                return DMFamily.FamilyDefault("No");
        }

        /// <summary>
        /// Backing field for ShowOnOneLineIsEnabled, which disables the combo box once devices are
        /// already on the diagram.
        /// </summary>
        private bool showOnOneLineIsEnabled { get; set; }
        public bool ShowOnOneLineIsEnabled
        {
            get { return showOnOneLineIsEnabled; }
            set
            {
                showOnOneLineIsEnabled = value;
                RaisePropertyChanged("ShowOnOneLineIsEnabled");
            }
        }

        /// <summary>
        /// Checks the one-line status before any family or instance data: a partly placed selection
        /// and a fully placed selection each return a single-entry list with the combo box
        /// disabled. Only when no device is on the diagram does it build the full list and choose
        /// the entry the same way as the isolated ground list.
        /// </summary>
        public List<string> ShowOnOneLineItemSource
        {
            get
            {
                if (SelectedDevices.Count == 0) return null;

                using (SaveSuspension saveSuspension = SuspendFieldSave())
                {
                    // If there is at least one instance but not all of them where on the diagram, it will show EditMultiUtil.Varies and select that for the ShowOnOneLineSelectedItem
                    // OR If all the instances are on the diagram, it will select "Yes (Already inserted)" for the ShowOnOneLineSelectedItem and the combobox will show that only and be disabled
                    if (AnyOnOneLineDiagram && !AllOnOneLineDiagram)
                    {
                        ShowOnOneLineSelectedItem = EditMultiUtil.Varies;
                        ShowOnOneLineIsEnabled = false;
                        ShowOnOneLineSharedParameterIsVisible = false;
                        return new List<string>() { EditMultiUtil.Varies };
                    }

                    if (AllOnOneLineDiagram)
                    {
                        ShowOnOneLineSelectedItem = "Yes (Already inserted)";
                        ShowOnOneLineIsEnabled = false;
                        ShowOnOneLineSharedParameterIsVisible = false;
                        return new List<string>() { "Yes (Already inserted)" };
                    }

                    // This is a new family instance. AnyOnOne... and so on are all false. So nothing happens above.
                    ShowOnOneLineIsEnabled = true;

                    // Get the list for the combobox, includes shared parameters
                    string familyDefault = GetShowOnOneLineDefault(FirstSelectedPanelListItem);
                    // A difference in any device's one-line family default turns the entry into
                    // the FamilyDefault-wrapped Varies.
                    if (!SelectedDevices.All(x => GetShowOnOneLineDefault(x) == familyDefault))
                    {
                        familyDefault = DMFamily.FamilyDefault(EditMultiUtil.Varies);
                    }

                    List<string> items = new List<string>() { familyDefault, "Yes", "No", FamilyOptions.sSharedParameter_UseParameter };
                    // End of Getting the list for the combobox including shared parameters

                    // Find the selected item from the list
                    int iShowOnOneLine = FirstSelectedPanelListItem.InfoFamilyInstanceClassObject.GetInt(InstanceFields.iShowOnOneLine);
                    // The instance one-line code is compared across the selection against the
                    // first device's code; any difference selects Varies and hides the picker.
                    bool allTheSame = selectedDevices.All(x => x.InfoFamilyInstanceClassObject.GetInt(InstanceFields.iShowOnOneLine) == iShowOnOneLine);

                    if (!allTheSame)
                    {
                        items.Insert(0, EditMultiUtil.Varies);
                        ShowOnOneLineSelectedItem = EditMultiUtil.Varies;
                        ShowOnOneLineSharedParameterIsVisible = false;
                        return items;
                    }

                    if (iShowOnOneLine == FamilyOptions.iShowOnOneLine_SharedParameter)
                    {
                        // items.Last() is the shared parameter entry, since no Varies entry was
                        // inserted on this path.
                        ShowOnOneLineSelectedItem = items.Last();
                        ShowOnOneLineSharedParameterIsVisible = true;
                        // Need to save the shared parameter object in the UI
                        string shared_string = FirstSelectedPanelListItem.InfoFamilyInstanceClassObject.GetString(InstanceFields.sShowOnOneLine_SharedParameter);
                        bool allTheSameSharedParameter = SelectedDevices.All(x => x.InfoFamilyInstanceClassObject.GetString(InstanceFields.sShowOnOneLine_SharedParameter) == shared_string);
                        if (allTheSameSharedParameter)
                        {
                            // All devices share one shared parameter string, so the object is
                            // built from the first selected instance and its display is shown.
                            showOnOneLineSharedParameterClassObject = new DMSharedParameterClass(FirstSelectedFamilyInstance, shared_string);
                            RaisePropertyChanged("ShowOnOneLineSharedParameterText");
                        }
                        else
                        {
                            // Different shared parameter strings show a placeholder named Varies
                            // with its value set to varies.
                            showOnOneLineSharedParameterClassObject = new DMSharedParameterClass
                            {
                                Name = EditMultiUtil.Varies
                            };
                            showOnOneLineSharedParameterClassObject.SetValueToVaries();
                            RaisePropertyChanged("ShowOnOneLineSharedParameterText");
                        }

                        return items;
                    }

                    ShowOnOneLineSharedParameterIsVisible = false;
                    // Code 0 selects the family default entry and 1 selects Yes; any other code, 2
                    // included, is shown as No.
                    if (iShowOnOneLine == 0)
                    {
                        ShowOnOneLineSelectedItem = items.First();
                    }
                    else if (iShowOnOneLine == 1)
                    {
                        ShowOnOneLineSelectedItem = "Yes";
                    }
                    else
                    {
                        ShowOnOneLineSelectedItem = "No";
                    }
                    return items;
                }
            }
        }

        #endregion
    }
}
