/*
 * Hosts the export/import options window: sets a new view model over the given model as
 * DataContext, makes Revit the owner, and saves and restores window placement on closing and
 * source initialization.
 */
using System.ComponentModel;
using System.Windows;

namespace ZallaNix.UIForm
{
  public partial class Export_Import_Options : Window
  {
    public Export_Import_Options(Export_Import_OptionsModel m)
    {
      InitializeComponent();
      var viewModel = new Export_Import_OptionsViewModel(m);
      this.DataContext = viewModel;
      WPFUtil.SetRevitAsOwner(this);
    }

    private void Window_Closing(object sender, CancelEventArgs e)
    {
      WPFUtil.SavePlacement(this);
    }
    private void Window_SourceInitialized(object sender, System.EventArgs e)
    {
      WPFUtil.LoadPlacement(this);
    }
  }
}
