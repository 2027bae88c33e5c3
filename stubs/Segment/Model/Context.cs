// Stand-in for Segment.Model.Context: the context of an analytics message, starting with the
// library that sends it.
namespace Segment.Model
{
    public class Context : Dict
    {
        public Context()
        {
            this["library"] = new Dict { ["name"] = "Analytics.NET", ["version"] = Analytics.VERSION };
        }
    }
}
