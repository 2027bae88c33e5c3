/*
 * Dialog window for entering a group name, backed by NewGroupViewModel. The Enter key runs the
 * same OK command as the button, and the window's placement is restored on start and saved on
 * close.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Interaction logic for NewGroup.xaml
    /// </summary>
    public partial class NewGroup : System.Windows.Window
    {
        /// <summary>
        /// Reads the name from the view model, so callers can take it once the dialog has ended.
        /// </summary>
        public string GroupName
        {
            get { return vm.GroupName; }
        }

        private NewGroupViewModel vm { get; set; }

        /// <summary>
        /// With this constructor the name is checked by checkFunc only when OK runs. The label text
        /// replaces the default only when a non-empty groupNameLabel is given.
        /// </summary>
        public NewGroup(string title, Func<string, bool> checkFunc = null, string initGroupName = "", string groupNameLabel = "")
        {
            InitializeComponent();
            vm = new NewGroupViewModel(title, checkFunc, initGroupName);
            if(groupNameLabel != "")
            {
                vm.GroupNameLabel = groupNameLabel;
            }
            this.DataContext = vm;
            this.SetRevitAsOwner();
        }
        /// <summary>
        /// With this constructor the name is checked against groupNames on every edit, instead of
        /// when OK runs.
        /// </summary>
        public NewGroup(string title, List<string> groupNames, string initGroupName = "")
        {
            InitializeComponent();
            vm = new NewGroupViewModel(title, groupNames, initGroupName);
            this.DataContext = vm;
            this.SetRevitAsOwner();
        }

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Marking the key as handled stops the Enter press from reaching other handlers
                // once the command has run.
                e.Handled = true;
                vm.CmdOK.Execute(null);
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            this.SavePlacement();
        }

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            this.LoadPlacement();
        }
    }
}
