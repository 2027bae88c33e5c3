/*
 * Hosts a WPF window inside Revit that is bound to an EditFamilyViewModel. It restores and saves
 * the placement of the window and its main grid through WPFUtil, and passes device-selection
 * changes on to the view model. On load it applies the selected family type. It then defers the
 * view model's first selection refresh and single-line graphic check to application-idle priority,
 * after setting the view model's isAfterWPFLoaded flag. A static helper, which does not depend on
 * the window, walks each type of the family and loads the families and types named in its custom
 * one-line and riser slots.
 */
namespace ZallaNix.UIForm
{
    using Autodesk.Revit.DB;
    using System.Windows;
    using System.Windows.Threading;

    /// <summary>
    /// Interaction logic for EditFamily.xaml
    /// </summary>
    public partial class EditFamilyView : Window
    {
        /// <summary>
        /// The view model becomes the DataContext so the XAML bindings resolve against it, and
        /// Revit is set as the window's owner.
        /// </summary>
        public EditFamilyView(EditFamilyViewModel vm)
        {
            this.InitializeComponent();
            this.viewmodel = vm;

            this.DataContext = this.viewmodel;
            WPFUtil.SetRevitAsOwner(this);
        }

        private EditFamilyViewModel viewmodel { get; set; }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Placement is saved for both the window and the main grid under the same empty key,
            // and is restored from it on the next open.
            WPFUtil.SavePlacement(this, "");
            WPFUtil.SavePlacement(this.mainGrid, "");
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Only the grid placement is restored here, because the window's own placement is
            // applied earlier in Window_SourceInitialized.
            WPFUtil.LoadPlacement(this.mainGrid, "");
            this.viewmodel.SetSelectedFamilyType();
            // Unsubscribing makes the load logic run only once, even if Loaded is raised again.
            this.Loaded -= new RoutedEventHandler(this.Window_Loaded);
            // ApplicationIdle priority delays this work until the dispatcher has finished its
            // higher-priority layout, render and input work. Bindings and controls are therefore
            // in place before the flag is set and the selection is refreshed.
            this.Dispatcher.BeginInvoke(new System.Action(() =>
            {
                this.viewmodel.isAfterWPFLoaded = true;
                this.viewmodel.SelectionChanged();
                this.viewmodel.CheckIfSingleLineGraphicExists();
            }), DispatcherPriority.ApplicationIdle, null);
        }

        private void Window_SourceInitialized(object sender, System.EventArgs e)
        {
            // SourceInitialized is raised before the window is shown, so the saved window
            // placement takes effect without the window visibly moving.
            WPFUtil.LoadPlacement(this, "", true);
        }

