// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;

namespace Autodesk.Revit.DB
{
    /// <summary>Text placed in a view; how much room it takes comes from laying out its font, which is Revit's work.</summary>
    public abstract class TextElement : Element
    {
        private string text = "";
        private double? width;

        protected TextElement(Document document) : base(document)
        {
        }

        private XYZ coord;

        public XYZ Coord
        {
            get => coord;
            set
            {
                var old = coord;
                Document?.Record(() => coord = old, this);
                coord = value;
            }
        }

        public HorizontalTextAlignment HorizontalAlignment { get; set; }
        public VerticalTextAlignment VerticalAlignment { get; set; }

        public string Text
        {
            get => text;
            set
            {
                var old = text;
                Document?.Record(() => text = old, this);
                text = value ?? "";
            }
        }

        /// <summary>The wrapping width, when one was given.</summary>
        public double Width
        {
            get => width ?? throw new NotSupportedException("TextElement.Width (of text that is not wrapped)");
            set => width = value;
        }

        public double Height => throw new NotSupportedException("TextElement.Height");

        public TextNoteType TextNoteType => Document.GetElement(GetTypeId()) as TextNoteType;

        public FormattedText GetFormattedText() => new FormattedText(text);

        public void SetFormattedText(FormattedText formattedText) => Text = formattedText.GetPlainText();
    }
}
