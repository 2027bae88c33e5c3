// Stand-in for Segment.Model.Traits: the named values of an identified user.
namespace Segment.Model
{
    public class Traits : Dict
    {
    }
}
