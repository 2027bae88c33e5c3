/*
 * View model for the list dialog. It exposes the candidate list and the active item, and the
 * active item is stored in the shared model, so the caller reads the choice from there.
 */
using System.Collections.Generic;

namespace ZallaNix.UIForm
{
    public class SelectFromListViewModel : ViewModelBase
    {
        private List<object> _theList;
        public SelectFromListModel _model;

        public SelectFromListViewModel(SelectFromListModel m)
        {
            _theList = null;
            _model = m;
        }

        public List<object> TheList
        {
            get
            {
                return _theList;
            }
            set
            {
                // Only the first assignment, made while the list is still null, preselects entry
                // 0, and only when the list is non-empty. Later assignments keep the current
                // choice even if that item is not in the new list.
                bool firstTime = (_theList == null);
                _theList = value;
                if (firstTime)
                {
                    if (_theList.Count > 0)
                    {
                        _model.Item = _theList[0];
                    }
                }
                // The change notice is raised after the new list is stored.
                RaisePropertyChanged("TheList");
            }
        }

        public object ActiveItem
        {
            get
            {
                return _model.Item;
            }

            set
            {
                _model.Item = value;
                RaisePropertyChanged("ActiveItem");
            }
        }


    }
}
