/*
 * Names a set of circuit settings as public static strings, each holding exactly the text of its
 * own field name, so other code can refer to a setting through a field rather than retyping the
 * literal.
 */
namespace ZallaNix.UIForm
{
    public class CircuitFields
    {
        /// <summary>
        /// The three description fields sit apart from the sizing and distance fields below and
        /// differ only in their last word.
        /// </summary>
        public static string sCircuitDescriptionPrefix = "sCircuitDescriptionPrefix";
        public static string sCircuitDescriptionSuffix = "sCircuitDescriptionSuffix";
        public static string sCircuitDescriptionReplacement = "sCircuitDescriptionReplacement";

        /// <summary>
        /// The key text matches the field name character for character, so a search for the literal
        /// finds the same setting.
        /// </summary>
        public static string iRoomNameInCircuit = "iRoomNameInCircuit";

        public static string iSizeBreaker = "iSizeBreaker";
        public static string sxWireAmpacityBreaker = "sxWireAmpacityBreaker";
        public static string iSizeConductor = "iSizeConductor";
        public static string iConductorUpsized = "iConductorUpsized";
        public static string iSizeConductorOption = "iSizeConductorOption";
        public static string sxWireAmpacityConductor = "sxWireAmpacityConductor";
        public static string iSizeBreakerFrame = "iSizeBreakerFrame";
        public static string sxWireAmpacityBreakerFrame = "sxWireAmpacityBreakerFrame";
        public static string iDeviceCount = "iDeviceCount";
        public static string iSizeNeutral = "iSizeNeutral";
        public static string sxWireSizeNeutral = "sxWireSizeNeutral";
        public static string iSizeGround = "iSizeGround";
        public static string sxWireSizeGround = "sxWireSizeGround";
        public static string iSizeConduit = "iSizeConduit";
        public static string sxConduitSize = "sxConduitSize";
        /// <summary>
        /// This key and the next one share the name after their first letter but are separate
        /// strings, so code must pick the one whose prefix it reads and writes.
        /// </summary>
        public static string iAmbientTemp = "iAmbientTemp";
        public static string dAmbientTemp = "dAmbientTemp";
        public static string sCustomFeeder = "sCustomFeeder";
        public static string sCustomFeederId = "sCustomFeederId";
        /// <summary>
        /// Like the two fields below it, this one keeps its prefix inside the key, so the stored
        /// key and the field name stay identical.
        /// </summary>
        public static string dCustomX1000 = "dCustomX1000";
        public static string dCustomR1000 = "dCustomR1000";
        public static string iCircuitDistanceMethod = "iCircuitDistanceMethod";
        public static string dCircuitLength = "dCircuitLength";
        public static string dBuildingAngle = "dBuildingAngle";
        public static string iCircuitMakeup = "iCircuitMakeup";
        public static string dCircuitMakeup = "dCircuitMakeup";
        public static string iCircuitMakeupEachDevice = "iCircuitMakeupEachDevice";
        /// <summary>
        /// This one and the next share a name after the prefix and hold two distinct keys, just
        /// like the ambient temperature pair.
        /// </summary>
        public static string iCircuitType = "iCircuitType";
        public static string sCircuitType = "sCircuitType";
    }
}
