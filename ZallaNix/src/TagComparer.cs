/*
 * Orders feeder tags by ampacity, then by FeederId string when ampacities are equal.
 */
using System.Collections.Generic;

namespace ZallaNix
{
    public class TagComparer : IComparer<FeederTagModel>
    {
        public int Compare(FeederTagModel x, FeederTagModel y)
        {
            var byAmpacity = x.Ampacity.CompareTo(y.Ampacity);
            if (byAmpacity == 0) return x.FeederId.CompareTo(y.FeederId);
            return byAmpacity;
        }
    }
}
