/*
 * Orders feeder tag groups by Name using the default string comparison.
 */
using System.Collections.Generic;

namespace ZallaNix
{
    public class TagGroupComparer : IComparer<FeederTagGroupModel>
    {
        public int Compare(FeederTagGroupModel x, FeederTagGroupModel y)
        {
            return x.Name.CompareTo(y.Name);
        }
    }
}
