/*
 * Code-behind for the transformer-size window: it binds the view model, moves to a row's kVA cell
 * when the view model asks, and on closing commits pending grid edits, saves through the view
 * model and stores the window placement.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;


namespace ZallaNix.UIForm
{
	/// <summary>
	/// Interaction logic for EditXfmrSizeView.xaml
	/// </summary>
	public partial class EditXfmrSizeView : Window
	{
		public EditXfmrSizeView(EditXfmrSizeViewModel _vm)
		{
			InitializeComponent();
            vm = _vm;
            this.DataContext = vm;
            // The handler is removed in Window_Closing, so the view model does not keep a
            // reference to a closed window.
            vm.EditRowRequested += OnEditRowRequested;

            WPFUtil.SetRevitAsOwner(this);
		}
        private EditXfmrSizeViewModel vm { get; set; }

        // select the requested row and start editing its kVA cell
        private void OnEditRowRequested(XfmrSizeRow row)
        {
            if (row == null)
                return;

            // Queued on the dispatcher, so the selection and focus are applied after the code that
            // raised the request has finished.
            Dispatcher.BeginInvoke(new System.Action(() =>
            {
                gridXfmrSizes.SelectedItem = row;
                gridXfmrSizes.ScrollIntoView(row);
                gridXfmrSizes.CurrentCell = new DataGridCellInfo(row, colKva);
                gridXfmrSizes.Focus();
            }));
        } // OnEditRowRequested()

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Committing the cell and then the row pushes any unfinished edit into the view model
            // before SaveAll, so that edit is saved too.
            gridXfmrSizes.CommitEdit(DataGridEditingUnit.Cell, true);
            gridXfmrSizes.CommitEdit(DataGridEditingUnit.Row, true);
            vm.SaveAll();
            vm.EditRowRequested -= OnEditRowRequested;

            WPFUtil.SavePlacement(this);
        }

        private void Window_SourceInitialized(object sender, System.EventArgs e)
        {
            WPFUtil.LoadPlacement(this);
        }
    }
} // namespace ZallaNix.UIForm
