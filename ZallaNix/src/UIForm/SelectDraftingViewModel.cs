/*
 * Holds the item chosen in the drafting view dialog, null until set.
 */
namespace ZallaNix.UIForm
{
	public class SelectDraftingViewModel
	{
		private object _item;

		public SelectDraftingViewModel()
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
