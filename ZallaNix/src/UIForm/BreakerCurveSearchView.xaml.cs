/*
 * Code-behind for the breaker search window. It builds the view model from an optional database
 * helper and curve model, and moves focus to the search box when the window initializes and when
 * the view model requests it. It saves and restores the window placement, and a double-click in
 * the list runs the same OkClick as the OK command.
 */
using Autodesk.Revit.UI;
using ZallaNix.Electrical;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ZallaNix.UIForm {
  /// <summary>
  /// Lookup engineering data related to breaker curve 
  /// </summary>
  public partial class BreakerCurveSearchView {
    public BreakerCurveSearchView(
      DmBreakerDbHelper dmBreakerDb = null,
      SelectBreakerCurveModel curveModel = null
    ) {
      InitializeComponent();
      var vm = new BreakerCurveSearchViewModel(dmBreakerDb, curveModel);
      if (vm != null)
      {
        // The view model raises this event after clearing the search, so focus returns to the box
        // for new typing.
        vm.RequestFocusOnSearchBox += FocusOnSearchBox;
      }
      DataContext = vm;
      this.SetRevitAsOwner();
    }

    void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e) {
      this.SavePlacement();
    }

    void Window_SourceInitialized(object sender, EventArgs e) {
      this.LoadPlacement("", true);
      // Focus is set here rather than in the constructor, because the window's handle and
      // placement exist only once SourceInitialized fires.
      SearchTextBox.Focus();
    }

    private void FocusOnSearchBox()
    {
      SearchTextBox.Focus();
    }

    private void ListBox_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
      var viewModel = DataContext as BreakerCurveSearchViewModel;
      if (viewModel != null)
      {
        // Double-clicking goes through the same validation as OK, so an invalid size still shows
        // the mismatch message instead of closing.
        viewModel.OkClick();
      }
    }
  }
}
