using System.Xml.Serialization;

namespace ZallaNix.Electrical.WireSizeInfo
{
    // Neutral size values
    // Base values are in the range 0 to 3, family default values are numbered 4 to 7
    public static class SizeNeutral
    {
        public const string sSameAsPhase = "Same as Phase";
        public const string sDoublePhase = "Double Phase";
        public const string sNone = "None";
        public const string sCustom = "Custom";

        public const int iSameAsPhase = 0;
        public const int iDoublePhase = 1;
        public const int iNone = 2;
        public const int iValue = 3;
        /// <summary>
        /// Same number as iValue; a value saved under the old Custom code reads back as a specific
        /// value.
        /// </summary>
        public const int iCustom = 3; // old neutral size for a specific number

        /// <summary>
        /// Family-default codes are the base codes plus 4, e.g. iNone 2 becomes 6.
        /// </summary>
        public const int iSameAsPhase_familyDefault = 4;
        public const int iDoublePhase_familyDefault = 5;
        public const int iNone_familyDefault = 6;
        public const int iValue_familyDefault = 7;

        // For parsing a value provided by the UI dialogs.
        public static int GetSize(string neutral, bool familyDefault = false)
        {
            switch (neutral)
            {
                case sSameAsPhase:
                    if (familyDefault)
                        return iSameAsPhase_familyDefault;
                    else
                        return iSameAsPhase;
                case sDoublePhase:
                    if (familyDefault)
                        return iDoublePhase_familyDefault;
                    else
                        return iDoublePhase;
                case sNone:
                    if (familyDefault)
                        return iNone_familyDefault;
                    else
                        return iNone;
                // Any unrecognised text, including "Custom" or null, maps to the value code.
                default:
                    // Intended for Custom, but if not one of the above
                    // assume there's a value provided.
                    if (familyDefault)
                        return iValue_familyDefault;
                    else
                        return iValue;
            }
        }
        public static string GetSize(int neutral)
        {
            switch (neutral)
            {
                // Base value and default value accepted
                case iSameAsPhase:
                case iSameAsPhase_familyDefault:
                    return sSameAsPhase;
                case iDoublePhase:
                case iDoublePhase_familyDefault:
                    return sDoublePhase;
                case iNone:
                case iNone_familyDefault:
                    return sNone;
                // The value codes 3 and 7, and any unknown number, all display as Custom.
                default:
                    // For anything else, we assume some number was specified.
                    return sCustom;
            }
        }
    }
    public static class SizeGround
    {
        public const string sAutomatic = "Size automatically";
        public const string sEquipment = "NEC 250.122 Equipment";
        public const string sEquipmentLong = "NEC 250.122: Equipment Grounding Conductor";
        public const string sService = "NEC 250.102 Service";
        public const string sServiceLong = "NEC 250.102: Supply-Side Bonding Jumper (Service)";
        public const string sNone = "None";
        public const string sCustom = "Custom";

        /// <summary>
        /// Automatic is 4 rather than 0, so the other codes keep their numbers; the family-default
        /// codes are 5 to 9.
        /// </summary>
        public const int iAutomatic = 4;
        public const int iEquipment = 0;
        public const int iService = 1;
        public const int iNone = 2;
        public const int iValue = 3;

        public const int iAutomatic_familyDefault = 5;
        public const int iEquipment_familyDefault = 6;
        public const int iService_familyDefault = 7;
        public const int iNone_familyDefault = 8;
        public const int iValue_familyDefault = 9;

        // For parsing a value provided by the UI dialogs.
        // String values used because this interacts with dialog parameter
        // values for ground size which are text strings.
        public static int GetSize(string ground, bool familyDefault = false)
        {
            switch (ground)
            {
                case sAutomatic:
                    if (familyDefault)
                        return iAutomatic_familyDefault;
                    else
                        return iAutomatic;
                // The long and short NEC labels map to the same code.
                case sEquipmentLong:
                case sEquipment:
                    // Shouldn't see the long form at the UI, but just in case.
                    if (familyDefault)
                        return iEquipment_familyDefault;
                    else
                        return iEquipment;
                case sServiceLong:
                case sService:
                    // Ditto
                    if (familyDefault)
                        return iService_familyDefault;
                    else
                        return iService;
                case sNone:
                    if (familyDefault)
                        return iNone_familyDefault;
                    else
                        return iNone;
                // Any unrecognised text maps to the value code, as in SizeNeutral.
                default:
                    // Intended for Custom, but if not one of the above
                    // assume there's a value provided.
                    if (familyDefault)
                        return iValue_familyDefault;
                    else
                        return iValue;
            }
        }
    }

}
