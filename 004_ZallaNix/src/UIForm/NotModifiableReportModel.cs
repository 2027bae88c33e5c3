/*
 * Holds a settable Note string; its constructor does nothing.
 */
using Autodesk.Revit.DB;

namespace ZallaNix.UIForm
{
	public class NotModifiableReportModel
	{
		public NotModifiableReportModel()
		{
		}

        public string Note { get; set; }
	}
}
