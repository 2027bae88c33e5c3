/*
 * Turns breaker settings from an element info record into six shared text parameters on
 * distribution equipment and its feeder circuits. GetModelFromEquipment reads indices and numbers
 * whose field names carry a suffix chosen by GetAffixes. It resolves the indices to display names
 * through the breaker database helper and fills a DMBreakerModel. UpdateEquipmentParameters writes
 * that model to the equipment under a matching parameter-name prefix and copies it to one feeder
 * circuit; ClearEquipmentParameters blanks the same parameters. Parameter names become GUIDs
 * through a fixed dictionary, and any name missing from it is skipped without error.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using ZallaNix.Utilities.Extensions;
using System;
using System.Collections.Generic;
using ComboBox = System.Windows.Forms.ComboBox;

namespace ZallaNix.Electrical
{
    #region VPW voltage-poles-wire combos

    /// <summary>
    /// Holds one integer voltage, pole count and wire count together.
    /// </summary>
    public class VPW
    {
        public int Voltage { get; set; }
        public int Poles { get; set; }
        public int Wires { get; set; }
    }

    #endregion

    #region Breaker settings model

    /// <summary>
    /// Display strings for one breaker's settings, one property per entry of SharedParams; an empty
    /// string means the setting has no value.
    /// </summary>
    public class DMBreakerModel
    {
        public string Description { get; set; }
        public string LTDelay { get; set; }
        public string STPickup { get; set; }
        public string STDelay { get; set; }
        public string I2T { get; set; }
        public string InstPickup { get; set; }
    }

    #endregion

    #region Breaker parameter operations

    public class DmBreakerOps
    {
        /// <summary>
        /// Suffixes joined to a prefix from GetAffixes to form keys of _paramGuidDictionary, e.g.
        /// "DMET_OCP2_Setting_" + "I2T".
        /// </summary>
        public static readonly List<string> SharedParams = new List<string> {
                "Description",
                "LTDelay",
                "STPickup",
                "STDelay",
                "I2T",
                "InstPickup"};

        /// <summary>
        /// Only names listed here can be read or written: three prefixes times the six SharedParams
        /// suffixes gives these 18 entries.
        /// </summary>
        private Dictionary<string, Guid> _paramGuidDictionary = new Dictionary<string, Guid> {
                { "DMET_OCP_Setting_Description", DMP.DMET_OCP_Setting_Description },
                { "DMET_OCP_Setting_LTDelay", DMP.DMET_OCP_Setting_LTDelay },
                { "DMET_OCP_Setting_STPickup", DMP.DMET_OCP_Setting_STPickup },
                { "DMET_OCP_Setting_STDelay", DMP.DMET_OCP_Setting_STDelay },
                { "DMET_OCP_Setting_I2T", DMP.DMET_OCP_Setting_I2T },
                { "DMET_OCP_Setting_InstPickup", DMP.DMET_OCP_Setting_InstPickup },
                { "DMET_OCP2_Setting_Description", DMP.DMET_OCP2_Setting_Description },
                { "DMET_OCP2_Setting_LTDelay", DMP.DMET_OCP2_Setting_LTDelay },
                { "DMET_OCP2_Setting_STPickup", DMP.DMET_OCP2_Setting_STPickup },
                { "DMET_OCP2_Setting_STDelay", DMP.DMET_OCP2_Setting_STDelay },
                { "DMET_OCP2_Setting_I2T", DMP.DMET_OCP2_Setting_I2T },
                { "DMET_OCP2_Setting_InstPickup", DMP.DMET_OCP2_Setting_InstPickup },
                { "DMET_MainOCP_Setting_Description", DMP.DMET_MainOCP_Setting_Description },
                { "DMET_MainOCP_Setting_LTDelay", DMP.DMET_MainOCP_Setting_LTDelay },
                { "DMET_MainOCP_Setting_STPickup", DMP.DMET_MainOCP_Setting_STPickup },
                { "DMET_MainOCP_Setting_STDelay", DMP.DMET_MainOCP_Setting_STDelay },
                { "DMET_MainOCP_Setting_I2T", DMP.DMET_MainOCP_Setting_I2T },
                { "DMET_MainOCP_Setting_InstPickup", DMP.DMET_MainOCP_Setting_InstPickup }
        };

        public DmBreakerDbHelper DmBreakerDb { get; set; }

        public DmBreakerOps()
        {
            DmBreakerDb = new DmBreakerDbHelper(true);
        }

        /// <summary>
        /// Blanks the six parameters for the chosen OCP and, for a feeder, the first-OCP parameters
        /// of its circuit. Returns false for a null element or on any exception, which can come
        /// after some parameters were already blanked.
        /// </summary>
        public bool ClearEquipmentParameters(Element de, DMElementInfo deInfo, bool isFeeder, int feederNum)
        {
            if (de == null) return false;

            try
            {
                // isFeeder goes to GetAffixes unchanged, so a non-feeder call clears the main OCP
                // parameters.
                GetAffixes(isFeeder, feederNum, out string attPrefix, out _);
                foreach (string param in SharedParams)
                {
                    SetElementParam(de, attPrefix + param, "");
                }

                // Clear circuit if feeder
                if (isFeeder)
                {
                    List<ElectricalSystem> feeders = DistributionEquipment.FindFeeders(de as FamilyInstance);
                    // feederNum is 1-based; the count check keeps the index in range for numbers
                    // above the feeder count, while 0 or below makes the indexer throw and the
                    // method return false.
                    if (feeders != null && feeders.Count >= feederNum)
                    {
                        ElectricalSystem circuit = feeders[feederNum - 1];
                        ClearCircuitParameters(circuit);
                    }
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// true selects OCP2 only when feederNum is 2 and OCP for any other number, including 0 or
        /// 3; false selects the main prefix with an empty schema suffix.
        /// </summary>
        private void GetAffixes(bool isFeederOrEqu, int feederNum,
            out string attPreffix, out string schemaSuffix)
        {
            attPreffix = "";
            schemaSuffix = "";

            if (isFeederOrEqu)  // Is Feeder or Equipment
            {
                if (feederNum == 2) // Second OCP
                {
                    schemaSuffix = "OCP2";
                    attPreffix = "DMET_OCP2_Setting_";
                }
                else    // First OCP
                {
                    schemaSuffix = "OCP";
                    attPreffix = "DMET_OCP_Setting_";
                }
            }
            else // Is Transformer, main breaker
            {
                schemaSuffix = "";
                attPreffix = "DMET_MainOCP_Setting_";
            }
        }

        /// <summary>
        /// Writes the model built by GetModelFromEquipment onto the equipment and its feeder
        /// circuit. Returns true even when no model could be built.
        /// </summary>
        public bool UpdateEquipmentParameters(FamilyInstance de, DMElementInfo infoDE,
            bool isFeeder, int feederNum)
        {
            if (de == null) return false;

            try
            {
                bool isPanel = DistributionEquipment.IsPanel(de);
                // Non-panel equipment is treated like a feeder here, so it gets the OCP or OCP2
                // prefix. GetModelFromEquipment still receives the raw isFeeder. For a non-panel,
                // non-feeder call, the values therefore come from the unsuffixed main fields but
                // are written under the OCP prefix.
                GetAffixes(isFeeder || !isPanel, feederNum, out string attPrefix, out _);

                DMBreakerModel model = GetModelFromEquipment(de, infoDE, isFeeder, feederNum);
                if (model != null)
                {
                    SetElementParam(de, attPrefix + "Description", model.Description);
                    SetElementParam(de, attPrefix + "LTDelay", model.LTDelay);
                    SetElementParam(de, attPrefix + "STPickup", model.STPickup);
                    SetElementParam(de, attPrefix + "STDelay", model.STDelay);
                    SetElementParam(de, attPrefix + "I2T", model.I2T);
                    SetElementParam(de, attPrefix + "InstPickup", model.InstPickup);

                    // Update feeder circuit if exists
                    if (isFeeder || !isPanel)
                    {
                        List<ElectricalSystem> feeders = DistributionEquipment.FindFeeders(de);
                        if (feeders != null && feeders.Count >= feederNum)
                        {
                            ElectricalSystem circuit = feeders[feederNum - 1];
                            UpdateCircuitParameters(circuit, model.Description, model.LTDelay,
                                model.STPickup, model.STDelay, model.I2T, model.InstPickup);
                        }
                    }
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns false when the element is not editable or the name is not in the dictionary.
        /// Returns true once DMUtil.SetParam has been called, without checking what it did.
        /// </summary>
        private bool SetElementParam(Element element, string paramName, string paramValue)
        {
            if (!element.IsEditable()) return false;

            Guid paramGuid = Guid.Empty;
            if (!String.IsNullOrEmpty(paramName) && _paramGuidDictionary.TryGetValue(paramName, out paramGuid))
            {
                DMUtil.SetParam(element, paramGuid, paramValue, true);
                return true;
            }
            return false;
        }

        /// <summary>
        /// paramValue stays empty and the result is false when the name is unknown.
        /// </summary>
        private bool GetElementParam(Element element, string paramName, out string paramValue)
        {
            paramValue = "";
            Guid paramGuid = Guid.Empty;
            if (!String.IsNullOrEmpty(paramName) && _paramGuidDictionary.TryGetValue(paramName, out paramGuid))
            {
                paramValue = DMUtil.GetParamString(element, paramGuid);
                return true;
            }
            return false;
        }

        public void ClearCircuitParameters(Element e)
        {
            UpdateCircuitParameters(e, "", "", "", "", "", "");
        }

        /// <summary>
        /// Circuits always take the first-OCP parameter names, whichever OCP on the equipment the
        /// values came from.
        /// </summary>
        public void UpdateCircuitParameters(Element e, string description,
            string ltDelayStr, string stPickupStr, string stDelayStr, string i2tStr, string instPickupStr)
        {
            if (e == null) return;
            if (!e.IsEditable()) return;

            SetElementParam(e, "DMET_OCP_Setting_Description", description);
            SetElementParam(e, "DMET_OCP_Setting_LTDelay", ltDelayStr);
            SetElementParam(e, "DMET_OCP_Setting_STPickup", stPickupStr);
            SetElementParam(e, "DMET_OCP_Setting_STDelay", stDelayStr);
            SetElementParam(e, "DMET_OCP_Setting_I2T", i2tStr);
            SetElementParam(e, "DMET_OCP_Setting_InstPickup", instPickupStr);
        }

        /// <summary>
        /// Builds "topmost group name, leaf display name" by following ixBreakerGroupAbove up from
        /// the leaf's group. For example, leaf in group 5, group 5 above 3, group 3 above 0: group
        /// 3's name is prepended. The literal two-character sequence \n in the display name becomes
        /// ", ". A leaf index of 0 or a failed seek gives an empty string.
        /// </summary>
        public string GetDescriptionFromLeaf(int ixBreakerLeaf)
        {
            string description = "";
            if (ixBreakerLeaf > 0 && DmBreakerDb.SeekBreakerLeaf(ixBreakerLeaf))
            {
                description = DmBreakerDb.InfoBreakerLeaf.sDisplayName.Replace("\\n", ", ");
                int ixBreakerGroup = DmBreakerDb.InfoBreakerLeaf.ixBreakerGroup;
                if (ixBreakerGroup > 0)
                {
                    string breakFamName = "";
                    int iter = 0;
                    // If a group in the chain cannot be found, the loop ends before reaching the
                    // top. breakFamName then stays empty and no prefix is added.
                    while (ixBreakerGroup > 0 && DmBreakerDb.SeekBreakerGroup(ixBreakerGroup))
                    {
                        ixBreakerGroup = DmBreakerDb.InfoBreakerGroup.ixBreakerGroupAbove;
                        if (!(ixBreakerGroup > 0))
                        {
                            breakFamName = DmBreakerDb.InfoBreakerGroup.sName;
                        }
                        iter++;
                        // Caps the walk so a chain of groups that loops back on itself cannot run
                        // forever.
                        if (iter > 1000) break;
                    }
                    if (!String.IsNullOrEmpty(breakFamName))
                    {
                        description = breakFamName + ", " + description;
                    }
                }
            }
            return description;
        }

        /// <summary>
        /// Loads the panel's info record when none is passed and returns null if there is still
        /// none.
        /// </summary>
        public DMBreakerModel GetModelFromEquipment(Element de, DMElementInfo infoDe, bool isFeeder, int feederNum)
        {
            if (infoDe == null)
            {
                if (de != null)
                {
                    infoDe = ElementInfo.GetPanelInfo(de as FamilyInstance);
                }
            }
            if (infoDe == null) return null;

            DMBreakerModel model = null;
            GetAffixes(isFeeder, feederNum, out _, out string schemaSuffix);

            if (!String.IsNullOrEmpty(schemaSuffix) || !isFeeder)
            {
                // Each field name gets the schema suffix, e.g. "ixBreakerLeaf" + "OCP2" reads
                // "ixBreakerLeafOCP2", while main breakers read the bare names.
                model = new DMBreakerModel();

                // Description (Leaf)
                int ixBreakerLeaf = infoDe.GetInt("ixBreakerLeaf" + schemaSuffix);
                string description = GetDescriptionFromLeaf(ixBreakerLeaf);
                model.Description = description;

                // LTDelay
                double ltDelay = infoDe.GetDouble("dLTDelay" + schemaSuffix);
                int ixLTDelay = infoDe.GetInt("ixLTDelay" + schemaSuffix);
                string ltDelayStr = "";
                // A positive index wins over the number. If its seek fails, the string stays empty
                // and the number is not used as a fallback.
                if (ixLTDelay > 0)
                {
                    if (DmBreakerDb.SeekLTDelay(ixLTDelay)) ltDelayStr = DmBreakerDb.InfoLTDelay.sName;
                }
                else if (ltDelay > 0)
                {
                    ltDelayStr = ltDelay.ToString();
                }
                model.LTDelay = ltDelayStr;

                // STPickup
                double stPickup = infoDe.GetDouble("dSTPickup" + schemaSuffix);
                int ixSTPickup = infoDe.GetInt("ixSTPickup" + schemaSuffix);
                string stPickupStr = "";
                if (ixSTPickup > 0)
                {
                    if (DmBreakerDb.SeekSTPickup(ixSTPickup)) stPickupStr = DmBreakerDb.InfoSTPickup.sName;
                }
                else if (stPickup > 0)
                {
                    // Leaves whose short-time pickup is in amps round to whole amps, e.g. 1200.4
                    // gives "1200A"; others print the plain number.
                    stPickupStr = DmBreakerDb.STPickupIsAmpsFromLeaf(ixBreakerLeaf) ?
                        stPickup.ToString("0") + "A" : stPickup.ToString();
                }
                model.STPickup = stPickupStr;

                // I2T
                int ixT = infoDe.GetInt("iIxT" + schemaSuffix);
                int ixTGroup = DmBreakerDb.IxTGroupFromLeaf(ixBreakerLeaf);
                string i2tStr = "";
                // A found IxTOn entry wins. Otherwise the leaf's group supplies a label: -1 picks
                // the on label, and any other value, including 0 or an index whose seek failed,
                // picks the off label. With no group, the string stays empty.
                if (ixT > 0 && DmBreakerDb.SeekIxTOn(ixT))
                {
                    i2tStr = DmBreakerDb.InfoIxTOn.sName;
                }
                else
                {
                    if (ixTGroup > 0 && DmBreakerDb.SeekIxTGroup(ixTGroup))
                    {
                        if (ixT == -1)
                        {
                            i2tStr = DmBreakerDb.InfoIxTGroup.sIxTOnLabel;
                        }
                        else
                        {
                            i2tStr = DmBreakerDb.InfoIxTGroup.sIxTOffLabel;
                        }
                    }
                }
                model.I2T = i2tStr;

                // STDelay
                double stDelay = infoDe.GetDouble("dSTDelay" + schemaSuffix);
                int ixSTDelay = infoDe.GetInt("ixSTDelay" + schemaSuffix);
                string stDelayStr = "";
                if (ixSTDelay > 0)
                {
                    if (DmBreakerDb.SeekSTDelay(ixSTDelay)) stDelayStr = DmBreakerDb.InfoSTDelay.sName;
                }
                else if (stDelay > 0)
                {
                    stDelayStr = stDelay.ToString();
                }
                model.STDelay = stDelayStr;

                // InstPickup
                double instPickup = infoDe.GetDouble("dBreakerInst" + schemaSuffix);
                int ixBreakerInst = infoDe.GetInt("ixBreakerInst" + schemaSuffix);
                string instPickupStr = "";
                // Unlike the other settings, the number takes precedence here, and the index is
                // used only when the number is exactly 0.
                if (instPickup > 0)
                {
                    instPickupStr = instPickup.ToString();
                }
                else if (instPickup < 0)
                {
                    // A negative value is shown as amps: -1234.56789 gives "1234.5679A" with the
                    // four-decimal format.
                    instPickupStr = Math.Abs(instPickup).ToString("0.####") + "A";
                }
                else if (ixBreakerInst > 0)
                {
                    if (DmBreakerDb.SeekBreakerInst(ixBreakerInst)) instPickupStr = DmBreakerDb.InfoBreakerInst.sName;
                }
                model.InstPickup = instPickupStr;
            }
            return model;
        }
    }

    #endregion
}
