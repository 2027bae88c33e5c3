/*
 * A WPF dialog for creating equipment, bound to a CreateEquipmentViewModel. Its OK check is also
 * handed to the view model as CloseAction, so the view model can ask the window to close. The
 * window's placement and the layouts of two grids are restored when it opens and saved when it
 * closes. OK closes with DialogResult true only when the distribution system is valid; otherwise
 * it shows a message.
 */
using Autodesk.Revit.UI;
using System;
using System.Windows;
using System.Windows.Controls;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Interaction logic for CreateEquipment.xaml
    /// </summary>
    public partial class CreateEquipment : Window
    {
        public CreateEquipment(CreateEquipmentViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
			if (vm.CloseAction == null)
			{
				// An existing CloseAction is kept. Otherwise, calling it runs the same validation
				// as OK, so a close requested by the view model can still be refused with a
				// message.
				vm.CloseAction = (() => Button_OK_Click());
			}

			WPFUtil.SetRevitAsOwner(this);
        }

		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			WPFUtil.SavePlacement(this);
			WPFUtil.SavePlacement(ModelGrid);
			WPFUtil.SavePlacement(OneLineGrid);
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			WPFUtil.LoadPlacement(ModelGrid);
			WPFUtil.LoadPlacement(OneLineGrid);
		}

		private void Window_SourceInitialized(object sender, System.EventArgs e)
		{
			WPFUtil.LoadPlacement(this, "", true);
			callout.Focus();
		}

		private void Button_OK_Click()
		{
			CreateEquipmentViewModel vm = DataContext as CreateEquipmentViewModel;
			// A missing view model counts as valid, so the dialog still closes with true.
			if (vm == null || vm.IsDistributionSystemValid())
			{
				DialogResult = true;
				Close();
			}
			else
			{
				// The detailed message needs a family, a type and a distribution system. If any of
				// these is null or empty, the generic message is shown instead.
				if (vm.ActiveModelFamily != null && vm.ActiveModelType != ""
					&& vm.ActiveDistributionSystem != "")
				{
					DMUtil.MessageBox("Family: " + vm.ActiveModelFamily.FamilyName + "\nType: " + vm.ActiveModelType
						+ "\n\nDistribution System: " + vm.ActiveDistributionSystem + "\n\nFamily does not work with selected distribution system.");
				}
				else
				{
					DMUtil.MessageBox(
						"Selected model family type does not support the selected distribution system.");
				}
			}
		}

		/// <summary>
		/// Closing without setting DialogResult makes ShowDialog return false.
		/// </summary>
		private void Button_Cancel_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}
	}
}
