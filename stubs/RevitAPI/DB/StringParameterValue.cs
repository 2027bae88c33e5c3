// Stand-in for the Revit API (not the real Autodesk assembly): written from the calls in this repository only.
namespace Autodesk.Revit.DB
{
    public class StringParameterValue : ParameterValue
    {
        public StringParameterValue(string value)
        {
            Value = value;
        }

        public string Value { get; set; }
    }
}
