/*
 * Shows a WPF window bound to an EditFamilyViewModel and owned by the Revit main window, and also
 * holds a static routine that works on a family document. The window restores its own placement
 * when its handle is created and its grid's placement on load, and saves both on closing. After
 * loading, it picks the family type and then waits until the dispatcher is idle before turning on
 * the view model's post-load flag and refreshing selection and single-line graphic state.
 * UpdateOneLineGraphics reads the stored family info and, for each family type with a stored row,
 * loads the family and type named for every slot marked custom.
 */
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Microsoft.Win32;
using System.ComponentModel;
using System.Data;
using System.Windows.Interop;
using System.Windows;
using ZallaNix.Core;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Interaction logic for EditFamilyView.xaml
    /// </summary>
    public partial class EditFamilyView : Window
    {
        #region Constructor

        public EditFamilyView(EditFamilyViewModel vm)
        {
            InitializeComponent();
            // The view model is kept in a field so the event handlers can reach it without casting
            // DataContext.
            viewmodel = vm;
            this.DataContext = viewmodel;

            // Making Revit the owner keeps this window tied to the Revit main window rather than
            // standing alone.
            WPFUtil.SetRevitAsOwner(this);
        }
        #endregion 

        #region Properties
        private EditFamilyViewModel viewmodel { get; set; }
        #endregion 

        #region event handling window close and load  

        // this method used to save window properties before closing the window
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Save window placement/size
            WPFUtil.SavePlacement(this, "");
            // The grid's placement is saved next to the window's, matching the separate loads in
            // Window_SourceInitialized and Window_Loaded.
            WPFUtil.SavePlacement(mainGrid, "");
        }

        // to do stuff after initialising a form
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // relaod window properties
            WPFUtil.LoadPlacement(mainGrid, "");
            
            // The family type is selected before the idle callback is queued, so SelectionChanged
            // in that callback already sees it.
            viewmodel.SetSelectedFamilyType();
            // Unsubscribing makes this setup run only once, even though WPF can raise Loaded again
            // for the same window.
            Loaded -= Window_Loaded;
            // ApplicationIdle priority runs the block only after layout, rendering and binding
            // updates have finished.
            Dispatcher.BeginInvoke(new System.Action(() =>
            {
                // The flag is set before the two calls, so they and every later selection event
                // run with it true, while selection events raised during binding run with it
                // false.
                viewmodel.isAfterWPFLoaded = true;
                viewmodel.SelectionChanged();
                viewmodel.CheckIfSingleLineGraphicExists();
            }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }

        // This method restores the window placement
        private void Window_SourceInitialized(object sender, System.EventArgs e)
        {
            // Window placement is restored here, once the window handle exists and before the
            // window is first shown.
            WPFUtil.LoadPlacement(this, "", true);
        }

        private void selectedDevice_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Every selection change in the device list goes to the view model, which handles the
            // refresh.
            viewmodel.SelectionChanged();
        }
        #endregion /-------------------------------------------------------

        //To update One-line Diagram Parameters when loading 
        public static void UpdateOneLineGraphics(Document doc)
        {
            // Read family info inside a transaction
            using (Transaction trans3 = new Transaction(doc, "Update Family Info"))
            {
                // Reading the family info here happens inside a transaction that is started and
                // committed around the call.
                trans3.Start();
                DMElementInfo famInfo = ElementInfo.GetFamilyInfo(doc.OwnerFamily);
                trans3.Commit();
            }

            // The info is read again outside the transaction, and this copy drives the loop below.
            DMElementInfo famInfo2 = ElementInfo.GetFamilyInfo(doc.OwnerFamily);
            foreach (FamilyType type in doc.FamilyManager.Types)
            {
                // A type whose name has no stored row is skipped, so types added after the info
                // was saved are left alone.
                if (!famInfo2.TryGetInt(DMFamily.TypeName(type.Name), out int rowIndex))
                    continue;

                // update one-line families
                int iOneLineFamily0 = famInfo2.GetInt(rowIndex, OneLineDiagram.OneLineFieldName.iOneLineFamily0);
                // Only slots whose stored mode equals iCustom load anything, and the stored family
                // name and type name are both passed to LoadFamilySymbolList in that order.
                if(iOneLineFamily0==OneLineDiagram.OneLineFieldValue.iCustom)
                {
                    string sOneLineFamily0 = famInfo2.GetString(rowIndex,OneLineDiagram.OneLineFieldName.sOneLineFamily0);
                    OneLineDiagram.LoadFamilySymbolList(sOneLineFamily0,doc);
                    string sOneLineType0 = famInfo2.GetString(rowIndex, OneLineDiagram.OneLineFieldName.sOneLineType0);
                    OneLineDiagram.LoadFamilySymbolList(sOneLineType0, doc);
                }

                // update riser families
                int iRiserFamily0 = famInfo2.GetInt(rowIndex, OneLineDiagram.OneLineFieldName.iRiserFamily0);
                // The riser slot follows the same pattern as the one-line slot, using its own
                // stored mode, family and type fields.
                if (iRiserFamily0 == OneLineDiagram.OneLineFieldValue.iCustom)
                {
                    string sRiserFamily0 = famInfo2.GetString(rowIndex, OneLineDiagram.OneLineFieldName.sRiserFamily0);
                    OneLineDiagram.LoadFamilySymbolList(sRiserFamily0, doc);
                    string sRiserType0 = famInfo2.GetString(rowIndex, OneLineDiagram.OneLineFieldName.sRiserType0);
                    OneLineDiagram.LoadFamilySymbolList(sRiserType0, doc);
                }

                // update one-line families
                int iOneLineFamily1 = famInfo2.GetInt(rowIndex, OneLineDiagram.OneLineFieldName.iOneLineFamily1);
                // Slots 0, 1 and 2 are handled one after another with identical logic. A type
                // with, for example, only slot 1 marked custom triggers just the two loads in this
                // block.
                if (iOneLineFamily1 == OneLineDiagram.OneLineFieldValue.iCustom)
                {
                    string sOneLineFamily1 = famInfo2.GetString(rowIndex, OneLineDiagram.OneLineFieldName.sOneLineFamily1);
                    OneLineDiagram.LoadFamilySymbolList(sOneLineFamily1, doc);
                    string sOneLineType1 = famInfo2.GetString(rowIndex, OneLineDiagram.OneLineFieldName.sOneLineType1);
                    OneLineDiagram.LoadFamilySymbolList(sOneLineType1, doc);
                }

                // update riser families
                int iRiserFamily1 = famInfo2.GetInt(rowIndex, OneLineDiagram.OneLineFieldName.iRiserFamily1);
                if (iRiserFamily1 == OneLineDiagram.OneLineFieldValue.iCustom)
                {
                    string sRiserFamily1 = famInfo2.GetString(rowIndex, OneLineDiagram.OneLineFieldName.sRiserFamily1);
                    OneLineDiagram.LoadFamilySymbolList(sRiserFamily1, doc);
                    string sRiserType1 = famInfo2.GetString(rowIndex, OneLineDiagram.OneLineFieldName.sRiserType1);
                    OneLineDiagram.LoadFamilySymbolList(sRiserType1, doc);
                }

                // update one-line families
                int iOneLineFamily2 = famInfo2.GetInt(rowIndex, OneLineDiagram.OneLineFieldName.iOneLineFamily2);
                if (iOneLineFamily2 == OneLineDiagram.OneLineFieldValue.iCustom)
                {
                    string sOneLineFamily2 = famInfo2.GetString(rowIndex, OneLineDiagram.OneLineFieldName.sOneLineFamily2);
                    OneLineDiagram.LoadFamilySymbolList(sOneLineFamily2, doc);
                    string sOneLineType2 = famInfo2.GetString(rowIndex, OneLineDiagram.OneLineFieldName.sOneLineType2);
                    OneLineDiagram.LoadFamilySymbolList(sOneLineType2, doc);
                }

                // update riser families
                int iRiserFamily2 = famInfo2.GetInt(rowIndex, OneLineDiagram.OneLineFieldName.iRiserFamily2);
                // Slot 2's riser block is the last check for each type, and the loop then moves on
                // to the next type.
                if (iRiserFamily2 == OneLineDiagram.OneLineFieldValue.iCustom)
                {
                    string sRiserFamily2 = famInfo2.GetString(rowIndex, OneLineDiagram.OneLineFieldName.sRiserFamily2);
                    OneLineDiagram.LoadFamilySymbolList(sRiserFamily2, doc);
                    string sRiserType2 = famInfo2.GetString(rowIndex, OneLineDiagram.OneLineFieldName.sRiserType2);
                    OneLineDiagram.LoadFamilySymbolList(sRiserType2, doc);
                }
            }
        }
    }
}
