// Stand-in for Segment.Model.Properties: the named values of a tracked event.
namespace Segment.Model
{
    public class Properties : Dict
    {
    }
}
