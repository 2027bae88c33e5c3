namespace ZallaNix.Electrical
{
    // A breaker setting resolved for a placed main/feeder: the custom-catalogue entry id (Ix, 0 when the
    // user chose a plain value) plus its displayed value (D).
    public sealed class BreakerSettingValue
    {
        public int Ix;
        public double D;

        /// <summary>
        /// List-picked values keep only the catalogue index, with the displayed value set to 0.
        /// </summary>
        public static BreakerSettingValue FromList(int ix) { return new BreakerSettingValue { Ix = ix, D = 0.0 }; }
        public static BreakerSettingValue FromRange(double d, int ix = 0) { return new BreakerSettingValue { Ix = ix, D = d }; }
    }

    // The breaker curve value set for one breaker position (main or feeder 1/2) on a placed device instance.
    public sealed class BreakerCurveSelection
    {
        public int ixBreakerLeaf;          // 0 = no breaker curve
        public bool Adjustable;            // true: LTDelay/STPickup/STDelay/IxT/Inst below are populated
        public BreakerSettingValue LTDelay;
        public BreakerSettingValue STPickup;
        public BreakerSettingValue STDelay;
        public int IxT;
        public BreakerSettingValue Inst;

        // Parameter key suffix for a breaker position: "OCP" / "OCP2" are the feeders, empty for a main.
        public static string Suffix(BreakerCurvePosition position)
        {
            switch (position)
            {
                case BreakerCurvePosition.Feeder1: return "OCP";
                case BreakerCurvePosition.Feeder2: return "OCP2";
                default: return "";
            }
        }

        public void WriteTo(DMElementInfo info, string suffix)
        {
            // The leaf index is always written; the setting keys are written below according to
            // Adjustable.
            info.SetInt("ixBreakerLeaf" + suffix, ixBreakerLeaf);
            if (Adjustable)
            {
                Write(info, LTDelay, "dLTDelay" + suffix, "ixLTDelay" + suffix);
                Write(info, STPickup, "dSTPickup" + suffix, "ixSTPickup" + suffix);
                Write(info, STDelay, "dSTDelay" + suffix, "ixSTDelay" + suffix);
                info.SetInt("iIxT" + suffix, IxT);
            }
            else
            {
                info.SetDouble("dLTDelay" + suffix, 0.0); info.SetInt("ixLTDelay" + suffix, 0);
                info.SetDouble("dSTPickup" + suffix, 0.0); info.SetInt("ixSTPickup" + suffix, 0);
                info.SetInt("iIxT" + suffix, 0);
                // iIxTGroup is only reset here; the adjustable branch does not write it.
                info.SetInt("iIxTGroup" + suffix, 0);
                info.SetDouble("dSTDelay" + suffix, 0.0); info.SetInt("ixSTDelay" + suffix, 0);
            }
            // The instantaneous setting is written in both branches; when Inst is null, the
            // existing value is kept.
            Write(info, Inst, "dBreakerInst" + suffix, "ixBreakerInst" + suffix);
        }

        // Reset a position to "no breaker curve".
        public static void ClearFrom(DMElementInfo info, string suffix)
        {
            info.SetInt("ixBreakerLeaf" + suffix, 0);
            info.SetInt("ixLTDelay" + suffix, 0); info.SetInt("ixSTPickup" + suffix, 0);
            info.SetInt("iIxT" + suffix, 0); info.SetInt("ixSTDelay" + suffix, 0);
            info.SetInt("ixBreakerInst" + suffix, 0);
            info.SetDouble("dLTDelay" + suffix, 0.0); info.SetDouble("dSTPickup" + suffix, 0.0);
            info.SetDouble("dSTDelay" + suffix, 0.0); info.SetDouble("dBreakerInst" + suffix, 0.0);
        }

        private static void Write(DMElementInfo info, BreakerSettingValue v, string dKey, string ixKey)
        {
            // Lets a caller update some settings while leaving the others as they were.
            if (v == null) return;                  // leave existing parameter value untouched
            info.SetDouble(dKey, v.D);
            info.SetInt(ixKey, v.Ix);
        }
    }

    // iLTDelayType / iSTPickupType / iSTDelayType / iInstType / iIxTType — how the UI edits each setting.
    public static class BreakerSettingTypes
    {
        /// <summary>
        /// Type codes come from the database. Several codes, including 55, are edited as a pick
        /// list.
        /// </summary>
        public static bool LTDelayIsList(int iLTDelayType) => iLTDelayType == 1 || iLTDelayType == 2 || iLTDelayType == 4 || iLTDelayType == 5 || iLTDelayType == 55;
        public static bool LTDelayIsRange(int iLTDelayType) => iLTDelayType == 3;

        public static bool LTDelayIsNone(int iLTDelayType) => iLTDelayType == 0;

        public static bool STPickupIsList(int iSTPickupType) => iSTPickupType == 1 || iSTPickupType == 11;
        public static bool STPickupIsNone(int iSTPickupType) => iSTPickupType == 0;
        /// <summary>
        /// Every code that is neither list nor none counts as a range, so unknown codes fall back
        /// to range editing.
        /// </summary>
        public static bool STPickupIsRange(int iSTPickupType) => !STPickupIsList(iSTPickupType) && !STPickupIsNone(iSTPickupType);
        // STPickup range in amps (vs the multiple(s)-of-LTPickup range).
        public static bool STPickupRangeIsAmps(int iSTPickupType) => iSTPickupType == 3;

        public static bool STDelayIsList(int iSTDelayType) => iSTDelayType == 1;
        public static bool STDelayIsRange(int iSTDelayType) => iSTDelayType == 2 || iSTDelayType == 4 || iSTDelayType == 5;
        /// <summary>
        /// For STDelay, code 3 means none, not 0 as it does for the other settings.
        /// </summary>
        public static bool STDelayIsNone(int iSTDelayType) => iSTDelayType == 3;

        public static bool InstIsList(int iInstType) => iInstType == 1 || iInstType == 4;

        public static bool IxTHasOnList(int iIxTType) => iIxTType == 7;
    }
}
