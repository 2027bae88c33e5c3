// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB.ExtensibleStorage
{
    /// <summary>An element that exists only to hold extensible-storage entities.</summary>
    public class DataStorage : Element
    {
        private DataStorage(Document document) : base(document)
        {
        }

        public static DataStorage Create(Document document) => new DataStorage(document);
    }
}
