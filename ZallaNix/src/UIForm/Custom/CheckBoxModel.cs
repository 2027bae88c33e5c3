/*
 * A fixed label with a checked state for binding. The constructor sets the state silently, and
 * each later set raises PropertyChanged.
 */
namespace ZallaNix.UIForm.Custom
{
    /// <summary>One labelled check box of a list.</summary>
    public class CheckBoxModel : NotifyDataErrorInfoBase
    {
        public CheckBoxModel(string name, bool isChecked)
        {
            Name = name;
            _isChecked = isChecked;
        }

        public string Name { get; }

        private bool _isChecked;
        public bool IsChecked
        {
            get { return _isChecked; }
            set { _isChecked = value; RaisePropertyChanged("IsChecked"); }
        }
    }
}
