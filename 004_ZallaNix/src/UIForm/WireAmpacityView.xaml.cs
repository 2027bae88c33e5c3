using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input.Manipulations;
using System.Windows.Controls.Primitives;
using System.ComponentModel;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Interaction logic for WireAmpacityView.xaml
    /// </summary>
    public partial class EditWireAmpacityView : Window
    {
        public EditWireAmpacityView(EditWireAmpacityViewModel _vm)
        {
            InitializeComponent();
            vm = _vm;
            DataContext = vm;
            // These handlers are removed in Window_Closing, so the view model does not keep the
            // closed window alive.
            vm.EditRowRequested += OnEditRowRequested;
            vm.SizingOptionRowRequested += OnSizingOptionRowRequested;
            this.SetRevitAsOwner();
        }

        private EditWireAmpacityViewModel vm { get; set; }

        private void OnEditRowRequested(WireAmpacityRow row)
        {
            if (row == null)
                return;
            // Deferred to a later dispatcher pass, so a row added just before the request has a
            // chance to be present in the grid when it is selected.
            Dispatcher.BeginInvoke(new Action(delegate ()
            {
                gridAmpacities.SelectedItem = row;
                gridAmpacities.ScrollIntoView(row);
            }));
        }

        private void OnSizingOptionRowRequested(SizingOptionRow row)
        {
            if (row == null)
                return;
            Dispatcher.BeginInvoke(new Action(delegate ()
            {
                gridSizingOptions.SelectedItem = row;
                gridSizingOptions.ScrollIntoView(row);
            }));
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Remove the selected cell from an edit mode to a view mode
            // This causes the cell to save the text box value as the underlying value
            gridSizingOptions.CommitEdit(DataGridEditingUnit.Cell, true);
            // Cell is committed before row, so the edited text reaches the row before the row is
            // committed.
            gridSizingOptions.CommitEdit(DataGridEditingUnit.Row, true);
            gridAmpacities.CommitEdit(DataGridEditingUnit.Cell, true);
            gridAmpacities.CommitEdit(DataGridEditingUnit.Row, true);

            // Note that you cannot change the window height using Expression Blend if you do not disable the saveplacement
            vm.EditRowRequested -= OnEditRowRequested;
            vm.SizingOptionRowRequested -= OnSizingOptionRowRequested;
            // Saved in Closing while the window handle still exists.
            this.SavePlacement("");
        }

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            // SourceInitialized is the first point with a window handle and comes before the
            // window is shown, so cloaking and placement apply before the first display.
            this.LoadPlacement("");
        }
    }

    // This is a multi value converter. 
    // It sums up all the values passed to it, ignoring NaN and Infinity. 
    public class SumDoublesConverter : IMultiValueConverter
    {

        #region IMultiValueConverter Members

        /// <summary>
        /// Non-double values, including null and boxed ints, are skipped. A null or empty array
        /// gives 0.0. Example: {100.0, NaN, 50.0} gives 150.0.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            double sum = 0.0;
            if (values != null)
            {
                foreach (object value in values)
                {
                    if (value is double)
                    {
                        double temp = (double)value;
                        if (!Double.IsNaN(temp) && !Double.IsInfinity(temp))
                        {
                            sum += temp;
                        }
                    }
                }
            }

            return sum;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
        #endregion
    }

}
