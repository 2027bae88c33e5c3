// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    /// <summary>Text without formatting: the stand-in keeps plain text only.</summary>
    public class FormattedText
    {
        private string text;

        public FormattedText(string text)
        {
            this.text = text ?? "";
        }

        public string GetPlainText() => text;

        public void SetPlainText(TextRange range, string plainText) =>
            text = text.Substring(0, range.Start) + (plainText ?? "") + text.Substring(range.Start + range.Length);

        /// <summary>The first match at or after startIndex, or null; a whole word has no letter or digit on either side.</summary>
        public TextRange Find(string searchString, int startIndex, bool matchCase, bool matchWholeWord)
        {
            var comparison = matchCase ? System.StringComparison.Ordinal : System.StringComparison.OrdinalIgnoreCase;
            for (int at = text.IndexOf(searchString, startIndex, comparison); at >= 0; at = text.IndexOf(searchString, at + 1, comparison))
            {
                int end = at + searchString.Length;
                if (!matchWholeWord || ((at == 0 || !char.IsLetterOrDigit(text[at - 1])) && (end == text.Length || !char.IsLetterOrDigit(text[end]))))
                    return new TextRange(at, searchString.Length);
            }
            return null;
        }
    }
}
