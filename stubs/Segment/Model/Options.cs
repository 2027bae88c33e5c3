// Stand-in for Segment.Model.Options: what goes with a message besides its fields.
namespace Segment.Model
{
    public class Options
    {
        public Context Context { get; private set; }
    }
}
