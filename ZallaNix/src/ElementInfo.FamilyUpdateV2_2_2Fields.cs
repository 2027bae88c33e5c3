/*
 * Copies settings stored on infoFamily without a type index into the entry for one family type,
 * given by ixFamilyType. Each private method handles one group of related fields. It reads each
 * value through the Get overload without an index and writes it through the Set overload that
 * takes ixFamilyType, using the int, double, bool or string call that matches the field. Some
 * methods copy every time and overwrite whatever the type already held. Others first check the
 * type's own value or a bool marker and return early, so a value already set on the type survives.
 */
#region References
using static ZallaNix.OneLineDiagram;
#endregion


namespace ZallaNix
{
    partial class ElementInfo
    {
        #region 2.2.2

        public partial class FamilyUpdateV2_2_2
        {
            #region Methods

            //<summary>Update v.2.2.2 properties</summary>
            private void UpdateDisconnectType(int ixFamilyType)
            {
                // There is no guard here. Each call overwrites the type's disconnect setting, and
                // the next two lines do the same for its shared-parameter option and name, so
                // calling this twice gives the same result as calling it once.
                infoFamily.SetInt(ixFamilyType, FamilyFields.iPanel_DisconnectType, infoFamily.GetInt(FamilyFields.iPanel_DisconnectType));
                infoFamily.SetInt(ixFamilyType, FamilyFields.iPanel_DisconnectType_SharedParameter, infoFamily.GetInt(FamilyFields.iPanel_DisconnectType_SharedParameter));
                infoFamily.SetString(ixFamilyType, FamilyFields.sPanel_DisconnectType_SharedParameter, infoFamily.GetString(FamilyFields.sPanel_DisconnectType_SharedParameter));
            }
            /// <summary>
            /// Copies bus amps, its shared-parameter option and its name only once per type, using
            /// the type's own bPanel_BusAmps as the marker that the copy happened.
            /// </summary>
            private void UpdateBusAmps(int ixFamilyType)
            {
                // Once the marker is true, the type keeps its current bus amps values on every
                // later call, even if they were changed after the first copy.
                if (infoFamily.GetBool(ixFamilyType, FamilyFields.bPanel_BusAmps))
                    return;
                // The marker is set before the values are copied, so a second call for the same
                // ixFamilyType stops at the check above.
                infoFamily.SetBool(ixFamilyType, FamilyFields.bPanel_BusAmps, true);

                infoFamily.SetInt(ixFamilyType, FamilyFields.iPanel_BusAmps, infoFamily.GetInt(FamilyFields.iPanel_BusAmps));
                infoFamily.SetInt(ixFamilyType, FamilyFields.iPanel_BusAmps_SharedParameter, infoFamily.GetInt(FamilyFields.iPanel_BusAmps_SharedParameter));
                infoFamily.SetString(ixFamilyType, FamilyFields.sPanel_BusAmps_SharedParameter, infoFamily.GetString(FamilyFields.sPanel_BusAmps_SharedParameter));
            }
            /// <summary>
            /// Copies the downstream OCP family index and its family and type names, but only onto
            /// a type whose index is still at the default.
            /// </summary>
            private void UpdateDownstreamGraphicAndType(int ixFamilyType)
            {
                // For example, if the type's iFamily equals DownstreamOCPFieldValue.iDefault, the
                // three values below are copied. Any other value counts as a choice already made
                // for the type, and nothing is touched.
                if (infoFamily.GetInt(ixFamilyType, DownstreamOCPFieldName.iFamily) != DownstreamOCPFieldValue.iDefault)
                    return;

                // If the value copied here is itself iDefault, a later call passes the guard again
                // and recopies all three fields.
                infoFamily.SetInt(ixFamilyType, DownstreamOCPFieldName.iFamily, infoFamily.GetInt(DownstreamOCPFieldName.iFamily));
                infoFamily.SetString(ixFamilyType, DownstreamOCPFieldName.sFamily, infoFamily.GetString(DownstreamOCPFieldName.sFamily));
                infoFamily.SetString(ixFamilyType, DownstreamOCPFieldName.sType, infoFamily.GetString(DownstreamOCPFieldName.sType));
            }
            /// <summary>
            /// Uses the same default-guarded copy as the downstream OCP method, applied to the
            /// one-line fields suffixed 2.
            /// </summary>
            private void UpdateSingleLineGraphicAndType2(int ixFamilyType)
            {
                if (infoFamily.GetInt(ixFamilyType, OneLineFieldName.iOneLineFamily2) != OneLineFieldValue.iDefault)
                    return;

                infoFamily.SetInt(ixFamilyType, OneLineFieldName.iOneLineFamily2, infoFamily.GetInt(OneLineFieldName.iOneLineFamily2));
                infoFamily.SetString(ixFamilyType, OneLineFieldName.sOneLineFamily2, infoFamily.GetString(OneLineFieldName.sOneLineFamily2));
                infoFamily.SetString(ixFamilyType, OneLineFieldName.sOneLineType2, infoFamily.GetString(OneLineFieldName.sOneLineType2));
            }
            private void UpdateIGConductor(int ixFamilyType)
            {
                // Only the int is copied for this field; unlike ground and neutral below, no size
                // string comes with it.
                infoFamily.SetInt(ixFamilyType, DistributionEquipmentField.iIG, infoFamily.GetInt(DistributionEquipmentField.iIG));
            }
            private void UpdateGround(int ixFamilyType)
            {
                // The ground choice and its size string are written one after the other so the
                // type receives both from the same source.
                infoFamily.SetInt(ixFamilyType, DistributionEquipmentField.iGround, infoFamily.GetInt(DistributionEquipmentField.iGround));
                infoFamily.SetString(ixFamilyType, DistributionEquipmentField.sGroundSize, infoFamily.GetString(DistributionEquipmentField.sGroundSize));
            }
            private void UpdateNeutral (int ixFamilyType)
            {
                // The neutral choice and its size string are copied together on every call, with
                // no check of the type's current values.
                infoFamily.SetInt(ixFamilyType, DistributionEquipmentField.iNeutral, infoFamily.GetInt(DistributionEquipmentField.iNeutral));
                infoFamily.SetString(ixFamilyType, DistributionEquipmentField.sNeutralSize, infoFamily.GetString(DistributionEquipmentField.sNeutralSize));
            }
            private void UpdateUpstreamSuffix(int ixFamilyType)
            {
                // The suffix text has no int of its own, so only the shared-parameter settings
                // below come as an int and string pair.
                infoFamily.SetString(ixFamilyType, FamilyFields.sDE_upstreamSuffix, infoFamily.GetString(FamilyFields.sDE_upstreamSuffix));

                infoFamily.SetInt(ixFamilyType, FamilyFields.iDE_upstreamSuffix_SharedParameter, infoFamily.GetInt(FamilyFields.iDE_upstreamSuffix_SharedParameter));
                infoFamily.SetString(ixFamilyType, FamilyFields.sDE_upstreamSuffix_SharedParameter, infoFamily.GetString(FamilyFields.sDE_upstreamSuffix_SharedParameter));
            }
            private void UpdateUpstreamPrefix(int ixFamilyType)
            {
                infoFamily.SetString(ixFamilyType, FamilyFields.sDE_upstreamPrefix, infoFamily.GetString(FamilyFields.sDE_upstreamPrefix));

                infoFamily.SetInt(ixFamilyType, FamilyFields.iDE_upstreamPrefix_SharedParameter, infoFamily.GetInt(FamilyFields.iDE_upstreamPrefix_SharedParameter));
                infoFamily.SetString(ixFamilyType, FamilyFields.sDE_upstreamPrefix_SharedParameter, infoFamily.GetString(FamilyFields.sDE_upstreamPrefix_SharedParameter));
            }
            private void UpdateUpstreamDescription(int ixFamilyType)
            {
                // Unlike the prefix and suffix, the description carries an int next to its text.
                // That gives four fields: two for the value and two for its shared parameter.
                infoFamily.SetInt(ixFamilyType, FamilyFields.iDE_upstreamDescription, infoFamily.GetInt(FamilyFields.iDE_upstreamDescription));
                infoFamily.SetString(ixFamilyType, FamilyFields.sDE_upstreamDescription, infoFamily.GetString(FamilyFields.sDE_upstreamDescription));


                infoFamily.SetInt(ixFamilyType, FamilyFields.iDE_upstreamDescription_SharedParameter, infoFamily.GetInt(FamilyFields.iDE_upstreamDescription_SharedParameter));
                infoFamily.SetString(ixFamilyType, FamilyFields.sDE_upstreamDescription_SharedParameter, infoFamily.GetString(FamilyFields.sDE_upstreamDescription_SharedParameter));
            }
            private void UpdateMotorXR(int ixFamilyType)
            {
                // The motor XR choice is an int and its custom value is a double; both are
                // overwritten on each call.
                infoFamily.SetInt(ixFamilyType, FamilyFields.iEqu_motorXR, infoFamily.GetInt(FamilyFields.iEqu_motorXR));
                infoFamily.SetDouble(ixFamilyType, FamilyFields.dEqu_customMotorXR, infoFamily.GetDouble(FamilyFields.dEqu_customMotorXR));
            }
            private void UpdateMotorMultiplier(int ixFamilyType)
            {
                // Follows the same int-plus-double pattern as the XR method, for the motor
                // multiplier.
                infoFamily.SetInt(ixFamilyType, FamilyFields.iEqu_motorMultiplier, infoFamily.GetInt(FamilyFields.iEqu_motorMultiplier));
                infoFamily.SetDouble(ixFamilyType, FamilyFields.dEqu_customMotorMultiplier, infoFamily.GetDouble(FamilyFields.dEqu_customMotorMultiplier));
            }
            private void UpdateConductor(int ixFamilyType)
            {
                // The wire size is copied along with its shared-parameter option and name,
                // overwriting the type each time.
                infoFamily.SetInt(ixFamilyType, FamilyFields.iEqu_wireSize, infoFamily.GetInt(FamilyFields.iEqu_wireSize));

                infoFamily.SetInt(ixFamilyType, FamilyFields.iEqu_wireSize_SharedParameter, infoFamily.GetInt(FamilyFields.iEqu_wireSize_SharedParameter));
                infoFamily.SetString(ixFamilyType, FamilyFields.sEqu_wireSize_SharedParameter, infoFamily.GetString(FamilyFields.sEqu_wireSize_SharedParameter));
            }
            private void UpdateOcpTrip(int ixFamilyType)
            {
                // The breaker size is held as an int here, while MOCP, MCA and FLA below are held
                // as doubles.
                infoFamily.SetInt(ixFamilyType, FamilyFields.iEqu_breakerSize, infoFamily.GetInt(FamilyFields.iEqu_breakerSize));

                infoFamily.SetInt(ixFamilyType, FamilyFields.iEqu_breakerSize_SharedParameter, infoFamily.GetInt(FamilyFields.iEqu_breakerSize_SharedParameter));
                infoFamily.SetString(ixFamilyType, FamilyFields.sEqu_breakerSize_SharedParameter, infoFamily.GetString(FamilyFields.sEqu_breakerSize_SharedParameter));
            }
            private void UpdateMOCP(int ixFamilyType)
            {
                // MOCP, MCA and FLA share one shape: a double value, then a shared-parameter int
                // option and string name.
                infoFamily.SetDouble(ixFamilyType, FamilyFields.dMOCP, infoFamily.GetDouble(FamilyFields.dMOCP));

                infoFamily.SetInt(ixFamilyType, FamilyFields.iMOCP_SharedParameter, infoFamily.GetInt(FamilyFields.iMOCP_SharedParameter));
                infoFamily.SetString(ixFamilyType, FamilyFields.sMOCP_SharedParameter, infoFamily.GetString(FamilyFields.sMOCP_SharedParameter));
            }
            private void UpdateMca(int ixFamilyType)
            {
                infoFamily.SetDouble(ixFamilyType, FamilyFields.dMCA, infoFamily.GetDouble(FamilyFields.dMCA));

                infoFamily.SetInt(ixFamilyType, FamilyFields.iMCA_SharedParameter, infoFamily.GetInt(FamilyFields.iMCA_SharedParameter));
                infoFamily.SetString(ixFamilyType, FamilyFields.sMCA_SharedParameter, infoFamily.GetString(FamilyFields.sMCA_SharedParameter));
            }
            private void UpdateFla(int ixFamilyType)
            {
                infoFamily.SetDouble(ixFamilyType, FamilyFields.dFLA, infoFamily.GetDouble(FamilyFields.dFLA));

                infoFamily.SetInt(ixFamilyType, FamilyFields.iFLA_SharedParameter, infoFamily.GetInt(FamilyFields.iFLA_SharedParameter));
                infoFamily.SetString(ixFamilyType, FamilyFields.sFLA_SharedParameter, infoFamily.GetString(FamilyFields.sFLA_SharedParameter));
            }
            private void UpdateFeederIdGraphicAndType(int ixFamilyType)
            {
                // Same guard as the downstream OCP method: a type whose feeder ID family index is
                // not FeederIdFieldValue.iDefault keeps its index and both names.
                if (infoFamily.GetInt(ixFamilyType, FeederIdFieldName.iFamily) != FeederIdFieldValue.iDefault)
                    return;

                infoFamily.SetInt(ixFamilyType, FeederIdFieldName.iFamily, infoFamily.GetInt(FeederIdFieldName.iFamily));
                infoFamily.SetString(ixFamilyType, FeederIdFieldName.sFamily, infoFamily.GetString(FeederIdFieldName.sFamily));
                infoFamily.SetString(ixFamilyType, FeederIdFieldName.sType, infoFamily.GetString(FeederIdFieldName.sType));
            }
            private void UpdateOcpGraphicAndType(int ixFamilyType)
            {
                // A type already holding a non-default OCP family index is left unchanged.
                if (infoFamily.GetInt(ixFamilyType, OCPFieldName.iFamily) != OCPFieldValue.iDefault)
                    return;

                infoFamily.SetInt(ixFamilyType, OCPFieldName.iFamily, infoFamily.GetInt(OCPFieldName.iFamily));
                infoFamily.SetString(ixFamilyType, OCPFieldName.sFamily, infoFamily.GetString(OCPFieldName.sFamily));
                infoFamily.SetString(ixFamilyType, OCPFieldName.sType, infoFamily.GetString(OCPFieldName.sType));
            }
            /// <summary>
            /// Handles the one-line fields suffixed 0. This guard and the one for suffix 2 each
            /// check their own int, so one set can be copied while the other is kept.
            /// </summary>
            private void UpdateSingleLineGraphicAndType(int ixFamilyType)
            {
                if (infoFamily.GetInt(ixFamilyType, OneLineFieldName.iOneLineFamily0) != OneLineFieldValue.iDefault)
                    return;

                infoFamily.SetInt(ixFamilyType, OneLineFieldName.iOneLineFamily0, infoFamily.GetInt(OneLineFieldName.iOneLineFamily0));
                infoFamily.SetString(ixFamilyType, OneLineFieldName.sOneLineFamily0, infoFamily.GetString(OneLineFieldName.sOneLineFamily0));
                infoFamily.SetString(ixFamilyType, OneLineFieldName.sOneLineType0, infoFamily.GetString(OneLineFieldName.sOneLineType0));
            }
            private void UpdateShowOnOneLine(int ixFamilyType)
            {
                // Zero on the type counts as unset. For example, if the type holds 0 and the
                // family holds 1, the type becomes 1. If the type holds 1, it is kept even when
                // the family holds 0.
                if (infoFamily.GetInt(ixFamilyType, FamilyFields.iShowOnOneLine) != 0)
                    return;

                infoFamily.SetInt(ixFamilyType, FamilyFields.iShowOnOneLine, infoFamily.GetInt(FamilyFields.iShowOnOneLine));
            }
            private void UpdateIsolatedGround(int ixFamilyType)
            {
                // Same zero-means-unset rule as above, applied to the device IG field.
                if (infoFamily.GetInt(ixFamilyType, FamilyFields.device_iIG) != 0)
                    return;

                infoFamily.SetInt(ixFamilyType, FamilyFields.device_iIG, infoFamily.GetInt(FamilyFields.device_iIG));
            }
            /// <summary>
            /// Copies the circuit description settings at most once, behind two independent early
            /// exits.
            /// </summary>
            private void UpdateCircuitDescription(int ixFamilyType)
            {
                // A type whose shared-parameter option is already iSharedParameter_UseParameter is
                // skipped entirely, and its marker is not set either.
                if (infoFamily.GetInt(ixFamilyType, FamilyFields.iCircuitDescription_SharedParameter) == FamilyOptions.iSharedParameter_UseParameter)
                    return;

                // The bTypeCircuitDescription marker records an earlier copy, so values edited on
                // the type afterwards are not replaced.
                if (infoFamily.GetBool(ixFamilyType, FamilyFields.bTypeCircuitDescription))
                    return;
                // Setting the marker before copying means that even if the copied option is not
                // iSharedParameter_UseParameter, the next call still stops at the marker check.
                infoFamily.SetBool(ixFamilyType, FamilyFields.bTypeCircuitDescription, true);

                // This copy can change the option that the first guard reads. Once it matches
                // iSharedParameter_UseParameter, later calls return at that first check.
                infoFamily.SetInt(ixFamilyType, FamilyFields.iCircuitDescription_SharedParameter, infoFamily.GetInt(FamilyFields.iCircuitDescription_SharedParameter));
                infoFamily.SetString(ixFamilyType, FamilyFields.sCircuitDescription_SharedParameter, infoFamily.GetString(FamilyFields.sCircuitDescription_SharedParameter));
                infoFamily.SetString(ixFamilyType, FamilyFields.sCircuitDescription, infoFamily.GetString(FamilyFields.sCircuitDescription));
            }
            #endregion// Methods
        }
        #endregion // 2.2.2
    }
}
