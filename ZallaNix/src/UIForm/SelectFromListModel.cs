/*
 * Holds the item picked in the list dialog, null until one is set.
 */
namespace ZallaNix.UIForm
{
	public class SelectFromListModel
	{
		private object _item;

		public SelectFromListModel()
		{
			_item = null;
		}

		public object Item
		{
			get
			{
				return _item;
			}
			set
			{
				_item = value;
			}
		}
	}
}