        private void selectedDevice_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            this.viewmodel.SelectionChanged();
        }

        /// <summary>
        /// Reads doc.OwnerFamily and doc.FamilyManager, so it needs a family document.
        /// </summary>
        public static void UpdateOneLineGraphics(Document doc)
        {
            DMElementInfo DMFamilyInfo;
            using (Autodesk.Revit.DB.Transaction trans = new Autodesk.Revit.DB.Transaction(doc, "Update Family Info"))
            {
                trans.Start();
                DMElementInfo DMFamilyInfo1 = ElementInfo.GetFamilyInfo(doc.OwnerFamily);
                trans.Commit();
            }

            // The family info read here, after the transaction commits, is the one that drives the
            // loop below.
            DMFamilyInfo = DMFamilyInfo = ElementInfo.GetFamilyInfo(doc.OwnerFamily);
            foreach (FamilyType familyType in doc.FamilyManager.Types)
            {
                int typeFieldNum = 0;
                // A family type whose name has no field number in the family info is skipped, so
                // none of its one-line or riser slots are read.
                if (!DMFamilyInfo.TryGetInt(DMFamily.TypeName(familyType.Name), out typeFieldNum))
                    continue;

                // Slot 0: a family and a type are loaded only when that slot's mode equals
                // iCustom, and one-line and riser slots are checked separately.
                int iOneLine0 = DMFamilyInfo.GetInt(typeFieldNum, OneLineDiagram.OneLineFieldName.iOneLineFamily0);
                if (iOneLine0 == OneLineDiagram.OneLineFieldValue.iCustom)
                {
                    string oneLineFamily = DMFamilyInfo.GetString(typeFieldNum, OneLineDiagram.OneLineFieldName.sOneLineFamily0);
                    OneLineDiagram.LoadFamilySymbolList(oneLineFamily, doc);
                    string oneLineType = DMFamilyInfo.GetString(typeFieldNum, OneLineDiagram.OneLineFieldName.sOneLineType0);
                    OneLineDiagram.LoadFamilySymbolList(oneLineType, doc);
                }
                int iRiser0 = DMFamilyInfo.GetInt(typeFieldNum, OneLineDiagram.OneLineFieldName.iRiserFamily0);
                if (iRiser0 == OneLineDiagram.OneLineFieldValue.iCustom)
                {
                    string riserFamily = DMFamilyInfo.GetString(typeFieldNum, OneLineDiagram.OneLineFieldName.sRiserFamily0);
                    OneLineDiagram.LoadFamilySymbolList(riserFamily, doc);
                    string riserType = DMFamilyInfo.GetString(typeFieldNum, OneLineDiagram.OneLineFieldName.sRiserType0);
                    OneLineDiagram.LoadFamilySymbolList(riserType, doc);
                }

                // Slot 1 repeats the slot 0 checks using the fields ending in 1.
                int iOneLine1 = DMFamilyInfo.GetInt(typeFieldNum, OneLineDiagram.OneLineFieldName.iOneLineFamily1);
                if (iOneLine1 == OneLineDiagram.OneLineFieldValue.iCustom)
                {
                    string oneLineFamily = DMFamilyInfo.GetString(typeFieldNum, OneLineDiagram.OneLineFieldName.sOneLineFamily1);
                    OneLineDiagram.LoadFamilySymbolList(oneLineFamily, doc);
                    string oneLineType = DMFamilyInfo.GetString(typeFieldNum, OneLineDiagram.OneLineFieldName.sOneLineType1);
                    OneLineDiagram.LoadFamilySymbolList(oneLineType, doc);
                }
                int iRiser1 = DMFamilyInfo.GetInt(typeFieldNum, OneLineDiagram.OneLineFieldName.iRiserFamily1);
                if (iRiser1 == OneLineDiagram.OneLineFieldValue.iCustom)
                {
                    string riserFamily = DMFamilyInfo.GetString(typeFieldNum, OneLineDiagram.OneLineFieldName.sRiserFamily1);
                    OneLineDiagram.LoadFamilySymbolList(riserFamily, doc);
                    string riserType = DMFamilyInfo.GetString(typeFieldNum, OneLineDiagram.OneLineFieldName.sRiserType1);
                    OneLineDiagram.LoadFamilySymbolList(riserType, doc);
                }

                // Slot 2 repeats the checks again with the fields ending in 2. These three slots
                // are the only ones examined per type.
                int iOneLine2 = DMFamilyInfo.GetInt(typeFieldNum, OneLineDiagram.OneLineFieldName.iOneLineFamily2);
                if (iOneLine2 == OneLineDiagram.OneLineFieldValue.iCustom)
                {
                    string oneLineFamily = DMFamilyInfo.GetString(typeFieldNum, OneLineDiagram.OneLineFieldName.sOneLineFamily2);
                    OneLineDiagram.LoadFamilySymbolList(oneLineFamily, doc);
                    string oneLineType = DMFamilyInfo.GetString(typeFieldNum, OneLineDiagram.OneLineFieldName.sOneLineType2);
                    OneLineDiagram.LoadFamilySymbolList(oneLineType, doc);
                }
                int iRiser2 = DMFamilyInfo.GetInt(typeFieldNum, OneLineDiagram.OneLineFieldName.iRiserFamily2);
                if (iRiser2 == OneLineDiagram.OneLineFieldValue.iCustom)
                {
                    string riserFamily = DMFamilyInfo.GetString(typeFieldNum, OneLineDiagram.OneLineFieldName.sRiserFamily2);
                    OneLineDiagram.LoadFamilySymbolList(riserFamily, doc);
                    string riserType = DMFamilyInfo.GetString(typeFieldNum, OneLineDiagram.OneLineFieldName.sRiserType2);
                    OneLineDiagram.LoadFamilySymbolList(riserType, doc);
                }
            }
        }
    }
}
