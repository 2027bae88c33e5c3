// Stand-in for Segment.Model.Dict: named values of an analytics message.
using System.Collections.Generic;

namespace Segment.Model
{
    public class Dict : Dictionary<string, object>
    {
    }
}
