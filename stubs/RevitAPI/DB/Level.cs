// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    public class Level : Element
    {
        private double elevation;

        private Level(Document document, double elevation) : base(document)
        {
            this.elevation = elevation;
            Category = document.Settings.Categories.get_Item(BuiltInCategory.OST_Levels);
        }

        public static Level Create(Document document, double elevation) => new Level(document, elevation);

        public double Elevation
        {
            get => elevation;
            set
            {
                Document.CheckModifiable("Level.Elevation");
                var old = elevation;
                Document.Record(() => elevation = old, this);
                elevation = value;
            }
        }

        /// <summary>The stand-in has no project base point, so this is the elevation itself.</summary>
        public double ProjectElevation => elevation;

        public Reference GetPlaneReference() => new Reference(this);
    }
}
