using Autodesk.Revit.DB;

namespace ZallaNix
{
    /// <summary>
    /// What a feeder callout lookup may do when its tag is missing: create it (from the master
    /// list, automatically or by asking) and whether the document list is saved afterwards.
    /// </summary>
    public class FeederTagOptions
    {
        public FeederTagOptions(Document doc)
        {
            Doc = doc;
        }

        public Document Doc { get; set; }
        public FeederTagModel Tag { get; set; }
        public FeederTagList TagList { get; set; }
        public FeederTagList MasterList { get; set; }
        public bool CreateMissing { get; set; } = false;
        public bool ForceAutoCreate { get; set; } = false;
        public bool SaveDoc { get; set; } = true;
        public int IxFeederTagGroup { get; set; } = -1;
    }
}
