// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
using System;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class TextNote : TextElement
    {
        private TextNote(Document document) : base(document)
        {
        }

        public static TextNote Create(Document document, ElementId viewId, XYZ position, string text, ElementId typeId) =>
            Create(document, viewId, position, text, new TextNoteOptions(typeId));

        public static TextNote Create(Document document, ElementId viewId, XYZ position, string text, TextNoteOptions options)
        {
            if (!(document.GetElement(options.TypeId) is TextNoteType))
                throw new Exceptions.ArgumentException("The type id is not a text note type.", nameof(options));
            // options.Rotation is ignored here; Revit rotates the new note by it.
            var note = new TextNote(document)
            {
                Coord = position,
                Text = text,
                HorizontalAlignment = options.HorizontalAlignment,
                VerticalAlignment = options.VerticalAlignment
            };
            note.OwnerViewId = viewId;
            note.SetTypeId(options.TypeId);
            return note;
        }

        public static TextNote Create(Document document, ElementId viewId, XYZ position, double width, string text, TextNoteOptions options)
        {
            var note = Create(document, viewId, position, text, options);
            note.Width = width;
            return note;
        }

        /// <summary>Where a leader attaches depends on the laid-out text.</summary>
        public Leader AddLeader(TextNoteLeaderTypes leaderType) => throw new NotSupportedException("TextNote.AddLeader");

        /// <summary>
        /// Always empty here, since AddLeader throws; Revit returns the note's leaders.
        /// </summary>
        public IList<Leader> GetLeaders() => new List<Leader>();

        public void RemoveLeaders()
        {
        }
    }
}
