// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>An image loaded into the model; loading one means reading and keeping the picture, which the stand-in does not do.</summary>
    public class ImageType : ElementType
    {
        private ImageType(Document document) : base(document)
        {
        }

        public string Path { get; private set; }
        public int WidthInPixels => throw new NotSupportedException("ImageType.WidthInPixels");
        public int HeightInPixels => throw new NotSupportedException("ImageType.HeightInPixels");

        public System.Drawing.Bitmap GetImage() => throw new NotSupportedException("ImageType.GetImage");

        public void Reload() => throw new NotSupportedException("ImageType.Reload");

        public static ImageType Create(Document document, ImageTypeOptions options) => throw new NotSupportedException("ImageType.Create");
    }
}
