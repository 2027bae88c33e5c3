/*
 * Code-behind for a basic dialog window. It creates a view model from the active Revit document,
 * sets Revit as owner, and saves and restores the window placement.
 */
using System;
using Autodesk.Revit.UI;

namespace ZallaNix.UIForm {
  public partial class BaseDialogView {
    public BaseDialogView(UIDocument uidoc) {
      InitializeComponent();
      var vm = new BaseDialogViewModel(uidoc.Document);
      DataContext = vm;
      this.SetRevitAsOwner();
    }

    void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e) {
      this.SavePlacement();
    }

    void Window_SourceInitialized(object sender, EventArgs e) {
      this.LoadPlacement("", true);
    }
  }
}
