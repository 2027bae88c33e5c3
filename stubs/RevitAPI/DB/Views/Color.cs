// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    public class Color
    {
        public Color(byte red, byte green, byte blue)
        {
            Red = red;
            Green = green;
            Blue = blue;
        }

        /// <summary>A colour made from red, green and blue is always valid.</summary>
        public bool IsValid => true;

        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
    }
}
