/*
 * Model class holding a single Note text property.
 */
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
