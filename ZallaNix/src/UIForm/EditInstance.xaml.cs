/*
 * Shows a WPF dialog for editing electrical family instances, bound to an EditInstanceViewModel,
 * and provides the static commands that open it. InstanceEditCommand first calls PickObject, which
 * uses the current selection or a one-element pick prompt. Panels are sent to the panel editor,
 * one-line detail components are swapped for their model devices, and only accepted categories are
 * kept. The dialog then runs inside a TransactionGroup that EndInstanceEditGroup assimilates once
 * the window closes. The window restores its saved placement when its source is initialized, saves
 * it on closing, and waits until the application is idle after loading before its first selection
 * refresh.
 */
#region Namespaces
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using System.Collections.Generic;
using System.Linq;
#endregion

namespace ZallaNix.UIForm
{
    public partial class EditInstance : System.Windows.Window
    {
        //----------------------------------------------------------------------
        #region Properties

        private EditInstanceViewModel ViewModel { get; set; }

        #endregion
        //----------------------------------------------------------------------
        #region Constructor

        public EditInstance(EditInstanceViewModel vm)
        {
            // Must run first: the named XAML elements, such as ConductorAmps and deviceList, are
            // null until InitializeComponent creates them.
            InitializeComponent();
            this.ViewModel = vm;

            // Every binding in the XAML resolves against this view model.
            this.DataContext = vm;

            // Use a fixed-width font in the conductor ampacity list.
            ConductorAmps.cb.FontFamily = new System.Windows.Media.FontFamily("Courier New");

            WPFUtil.SetRevitAsOwner(this);

            // The handler unsubscribes itself, so the deferred first selection refresh runs only
            // once even if Loaded fires again.
            this.Loaded += Window_Loaded;
        }

        #endregion
        //----------------------------------------------------------------------
        #region Event Handlers

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Save the Window position, to follow in the future.
            WPFUtil.SavePlacement(this, "");
        }

        /// <summary>
        /// Queued at ApplicationIdle priority, so the refresh runs after the pending layout and
        /// rendering work for the newly loaded window.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.Loaded -= Window_Loaded;

            // Update the selection once the window is idle after loading
            this.Dispatcher.BeginInvoke((Action)(() => {
                // The flag is set before SelectionChanged so that this call, and every later one,
                // sees that loading has finished.
                ViewModel.isAfterWPFLoaded = true;
                ViewModel.SelectionChanged();
            }), DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// Placement is restored here, before the window is first shown, and the device list gets
        /// keyboard focus.
        /// </summary>
        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            // Restore the window placement from the last closing.
            WPFUtil.LoadPlacement(this, "", true);

            // Give focus to the main list box
            deviceList.Focus();
        }

        #endregion
        //----------------------------------------------------------------------
        #region Event UI

