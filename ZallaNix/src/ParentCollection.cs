/*
 * A Collection that sets Parent to itself on every non-null item that is inserted or replaced.
 * Items that are removed keep their old Parent.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace ZallaNix.UIForm.Custom
{
    /// <summary>A list that makes itself the Parent of every record put in it.</summary>
    public class ParentCollection<T> : Collection<T> where T : IDataErrorInfoTsv
    {
        public ParentCollection()
        {
        }

        public ParentCollection(IEnumerable<T> items)
        {
            // Items are added through Add, so the first items also get their Parent set.
            foreach (T item in items) Add(item);
        }

        protected override void InsertItem(int index, T item)
        {
            // Null items are stored without being stamped.
            if (item != null) item.Parent = this;
            base.InsertItem(index, item);
        }

        protected override void SetItem(int index, T item)
        {
            if (item != null) item.Parent = this;
            base.SetItem(index, item);
        }
    }
}
