/*
 * Keeps the Parent of each IDataErrorInfoTsv record set to the collection that holds it. Inserts
 * and replacements both go through overrides that set Parent before the base method changes the
 * list. Other items are stored unchanged.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace ZallaNix.UIForm.Custom
{
    /// <summary>A bindable list that makes itself the Parent of every record put in it.</summary>
    public class ParentObservableCollection<T> : ObservableCollection<T>
    {
        public ParentObservableCollection()
        {
        }

        public ParentObservableCollection(IEnumerable<T> items)
        {
            // Adding through Add sends each item through InsertItem, so records from the source
            // list get their Parent too.
            foreach (T item in items) Add(item);
        }

        protected override void InsertItem(int index, T item)
        {
            if (item is IDataErrorInfoTsv record) record.Parent = this;
            base.InsertItem(index, item);
        }

        protected override void SetItem(int index, T item)
        {
            if (item is IDataErrorInfoTsv record) record.Parent = this;
            base.SetItem(index, item);
        }
    }
}
