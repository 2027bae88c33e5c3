/*
 * Holds the graph's title, subtitle, note and ordered curve list, starting as empty strings and an
 * empty collection so the forwarding properties never begin null.
 */
using System.Collections.ObjectModel;

namespace ZallaNix.UIForm
{
    public class InsertSelectiveCoordinationGraphModel
    {
        public InsertSelectiveCoordinationGraphModel()
        {
            BreakerList = new ObservableCollection<SCGInfo>();
            Title = "";
            Subtitle = "";
            Note = "";
        }
        public string Title { get; set;}
        public string Subtitle { get; set;}
        public string Note { get; set;}
        public ObservableCollection<SCGInfo> BreakerList { get; set; }
    }
}