        private void selectedDevice_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Each selection change in the list is forwarded to the view model, which also gets
            // one deferred call after loading.
            ViewModel.SelectionChanged();
        }

        /// <summary>
        /// A click on the field area shows the workshare warning only while the fields are
        /// disabled; when they are enabled the click does nothing here.
        /// </summary>
        private void ContentControl_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (!ViewModel.AllFieldsIsEnabled)
            {
                ViewModel.ShowWorkshareWarning();
            }
        }
        #endregion
        //----------------------------------------------------------------------
        #region Static Methods

        public static bool PickObject(UIDocument uidoc, out List<Autodesk.Revit.DB.ElementId> returnList)
        {
            var selectedInstances = uidoc.Selection;

            List<Autodesk.Revit.DB.FamilyInstance> famInstanceList = new List<Autodesk.Revit.DB.FamilyInstance>();
            List<Autodesk.Revit.DB.FamilyInstance> panelInstanceList = new List<Autodesk.Revit.DB.FamilyInstance>();

            // Pre-selected elements are split into panels and other family instances. Elements
            // that don't resolve to a family instance are dropped without a message.
            if (selectedInstances.GetElementIds().Count > 0)
            {
                foreach (var selectedId in selectedInstances.GetElementIds())
                {
                    Autodesk.Revit.DB.Element elem = uidoc.Document.GetElement(selectedId);
                    var fi = DMUtil.GetFamilyInstanceFromElement(elem);
                    if (fi == null)
                        continue;

                    if (DistributionEquipment.IsPanel(fi))
                    {
                        panelInstanceList.Add(fi);
                    }
                    else
                    {
                        famInstanceList.Add(fi);
                    }
                }
            }

            // When only panels are selected, all of them go to the panel editor, and false keeps
            // the instance dialog from opening. In a mixed selection the panels are ignored.
            if (famInstanceList.Count == 0 && panelInstanceList.Count > 0)
            {
                PanelEditViewModel.PanelEditCommandFromOther(
                    uidoc,
                    panelInstanceList.Select(x => x.Id.GetIntValue()).ToList());
                returnList = null;
                return false;
            }

            // With nothing usable pre-selected, the user picks a single element. Escape ends the
            // pick with OperationCanceledException and returns false quietly; a view that doesn't
            // allow picking raises InvalidOperationException and shows a message.
            if (famInstanceList.Count == 0)
            {
                Autodesk.Revit.DB.ElementId famInstanceId;
                try
                {
                    var famInstanceRef =
                      selectedInstances.PickObject(
                        Autodesk.Revit.UI.Selection.ObjectType.Element,
                        "Select family instance to edit:");

                    famInstanceId = famInstanceRef.ElementId;
                }
                catch (Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    returnList = null;
                    return false;
                }
                catch (Autodesk.Revit.Exceptions.InvalidOperationException)
                {
                    returnList = null;
                    DMUtil.MessageBox("You cannot run this command in the current view.");
                    return false;
                }

                Autodesk.Revit.DB.Element elem = uidoc.Document.GetElement(famInstanceId);
                var fi = DMUtil.GetFamilyInstanceFromElement(elem);
                if (fi == null)
                {
                    DMUtil.MessageBox("Selected item is not a family instance.");
                    returnList = null;
                    return false;
                }

                // A picked panel also opens the panel editor, here with just its one id.
                if (DistributionEquipment.IsPanel(fi))
                {
                    PanelEditViewModel.PanelEditCommandFromOther(uidoc, fi.Id.GetIntValue());
                    returnList = null;
                    return false;
                }
                famInstanceList.Add(fi);
            }

            if (famInstanceList.Count == 0)
            {
                DMUtil.MessageBox("No family instances were selected.");
                returnList = null;
                return false;
            }

            // Determine what is selected for error checking
            bool noDevice = false;
            // These flags record why candidates were rejected, so the message after the loop can
            // explain an empty result.
            bool noCategory = false;
            bool linkedDevice = false;

            returnList = new List<Autodesk.Revit.DB.ElementId>();

            foreach (var fis in famInstanceList)
            {
                if (fis == null)
                    continue;

                Autodesk.Revit.DB.FamilyInstance devModel = fis;

                // If it is a one-line diagram component, get the model it is connected to
                if (fis.Category.Id == uidoc.Document.Settings.Categories[Autodesk.Revit.DB.BuiltInCategory.OST_DetailComponents].Id)
                {
                    // The flag is set as soon as a one-line component is seen, even if its model
                    // device is rejected later.
                    linkedDevice = true;
                    devModel = OneLineDiagram.DeviceModelFromOneLine(fis);
                }

                // A missing model or category aborts the whole pick with no message, discarding
                // any devices already accepted.
                if (devModel == null || devModel.Category == null)
                {
                    returnList = null;
                    return false;
                }

                bool validDevice = true;

                // The tests run in order, so a category listed in both groups is accepted by this
                // first test.
                if (devModel.Category.Id == uidoc.Document.Settings.Categories[Autodesk.Revit.DB.BuiltInCategory.OST_MechanicalEquipment].Id ||
                    devModel.Category.Id == uidoc.Document.Settings.Categories[Autodesk.Revit.DB.BuiltInCategory.OST_ElectricalEquipment].Id ||
                    devModel.Category.Id == uidoc.Document.Settings.Categories[Autodesk.Revit.DB.BuiltInCategory.OST_ElectricalFixtures].Id ||
                    devModel.Category.Id == uidoc.Document.Settings.Categories[Autodesk.Revit.DB.BuiltInCategory.OST_LightingDevices].Id ||
                    devModel.Category.Id == uidoc.Document.Settings.Categories[Autodesk.Revit.DB.BuiltInCategory.OST_LightingFixtures].Id ||
                    devModel.Category.Id == uidoc.Document.Settings.Categories[Autodesk.Revit.DB.BuiltInCategory.OST_SpecialityEquipment].Id)
                {
                    validDevice = true;
                }
                else if (devModel.Category.Id == uidoc.Document.Settings.Categories[Autodesk.Revit.DB.BuiltInCategory.OST_FireAlarmDevices].Id ||
                         devModel.Category.Id == uidoc.Document.Settings.Categories[Autodesk.Revit.DB.BuiltInCategory.OST_SecurityDevices].Id ||
                         devModel.Category.Id == uidoc.Document.Settings.Categories[Autodesk.Revit.DB.BuiltInCategory.OST_CommunicationDevices].Id ||
                         devModel.Category.Id == uidoc.Document.Settings.Categories[Autodesk.Revit.DB.BuiltInCategory.OST_DataDevices].Id ||
                         devModel.Category.Id == uidoc.Document.Settings.Categories[Autodesk.Revit.DB.BuiltInCategory.OST_LightingDevices].Id ||
                         devModel.Category.Id == uidoc.Document.Settings.Categories[Autodesk.Revit.DB.BuiltInCategory.OST_NurseCallDevices].Id ||
                         devModel.Category.Id == uidoc.Document.Settings.Categories[Autodesk.Revit.DB.BuiltInCategory.OST_TelephoneDevices].Id)
                {
                    // Devices in these categories are rejected and marked for the "not a valid
                    // electrical device" message.
                    noDevice = true;
                    validDevice = false;
                }
                else
                {
                    noCategory = true;
                    validDevice = false;
                }

                if (validDevice)
                {
                    // Several one-line components can point to the same model device, so its id is
                    // added only once.
                    if (!returnList.Contains(devModel.Id))
                    {
                        returnList.Add(devModel.Id);
                    }
                }
            }

            // Report any user errors
            if (returnList.Count == 0)
            {
                // Only one message is shown, chosen in this priority: a rejected device category
                // first, then an unsupported category, then one-line links.
                if (noDevice)
                {
                    DMUtil.MessageBox("Selected instance is not a valid electrical device.");
                }
                else if (noCategory)
                {
                    DMUtil.MessageBox("Selected family category is not supported.");
                }
                else if (linkedDevice)
                {
                    DMUtil.MessageBox("Selected instances are not linked to the model.");
                }
                else
                {
                    DMUtil.MessageBox("No valid instances selected.");
                }

                returnList = null;
                return false;
            }

            // On success the list holds at least one distinct model-device id.
            return true;
        }

        /// <summary>
        /// PickObject shows its own messages and may hand off to the panel editor, so a false
        /// result just ends the command.
        /// </summary>
        public static void InstanceEditCommand(ExternalCommandData commandData, string commandName)
        {
            var uidoc = commandData.Application.ActiveUIDocument;
            var doc = uidoc.Document;

            List<Autodesk.Revit.DB.ElementId> idList;
            if (!PickObject(uidoc, out idList))
                return;

            // Line breaks are removed from the command name before it becomes the group's name.
            using (Autodesk.Revit.DB.TransactionGroup transG = new Autodesk.Revit.DB.TransactionGroup(doc, DMUtil.RemoveLinebreaks(commandName)))
            {
                // If the group can't be started, the command stops before creating the model or
                // the dialog.
                if (!transG.StartIfModifiable(doc) || transG.GetStatus() != Autodesk.Revit.DB.TransactionStatus.Started)
                {
                    DMUtil.MessageBox("Error preparing the model for changes.\n\nTry the command again.");
                    return;
                }

                try
                {
                    EditInstanceModel model = new EditInstanceModel(doc);
                    EditInstanceViewModel instViewModel = new EditInstanceViewModel(idList, model);
                    EditInstance dlg = new EditInstance(instViewModel);
                    // ShowDialog blocks until the window closes, so any transactions committed
                    // while it is open fall inside this group.
                    dlg.ShowDialog();
                }
                finally
                {
                    // Runs in finally, so the group is still ended if building the model or
                    // showing the dialog throws.
                    EndInstanceEditGroup(transG);
                }
            }
        }

        /// <summary>
        /// Assimilate merges the group's transactions into a single undo step. When the group is no
        /// longer in the Started state, the user is told its status instead.
        /// </summary>
        private static void EndInstanceEditGroup(Autodesk.Revit.DB.TransactionGroup transG)
        {
            if (transG.GetStatus() == Autodesk.Revit.DB.TransactionStatus.Started)
            {
                transG.Assimilate();
            }
            else
            {
                DMUtil.MessageBox("Error in Revit saving changes.\n\n" +
                    "Changes made during this command may not have been saved.\n\n" +
                    "Transaction Status: " + transG.GetStatus().ToString());
            }
        }

        /// <summary>
        /// Same flow as InstanceEditCommand, but it skips PickObject and uses the caller's ids as
        /// given, under the fixed group name "Instance Edit".
        /// </summary>
        public static void InstanceEditCommandWithDeviceIdList(
            Autodesk.Revit.DB.Document doc,
            List<Autodesk.Revit.DB.ElementId> idList)
        {
            using (Autodesk.Revit.DB.TransactionGroup transG = new Autodesk.Revit.DB.TransactionGroup(doc, "Instance Edit"))
            {
                if (!transG.StartIfModifiable(doc) || transG.GetStatus() != Autodesk.Revit.DB.TransactionStatus.Started)
                {
                    DMUtil.MessageBox("Error preparing the model for changes.\n\nTry the command again.");
                    return;
                }

                try
                {
                    var model = new EditInstanceModel(doc);
                    var instViewModel = new EditInstanceViewModel(idList, model);
                    EditInstance dlg = new EditInstance(instViewModel);
                    dlg.ShowDialog();
                }
                finally
                {
                    EndInstanceEditGroup(transG);
                }
            }
        }

        #endregion
        //----------------------------------------------------------------------
    }
}
