/*
 * Gives the OCP graphic choices as parallel name and file lists. Both come from
 * OCPGraphicListWithNone when bIncludeNone is true and from OCPGraphicList otherwise.
 */
using System.Collections.Generic;
using System.Linq;

namespace ZallaNix
{
    public static partial class OneLineDiagram
    {
        public partial class FeederGraphics
        {
            /// <summary>
            /// Called with the same flag as OCPFamilyList_family, the two results line up by index
            /// as the name and file of one entry.
            /// </summary>
            public static List<string> OCPFamilyList_label(bool bIncludeNone)
            {
                if (bIncludeNone)
                {
                    return new List<string>(OCPGraphicListWithNone.Select(x => x.Name));
                }
                else
                {
                    return new List<string>(OCPGraphicList.Select(x => x.Name));
                }
            }
            public static List<string> OCPFamilyList_family(bool bIncludeNone)
            {
                if (bIncludeNone)
                {
                    return new List<string>(OCPGraphicListWithNone.Select(x => x.File));
                }
                else
                {
                    return new List<string>(OCPGraphicList.Select(x => x.File));
                }
            }

        }
    }
}
