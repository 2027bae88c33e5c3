/*
 * Dialog window that asks for a group name and hands validation to its view model. One constructor
 * validates through a caller-supplied check run when OK is pressed; the other checks the name
 * against a list of existing names. Enter runs the same OK command as the button, and the window
 * position is restored on open and saved on close.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// Interaction logic for NewGroup.xaml
    /// </summary>
    public partial class NewGroup : Window
    {
        public NewGroup(string title, Func<string, bool> checkFunc = null, string initGroupName = "",
            string groupNameLabel = "")
        {
            InitializeComponent();
            vm = new NewGroupViewModel(title, checkFunc, initGroupName);
            // The label is replaced only when a non-empty text is given; otherwise the view model
            // default stays.
            if (groupNameLabel != "") { vm.GroupNameLabel = groupNameLabel; }
            DataContext = vm;
            this.SetRevitAsOwner();
        }
        public NewGroup(string title, List<string> groupNames, string initGroupName = "")
        {
            InitializeComponent();
            vm = new NewGroupViewModel(title, groupNames, initGroupName);
            DataContext = vm;
            this.SetRevitAsOwner();
        }
        /// <summary>
        /// Read by the caller after the dialog closes to get the entered name.
        /// </summary>
        public string GroupName
        {
            get
            {
                return vm.GroupName;
            }
        }
        private NewGroupViewModel vm { get; set; }

        //  Allow Enter to accept updated value
        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                e.Handled = true;
                vm.CmdOK.Execute(null);
            }
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            this.SavePlacement();
        }

        private void Window_SourceInitialized(object sender, EventArgs e)
        {
            this.LoadPlacement();
        }
    }
}
