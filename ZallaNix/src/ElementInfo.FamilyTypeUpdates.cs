/*
 * Moves the settings stored for a family into per-type slots of infoFamily as part of upgrading
 * stored family data. NewFamilyTypeCheck holds small writers that each fill one type's slot with
 * fixed defaults. BusAmps is the exception: it can instead take the type's busbar current from the
 * Revit family type. FamilyUpdateV2_2_2 and FamilyUpdateV2_2_3 are used only through their static
 * entry points. Each constructor collects the type indices, from FamilyManager.Types or, if that
 * throws Revit's InvalidOperationException, from the family's symbols. The chosen pass then walks
 * that list: V2_2_2 copies record-wide values into each type slot, and V2_2_3 derives riser
 * graphic fields from the one-line graphic fields.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace ZallaNix
{
    partial class ElementInfo
    {
        public partial class NewFamilyTypeCheck
        {
            /// <summary>
            /// Writes the disconnect frame defaults into one type's slot: setting 2, ampacity 100,
            /// shared-parameter mode set to standard input and an empty parameter name. Like every
            /// writer in this class, it overwrites whatever the slot held before.
            /// </summary>
            private void DisconnectFrame(int ixFamilyType)
            {
                infoFamily.SetInt(ixFamilyType, FamilyFields.iPanel_DisconnectFrameSetting, 2);
                infoFamily.SetInt(ixFamilyType, FamilyFields.iPanel_DisconnectFrameAmpacity, 100);
                infoFamily.SetInt(ixFamilyType, FamilyFields.iPanel_DisconnectFrame_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
                infoFamily.SetString(ixFamilyType, FamilyFields.sPanel_DisconnectFrame_SharedParameter, "");
            }
            /// <summary>
            /// Sets the type's transformer kVA to 75.0 and resets its shared-parameter link to
            /// standard input with no parameter name.
            /// </summary>
            private void kVA(int ixFamilyType)
            {
                infoFamily.SetDouble(ixFamilyType, FamilyFields.dXFMR_kVAValue, 75.0);
                infoFamily.SetInt(ixFamilyType, FamilyFields.iXFMR_kVAValue_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
                infoFamily.SetString(ixFamilyType, FamilyFields.sXFMR_kVAValue_SharedParameter, "");
            }
            /// <summary>
            /// Stores k-factor option 1 with empty text, plus a standard-input shared-parameter
            /// mode and a blank parameter name.
            /// </summary>
            private void kFactor(int ixFamilyType)
            {
                infoFamily.SetInt(ixFamilyType, FamilyFields.iXFMR_kFactor, 1);
                infoFamily.SetString(ixFamilyType, FamilyFields.sXFMR_kFactor, "");
                infoFamily.SetInt(ixFamilyType, FamilyFields.iXFMR_kFactor_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
                infoFamily.SetString(ixFamilyType, FamilyFields.sXFMR_kFactor_SharedParameter, "");
            }
            /// <summary>
            /// Stores impedance selection 0 together with a custom value of 1.75, so the custom
            /// value is already in place if the selection changes later.
            /// </summary>
            private void Impedance(int ixFamilyType)
            {
                infoFamily.SetInt(ixFamilyType, FamilyFields.iXFMR_impedance, 0);
                infoFamily.SetDouble(ixFamilyType, FamilyFields.dXFMR_customImpedance, 1.75);
                infoFamily.SetInt(ixFamilyType, FamilyFields.iXFMR_impedance_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
                infoFamily.SetString(ixFamilyType, FamilyFields.sXFMR_impedance_SharedParameter, "");
            }
            /// <summary>
            /// Same pattern as Impedance: selection 0, custom X/R value 5.0, standard-input shared
            /// parameter with a blank name.
            /// </summary>
            private void XR(int ixFamilyType)
            {
                infoFamily.SetInt(ixFamilyType, FamilyFields.iXFMR_xr, 0);
                infoFamily.SetDouble(ixFamilyType, FamilyFields.dXFMR_customXR, 5.0);
                infoFamily.SetInt(ixFamilyType, FamilyFields.iXFMR_xr_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
                infoFamily.SetString(ixFamilyType, FamilyFields.sXFMR_xr_SharedParameter, "");
            }
            /// <summary>
            /// Clears the upstream prefix text and resets its shared-parameter mode and name.
            /// </summary>
            private void UpstreamPrefix(int ixFamilyType)
            {
                infoFamily.SetString(ixFamilyType, FamilyFields.sDE_upstreamPrefix, "");
                infoFamily.SetInt(ixFamilyType, FamilyFields.iDE_upstreamPrefix_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
                infoFamily.SetString(ixFamilyType, FamilyFields.sDE_upstreamPrefix_SharedParameter, "");
            }
            /// <summary>
            /// Stores upstream description selection 0 with empty text, and resets the
            /// shared-parameter mode and name.
            /// </summary>
            private void UpstreamDescription(int ixFamilyType)
            {
                infoFamily.SetInt(ixFamilyType, FamilyFields.iDE_upstreamDescription, 0);
                infoFamily.SetString(ixFamilyType, FamilyFields.sDE_upstreamDescription, "");
                infoFamily.SetInt(ixFamilyType, FamilyFields.iDE_upstreamDescription_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
                infoFamily.SetString(ixFamilyType, FamilyFields.sDE_upstreamDescription_SharedParameter, "");
            }

            /// <summary>
            /// Turns bus amps on for the type and then chooses the amp value. It starts from the
            /// value stored without a type index. When IsFamily is set, it replaces that value with
            /// the matching Revit type's busbar current if the two differ. Example: a stored value
            /// of 200 and a type busbar current of 225.0 give 225 in the type slot. With no busbar
            /// parameter, the stored 200 is kept.
            /// </summary>
            private void BusAmps(int ixFamilyType)
            {
                infoFamily.SetBool(ixFamilyType, FamilyFields.bPanel_BusAmps, true);
                infoFamily.SetInt(ixFamilyType, FamilyFields.iPanel_BusAmps_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
                infoFamily.SetString(ixFamilyType, FamilyFields.sPanel_BusAmps_SharedParameter, "");

                // Read without a type index, so this is the record-wide value; it is the fallback
                // when no Revit value is found or the values already agree.
                int iPanel_BusAmps = infoFamily.GetInt(ElementInfo.FamilyFields.iPanel_BusAmps);

                // The Revit type lookup runs only when IsFamily is set; otherwise the record-wide
                // amps are written unchanged.
                if (IsFamily)
                {
                    FamilyType familyType = null;
                    // Finds the Revit family type whose name maps, through the DMFamily.TypeName
                    // key, to the index being written. Names with no stored index are passed over,
                    // and the first match ends the search.
                    foreach (FamilyType familyTypePre in f.Document.FamilyManager.Types)
                    {
                        if (infoFamily.TryGetInt(DMFamily.TypeName(familyTypePre.Name), out int ixFamilyTypeCheck))
                        {
                            if (ixFamilyTypeCheck == ixFamilyType)
                            {
                                familyType = familyTypePre;
                                break;
                            }
                        }
                    }

                    // ELEC_BUSBAR_CURRENT is the built-in busbar rating parameter; the null check
                    // covers a family that does not have it, leaving CurrentSetting empty.
                    FamilyParameter familyParameter = f.Document.FamilyManager.get_Parameter(BuiltInParameter.ELEC_BUSBAR_CURRENT);
                    double? CurrentSetting = null;
                    if (familyParameter != null)
                    {
                        // AsDouble yields a nullable double, so a type with no value for the
                        // parameter also leaves CurrentSetting empty and the fallback stands.
                        CurrentSetting = familyType.AsDouble(familyParameter);
                    }

                    // The int is lifted to double? for the comparison; an empty setting or an
                    // equal value leaves iPanel_BusAmps as read above.
                    if (CurrentSetting.HasValue && CurrentSetting != iPanel_BusAmps)
                    {
                        // Convert.ToInt32 rounds to the nearest integer, with halves going to the
                        // even number: 225.4 becomes 225 and 100.5 becomes 100.
                        iPanel_BusAmps = Convert.ToInt32(CurrentSetting);
                    }
                }
                // Written last so that the type slot receives either the Revit value or the
                // record-wide fallback.
                infoFamily.SetInt(ixFamilyType, FamilyFields.iPanel_BusAmps, iPanel_BusAmps);
            }
            /// <summary>
            /// Stores motor X/R selection 0 with a custom value of 5.0.
            /// </summary>
            private void MotorXR(int ixFamilyType)
            {
                infoFamily.SetInt(ixFamilyType, FamilyFields.iEqu_motorXR, 0);
                infoFamily.SetDouble(ixFamilyType, FamilyFields.dEqu_customMotorXR, 5.0);
            }
            /// <summary>
            /// Stores motor multiplier selection 0 with a custom multiplier of 4.0.
            /// </summary>
            private void MotorMultiplier(int ixFamilyType)
            {
                infoFamily.SetInt(ixFamilyType, FamilyFields.iEqu_motorMultiplier, 0);
                infoFamily.SetDouble(ixFamilyType, FamilyFields.dEqu_customMotorMultiplier, 4.0);
            }
            /// <summary>
            /// Sets the wire size selection to 5, clears the custom wire size text and resets the
            /// shared-parameter mode and name.
            /// </summary>
            private void Conductor(int ixFamilyType)
            {
                infoFamily.SetInt(ixFamilyType, FamilyFields.iEqu_wireSize, 5);
                infoFamily.SetString(ixFamilyType, FamilyFields.sxEqu_customWireSize, "");
                infoFamily.SetInt(ixFamilyType, FamilyFields.iEqu_wireSize_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
                infoFamily.SetString(ixFamilyType, FamilyFields.sEqu_wireSize_SharedParameter, "");
            }
            /// <summary>
            /// Sets the breaker size selection to 6, clears the custom breaker text and resets the
            /// shared-parameter mode and name.
            /// </summary>
            private void OcpTrip(int ixFamilyType)
            {
                infoFamily.SetInt(ixFamilyType, FamilyFields.iEqu_breakerSize, 6);
                infoFamily.SetString(ixFamilyType, FamilyFields.sxEqu_customBreakerSize, "");
                infoFamily.SetInt(ixFamilyType, FamilyFields.iEqu_breakerSize_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
                infoFamily.SetString(ixFamilyType, FamilyFields.sEqu_breakerSize_SharedParameter, "");
            }

            /// <summary>
            /// Zeroes the type's MOCP value and resets its shared-parameter mode and name.
            /// </summary>
            private void MOCP(int ixFamilyType)
            {
                infoFamily.SetDouble(ixFamilyType, FamilyFields.dMOCP, 0.0);
                infoFamily.SetInt(ixFamilyType, FamilyFields.iMOCP_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
                infoFamily.SetString(ixFamilyType, FamilyFields.sMOCP_SharedParameter, "");
            }
            /// <summary>
            /// Zeroes the type's MCA value and resets its shared-parameter mode and name.
            /// </summary>
            private void Mca(int ixFamilyType)
            {
                infoFamily.SetDouble(ixFamilyType, FamilyFields.dMCA, 0.0);
                infoFamily.SetInt(ixFamilyType, FamilyFields.iMCA_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
                infoFamily.SetString(ixFamilyType, FamilyFields.sMCA_SharedParameter, "");
            }
            /// <summary>
            /// Zeroes the type's FLA value and resets its shared-parameter mode and name.
            /// </summary>
            private void Fla(int ixFamilyType)
            {
                infoFamily.SetDouble(ixFamilyType, FamilyFields.dFLA, 0.0);
                infoFamily.SetInt(ixFamilyType, FamilyFields.iFLA_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
                infoFamily.SetString(ixFamilyType, FamilyFields.sFLA_SharedParameter, "");
            }
            /// <summary>
            /// Calls GetBool for the type's equipment-custom and override-family flags, each with
            /// true as the extra argument. The returned values are not kept, so any effect comes
            /// from what that overload does with the argument.
            /// </summary>
            private void Overrides(int ixFamilyType)
            {
                infoFamily.GetBool(ixFamilyType, FamilyFields.bEqu_custom, true);
                infoFamily.GetBool(ixFamilyType, FamilyFields.bDE_overrideFamily, true);
            }

            /// <summary>
            /// Puts the feeder ID graphic choice back to its default value and blanks the family
            /// and type names that go with it.
            /// </summary>
            private void FeederIdGraphicAndType(int ixFamilyType)
            {
                infoFamily.SetInt(ixFamilyType, OneLineDiagram.FeederIdFieldName.iFamily, OneLineDiagram.FeederIdFieldValue.iDefault);
                infoFamily.SetString(ixFamilyType, OneLineDiagram.FeederIdFieldName.sFamily, ""); // Not needed
                infoFamily.SetString(ixFamilyType, OneLineDiagram.FeederIdFieldName.sType, ""); // Not needed
            }
            /// <summary>
            /// Puts the OCP graphic choice back to its default value and blanks its family and type
            /// names.
            /// </summary>
            private void OcpGraphicAndType(int ixFamilyType)
            {
                infoFamily.SetInt(ixFamilyType, OneLineDiagram.OCPFieldName.iFamily, OneLineDiagram.OCPFieldValue.iDefault);
                infoFamily.SetString(ixFamilyType, OneLineDiagram.OCPFieldName.sFamily, ""); // Not needed
                infoFamily.SetString(ixFamilyType, OneLineDiagram.OCPFieldName.sType, ""); // Not needed
            }

            /// <summary>
            /// Uses the downstream OCP field names but the OCPFieldValue default, so the downstream
            /// choice gets the same default as the OCP graphic.
            /// </summary>
            private void DownstreamGraphicAndType(int ixFamilyType)
            {
                infoFamily.SetInt(ixFamilyType, OneLineDiagram.DownstreamOCPFieldName.iFamily, OneLineDiagram.OCPFieldValue.iDefault);
                infoFamily.SetString(ixFamilyType, OneLineDiagram.DownstreamOCPFieldName.sFamily, ""); // Not needed
                infoFamily.SetString(ixFamilyType, OneLineDiagram.DownstreamOCPFieldName.sType, ""); // Not needed
            }
            /// <summary>
            /// Resets one-line slot 0 to its default choice and blanks its family and type names.
            /// </summary>
            private void SingleLineGraphicAndType(int ixFamilyType)
            {
                infoFamily.SetInt(ixFamilyType, OneLineDiagram.OneLineFieldName.iOneLineFamily0, OneLineDiagram.OneLineFieldValue.iDefault);
                infoFamily.SetString(ixFamilyType, OneLineDiagram.OneLineFieldName.sOneLineFamily0, ""); // Not needed
                infoFamily.SetString(ixFamilyType, OneLineDiagram.OneLineFieldName.sOneLineType0, ""); // Not needed
            }
            /// <summary>
            /// Unlike slot 0, one-line slot 2 keeps names: the family and type names are copied
            /// from the values stored without a type index, while the choice is reset to the
            /// default.
            /// </summary>
            private void SingleLineGraphicAndType2(int ixFamilyType)
            {
                infoFamily.SetInt(ixFamilyType, OneLineDiagram.OneLineFieldName.iOneLineFamily2, OneLineDiagram.OneLineFieldValue.iDefault);
                infoFamily.SetString(ixFamilyType, OneLineDiagram.OneLineFieldName.sOneLineFamily2, infoFamily.GetString(OneLineDiagram.OneLineFieldName.sOneLineFamily2));
                infoFamily.SetString(ixFamilyType, OneLineDiagram.OneLineFieldName.sOneLineType2, infoFamily.GetString(OneLineDiagram.OneLineFieldName.sOneLineType2));
            }
            /// <summary>
            /// Sets the show-on-one-line option for the type to 0.
            /// </summary>
            private void ShowOnOneLine(int ixFamilyType)
            {
                infoFamily.SetInt(ixFamilyType, FamilyFields.iShowOnOneLine, 0);
            }
            /// <summary>
            /// Turns on the type's circuit description flag, resets its shared-parameter mode and
            /// name and clears the description text.
            /// </summary>
            private void CircuitDescription(int ixFamilyType)
            {
                infoFamily.SetBool(ixFamilyType, FamilyFields.bTypeCircuitDescription, true);
                infoFamily.SetInt(ixFamilyType, FamilyFields.iCircuitDescription_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
                infoFamily.SetString(ixFamilyType, FamilyFields.sCircuitDescription_SharedParameter, "");
                infoFamily.SetString(ixFamilyType, FamilyFields.sCircuitDescription, "");
            }
            /// <summary>
            /// Sets the isolated ground device option for the type to 2.
            /// </summary>
            private void IsolatedGround(int ixfamilyType)
            {
                infoFamily.SetInt(ixfamilyType, FamilyFields.device_iIG, 2);
            }
        }
        /// <summary>
        /// One-shot pass objects that can be created only through Update or UpdateBeta2. Each call
        /// gathers the type indices once and runs a single pass over them.
        /// </summary>
        public class FamilyUpdateV2_2_3
        {
            /// <summary>
            /// Derives riser slots 0 and 2 from one-line slots 0 and 2 for every collected type.
            /// </summary>
            public static void Update(Family f, DMElementInfo infoFamily)
            {
                FamilyUpdateV2_2_3 familyUpdateV2_2_3 = new FamilyUpdateV2_2_3(f, infoFamily);
                familyUpdateV2_2_3.AddNewFields();
            }
            /// <summary>
            /// Copies slot 0 into slot 1. If Update has already run on the same record, slot 1
            /// receives the riser values that Update derived.
            /// </summary>
            public static void UpdateBeta2(Family f, DMElementInfo infoFamily)
            {
                FamilyUpdateV2_2_3 familyUpdateV2_2_3 = new FamilyUpdateV2_2_3(f, infoFamily);
                familyUpdateV2_2_3.AddNewFieldsBeta2();
            }

            /// <summary>
            /// Indices of the family's types in infoFamily, in the order Revit lists the types; the
            /// constructor fills it, and the passes only read it.
            /// </summary>
            private List<int> ixFamilyTypeList { get; set; } = new List<int>();
            /// <summary>
            /// First tries the document's FamilyManager types and skips names with no stored index.
            /// If that throws Revit's InvalidOperationException, it walks the family's symbols
            /// instead and reads each index with GetInt, without checking that it is present.
            /// </summary>
            private FamilyUpdateV2_2_3(Family f, DMElementInfo infoFamily)
            {
                this.infoFamily = infoFamily;
                this.f = f;
                try
                {
                    foreach (FamilyType familyType in f.Document.FamilyManager.Types)
                    {
                        // TypeName turns the type's name into the key under which infoFamily
                        // stores that type's index.
                        if (!infoFamily.TryGetInt(DMFamily.TypeName(familyType.Name), out int ixFamilyType)) continue;
                        ixFamilyTypeList.Add(ixFamilyType);
                    }
                }
                catch (Autodesk.Revit.Exceptions.InvalidOperationException)
                {
                    // Fallback path: the family's symbol ids stand in for the FamilyManager types.
                    foreach (ElementId elementId in f.GetFamilySymbolIds())
                    {
                        // Ids that do not resolve to a FamilySymbol are skipped.
                        if (f.Document.GetElement(elementId) is FamilySymbol familySymbol)
                        {
                            int ixFamilyType = infoFamily.GetInt(DMFamily.TypeName(familySymbol.Name));
                            ixFamilyTypeList.Add(ixFamilyType);
                        }
                    }
                }
            }
            private DMElementInfo infoFamily { get; set; }
            private Family f { get; set; }
            /// <summary>
            /// For each type, copies the slot 0 one-line and riser choice, family name and type
            /// name into slot 1, overwriting slot 1; slot 2 is left alone.
            /// </summary>
            private void AddNewFieldsBeta2()
            {
                foreach (int ixFamilyType in ixFamilyTypeList)
                {
                    infoFamily.SetInt(ixFamilyType, OneLineDiagram.OneLineFieldName.iOneLineFamily1, infoFamily.GetInt(ixFamilyType, OneLineDiagram.OneLineFieldName.iOneLineFamily0));
                    infoFamily.SetString(ixFamilyType, OneLineDiagram.OneLineFieldName.sOneLineFamily1, infoFamily.GetString(ixFamilyType, OneLineDiagram.OneLineFieldName.sOneLineFamily0));
                    infoFamily.SetString(ixFamilyType, OneLineDiagram.OneLineFieldName.sOneLineType1, infoFamily.GetString(ixFamilyType, OneLineDiagram.OneLineFieldName.sOneLineType0));

                    infoFamily.SetInt(ixFamilyType, OneLineDiagram.OneLineFieldName.iRiserFamily1, infoFamily.GetInt(ixFamilyType, OneLineDiagram.OneLineFieldName.iRiserFamily0));
                    infoFamily.SetString(ixFamilyType, OneLineDiagram.OneLineFieldName.sRiserFamily1, infoFamily.GetString(ixFamilyType, OneLineDiagram.OneLineFieldName.sRiserFamily0));
                    infoFamily.SetString(ixFamilyType, OneLineDiagram.OneLineFieldName.sRiserType1, infoFamily.GetString(ixFamilyType, OneLineDiagram.OneLineFieldName.sRiserType0));
                }
            }
            /// <summary>
            /// For each type, first makes riser slot 0 mirror one-line slot 0 and riser slot 2
            /// mirror one-line slot 2. Custom one-line families then get a riser family name
            /// remapped from their top or bottom variant, and a riser type recomputed from that
            /// name.
            /// </summary>
            private void AddNewFields()
            {
                foreach (int ixFamilyType in ixFamilyTypeList)
                {
                    // The slot 0 choice decides where the riser values come from and whether the
                    // custom remap below runs.
                    int iOneLineFamily0 = infoFamily.GetInt(ixFamilyType, OneLineDiagram.OneLineFieldName.iOneLineFamily0);
                    // With the project choice, riser slot 0 takes the values stored without a type
                    // index, which are the record-wide one-line settings, instead of the type's
                    // own.
                    if (iOneLineFamily0 == OneLineDiagram.OneLineFieldValue.iProject)
                    {
                        infoFamily.SetInt(ixFamilyType, OneLineDiagram.OneLineFieldName.iRiserFamily0, infoFamily.GetInt(OneLineDiagram.OneLineFieldName.iOneLineFamily0));
                        infoFamily.SetString(ixFamilyType, OneLineDiagram.OneLineFieldName.sRiserFamily0, infoFamily.GetString(OneLineDiagram.OneLineFieldName.sOneLineFamily0));
                        infoFamily.SetString(ixFamilyType, OneLineDiagram.OneLineFieldName.sRiserType0, infoFamily.GetString(OneLineDiagram.OneLineFieldName.sOneLineType0));
                    }
                    else
                    {
                        // Any other choice copies the type's own one-line choice and names, so
                        // riser slot 0 starts identical to one-line slot 0.
                        infoFamily.SetInt(ixFamilyType, OneLineDiagram.OneLineFieldName.iRiserFamily0, infoFamily.GetInt(ixFamilyType, OneLineDiagram.OneLineFieldName.iOneLineFamily0));
                        infoFamily.SetString(ixFamilyType, OneLineDiagram.OneLineFieldName.sRiserFamily0, infoFamily.GetString(ixFamilyType, OneLineDiagram.OneLineFieldName.sOneLineFamily0));
                        infoFamily.SetString(ixFamilyType, OneLineDiagram.OneLineFieldName.sRiserType0, infoFamily.GetString(ixFamilyType, OneLineDiagram.OneLineFieldName.sOneLineType0));
                    }

                    // Only custom one-line families are remapped; the names were already copied
                    // above, so these checks replace just the riser family name and type.
                    if (iOneLineFamily0 == OneLineDiagram.OneLineFieldValue.iCustom)
                    {
                        string sOneLineFamily0 = infoFamily.GetString(ixFamilyType, OneLineDiagram.OneLineFieldName.sOneLineFamily0);
                        // All four switchboard top or bottom variants map to the single name
                        // DME-EQU-Switchboard-Vertical-Top.
                        if (sOneLineFamily0 == "DME-EQU-Switchboard-Top" || sOneLineFamily0 == "DME-EQU-Switchboard-Bottom" ||
                            sOneLineFamily0 == "DME-EQU-Switchboard-Tab-Top" || sOneLineFamily0 == "DME-EQU-Switchboard-Tab-Bottom")
                        {
                            infoFamily.SetString(ixFamilyType, OneLineDiagram.OneLineFieldName.sRiserFamily0, "DME-EQU-Switchboard-Vertical-Top");
                        }

                        // Both transfer switch variants map to the left-facing name.
                        if (sOneLineFamily0 == "DME-EQU-Transfer Switch-Top" || sOneLineFamily0 == "DME-EQU-Transfer Switch-Bottom")
                        {
                            infoFamily.SetString(ixFamilyType, OneLineDiagram.OneLineFieldName.sRiserFamily0, "DME-EQU-Transfer Switch-Left");
                        }

                        // Example: DME-EQU-Transformer-Bottom becomes DME-EQU-Transformer-Left.
                        // Replace changes every occurrence of -Top or -Bottom in the name, not
                        // only the ending.
                        bool startsWithTransformer = sOneLineFamily0.StartsWith("DME-EQU-Transformer");
                        bool topOrBottom = sOneLineFamily0.EndsWith("-Top") || sOneLineFamily0.EndsWith("-Bottom");
                        if (startsWithTransformer && topOrBottom)
                        {
                            string sRiserFamily0 = sOneLineFamily0.Replace("-Top", "-Left");
                            sRiserFamily0 = sRiserFamily0.Replace("-Bottom", "-Left");
                            infoFamily.SetString(ixFamilyType, OneLineDiagram.OneLineFieldName.sRiserFamily0, sRiserFamily0);
                        }
                        // The type is looked up from whatever riser family name is now stored.
                        // Even a name that matched none of the remaps gets its riser type replaced
                        // by the default from GetDefaultTypeFromFamily for f.Document.
                        string sRiserType0 = OneLineDiagram.GetDefaultTypeFromFamily(infoFamily.GetString(ixFamilyType, OneLineDiagram.OneLineFieldName.sRiserFamily0), f.Document);
                        infoFamily.SetString(ixFamilyType, OneLineDiagram.OneLineFieldName.sRiserType0, sRiserType0);
                    }

                    // Side 2
                    int iOneLineFamily2 = infoFamily.GetInt(ixFamilyType, OneLineDiagram.OneLineFieldName.iOneLineFamily2);
                    // Same rule as slot 0: the project choice reads record-wide slot 2 values, and
                    // any other choice copies the type's own slot 2.
                    if (iOneLineFamily2 == OneLineDiagram.OneLineFieldValue.iProject)
                    {
                        infoFamily.SetInt(ixFamilyType, OneLineDiagram.OneLineFieldName.iRiserFamily2, infoFamily.GetInt(OneLineDiagram.OneLineFieldName.iOneLineFamily2));
                        infoFamily.SetString(ixFamilyType, OneLineDiagram.OneLineFieldName.sRiserFamily2, infoFamily.GetString(OneLineDiagram.OneLineFieldName.sOneLineFamily2));
                        infoFamily.SetString(ixFamilyType, OneLineDiagram.OneLineFieldName.sRiserType2, infoFamily.GetString(OneLineDiagram.OneLineFieldName.sOneLineType2));
                    }
                    else
                    {
                        infoFamily.SetInt(ixFamilyType, OneLineDiagram.OneLineFieldName.iRiserFamily2, infoFamily.GetInt(ixFamilyType, OneLineDiagram.OneLineFieldName.iOneLineFamily2));
                        infoFamily.SetString(ixFamilyType, OneLineDiagram.OneLineFieldName.sRiserFamily2, infoFamily.GetString(ixFamilyType, OneLineDiagram.OneLineFieldName.sOneLineFamily2));
                        infoFamily.SetString(ixFamilyType, OneLineDiagram.OneLineFieldName.sRiserType2, infoFamily.GetString(ixFamilyType, OneLineDiagram.OneLineFieldName.sOneLineType2));
                    }

                    // Same remapping as slot 0, applied to slot 2 names.
                    if (iOneLineFamily2 == OneLineDiagram.OneLineFieldValue.iCustom)
                    {
                        string sOneLineFamily2 = infoFamily.GetString(ixFamilyType, OneLineDiagram.OneLineFieldName.sOneLineFamily2);
                        if (sOneLineFamily2 == "DME-EQU-Switchboard-Top" || sOneLineFamily2 == "DME-EQU-Switchboard-Bottom" ||
                            sOneLineFamily2 == "DME-EQU-Switchboard-Tab-Top" || sOneLineFamily2 == "DME-EQU-Switchboard-Tab-Bottom")
                        {
                            infoFamily.SetString(ixFamilyType, OneLineDiagram.OneLineFieldName.sRiserFamily2, "DME-EQU-Switchboard-Vertical-Top");
                        }

                        if (sOneLineFamily2 == "DME-EQU-Transfer Switch-Top" || sOneLineFamily2 == "DME-EQU-Transfer Switch-Bottom")
                        {
                            infoFamily.SetString(ixFamilyType, OneLineDiagram.OneLineFieldName.sRiserFamily2, "DME-EQU-Transfer Switch-Left");
                        }

                        bool startsWithTransformer = sOneLineFamily2.StartsWith("DME-EQU-Transformer");
                        bool topOrBottom = sOneLineFamily2.EndsWith("-Top") || sOneLineFamily2.EndsWith("-Bottom");
                        if (startsWithTransformer && topOrBottom)
                        {
                            string sRiserFamily2 = sOneLineFamily2.Replace("-Top", "-Left");
                            sRiserFamily2 = sRiserFamily2.Replace("-Bottom", "-Left");
                            infoFamily.SetString(ixFamilyType, OneLineDiagram.OneLineFieldName.sRiserFamily2, sRiserFamily2);
                        }

                        // The riser type for slot 2 is recomputed from the stored riser family
                        // name, matched or not.
                        string sRiserType2 = OneLineDiagram.GetDefaultTypeFromFamily(infoFamily.GetString(ixFamilyType, OneLineDiagram.OneLineFieldName.sRiserFamily2), f.Document);
                        infoFamily.SetString(ixFamilyType, OneLineDiagram.OneLineFieldName.sRiserType2, sRiserType2);
                    }
                }

            }
        }
        public partial class FamilyUpdateV2_2_2
        {
            /// <summary>
            /// Runs ConvertFamilyToType and then AddNewFields over the index list that the
            /// constructor gathered.
            /// </summary>
            public static void Update(Family f, DMElementInfo infoFamily)
            {
                FamilyUpdateV2_2_2 FamilyUpdateV2_2_2 = new FamilyUpdateV2_2_2(f, infoFamily);
                FamilyUpdateV2_2_2.ConvertFamilyToType();
                FamilyUpdateV2_2_2.AddNewFields();
            }

            private List<int> ixFamilyTypeList { get; set; } = new List<int>();
            /// <summary>
            /// Collects type indices the same way as FamilyUpdateV2_2_3 and also records which path
            /// succeeded in IsFamily.
            /// </summary>
            private FamilyUpdateV2_2_2(Family f, DMElementInfo infoFamily)
            {
                this.infoFamily = infoFamily;
                this.f = f;
                try
                {
                    foreach (FamilyType familyType in f.Document.FamilyManager.Types)
                    {
                        if (!infoFamily.TryGetInt(DMFamily.TypeName(familyType.Name), out int ixFamilyType)) continue;
                        ixFamilyTypeList.Add(ixFamilyType);
                    }
                    // Reached only when the whole FamilyManager loop finished without throwing.
                    IsFamily = true;
                }
                catch (Autodesk.Revit.Exceptions.InvalidOperationException)
                {
                    foreach (ElementId elementId in f.GetFamilySymbolIds())
                    {
                        if (f.Document.GetElement(elementId) is FamilySymbol familySymbol)
                        {
                            int ixFamilyType = infoFamily.GetInt(DMFamily.TypeName(familySymbol.Name));
                            ixFamilyTypeList.Add(ixFamilyType);
                        }
                    }
                    // Set on the symbol fallback path.
                    IsFamily = false;
                }
            }
            private DMElementInfo infoFamily { get; set; }
            private Family f { get; set; }
            /// <summary>
            /// True only when the indices came from FamilyManager.Types.
            /// </summary>
            private bool IsFamily { get; set; }
            /// <summary>
            /// Sets both the bus amps setting and the kVA setting to iFamilySetInInstance_No for
            /// every collected type, overwriting earlier values.
            /// </summary>
            private void AddNewFields()
            {
                foreach (int ixFamilyType in ixFamilyTypeList)
                {
                    // Panel - Set Bus Amps Automatically from Family type
                    infoFamily.SetInt(ixFamilyType, ElementInfo.FamilyFields.iPanel_BusAmpsSettings, FamilyOptions.iFamilySetInInstance_No);
                    infoFamily.SetInt(ixFamilyType, ElementInfo.FamilyFields.iXFMR_kVAValueSetting, FamilyOptions.iFamilySetInInstance_No);
                }
            }
            /// <summary>
            /// For each type, marks it as configured and fills the graphic and general fields.
            /// Equipment fields are copied only when the type's custom flag reads false, and the
            /// upstream, disconnect and transformer fields only when the override-family flag reads
            /// false. Bus amps are handled for every type at the end.
            /// </summary>
            private void ConvertFamilyToType()
            {
                foreach (int ixFamilyType in ixFamilyTypeList)
                {
                    infoFamily.SetBool(ixFamilyType, FamilyFields.bIsTypeConfigured, true); // Family might not have been migrated to types from v2.2.1

                    // This is setup for a family type
                    UpdateCircuitDescription(ixFamilyType); // CORE
                    UpdateIsolatedGround(ixFamilyType); // CORE & Ver2.2.2

                    // These fields are general fields for both 2.2.0 and 2.2.2
                    UpdateShowOnOneLine(ixFamilyType); // CORE & 2.2.0
                    UpdateSingleLineGraphicAndType(ixFamilyType); // CORE & 2.2.0
                    UpdateSingleLineGraphicAndType2(ixFamilyType); // CORE - attempt to provide cross-migration support from 2.2.2 to future versions - 2.2.3
                    UpdateDownstreamGraphicAndType(ixFamilyType); // 2.2.0
                    UpdateOcpGraphicAndType(ixFamilyType); // CORE & 2.2.0
                    UpdateFeederIdGraphicAndType(ixFamilyType); // CORE & 2.2.0

                    // A type whose equipment-custom flag already reads true keeps its own
                    // equipment fields; GetBool with true is called next and its result is not
                    // used.
                    if (!infoFamily.GetBool(ixFamilyType, FamilyFields.bEqu_custom))
                    {
                        infoFamily.GetBool(ixFamilyType, FamilyFields.bEqu_custom, true);

                        UpdateFla(ixFamilyType); // 2.2.0
                        UpdateMca(ixFamilyType); // CORE and 2.2.0
                        UpdateMOCP(ixFamilyType); // 2.2.0
                        UpdateOcpTrip(ixFamilyType); // CORE AND 2.2.0
                        UpdateConductor(ixFamilyType); // CORE AND 2.2.0
                        UpdateMotorMultiplier(ixFamilyType); // 2.2.0
                        UpdateMotorXR(ixFamilyType); // CORE AND 2.2.0
                    }

                    // The same gate for the override-family flag, covering upstream text,
                    // conductors, disconnects and transformer fields.
                    if (!infoFamily.GetBool(ixFamilyType, FamilyFields.bDE_overrideFamily))
                    {
                        infoFamily.GetBool(ixFamilyType, FamilyFields.bDE_overrideFamily, true);

                        UpdateUpstreamDescription(ixFamilyType); // CORE AND 2.2.0
                        UpdateUpstreamPrefix(ixFamilyType); // CORE AND 2.2.0
                        UpdateUpstreamSuffix(ixFamilyType); // CORE AND 2.2.0
                        UpdateNeutral(ixFamilyType); // 2.2.0
                        UpdateGround(ixFamilyType); // 2.2.0
                        UpdateIGConductor(ixFamilyType); // 2.2.0
                        UpdateDisconnectType(ixFamilyType); // 2.2.0
                        UpdateDisconnectTrip(ixFamilyType); // 2.2.0
                        UpdateDisconnectFrame(ixFamilyType); // 2.2.0
                        UpdatekVA(ixFamilyType); // CORE AND 2.2.0
                        UpdatekFactor(ixFamilyType); // 2.2.0
                        UpdateImpedance(ixFamilyType); // 2.2.0
                        UpdateXR(ixFamilyType); // 2.2.0
                    }

                    // Runs for every type, whatever the two flags held.
                    UpdateBusAmps(ixFamilyType);
                }

            }
            /// <summary>
            /// Copies the record-wide kVA value and its shared-parameter mode and name into the
            /// type slot; for example, a record-wide 112.5 becomes the type's 112.5.
            /// </summary>
            private void UpdatekVA(int ixFamilyType)
            {
                infoFamily.SetDouble(ixFamilyType, FamilyFields.dXFMR_kVAValue, infoFamily.GetDouble(FamilyFields.dXFMR_kVAValue));
                infoFamily.SetInt(ixFamilyType, FamilyFields.iXFMR_kVAValue_SharedParameter, infoFamily.GetInt(FamilyFields.iXFMR_kVAValue_SharedParameter));
                infoFamily.SetString(ixFamilyType, FamilyFields.sXFMR_kVAValue_SharedParameter, infoFamily.GetString(FamilyFields.sXFMR_kVAValue_SharedParameter));
            }
            /// <summary>
            /// Copies the record-wide k-factor option, text and shared-parameter mode and name into
            /// the type slot.
            /// </summary>
            private void UpdatekFactor(int ixFamilyType)
            {
                infoFamily.SetInt(ixFamilyType, FamilyFields.iXFMR_kFactor, infoFamily.GetInt(FamilyFields.iXFMR_kFactor));
                infoFamily.SetString(ixFamilyType, FamilyFields.sXFMR_kFactor, infoFamily.GetString(FamilyFields.sXFMR_kFactor));
                infoFamily.SetInt(ixFamilyType, FamilyFields.iXFMR_kFactor_SharedParameter, infoFamily.GetInt(FamilyFields.iXFMR_kFactor_SharedParameter));
                infoFamily.SetString(ixFamilyType, FamilyFields.sXFMR_kFactor_SharedParameter, infoFamily.GetString(FamilyFields.sXFMR_kFactor_SharedParameter));
            }
            /// <summary>
            /// Copies the record-wide impedance selection, custom value and shared-parameter mode
            /// and name into the type slot.
            /// </summary>
            private void UpdateImpedance(int ixFamilyType)
            {
                infoFamily.SetInt(ixFamilyType, FamilyFields.iXFMR_impedance, infoFamily.GetInt(FamilyFields.iXFMR_impedance));
                infoFamily.SetDouble(ixFamilyType, FamilyFields.dXFMR_customImpedance, infoFamily.GetDouble(FamilyFields.dXFMR_customImpedance));
                infoFamily.SetInt(ixFamilyType, FamilyFields.iXFMR_impedance_SharedParameter, infoFamily.GetInt(FamilyFields.iXFMR_impedance_SharedParameter));
                infoFamily.SetString(ixFamilyType, FamilyFields.sXFMR_impedance_SharedParameter, infoFamily.GetString(FamilyFields.sXFMR_impedance_SharedParameter));
            }
            /// <summary>
            /// Copies the record-wide X/R selection, custom value and shared-parameter mode and
            /// name into the type slot.
            /// </summary>
            private void UpdateXR(int ixFamilyType)
            {
                infoFamily.SetInt(ixFamilyType, FamilyFields.iXFMR_xr, infoFamily.GetInt(FamilyFields.iXFMR_xr));
                infoFamily.SetDouble(ixFamilyType, FamilyFields.dXFMR_customXR, infoFamily.GetDouble(FamilyFields.dXFMR_customXR));
                infoFamily.SetInt(ixFamilyType, FamilyFields.iXFMR_xr_SharedParameter, infoFamily.GetInt(FamilyFields.iXFMR_xr_SharedParameter));
                infoFamily.SetString(ixFamilyType, FamilyFields.sXFMR_xr_SharedParameter, infoFamily.GetString(FamilyFields.sXFMR_xr_SharedParameter));
            }
            /// <summary>
            /// Copies the record-wide disconnect trip setting, ampacity and shared-parameter mode
            /// and name into the type slot.
            /// </summary>
            private void UpdateDisconnectTrip(int ixFamilyType)
            {
                infoFamily.SetInt(ixFamilyType, FamilyFields.iPanel_DisconnectTripSetting, infoFamily.GetInt(FamilyFields.iPanel_DisconnectTripSetting));
                infoFamily.SetInt(ixFamilyType, FamilyFields.iPanel_DisconnectTripAmpacity, infoFamily.GetInt(FamilyFields.iPanel_DisconnectTripAmpacity));
                infoFamily.SetInt(ixFamilyType, FamilyFields.iPanel_DisconnectTrip_SharedParameter, infoFamily.GetInt(FamilyFields.iPanel_DisconnectTrip_SharedParameter));
                infoFamily.SetString(ixFamilyType, FamilyFields.sPanel_DisconnectTrip_SharedParameter, infoFamily.GetString(FamilyFields.sPanel_DisconnectTrip_SharedParameter));
            }
            /// <summary>
            /// Copies the record-wide disconnect frame setting, ampacity and shared-parameter mode
            /// and name into the type slot, in place of the fixed defaults that DisconnectFrame
            /// writes.
            /// </summary>
            private void UpdateDisconnectFrame(int ixFamilyType)
            {
                infoFamily.SetInt(ixFamilyType, FamilyFields.iPanel_DisconnectFrameSetting, infoFamily.GetInt(FamilyFields.iPanel_DisconnectFrameSetting));
                infoFamily.SetInt(ixFamilyType, FamilyFields.iPanel_DisconnectFrameAmpacity, infoFamily.GetInt(FamilyFields.iPanel_DisconnectFrameAmpacity));
                infoFamily.SetInt(ixFamilyType, FamilyFields.iPanel_DisconnectFrame_SharedParameter, infoFamily.GetInt(FamilyFields.iPanel_DisconnectFrame_SharedParameter));
                infoFamily.SetString(ixFamilyType, FamilyFields.sPanel_DisconnectFrame_SharedParameter, infoFamily.GetString(FamilyFields.sPanel_DisconnectFrame_SharedParameter));
            }
        }
    }
}
