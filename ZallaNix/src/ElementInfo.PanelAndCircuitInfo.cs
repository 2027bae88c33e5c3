/*
 * Reads the stored data record of an electrical panel or circuit. On first read, when the stored
 * version is 0, it fills every field with defaults. On later reads it brings an older record up to
 * the current version one step at a time. Each upgrade block runs only when the version read at
 * the start is below that block's threshold. The block stamps its own version number and then
 * writes the fields that version added, so a record several versions behind passes through every
 * later block in order. Changed records are saved only when the element is still valid and its
 * document is modifiable. Panel records also pass through ResetPanelInfoIfCopy and go into
 * DistributionEquipment.panelInfoCache, when that cache exists, keyed by the element id's integer
 * value.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using ZallaNix.UIForm;
using ZallaNix.Utilities;
using ZallaNix.Utilities.Extensions;
using Newtonsoft.Json.Linq;
using System.Data;
using System.Xml.Linq;

namespace ZallaNix
{
    internal static partial class ElementInfo
    {
        #region Panel Info
        /// <summary>
        /// Returns the panel's record. A cached record is returned as it is, before any version
        /// check, so cached records never pass through the default or upgrade code again. Otherwise
        /// the stored record is read, defaulted or upgraded, checked by ResetPanelInfoIfCopy,
        /// marked clean and cached. The cache key is the panel id's integer value, the same value
        /// that is later stored in iPanelId.
        /// </summary>
        public static DMElementInfo GetPanelInfo(this FamilyInstance panel)
        {
            // A null cache means no caching is in effect. In that case every call reads the stored
            // record again and reruns the version checks on it.
            if (DistributionEquipment.panelInfoCache != null)
            {
                if (DistributionEquipment.panelInfoCache.TryGetValue(panel.Id.GetIntValue(), out DMElementInfo panelInfo))
                {
                    return panelInfo;
                }
            }

            // A version of 0 is the signal that this record has never been initialized. Any
            // positive value is compared against the latest panel version below.
            DMElementInfo info = GetElementInfo(panel);
            int version = info.GetInt(DMElementInfoKeys.iVersion);
            // The panel's target version comes from DMPanelVersion.Latest, while circuits use a
            // literal. This number decides whether the default branch, the upgrade branch or
            // neither one runs.
            int latestVersion = DMPanelVersion.Latest.UpdateNumber;

            // A fresh record gets every field at once, stamped straight away with the latest
            // version. That makes none of the upgrade blocks apply to it, even on the next read.
            // The defaults here have to stay consistent with the ones the upgrade blocks write, or
            // old and new panels will start from different values.
            if (version == 0)
            {
                info.SetInt(DMElementInfoKeys.iVersion, latestVersion);

                info.SetBool(DMElementInfoKeys.bDisplayFault, true);
                info.SetBool(DMElementInfoKeys.bDisplayVD, true);
                info.SetBool(DMElementInfoKeys.bDisplayOneLine, true);
                info.SetBool(DMElementInfoKeys.bFault, false);
                info.SetDouble(DMElementInfoKeys.dFault, 0.0);
                info.SetDouble(DMElementInfoKeys.dFaultXRRatio, 5.0);
                info.SetBool(DMElementInfoKeys.bXFMRImpedance, false);
                info.SetDouble(DMElementInfoKeys.dXFMRImpedance, 0.0);
                info.SetBool(DMElementInfoKeys.bXFMRXRRatio, false);
                info.SetDouble(DMElementInfoKeys.dXFMRXRRatio, 5.0);
                info.SetDouble(DMElementInfoKeys.dXFMRkVA, 75.0);
                info.SetInt(DMElementInfoKeys.iXFMR_kFactor, 1);

                info.SetBool(DMElementInfoKeys.bArcCalcFault, true);
                info.SetInt(DMElementInfoKeys.iArcElectrodeConfiguration, 0);
                info.SetInt(DMElementInfoKeys.iArcEnclosureSize, 0);
                // The 25.4 multiplier converts inches to millimetres. Width and height are stored
                // as 20 × 25.4 = 508, depth as 8 × 25.4 = 203.2, the gap as 25.4 and the working
                // distance as 18 × 25.4 = 457.2.
                info.SetDouble(DMElementInfoKeys.dArcEnclosureWidth, 20 * (25.4 / 1.0));
                info.SetDouble(DMElementInfoKeys.dArcEnclosureHeight, 20 * (25.4 / 1));
                info.SetInt(DMElementInfoKeys.iArcEnclosureDepth, 0);
                info.SetDouble(DMElementInfoKeys.dArcEnclosureDepth, 8 * (25.4 / 1));
                info.SetDouble(DMElementInfoKeys.dArcGap, 25.4);
                info.SetInt(DMElementInfoKeys.iArcGap, 0);
                info.SetInt(DMElementInfoKeys.iArcWorkingDist, 0);
                info.SetDouble(DMElementInfoKeys.dArcWorkingDist, 18*(25.4/1));
                info.SetDouble(DMElementInfoKeys.dArcCurrent100, 0.0);
                info.SetDouble(DMElementInfoKeys.dArcCurrent85, 0.0);
                info.SetDouble(DMElementInfoKeys.dArcTime100, 2.0);
                info.SetDouble(DMElementInfoKeys.dArcTime85, 2.0);
                info.SetDouble(DMElementInfoKeys.dArcIncidentEnergy100, 0.0);
                info.SetDouble(DMElementInfoKeys.dArcIncidentEnergy85, 0.0);
                info.SetDouble(DMElementInfoKeys.dArcFPBDistance, 0.0);

                // Main disconnect type 1, trip index 1 and frame index 2 are option indexes. Their
                // matching text fields start empty.
                info.SetInt(DMElementInfoKeys.iMainDisconnectType, 1);
                info.SetInt(DMElementInfoKeys.iSizeMainBreakerTrip, 1);
                info.SetString(DMElementInfoKeys.sxWireAmpacityMainBreakerTrip, "");
                info.SetInt(DMElementInfoKeys.iSizeMainBreakerFrame, 2);
                info.SetString(DMElementInfoKeys.sxWireAmpacityMainBreakerFrame, "");

                // new variables for M3.4.X
                info.SetDouble(DMElementInfoKeys.dMotorX, 0.0);
                info.SetDouble(DMElementInfoKeys.dMotorR, 0.0);
                info.SetDouble(DMElementInfoKeys.dMotorXDownstream, 0.0);
                info.SetDouble(DMElementInfoKeys.dMotorRDownstream, 0.0);
                // -1 is the same distance-method value that the TRACER upgrade tests for when it
                // copies the circuit method into the feeder method.
                info.SetInt(DMElementInfoKeys.iCircuitDistanceMethod, -1);
                info.SetInt(DMElementInfoKeys.dCircuitBuildingAngle, 0);
                info.SetInt(DMElementInfoKeys.iFeederDistanceMethod, -1);
                info.SetInt(DMElementInfoKeys.iCircuitMakeup, 0);
                info.SetDouble(DMElementInfoKeys.dCircuitMakeup, 0);
                info.SetInt(DMElementInfoKeys.iCircuitMakeupEachDevice, 0);

                // new variables for M3.5
                info.SetBool(DMElementInfoKeys.bAdjustable, false);
                info.SetInt(DMElementInfoKeys.ixBreakerLeaf, 0);
                info.SetInt(DMElementInfoKeys.ixLTDelay, 0);
                info.SetInt(DMElementInfoKeys.ixSTPickup, 0);
                info.SetInt(DMElementInfoKeys.iIxT, 0);
                info.SetInt(DMElementInfoKeys.ixSTDelay, 0);
                info.SetInt(DMElementInfoKeys.ixBreakerInst, 0);
                info.SetDouble(DMElementInfoKeys.dLTDelay, 0);
                info.SetDouble(DMElementInfoKeys.dSTPickup, 0);
                info.SetDouble(DMElementInfoKeys.dSTDelay, 0);
                info.SetDouble(DMElementInfoKeys.dBreakerInst, 0);


                // new variables for M3.5.X
                info.SetBool(DMElementInfoKeys.bCustomOCPFamily, false);
                info.SetString(DMElementInfoKeys.sCustomOCPFamily, "");
                info.SetString(DMElementInfoKeys.sCustomOCPType, "");

                info.SetBool(DMElementInfoKeys.bFaultSource2, false);

                info.SetBool(DMElementInfoKeys.bArcCalcManually, false);

                info.SetString(DMElementInfoKeys.sLeeBasis, "");

                // new variables for v2.1
                if (panel == null || panel.Id == null)
                {
                    info.SetInt(DMElementInfoKeys.iPanelId, 0);
                }
                else
                {
                    info.SetInt(DMElementInfoKeys.iPanelId, panel.Id.GetIntValue());
                }

                info.SetBool(DMElementInfoKeys.bCustomOneLineFamily, false);
                info.SetString(DMElementInfoKeys.sCustomOneLineFamily, "");
                info.SetString(DMElementInfoKeys.sCustomOneLineType, "");

                // new variables for 2.1.3  (Beta 5)
                info.SetInt(DMElementInfoKeys.iIxTGroup, 0);
                // This is the same key and value that the V2_2_2 upgrade writes, so fresh and
                // upgraded panels agree.
                info.SetInt(PanelFields.iDisplayOneLine, 0);

                // new variables for panel to feeder (and backwards)
                foreach (var item in PanelInfoFeederBools)
                {
                    info.SetBool(item.Item1, item.Item2);
                    info.SetBool(item.Item1 + "2", item.Item2);
                }
                foreach (var item in PanelInfoFeederStrings)
                {
                    info.SetString(item.Item1, item.Item2);
                    info.SetString(item.Item1 + "2", item.Item2);
                }
                foreach (var item in PanelInfoFeederDoubles)
                {
                    info.SetDouble(item.Item1, item.Item2);
                    info.SetDouble(item.Item1 + "2", item.Item2);
                }
                foreach (var item in PanelInfoFeederInts)
                {
                    info.SetInt(item.Item1, item.Item2);
                    info.SetInt(item.Item1 + "2", item.Item2);
                }


                // Saving needs a valid element in a document that is open for changes. Without
                // that the defaults stay set on the returned record, but SaveDuringTransaction is
                // not called, so reads outside a transaction still work.
                if (panel != null && panel.IsValidObject && panel.Document.IsModifiable)
                {
                    info.SaveDuringTransaction();
                }
            }
            else if (version < latestVersion)
            {
                // M3.5
                if (version < 2)
                {
                    // Later blocks test the version read at the start, not the value just stamped,
                    // so a version-1 record runs every block in order and ends stamped with the
                    // last block's number. Each block must stamp its own threshold value before
                    // writing fields, and a new block belongs after the last one so that the final
                    // stamp is the highest version.
                    info.SetInt(DMElementInfoKeys.iVersion, 2);

                    // Both feeders get their upstream description switched off with empty text.
                    info.SetBool(DMElementInfoKeys.bUpstreamDescription, false);
                    info.SetString(DMElementInfoKeys.sUpstreamDescription, "");
                    info.SetBool(DMElementInfoKeys.bUpstreamDescription2, false);
                    info.SetString(DMElementInfoKeys.sUpstreamDescription2, "");
                }

                // M3.5.1
                if (version < 3)
                {
                    info.SetInt(DMElementInfoKeys.iVersion, 3);

                    // fix the upstream wire size for neutrals.  added 1/2" conduit before M3.5.1 so that is no longer an option
                    int sizeNeutral = info.GetInt(DMElementInfoKeys.iSizeNeutral);
                    // Neutral size index 2 is moved back to 0 on both feeders. If the record is
                    // also below TRACER, the remap further down then turns this 0 into 4.
                    if (sizeNeutral == 2)
                    {
                        info.SetInt(DMElementInfoKeys.iSizeNeutral, 0);
                    }

                    int sizeNeutral2 = info.GetInt("iSizeNeutral2");
                    if (sizeNeutral2 == 2)
                    {
                        info.SetInt("iSizeNeutral2", 0);
                    }
                }

                // M3.5.X
                if (version < DMPanelVersion.ROCKET)
                {  // change it to this as we roll out stuff instead of checking for < 4 since we want to do all changes on same version 
                    // 4 was needed to produce the Beta version of 3.5.X before it was released
                    info.SetInt(DMElementInfoKeys.iVersion, DMPanelVersion.ROCKET); // this number must correspond to the value in DMPanelInfoVersion class

                    // Motor reactance and resistance are reset to zero, discarding any stored
                    // values.
                    info.SetDouble(DMElementInfoKeys.dMotorX, 0.0);
                    info.SetDouble(DMElementInfoKeys.dMotorR, 0.0);

                    info.SetInt(DMElementInfoKeys.iCircuitDistanceMethod, -1);
                    // The old boolean becomes a basis code for each feeder independently: true
                    // gives -2 and false gives -3. For example, bFeederLength true with
                    // bFeederLength2 false yields bases -2 and -3.
                    if (info.GetBool(DMElementInfoKeys.bFeederLength))
                    {
                        info.SetInt(DMElementInfoKeys.iFeederLengthBasis, -2);
                    }
                    else
                    {
                        info.SetInt(DMElementInfoKeys.iFeederLengthBasis, -3);
                    }
                    if (info.GetBool(DMElementInfoKeys.bFeederLength2))
                    {
                        info.SetInt(DMElementInfoKeys.iFeederLengthBasis2, -2);
                    }
                    else
                    {
                        info.SetInt(DMElementInfoKeys.iFeederLengthBasis2, -3);
                    }

                    // Both feeders' building angles start at zero after this upgrade.
                    info.SetDouble(DMElementInfoKeys.dBuildingAngle, 0.0);
                    info.SetDouble(DMElementInfoKeys.dBuildingAngle2, 0.0);

                    info.SetInt(DMElementInfoKeys.dCircuitBuildingAngle, 0);
                }

                if (version < DMPanelVersion.TRACER) // Tracer update adds new reading/writing parameters
                {  // change it to this as we roll out stuff instead of checking for < 4 since we want to do all changes on same version 
                   // 4 was needed to produce the Beta version of 3.5.X before it was released
                    info.SetInt(DMElementInfoKeys.iVersion, DMPanelVersion.TRACER); // this number must correspond to the value in DMPanelInfoVersion class

                    // The transformer k-factor is forced to 1, the same value fresh panels get.
                    info.SetInt(DMElementInfoKeys.iXFMR_kFactor, 1);

                    // added changes to be backwards compatible
                    int temp1 = info.GetInt(DMElementInfoKeys.iCircuitDistanceMethod, -1);
                    // Both branches store temp1, so the feeder distance method ends equal to the
                    // circuit distance method read just above. The value -1 is the fallback passed
                    // to GetInt.
                    if (temp1 == -1)
                    {
                        info.SetInt(DMElementInfoKeys.iFeederDistanceMethod, -1);
                    }
                    else
                    {
                        info.SetInt(DMElementInfoKeys.iFeederDistanceMethod, temp1); // should not share feeder and conductor pick methods
                    }
                    // Neutral indexes 0 through 3 shift up by four, becoming 4 through 7, and any
                    // other value is left alone. Only one branch of the else-if chain runs, so a
                    // value is moved once: 1 becomes 5 and is not tested again.
                    if (info.GetInt(DMElementInfoKeys.iSizeNeutral) == 0)
                    {
                        info.SetInt(DMElementInfoKeys.iSizeNeutral, 4);
                    }
                    else if (info.GetInt(DMElementInfoKeys.iSizeNeutral) == 1)
                    {
                        info.SetInt(DMElementInfoKeys.iSizeNeutral, 5);
                    }
                    else if (info.GetInt(DMElementInfoKeys.iSizeNeutral) == 2)
                    {
                        info.SetInt(DMElementInfoKeys.iSizeNeutral, 6);
                    }
                    else if (info.GetInt(DMElementInfoKeys.iSizeNeutral) == 3)
                    {
                        info.SetInt(DMElementInfoKeys.iSizeNeutral, 7);
                    }
                    // The same four-place shift is applied to the second feeder's neutral index.
                    if (info.GetInt(DMElementInfoKeys.iSizeNeutral2) == 0)
                    {
                        info.SetInt(DMElementInfoKeys.iSizeNeutral2, 4);
                    }
                    else if (info.GetInt(DMElementInfoKeys.iSizeNeutral2) == 1)
                    {
                        info.SetInt(DMElementInfoKeys.iSizeNeutral2, 5);
                    }
                    else if (info.GetInt(DMElementInfoKeys.iSizeNeutral2) == 2)
                    {
                        info.SetInt(DMElementInfoKeys.iSizeNeutral2, 6);
                    }
                    else if (info.GetInt(DMElementInfoKeys.iSizeNeutral2) == 3)
                    {
                        info.SetInt(DMElementInfoKeys.iSizeNeutral2, 7);
                    }

                    // Ground indexes 0 through 3 shift up by six, becoming 6 through 9, while 4
                    // moves to 5. Old 2 therefore becomes 8 and old 4 becomes 5. Only one branch
                    // runs per call, so the order of the tests does not change the result.
                    if (info.GetInt(DMElementInfoKeys.iSizeGround) == 4)
                    {
                        info.SetInt(DMElementInfoKeys.iSizeGround, 5);
                    }
                    else if (info.GetInt(DMElementInfoKeys.iSizeGround) == 0)
                    {
                        info.SetInt(DMElementInfoKeys.iSizeGround, 6);
                    }
                    else if (info.GetInt(DMElementInfoKeys.iSizeGround) == 1)
                    {
                        info.SetInt(DMElementInfoKeys.iSizeGround, 7);
                    }
                    else if (info.GetInt(DMElementInfoKeys.iSizeGround) == 2)
                    {
                        info.SetInt(DMElementInfoKeys.iSizeGround, 8);
                    }
                    else if (info.GetInt(DMElementInfoKeys.iSizeGround) == 3)
                    {
                        info.SetInt(DMElementInfoKeys.iSizeGround, 9);
                    }
                    // The same ground remap is applied to the second feeder.
                    if (info.GetInt(DMElementInfoKeys.iSizeGround2) == 4)
                    {
                        info.SetInt(DMElementInfoKeys.iSizeGround2, 5);
                    }
                    else if (info.GetInt(DMElementInfoKeys.iSizeGround2) == 0)
                    {
                        info.SetInt(DMElementInfoKeys.iSizeGround2, 6);
                    }
                    else if (info.GetInt(DMElementInfoKeys.iSizeGround2) == 1)
                    {
                        info.SetInt(DMElementInfoKeys.iSizeGround2, 7);
                    }
                    else if (info.GetInt(DMElementInfoKeys.iSizeGround2) == 2)
                    {
                        info.SetInt(DMElementInfoKeys.iSizeGround2, 8);
                    }
                    else if (info.GetInt(DMElementInfoKeys.iSizeGround2) == 3)
                    {
                        info.SetInt(DMElementInfoKeys.iSizeGround2, 9);
                    }

                    // The old ground boolean becomes an option index per feeder: true maps to 3
                    // and false maps to 2.
                    if (info.GetBool(DMElementInfoKeys.bIG))
                    {
                        info.SetInt(DMElementInfoKeys.iIG, 3);
                    }
                    else
                    {
                        info.SetInt(DMElementInfoKeys.iIG, 2);
                    }
                    if (info.GetBool(DMElementInfoKeys.bIG2))
                    {
                        info.SetInt(DMElementInfoKeys.iIG2, 3);
                    }
                    else
                    {
                        info.SetInt(DMElementInfoKeys.iIG2, 2);
                    }
                }

                // This block overwrites any stored makeup and arc enclosure settings with
                // defaults. It uses the same millimetre sizes as fresh panels, except that iArcGap
                // and iArcWorkingDist become 1 here while fresh panels get 0.
                if (version < DMPanelVersion.LUCIO)
                {  // Added Lucio update
                    info.SetInt(DMElementInfoKeys.iVersion, DMPanelVersion.LUCIO); // this number must correspond to the value in DMPanelInfoVersion class

                    // new/updated variables for makeup conductors
                    info.SetInt(DMElementInfoKeys.iFeederMakeup, 1);
                    info.SetDouble(DMElementInfoKeys.dFeederMakeup, 0.0);
                    info.SetInt(DMElementInfoKeys.iCircuitMakeup, 0);
                    info.SetDouble(DMElementInfoKeys.dCircuitMakeup, 0.0);
                    info.SetInt(DMElementInfoKeys.iCircuitMakeupEachDevice, 0);
                    info.SetInt(DMElementInfoKeys.iArcElectrodeConfiguration, 0);
                    info.SetInt(DMElementInfoKeys.iArcEnclosureSize, 0);
                    info.SetDouble(DMElementInfoKeys.dArcEnclosureWidth, 20 * 25.4);
                    info.SetDouble(DMElementInfoKeys.dArcEnclosureHeight, 20 * 25.4);
                    info.SetInt(DMElementInfoKeys.iArcEnclosureDepth, 0);
                    info.SetDouble(DMElementInfoKeys.dArcEnclosureDepth, 8 * 25.4);
                    info.SetInt(DMElementInfoKeys.iArcGap, 1);
                    info.SetInt(DMElementInfoKeys.iArcWorkingDist, 1);
                }
                
                // Breaker adjustment settings are reset to zero for the panel itself, for the OCP
                // set and for the second OCP set.
                if (version < DMPanelVersion.MONSOON_A)
                {
                    info.SetInt(DMElementInfoKeys.iVersion, DMPanelVersion.MONSOON_A); // this number must correspond to the value in DMPanelInfoVersion class

                    info.SetBool(DMElementInfoKeys.bFaultSource2, false);

                    info.SetBool(DMElementInfoKeys.bAdjustable, false);
                    info.SetInt(DMElementInfoKeys.ixBreakerLeaf, 0);
                    info.SetInt(DMElementInfoKeys.ixLTDelay, 0);
                    info.SetInt(DMElementInfoKeys.ixSTPickup, 0);
                    info.SetInt(DMElementInfoKeys.iIxT, 0);
                    info.SetInt(DMElementInfoKeys.ixSTDelay, 0);
                    info.SetInt(DMElementInfoKeys.ixBreakerInst, 0);
                    info.SetDouble(DMElementInfoKeys.dLTDelay, 0);
                    info.SetDouble(DMElementInfoKeys.dSTPickup, 0);
                    info.SetDouble(DMElementInfoKeys.dSTDelay, 0);
                    info.SetDouble(DMElementInfoKeys.dBreakerInst, 0);

                    // Setting for MONSOON OCP
                    info.SetInt(DMElementInfoKeys.ixBreakerLeafOCP, 0);
                    info.SetInt(DMElementInfoKeys.ixLTDelayOCP, 0);
                    info.SetInt(DMElementInfoKeys.ixSTPickupOCP, 0);
                    info.SetInt(DMElementInfoKeys.iIxTOCP, 0);
                    info.SetInt(DMElementInfoKeys.ixSTDelayOCP, 0);
                    info.SetInt(DMElementInfoKeys.ixBreakerInstOCP, 0);
                    info.SetDouble(DMElementInfoKeys.dLTDelayOCP, 0);
                    info.SetDouble(DMElementInfoKeys.dSTPickupOCP, 0);
                    info.SetDouble(DMElementInfoKeys.dSTDelayOCP, 0);
                    info.SetDouble(DMElementInfoKeys.dBreakerInstOCP, 0);
                    info.SetInt(DMElementInfoKeys.ixBreakerLeafOCP2, 0);
                    info.SetInt(DMElementInfoKeys.ixLTDelayOCP2, 0);
                    info.SetInt(DMElementInfoKeys.ixSTPickupOCP2, 0);
                    info.SetInt(DMElementInfoKeys.iIxTOCP2, 0);
                    info.SetInt(DMElementInfoKeys.ixSTDelayOCP2, 0);
                    info.SetInt(DMElementInfoKeys.ixBreakerInstOCP2, 0);
                    info.SetDouble(DMElementInfoKeys.dLTDelayOCP2, 0);
                    info.SetDouble(DMElementInfoKeys.dSTPickupOCP2, 0);
                    info.SetDouble(DMElementInfoKeys.dSTDelayOCP2, 0);
                    info.SetDouble(DMElementInfoKeys.dBreakerInstOCP2, 0);

                    // Ambient temperature defaults to 30 with option 0 on both feeders, the same
                    // values new circuits receive.
                    info.SetInt(DMElementInfoKeys.iAmbientTemp, 0);
                    info.SetDouble(DMElementInfoKeys.dAmbientTemp, 30);
                    info.SetInt(DMElementInfoKeys.iAmbientTemp2, 0);
                    info.SetDouble(DMElementInfoKeys.dAmbientTemp2, 30);
                    info.SetString(DMElementInfoKeys.sCustomFeeder, "");
                    info.SetDouble(DMElementInfoKeys.dCustomX1000, 0);
                    info.SetDouble(DMElementInfoKeys.dCustomR1000, 0);
                    info.SetString(DMElementInfoKeys.sCustomFeeder2, "");
                    info.SetDouble(DMElementInfoKeys.dCustomX10002, 0);
                    info.SetDouble(DMElementInfoKeys.dCustomR10002, 0);
                    info.SetBool(DMElementInfoKeys.bCustomOCPFamily, false);
                    info.SetString(DMElementInfoKeys.sCustomOCPFamily, "");
                    info.SetString(DMElementInfoKeys.sCustomOCPType, "");
                    info.SetInt(DMElementInfoKeys.iSizeConductorOption, -1);
                    info.SetInt(DMElementInfoKeys.iSizeConductorOption2, -1);
                    // The second feeder's makeup is copied from the first feeder's current values.
                    // For a record that also passed through the LUCIO block, this copies 1 and
                    // 0.0.
                    info.SetInt(DMElementInfoKeys.iFeederMakeup2, info.GetInt(DMElementInfoKeys.iFeederMakeup));
                    info.SetDouble(DMElementInfoKeys.dFeederMakeup2, info.GetDouble(DMElementInfoKeys.dFeederMakeup));
                    // Upgraded panels are switched to manual arc calculation, while fresh panels
                    // start with it off.
                    info.SetBool(DMElementInfoKeys.bArcCalcManually, true);

                    // An OCP size index of 0 is replaced by 3 on each feeder. Any non-zero index
                    // is kept.
                    if (info.GetInt(DMElementInfoKeys.iSizeOCP) == 0) info.SetInt(DMElementInfoKeys.iSizeOCP, 3);
                    if (info.GetInt(DMElementInfoKeys.iSizeOCP2) == 0) info.SetInt(DMElementInfoKeys.iSizeOCP2, 3);
                }

                // Custom upstream OCP settings start off and empty on both feeders, and both
                // one-line family ids take the one-line diagram's default value.
                if (version < DMPanelVersion.MONSOON_B)
                {
                    info.SetInt(DMElementInfoKeys.iVersion, DMPanelVersion.MONSOON_B); // this number must correspond to the value in DMPanelInfoVersion class

                    info.SetBool(DMElementInfoKeys.bCustomUpstreamOCPFamily, false);
                    info.SetString(DMElementInfoKeys.sCustomUpstreamOCPFamily, "");
                    info.SetString(DMElementInfoKeys.sCustomUpstreamOCPType, "");
                    info.SetBool(DMElementInfoKeys.bCustomUpstreamOCPFamily2, false);
                    info.SetString(DMElementInfoKeys.sCustomUpstreamOCPFamily2, "");
                    info.SetString(DMElementInfoKeys.sCustomUpstreamOCPType2, "");

                    info.SetInt(OneLineDiagram.FeederIdFieldName.iFamily, OneLineDiagram.FeederIdFieldValue.iDefault);
                    info.SetInt(OneLineDiagram.FeederIdFieldName.iFamily2, OneLineDiagram.FeederIdFieldValue.iDefault);
                    info.SetString(DMElementInfoKeys.sLeeBasis, "");
                }

                // V2_1 brings the custom one-line family, conduit run and custom feeder fields.
                // Parallel runs default to 1 rather than 0.
                if (version < DMPanelVersion.V2_1)
                {
                    info.SetInt(DMElementInfoKeys.iVersion, DMPanelVersion.V2_1);

                    info.SetBool(DMElementInfoKeys.bCustomOneLineFamily, false);
                    info.SetString(DMElementInfoKeys.sCustomOneLineFamily, "");
                    info.SetString(DMElementInfoKeys.sCustomOneLineType, "");

                    info.SetString(DMElementInfoKeys.sConduitRunId, "");
                    info.SetString(DMElementInfoKeys.sConduitRunId2, "");

                    info.SetString(DMElementInfoKeys.sCustomFeederId, "");
                    info.SetString(DMElementInfoKeys.sCustomFeederId2, "");
                    info.SetString(DMElementInfoKeys.sxCustomConduitSize, "");
                    info.SetString(DMElementInfoKeys.sxCustomConduitSize2, "");
                    info.SetInt(DMElementInfoKeys.iCustomParallelRuns, 1);
                    info.SetInt(DMElementInfoKeys.iCustomParallelRuns2, 1);

                    // The same rule as for fresh panels applies: 0 when there is no panel or id,
                    // otherwise the element's id value.
                    if (panel == null || panel.Id == null)
                    {
                        info.SetInt(DMElementInfoKeys.iPanelId, 0);
                    }
                    else
                    {
                        info.SetInt(DMElementInfoKeys.iPanelId, panel.Id.GetIntValue());
                    }
                }

                // Every shared-parameter option listed here starts as standard input with an empty
                // parameter name, for both feeders where a second key exists.
                if (version < DMPanelVersion.V2_1_3)
                {
                    info.SetInt(DMElementInfoKeys.iVersion, DMPanelVersion.V2_1_3);

                    info.SetInt(DMElementInfoKeys.iIxTGroup, 0);

                    info.SetInt(PanelFields.iSizeOCP_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
                    info.SetInt(PanelFields.iSizeOCP_SharedParameter2, FamilyOptions.iSharedParameter_StandardInput);
                    info.SetString(PanelFields.sSizeOCP_SharedParameter, "");
                    info.SetString(PanelFields.sSizeOCP_SharedParameter2, "");

                    info.SetInt(PanelFields.iSizeFrame_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
                    info.SetInt(PanelFields.iSizeFrame_SharedParameter2, FamilyOptions.iSharedParameter_StandardInput);
                    info.SetString(PanelFields.sSizeFrame_SharedParameter, "");
                    info.SetString(PanelFields.sSizeFrame_SharedParameter2, "");

                    // new variables for panel to feeder (and backwards)
                    info.SetInt(PanelFields.iXFMRImpedance_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
                    info.SetString(PanelFields.sXFMRImpedance_SharedParameter, "");

                    info.SetInt(PanelFields.iXFMRXRRatio_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
                    info.SetString(PanelFields.sXFMRXRRatio_SharedParameter, "");

                    info.SetInt(PanelFields.iXFMRkVA_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
                    info.SetString(PanelFields.sXFMRkVA_SharedParameter, "");
                    info.SetString(PanelFields.sXFMR_kFactor, "");
                    info.SetInt(PanelFields.iXFMRkFactor_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
                    info.SetString(PanelFields.sXFMRkFactor_SharedParameter, "");

                    info.SetInt(PanelFields.iMainDisconnectType_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
                    info.SetString(PanelFields.sMainDisconnectType_SharedParameter, "");

                    info.SetInt(PanelFields.iSizeMainBreakerTrip_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
                    info.SetString(PanelFields.sSizeMainBreakerTrip_SharedParameter, "");

                    info.SetInt(PanelFields.iSizeMainBreakerFrame_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
                    info.SetString(PanelFields.sSizeMainBreakerFrame_SharedParameter, "");

                    info.SetInt(PanelFields.iUpstreamDescription_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
                    info.SetString(PanelFields.sUpstreamDescription_SharedParameter, "");

                    info.SetInt(PanelFields.iBusAmps_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
                    info.SetString(PanelFields.sBusAmps_SharedParameter, "");
                }

                // Conductor upsizing starts at 0 on both feeders.
                if (version < DMPanelVersion.V2_1_3_BETA5)
                {
                    info.SetInt(DMElementInfoKeys.iVersion, DMPanelVersion.V2_1_3_BETA5); // this number must correspond to the value in DMPanelInfoVersion class

                    info.SetInt(DMElementInfoKeys.iConductorUpsized, 0);
                    info.SetInt(DMElementInfoKeys.iConductorUpsized2, 0);
                }

                // The one-line display option is reset to 0, the value fresh panels also get.
                if (version < DMPanelVersion.V2_2_2)
                {
                    info.SetInt(DMElementInfoKeys.iVersion, DMPanelVersion.V2_2_2); // this number must correspond to the value in DMPanelInfoVersion class

                    info.SetInt(PanelFields.iDisplayOneLine, 0);
                }

                // Upgraded fields are saved only under the same valid-and-modifiable condition as
                // fresh defaults. A record that is already at the latest version reaches neither
                // save call.
                if (panel != null && panel.IsValidObject && panel.Document.IsModifiable)
                {
                    info.SaveDuringTransaction();
                }
            }

            // Every uncached read passes through this check, whether the record is fresh, upgraded
            // or already current. Its return value replaces info, so what is cached and returned
            // is the checked record.
            info = ResetPanelInfoIfCopy(panel, info);
            // The flag is cleared after any save, so the default and upgrade writes do not leave
            // the returned record marked as changed.
            info.bDirty = false;

            if (DistributionEquipment.panelInfoCache != null)
            {
                // The record is stored under the same key the lookup at the top uses. The next
                // call for this panel then returns this object without rereading or upgrading it.
                DistributionEquipment.panelInfoCache.Add(panel.Id.GetIntValue(), info);
            }
            return info;
        }
        #endregion

        #region Circuit Info
        /// <summary>
        /// Returns the circuit's record, using the same default-or-upgrade pattern as panels.
        /// Circuits have no cache and no copy check, and their versions are plain integers up to 8.
        /// </summary>
        public static DMElementInfo GetCircuitInfo(this ElectricalSystem circuit)
        {
            DMElementInfo info = GetElementInfo(circuit);
            int version = info.GetInt(DMElementInfoKeys.iVersion);
            // The circuit version target is a literal. It must equal the highest threshold among
            // the upgrade blocks below. Adding a field means adding a new version block, raising
            // this number to match and adding the same default to the fresh-record branch.
            int latestVersion = 8;

            // A fresh circuit record gets every field stamped at version 8 straight away, so none
            // of the upgrade blocks run for it.
            if (version == 0)
            {
                info.SetInt(DMElementInfoKeys.iVersion, latestVersion);

                // Size indexes start at 0 with empty display strings for breaker, conductor,
                // neutral, ground and conduit.
                info.SetInt(DMElementInfoKeys.iSizeBreaker, 0);
                info.SetString(DMElementInfoKeys.sxWireAmpacityBreaker, "");
                info.SetInt(DMElementInfoKeys.iSizeConductor, 0);
                info.SetString(DMElementInfoKeys.sxWireAmpacityConductor, "");
                info.SetInt(DMElementInfoKeys.iSizeNeutral, 0);
                info.SetString(DMElementInfoKeys.sxWireSizeNeutral, "");
                info.SetInt(DMElementInfoKeys.iSizeGround, 0);
                info.SetString(DMElementInfoKeys.sxWireSizeGround, "");
                info.SetInt(DMElementInfoKeys.iSizeConduit, 0);
                info.SetString(DMElementInfoKeys.sxConduitSize, "");
                info.SetString(DMElementInfoKeys.sConduitFill, "");
                info.SetString(DMElementInfoKeys.sFeederSize, "");

                info.SetInt(DMElementInfoKeys.iSizeBreakerFrame, 0);
                info.SetString(DMElementInfoKeys.sxWireAmpacityBreakerFrame, "");

                info.SetInt(DMElementInfoKeys.iFeederNumber, 0);

                // Description prefix, suffix and replacement start empty.
                info.SetString(DMElementInfoKeys.sCircuitDescriptionPrefix, "");
                info.SetString(DMElementInfoKeys.sCircuitDescriptionSuffix, "");
                info.SetString(DMElementInfoKeys.sCircuitDescriptionReplacement, "");

                info.SetInt(DMElementInfoKeys.iRoomNameInCircuit, 0);

                info.SetInt(DMElementInfoKeys.iCircuitDistanceMethod, -1); // just choose the fault distance if the user wants to do distance based length
                info.SetDouble(DMElementInfoKeys.dCircuitLength, 0);
                info.SetDouble(DMElementInfoKeys.dBuildingAngle, 0);

                // Makeup settings start off at 0, matching what upgraded records receive in the
                // version 5 block.
                info.SetInt(DMElementInfoKeys.iCircuitMakeup, 0);
                info.SetDouble(DMElementInfoKeys.dCircuitMakeup, 0);
                info.SetInt(DMElementInfoKeys.iCircuitMakeupEachDevice, 0);

                info.SetInt(DMElementInfoKeys.iDeviceCount, 0);

                // Ambient temperature option 0 with a value of 30, and conductor option -1, are
                // the same defaults the version 6 block writes.
                info.SetInt(DMElementInfoKeys.iAmbientTemp, 0);
                info.SetDouble(DMElementInfoKeys.dAmbientTemp, 30);

                info.SetInt(DMElementInfoKeys.iSizeConductorOption, -1);
                info.SetInt(DMElementInfoKeys.ixFeederTagGroup, 0);
                info.SetString(DMElementInfoKeys.sCustomFeederId, "");
                info.SetString(DMElementInfoKeys.sxCustomConduitSize, "");
                // Parallel runs default to 1 rather than 0, matching the version 7 block and the
                // panel feeder fields.
                info.SetInt(DMElementInfoKeys.iCustomParallelRuns, 1);
                info.SetInt(DMElementInfoKeys.iConductorUpsized, 0);

                // As with panels, the record is saved only for a valid circuit in a document that
                // is open for changes.
                if (circuit != null && circuit.IsValidObject && circuit.Document.IsModifiable)
                {
                    info.SaveDuringTransaction();
                }
            }
            else if (version < latestVersion)
            {
                // M3.5.1
                if (version < 2)
                {
                    // Each block stamps its version, then writes its fields. The tests use the
                    // original version, so a version-2 circuit runs the blocks for 3 through 8 and
                    // ends at 8.
                    info.SetInt(DMElementInfoKeys.iVersion, 2);

                    info.SetInt(DMElementInfoKeys.iSizeBreakerFrame, 0);
                    info.SetString(DMElementInfoKeys.sxWireAmpacityBreakerFrame, "");
                }

                if (version < 3)
                {
                    info.SetInt(DMElementInfoKeys.iVersion, 3);

                    // The feeder number starts at 0 for circuits upgraded past version 3.
                    info.SetInt(DMElementInfoKeys.iFeederNumber, 0);
                }

                // M3.5.X
                if (version < 4)
                {
                    info.SetInt(DMElementInfoKeys.iVersion, 4);

                    // Circuits upgraded past version 4 get empty description text, no room name
                    // and a reset length and building angle.
                    info.SetString(DMElementInfoKeys.sCircuitDescriptionPrefix, "");
                    info.SetString(DMElementInfoKeys.sCircuitDescriptionSuffix, "");
                    info.SetString(DMElementInfoKeys.sCircuitDescriptionReplacement, "");

                    info.SetInt(DMElementInfoKeys.iRoomNameInCircuit, 0);

                    info.SetInt(DMElementInfoKeys.iCircuitDistanceMethod, -1); // just choose the fault distance if the user wants to do distance based length
                    info.SetDouble(DMElementInfoKeys.dCircuitLength, 0);
                    info.SetDouble(DMElementInfoKeys.dBuildingAngle, 0);
                }

                // M3.5.X.4
                if (version < 5)
                {
                    info.SetInt(DMElementInfoKeys.iVersion, 5);

                    info.SetInt(DMElementInfoKeys.iCircuitMakeup, 0);  // don't take this off because MONSOON OCP Makeup was set to "ON"
                    info.SetDouble(DMElementInfoKeys.dCircuitMakeup, 0);
                    info.SetInt(DMElementInfoKeys.iCircuitMakeupEachDevice, 0);
                }

                if (version < 6)
                {
                    info.SetInt(DMElementInfoKeys.iVersion, 6);

                    // new info for Lucio
                    info.SetInt(DMElementInfoKeys.iDeviceCount, 0);

                    // Ambient temperature 30 with option 0, plus conductor option -1, are added at
                    // version 6.
                    info.SetInt(DMElementInfoKeys.iAmbientTemp, 0);
                    info.SetDouble(DMElementInfoKeys.dAmbientTemp, 30);

                    info.SetInt(DMElementInfoKeys.iSizeConductorOption, -1);
                }

                if (version < 7)
                {
                    info.SetInt(DMElementInfoKeys.iVersion, 7);

                    // Version 7 brings the feeder tag group, custom feeder id, custom conduit size
                    // and one parallel run.
                    info.SetInt(DMElementInfoKeys.ixFeederTagGroup, 0);
                    info.SetString(DMElementInfoKeys.sCustomFeederId, "");
                    info.SetString(DMElementInfoKeys.sxCustomConduitSize, "");
                    info.SetInt(DMElementInfoKeys.iCustomParallelRuns, 1);
                }

                if (version < 8)
                {
                    info.SetInt(DMElementInfoKeys.iVersion, 8);

                    // Version 8 brings conductor upsizing, starting at 0.
                    info.SetInt(DMElementInfoKeys.iConductorUpsized, 0);
                }

                // Upgraded circuit fields are saved under the same valid-and-modifiable condition
                // as fresh defaults.
                if (circuit != null && circuit.IsValidObject && circuit.Document.IsModifiable)
                {
                    info.SaveDuringTransaction();
                }
            }

            // Every returned circuit record is marked clean, including one whose upgraded values
            // were not saved.
            info.bDirty = false;
            return info;
        }
        #endregion Circuit Info

        #region Namespace Functions

        /// <summary>
        /// Reads the record of the family that the instance's type belongs to, reached through
        /// Symbol.Family, rather than the instance's own record.
        /// </summary>
        public static DMElementInfo GetFamilyInfo(this FamilyInstance fi)
        {
            return GetFamilyInfo(fi.Symbol.Family);
        }

        #endregion

    }
}
