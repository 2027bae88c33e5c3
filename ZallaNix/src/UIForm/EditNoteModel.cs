/*
 * Holds the note text that the note dialog edits.
 */
using Autodesk.Revit.DB;

namespace ZallaNix.UIForm
{
    public class EditNoteModel
    {
        public EditNoteModel()
        {
        }
        public string Note { get; set; }
    }
}
