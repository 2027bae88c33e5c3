// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    public class Settings
    {
        private readonly Document document;

        internal Settings(Document document)
        {
            this.document = document;
            Categories = new Categories(document);
        }

        public Categories Categories { get; }

        public Electrical.ElectricalSetting ElectricalSetting => Electrical.ElectricalSetting.GetElectricalSettings(document);
    }
}
