/*
 * Code-behind for a window that edits one feeder ID: it binds a view model built from the tag
 * options, parents itself to Revit, restores and saves its placement, and focuses and selects the
 * id box when it opens.
 */
using Autodesk.Revit.DB;
using System;
using System.Windows;

namespace ZallaNix.UIForm.FeederId
{
  /// <summary>
  /// Interaction logic for CreateOneFeederIdView.xaml
  /// </summary>
  public partial class CreateOneFeederIdView : Window
  {
    public CreateOneFeederIdView(FeederTagOptions tagOptions)
    {
      InitializeComponent();
      DataContext = new CreateOneFeederIdViewModel(tagOptions);
      WPFUtil.SetRevitAsOwner(this);
    }

    private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
      WPFUtil.SavePlacement(this, "");
    }

    private void Window_SourceInitialized(object sender, EventArgs e)
    {
      WPFUtil.LoadPlacement(this, "", true);
      id.Focus();
    }

    private void id_GotFocus(object sender, RoutedEventArgs e)
    {
      id.SelectAll();
    }
  }
}
