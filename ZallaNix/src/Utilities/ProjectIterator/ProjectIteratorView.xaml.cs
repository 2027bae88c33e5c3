/*
 * Window that takes its view model as DataContext, closes when the model asks, and has Revit as
 * owner.
 */
using System.Windows;
using ZallaNix.UIForm;

namespace ZallaNix.Utilities.ProjectIterator
{
    public partial class ProjectIteratorView : Window
    {
        public ProjectIteratorView(ProjectIteratorViewModel vm)
        {
            InitializeComponent();
            vm.CloseRequested += (s, e) => Close();
            DataContext = vm;
            WPFUtil.SetRevitAsOwner(this);
        }
    }
}
