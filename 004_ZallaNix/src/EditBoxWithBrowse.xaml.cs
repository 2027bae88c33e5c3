/*
 * A labelled text box with a browse command that lets the user pick a file and writes the chosen
 * full path into Text. InternalBrowseCommand runs ExecuteBrowse, which opens the dialog in the
 * folder given by FilePath. The FilePath getter falls back to UserOptions.CustomizationPath() when
 * nothing is stored. Setting TextBoxFocused to true queues focus and select-all on the dispatcher.
 * The IDataErrorInfo members report the validation errors attached to the control itself.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using ZallaNix.Customization;
using ZallaNix.UIForm;
using Microsoft.Win32;


namespace ZallaNix
{
    public partial class EditBoxWithBrowse : UserControl, IDataErrorInfo
        

    {

        public static readonly DependencyProperty LabelProperty =
            DependencyProperty.Register("Label", typeof(object), typeof(EditBoxWithBrowse));

        /// <summary>
        /// Text holds the typed or selected path. Journal keeps its value in the navigation
        /// journal, and the default is an empty string rather than null.
        /// </summary>
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text", typeof(string), typeof(EditBoxWithBrowse),
                new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.Journal));

        public static readonly DependencyProperty PathProperty =
            DependencyProperty.Register("Path", typeof(string), typeof(EditBoxWithBrowse),
                new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.Journal));

        /// <summary>
        /// The stored value may stay empty. The CLR getter below substitutes the customization
        /// folder, so code reading the property sees the fallback while GetValue still returns the
        /// empty value.
        /// </summary>
        public static readonly DependencyProperty FilePathProperty =
            DependencyProperty.Register("FilePath", typeof(string), typeof(EditBoxWithBrowse),
                new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.Journal));

        /// <summary>
        /// The registered default is false, but the constructor sets a local value of true.
        /// Instances therefore start enabled unless something later replaces that local value.
        /// </summary>
        public static readonly DependencyProperty TextBoxEnabledProperty =
            DependencyProperty.Register("TextBoxEnabled", typeof(bool), typeof(EditBoxWithBrowse), new PropertyMetadata(false));

        /// <summary>
        /// The change callback runs only when the value actually changes. Setting true twice in a
        /// row focuses once; it must go back to false before another true focuses again.
        /// </summary>
        public static readonly DependencyProperty TextBoxFocusedProperty =
            DependencyProperty.Register("TextBoxFocused", typeof(bool), typeof(EditBoxWithBrowse), new PropertyMetadata(false, ChangeOn_TextIsFocused));

        /// <summary>
        /// Created on the first read of InternalBrowseCommand and reused afterwards.
        /// </summary>
        private ICommand _internalBrowseCommand;

        public EditBoxWithBrowse()
        {
            InitializeComponent();

            TextBoxEnabled = true;
        }

        public object Label
        {
            get
            {
                return GetValue(LabelProperty);
            }
            set
            {
                SetValue(LabelProperty, value);
            }
        }

        public string Text
        {
            get
            {
                return (string)GetValue(TextProperty);
            }
            set
            {
                SetValue(TextProperty, value);
            }
        }

        public string FilePath
        {
            get
            {
                var value = (string)GetValue(FilePathProperty);

                // Example: an unset or empty stored value returns the customization folder, and
                // any non-empty value is returned unchanged.
                if (string.IsNullOrEmpty(value))
                    return UserOptions.CustomizationPath();
                else
                    return value;
            }
            set
            {
                SetValue(FilePathProperty, value);
            }
        }

        /// <summary>
        /// Selects all the text before moving keyboard focus and returns whether focus was taken.
        /// This hides UIElement.Focus rather than overriding it, so a call made through a UIElement
        /// reference skips the select-all.
        /// </summary>
        public bool Focus()
        {
            tb.SelectAll();

            return tb.Focus();
        }

        public void SelectAll()
        {
            tb.SelectAll();
        }
         
        private void GotFocus_SelectAll(object sender, RoutedEventArgs e)
        {
            tb.SelectAll();
        }

        public bool TextBoxEnabled
        {
            get
            {
                return (bool)GetValue(TextBoxEnabledProperty);
            }
            set
            {
                SetValue(TextBoxEnabledProperty, value);
            }
        }

        #region TextIsFocused property

        public bool TextBoxFocused
        {
            get
            {
                return (bool)GetValue(TextBoxFocusedProperty);
            }
            set
            {
                SetValue(TextBoxFocusedProperty, value);
            }
        }

        public static void ChangeOn_TextIsFocused(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            // Only a change to true does anything. Setting false simply re-arms the flag so the
            // next true fires again.
            if ((bool)e.NewValue)
            {
                var tb = (EditBoxWithBrowse)obj;
                tb.SetFocusOn();
            }
        }

        public void SetFocusOn()
        {
            // Queued at Input priority, so focus and selection run after pending higher-priority
            // dispatcher work such as layout and rendering, not inside the property-change
            // callback.
            Dispatcher.BeginInvoke(DispatcherPriority.Input, (Action)(() =>
            {
                tb.Focus();
                tb.SelectAll();
            }));
        }

        #endregion

        #region IDataErrorInfo

        public string Error
        {
            get
            {
                // Joins the ErrorContent of every validation error on this control, one per line;
                // two errors give two lines. Returns null when there is no error.
                if (Validation.GetHasError(this))
                    return string.Join(Environment.NewLine, Validation.GetErrors(this).Select(e => e.ErrorContent));
                else
                    return null;
            }
        }

        public string this[string columnName]
        {
            get
            {
                if (Validation.GetHasError(this))
                {
                    // Picks the first error whose binding targets the dependency property named
                    // columnName, for example "Text". A non-string ErrorContent yields null
                    // through the as cast.
                    var error = Validation.GetErrors(this).FirstOrDefault(
                        e => ((BindingExpression)e.BindingInError).TargetProperty.Name == columnName);
                    if (error != null)
                        return error.ErrorContent as string;
                }
                return null;
            }
        }

        #endregion

        private void tb_GotFocus(object sender, RoutedEventArgs e)
        {
        }

        #region browse

        #region SelectPath

        public ICommand InternalBrowseCommand
        {
            get
            {
                if (_internalBrowseCommand == null)
                {
                    // The command parameter is ignored.
                    _internalBrowseCommand = new RelayCommand(p => ExecuteBrowse());
                }
                return _internalBrowseCommand;
            }
        }

        static string CustomizationPath
        {
            get { return UserOptions.CustomizationPath(); }
        }

        void ExecuteBrowse()
        {
            var openFileDialog = new System.Windows.Forms.OpenFileDialog();
            openFileDialog.DefaultExt = ".rfa";
            openFileDialog.Filter = "Revit Family Files (*.rfa)|*.rfa|All files (*.*)|*.*";
            // FilePath already falls back to the customization folder, so My Documents is used
            // only when that folder path is itself null or empty.
            openFileDialog.InitialDirectory = !string.IsNullOrEmpty(FilePath) ? FilePath : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

            // Only an OK result updates Text, so cancelling leaves the current value as it was.
            if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                Text = openFileDialog.FileName;
            }
        }

        #endregion
        #endregion

    }
}
