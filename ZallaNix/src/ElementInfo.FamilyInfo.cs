/*
 * Reads, creates and upgrades the electrical data stored on Revit families, and sets up the
 * smaller versioned records used by one-line diagram families, instances and tags. GetFamilyInfo
 * checks familyInfoCache first. On a miss it reads the family's extensible-storage entity,
 * converting data held under an older schema when it finds some. It then either seeds defaults
 * when the stored iVersion is 0 or runs an ordered chain of upgrade steps. Finally it checks for
 * new family types, saves if the document is modifiable, and caches the result. InitBusAmps picks
 * the family-level bus amps, and InitBusAmpsPerType compares each type against that value, so it
 * must run second.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using ZallaNix.Utilities;
using ZallaNix.Utilities.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using static ZallaNix.ElementInfo;

namespace ZallaNix
{
    partial class ElementInfo
    {
        /// <summary>
        /// Returns the family's DMElementInfo after any first-time setup or upgrade. A cache hit
        /// returns the stored object as is, with no version check and no new-type check, so
        /// everything below runs at most once per cached family.
        /// </summary>
        public static DMElementInfo GetFamilyInfo(Family f)
        {
            DMElementInfo infoFamily;
            // The cache is keyed by the family's integer element id. When familyInfoCache is null,
            // nothing is read from or written to a cache, and every call repeats the full load.
            if (ElementInfo.familyInfoCache != null && ElementInfo.familyInfoCache.TryGetValue(f.Id.GetIntValue(), out infoFamily))
            {
                return infoFamily;
            }

            Document doc = f.Document;

            Schema schemaFamily = ElectricalSchemas.GetDataListsSchema();
            // GetEntity returns an entity whether or not data exists, so IsValid is what tells
            // whether this family already holds data under the current data-lists schema.
            Entity infoEntity = f.GetEntity(schemaFamily);
            if (!infoEntity.IsValid())
            {
                // check to see if we can convert the family
                Schema schemaWrong = Schema.Lookup(ElectricalSchemas.schemaDataListsGuid1);
                // Schema.Lookup returns null when the older schema is not known in this session;
                // the conversion is then skipped and GetElementInfo below decides what data is
                // returned.
                if (schemaWrong != null)
                {
                    Entity infoEntity2 = f.GetEntity(schemaWrong);
                    if (infoEntity2.IsValid())
                    {
                        // The transaction is started only under the condition below. The status
                        // checks on both outcomes ensure that only a transaction started here is
                        // committed or rolled back; otherwise the conversion runs without starting
                        // one of its own.
                        using (Transaction t = new Transaction(f.Document, "Converted DME family"))
                        {
                            //can't start transaction on a family loaded into a project
                            if (!doc.IsModifiable || doc.IsReadOnly)
                            {
                                t.Start();
                            }
                            // On failure the user is told to convert the family by hand, and any
                            // changes made inside this transaction are rolled back. The code still
                            // falls through to GetElementInfo and carries on with whatever data
                            // that returns.
                            if (ElectricalSchemas.ConvertSchemaWithBadAppID(schemaWrong, ElectricalSchemas.GetDataListsSchema(), f) == false)
                            { // report error
                                DMUtil.MessageBox("Error converting family " + f.Name + ".\n\nManually open family and convert it.");
                                if (t.GetStatus() == TransactionStatus.Started)
                                {
                                    t.RollBack();
                                }
                            }
                            else
                            {
                                if (t.GetStatus() == TransactionStatus.Started)
                                {
                                    t.Commit();
                                }
                            }
                        }
                    }
                }
                // This path is taken whether or not a conversion happened or succeeded, so
                // infoFamily may still be empty here; an empty record then reads as version 0 and
                // is seeded with defaults below.
                infoFamily = GetElementInfo(f);
            }
            else
            {
                // When current-schema data exists, the info object is built directly from both
                // schemas, the entity just read and the family's id lists, without going through
                // GetElementInfo.
                infoFamily = new DMElementInfo(schemaFamily, ElectricalSchemas.GetDataIdListsSchema(), f, infoEntity, ElectricalSchemas.GetDataIdLists(f));
            }
            // A version of 0 is treated as no stored data, and it sends the family down the
            // first-time setup branch instead of the upgrade chain.
            int version = infoFamily.GetInt("iVersion");
            // this is the latest version currently. This will be updated when new parameters are added.
            int latestVersion = DMFamilyVersion.Latest.UpdateNumber;
            //if empty create the family data
            if (version == 0)
            {
                // First-time setup writes the latest version and a full default set in one pass,
                // including panel bus amps through InitBusAmps. The custom breaker and wire sizes
                // are written as the "sx" strings, so the ROCKET_C step that converts them from
                // doubles never runs for these families.
                infoFamily.SetInt("iVersion", latestVersion);
                version = latestVersion;
                infoFamily.SetString("sCircuitDescription", "");
                infoFamily.SetBool("bFamilyTypesConfigured", false);
                infoFamily.SetInt("device_iIG", 2);
                // all other fields will be set when the types are inited.
                infoFamily.SetInt("iDeviceType", 1);
                infoFamily.SetDouble("dXFMR_kVAValue", 75);
                // A value of 1 is the not-K-rated setting, as the trailing comment states.
                infoFamily.SetInt("iXFMR_kFactor", 1); // not a K rated xfmr
                infoFamily.SetInt("iXFMR_impedance", 0);
                infoFamily.SetDouble("dXFMR_customImpedance", 1.75);
                infoFamily.SetInt("iXFMR_xr", 0);
                infoFamily.SetDouble("dXFMR_customXR", 5);
                // set panel specific data
                InitBusAmps(f, infoFamily);

                infoFamily.SetInt("iPanel_DisconnectType", 1);
                infoFamily.SetInt("iPanel_DisconnectTripSetting", 1);
                infoFamily.SetInt("iPanel_DisconnectTripAmpacity", 100);
                infoFamily.SetInt("iPanel_DisconnectFrameSetting", 2);
                infoFamily.SetInt("iPanel_DisconnectFrameAmpacity", 100);

                // set equipment specific data
                infoFamily.SetDouble("dEqu_FLA", 0);
                infoFamily.SetDouble("dEqu_MCA", 0);
                infoFamily.SetDouble("dEqu_MOCP", 0);
                infoFamily.SetInt("iEqu_breakerSize", 6);
                infoFamily.SetString("sxEqu_customBreakerSize", "");
                infoFamily.SetInt("iEqu_wireSize", 5);
                infoFamily.SetString("sxEqu_customWireSize", "");
                infoFamily.SetInt("iEqu_motorMultiplier", 0);
                infoFamily.SetDouble("dEqu_customMotorMultiplier", 4);
                infoFamily.SetInt("iEqu_motorXR", 0);
                infoFamily.SetDouble("dEqu_customMotorXR", 5);
                // The same ground and neutral defaults are written for both field groups, the
                // unsuffixed fields and the ones ending in 2.
                infoFamily.SetInt(DistributionEquipmentField.iGround, 4);
                infoFamily.SetInt(DistributionEquipmentField.iNeutral, 0);
                infoFamily.SetInt(DistributionEquipmentField.iIG, 0);
                infoFamily.SetString(DistributionEquipmentField.sGroundSize, "");
                infoFamily.SetString(DistributionEquipmentField.sNeutralSize, "");
                infoFamily.SetInt(DistributionEquipmentField.iGround2, 4);
                infoFamily.SetInt(DistributionEquipmentField.iNeutral2, 0);
                infoFamily.SetInt(DistributionEquipmentField.iIG2, 0);
                infoFamily.SetString(DistributionEquipmentField.sGroundSize2, "");
                infoFamily.SetString(DistributionEquipmentField.sNeutralSize2, "");

                // one line parameters
                infoFamily.SetInt("iShowOnOneLine", 0);
                infoFamily.SetInt(OneLineDiagram.OneLineFieldName.iOneLineFamily0, OneLineDiagram.OneLineFieldValue.iDefault);
                infoFamily.SetInt(OneLineDiagram.OneLineFieldName.iOneLineFamily2, OneLineDiagram.OneLineFieldValue.iDefault);
                infoFamily.SetInt(OneLineDiagram.OCPFieldName.iFamily, OneLineDiagram.OCPFieldValue.iDefault);
                infoFamily.SetInt(OneLineDiagram.DownstreamOCPFieldName.iFamily, OneLineDiagram.OCPFieldValue.iDefault);
                infoFamily.SetInt(OneLineDiagram.FeederIdFieldName.iFamily, OneLineDiagram.FeederIdFieldValue.iDefault);

                // Shared Parameter options
                AddSharedParamFamilyFields_v10(infoFamily);
                // Both shared-parameter groups are added here, so a new family ends up with the
                // same fields as one upgraded through the V2_1_3 and V2_1_3_BETA5 steps.
                AddSharedParamFamilyFields_v11(infoFamily);

                // The save is attempted only while the document accepts changes. Otherwise the
                // defaults exist only in the returned object and, when caching is on, in
                // familyInfoCache.
                if (f != null && f.IsValidObject && f.Document.IsModifiable == true)
                {
                    infoFamily.SaveDuringTransaction();
                }
            }

            // A family that was just initialised above now reports the latest version, and the
            // local variable holds it too, so it skips the migration branch below.
            if (version >= latestVersion)
            {
                // A freshly seeded family also passes through here, so it gets the new-type check
                // and a second save attempt right after the one above.
                NewFamilyTypeCheck.CheckForNewTypes(f, infoFamily);

                // The up-to-date branch checks only IsModifiable, whereas the other save points
                // also check f and IsValidObject.
                if (f.Document.IsModifiable == true)
                {
                    infoFamily.SaveDuringTransaction();
                }
            }
            else
            {
                // prior versions
                if (version < DMFamilyVersion.ROCKET_A)
                {
                    // this is the ROCKET release
                    //if tags don't exist, add them
                    infoFamily.SetInt("iDeviceType", 1);
                    // The ROCKET_A step restores the transformer, panel disconnect and equipment
                    // defaults on families older than that release, as the tag comment above says.
                    infoFamily.SetDouble("dXFMR_kVAValue", 75);
                    infoFamily.SetInt("iXFMR_impedance", 0);
                    infoFamily.SetDouble("dXFMR_customImpedance", 1.75);
                    infoFamily.SetInt("iXFMR_xr", 0);
                    infoFamily.SetDouble("dXFMR_customXR", 5);

                    // set panel specific data
                    infoFamily.SetInt("iPanel_DisconnectType", 1);
                    infoFamily.SetInt("iPanel_DisconnectTripSetting", 1);
                    infoFamily.SetInt("iPanel_DisconnectTripAmpacity", 100);
                    infoFamily.SetInt("iPanel_DisconnectFrameSetting", 2);
                    infoFamily.SetInt("iPanel_DisconnectFrameAmpacity", 100);

                    // set equipment specific data
                    infoFamily.SetDouble("dEqu_FLA", 0);
                    infoFamily.SetDouble("dEqu_MCA", 0);
                    infoFamily.SetDouble("dEqu_MOCP", 0);
                    infoFamily.SetInt("iEqu_breakerSize", 6);
                    // This step stores the custom breaker and wire sizes as doubles (20). The
                    // ROCKET_C step then reads them back and converts them to the "sx" string
                    // fields, so 20 becomes "20".
                    infoFamily.SetDouble("dEqu_customBreakerSize", 20);
                    infoFamily.SetInt("iEqu_wireSize", 5);
                    infoFamily.SetDouble("dEqu_customWireSize", 20);
                    infoFamily.SetInt("iEqu_motorMultiplier", 0);
                    infoFamily.SetDouble("dEqu_customMotorMultiplier", 4);
                    infoFamily.SetInt("iEqu_motorXR", 0);
                    infoFamily.SetDouble("dEqu_customMotorXR", 5);

                    // Each step writes its version both to the stored iVersion and to the local
                    // variable, so the steps run strictly in order. For example, a family stored
                    // at ROCKET_B skips the first two steps and starts at ROCKET_C.
                    infoFamily.SetInt("iVersion", DMFamilyVersion.ROCKET_A);
                    version = DMFamilyVersion.ROCKET_A;
                }

                if (version < DMFamilyVersion.ROCKET_B)
                {
                    // InitBusAmps runs first so that the family-level iPanel_BusAmps exists before
                    // InitBusAmpsPerType compares each type against it. Outside a family document
                    // InitBusAmps sets nothing, and the per-type pass then compares against
                    // whatever the stored field holds.
                    InitBusAmps(f, infoFamily);
                    InitBusAmpsPerType(f, infoFamily);
                    infoFamily.SetInt("iVersion", DMFamilyVersion.ROCKET_B);
                    version = DMFamilyVersion.ROCKET_B;
                }

                if (version < DMFamilyVersion.ROCKET_C)
                {
                    infoFamily.SetInt("iXFMR_kFactor", 1);
                    // The N0 format rounds to a whole number and adds group separators for the
                    // current culture. For example, 20.4 becomes "20", and 1250 becomes "1,250"
                    // under a comma-grouping culture.
                    infoFamily.SetString("sxEqu_customBreakerSize", infoFamily.GetDouble("dEqu_customBreakerSize").ToString("N0"));
                    infoFamily.SetString("sxEqu_customWireSize", infoFamily.GetDouble("dEqu_customWireSize").ToString("N0"));
                    infoFamily.SetInt(DistributionEquipmentField.iGround, 4);
                    infoFamily.SetInt(DistributionEquipmentField.iNeutral, 0);
                    infoFamily.SetInt(DistributionEquipmentField.iIG, 0);
                    infoFamily.SetString(DistributionEquipmentField.sGroundSize, "");
                    infoFamily.SetString(DistributionEquipmentField.sNeutralSize, "");
                    infoFamily.SetInt(DistributionEquipmentField.iGround2, 4);
                    infoFamily.SetInt(DistributionEquipmentField.iNeutral2, 0);
                    infoFamily.SetInt(DistributionEquipmentField.iIG2, 0);
                    infoFamily.SetString(DistributionEquipmentField.sGroundSize2, "");
                    infoFamily.SetString(DistributionEquipmentField.sNeutralSize2, "");

                    infoFamily.SetInt("iVersion", DMFamilyVersion.ROCKET_C);
                    version = DMFamilyVersion.ROCKET_C;
                }

                if (version < DMFamilyVersion.V1_2)
                {
                    // The V1_2 step works straight on the raw "ints" dictionary of the storage
                    // entity, renaming keys that use the old "FamilyType:" prefix to the form
                    // DMFamily.TypeName produces, and keeping each value.
                    Field fIntsField = infoFamily.schema.GetField("ints");
                    IDictionary<string, int> intsList = infoFamily.table.Get<IDictionary<string, int>>(fIntsField);

                    // The pairs are copied into an array before looping, because removing and
                    // adding keys while enumerating intsList itself would invalidate the
                    // enumerator.
                    KeyValuePair<string, int>[] aArray = new KeyValuePair<string, int>[intsList.Count];
                    intsList.CopyTo(aArray, 0);
                    foreach (KeyValuePair<string, int> pair in aArray)
                    {
                        // "FamilyType:" is 11 characters. For example, the key "FamilyType:Type A"
                        // yields "Type A", which is passed to DMFamily.TypeName. A key that is
                        // exactly "FamilyType:" fails the length test and is left alone.
                        if (pair.Key.Length > 11 && pair.Key.Substring(0, 11) == "FamilyType:")
                        {
                            intsList.Remove(pair.Key);
                            // Add throws if the new key already exists in the dictionary, so this
                            // relies on renamed keys not clashing with keys that are already
                            // there.
                            intsList.Add(DMFamily.TypeName(pair.Key.Substring(11)), pair.Value);
                        }
                    }
                    // The changed dictionary must be written back with Set, because edits to the
                    // retrieved copy are not stored on the entity until this call.
                    infoFamily.table.Set<IDictionary<string, int>>(fIntsField, intsList);

                    infoFamily.SetInt("iVersion", DMFamilyVersion.V1_2);
                    version = DMFamilyVersion.V1_2;
                }

                if (version < DMFamilyVersion.LUCIO)
                {
                    infoFamily.SetInt("device_iIG", 2); // default
                    infoFamily.SetInt("iVersion", DMFamilyVersion.LUCIO);
                    version = DMFamilyVersion.LUCIO;
                }

                if (version < DMFamilyVersion.MONSOON)
                {
                    // The MONSOON step adds only the OCP and feeder-id one-line fields. The
                    // downstream-OCP and one-line family fields come later, in the V2_1_2 step.
                    infoFamily.SetInt(OneLineDiagram.OCPFieldName.iFamily, OneLineDiagram.OCPFieldValue.iDefault);
                    infoFamily.SetInt(OneLineDiagram.FeederIdFieldName.iFamily, OneLineDiagram.FeederIdFieldValue.iDefault);
                    infoFamily.SetInt("iVersion", DMFamilyVersion.MONSOON);
                    version = DMFamilyVersion.MONSOON;
                }

                if (version < DMFamilyVersion.V2_1_2)
                {
                    // The V2_1_2 step maps the old bEqu_displayOnOneLine flag and iDeviceType onto
                    // the three-valued iShowOnOneLine. Flag true gives 0 when any masked bit is
                    // set and 1 otherwise. Flag false gives 2 when any masked bit is set and 0
                    // otherwise.
                    if (infoFamily.GetBool("bEqu_displayOnOneLine") == true)
                    {
                        // 28 is 4 + 8 + 16, so this tests whether any of those three bits is set.
                        // For example, iDeviceType 1 (the seeded default) gives 0 here, while 8
                        // gives a nonzero result.
                        if ((infoFamily.GetInt("iDeviceType") & 28) != 0)
                        {
                            infoFamily.SetInt("iShowOnOneLine", 0);
                        }
                        else
                        {
                            infoFamily.SetInt("iShowOnOneLine", 1);
                        }
                    }
                    else
                    {
                        if ((infoFamily.GetInt("iDeviceType") & 28) != 0)
                        {
                            infoFamily.SetInt("iShowOnOneLine", 2);
                        }
                        else
                        {
                            infoFamily.SetInt("iShowOnOneLine", 0);
                        }
                    }

                    infoFamily.SetInt(OneLineDiagram.DownstreamOCPFieldName.iFamily, OneLineDiagram.OCPFieldValue.iDefault);
                    infoFamily.SetInt(OneLineDiagram.OneLineFieldName.iOneLineFamily0, OneLineDiagram.OneLineFieldValue.iDefault);
                    infoFamily.SetInt(OneLineDiagram.OneLineFieldName.iOneLineFamily2, OneLineDiagram.OneLineFieldValue.iDefault);
                    infoFamily.SetInt("iVersion", DMFamilyVersion.V2_1_2);
                    version = DMFamilyVersion.V2_1_2;
                }

                if (version < DMFamilyVersion.V2_1_3)
                {
                    // The shared-parameter fields are added in two steps, v10 at V2_1_3 and v11 at
                    // V2_1_3_BETA5, matching the two calls in first-time setup.
                    AddSharedParamFamilyFields_v10(infoFamily);
                    infoFamily.SetInt("iVersion", DMFamilyVersion.V2_1_3);
                    version = DMFamilyVersion.V2_1_3;
                }

                if (version < DMFamilyVersion.V2_1_3_BETA5)
                {
                    AddSharedParamFamilyFields_v11(infoFamily);
                    infoFamily.SetInt("iVersion", DMFamilyVersion.V2_1_3_BETA5);
                    version = DMFamilyVersion.V2_1_3_BETA5;
                }

                if (version < DMFamilyVersion.V2_2_2)
                {
                    // The V2_2_2 and V2_2_3 steps run only once bFamilyTypesConfigured is true.
                    // Until then the version is not raised, so these checks repeat on every
                    // uncached load and the update applies on the first load after the types are
                    // configured.
                    if (infoFamily.GetBool(FamilyFields.bFamilyTypesConfigured) == true)
                    {
                        FamilyUpdateV2_2_2.Update(f, infoFamily);
                        infoFamily.SetInt("iVersion", DMFamilyVersion.V2_2_2);
                        version = DMFamilyVersion.V2_2_2;
                    }

                }

                if (version < DMFamilyVersion.V2_2_3)
                {
                    if (infoFamily.GetBool(FamilyFields.bFamilyTypesConfigured) == true)
                    {
                        FamilyUpdateV2_2_3.Update(f, infoFamily);
                        infoFamily.SetInt("iVersion", DMFamilyVersion.V2_2_3);
                        version = DMFamilyVersion.V2_2_3;
                    }

                }

                if (version < DMFamilyVersion.V2_2_3_BETA2)
                {
                    if (infoFamily.GetBool(FamilyFields.bFamilyTypesConfigured) == true)
                    {
                        FamilyUpdateV2_2_3.UpdateBeta2(f, infoFamily);
                        infoFamily.SetInt("iVersion", DMFamilyVersion.V2_2_3_BETA2);
                        version = DMFamilyVersion.V2_2_3_BETA2;
                    }

                }


                // New types are checked after every upgrade has had its chance, so the check sees
                // the upgraded field layout.
                NewFamilyTypeCheck.CheckForNewTypes(f, infoFamily);

                if (f != null && f.IsValidObject && f.Document.IsModifiable == true)
                {
                    infoFamily.SaveDuringTransaction();
                }
            }

            // bDirty is cleared on every path that reaches here, including when the guards above
            // skipped SaveDuringTransaction.
            infoFamily.bDirty = false;
            // Only an object that has finished the setup or upgrade chain enters the cache, so
            // later cache hits can return it without repeating that work.
            if (familyInfoCache != null)
            {
                // add to cache
                familyInfoCache[f.Id.GetIntValue()] = infoFamily;
            }

            return infoFamily;
        }

        /// <summary>
        /// The v11 group adds the upstream-description option, defaulting to 0 with a
        /// standard-input shared-parameter choice and empty strings.
        /// </summary>
        private static void AddSharedParamFamilyFields_v11(DMElementInfo infoFamily)
        {
            infoFamily.SetInt(FamilyFields.iDE_upstreamDescription, 0);
            infoFamily.SetInt(FamilyFields.iDE_upstreamDescription_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
            infoFamily.SetString(FamilyFields.sDE_upstreamDescription, "");
            infoFamily.SetString(FamilyFields.sDE_upstreamDescription_SharedParameter, "");
        }

        /// <summary>
        /// Each option in the v10 group is a pair: an int choosing the shared-parameter mode, set
        /// to standard input, and a string holding that parameter's name, left empty.
        /// </summary>
        private static void AddSharedParamFamilyFields_v10(DMElementInfo infoFamily)
        {
            infoFamily.SetInt(FamilyFields.iCircuitDescription_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
            infoFamily.SetString(FamilyFields.sCircuitDescription_SharedParameter, "");

            infoFamily.SetInt(FamilyFields.iDE_upstreamPrefix_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
            infoFamily.SetString(FamilyFields.sDE_upstreamPrefix_SharedParameter, "");

            infoFamily.SetInt(FamilyFields.iDE_upstreamSuffix_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
            infoFamily.SetString(FamilyFields.sDE_upstreamSuffix_SharedParameter, "");

            infoFamily.SetInt(FamilyFields.iFLA_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
            infoFamily.SetString(FamilyFields.sFLA_SharedParameter, "");

            infoFamily.SetInt(FamilyFields.iMCA_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
            infoFamily.SetString(FamilyFields.sMCA_SharedParameter, "");

            infoFamily.SetInt(FamilyFields.iMOCP_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
            infoFamily.SetString(FamilyFields.sMOCP_SharedParameter, "");

            infoFamily.SetInt(FamilyFields.iEqu_breakerSize_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
            infoFamily.SetString(FamilyFields.sEqu_breakerSize_SharedParameter, "");

            infoFamily.SetInt(FamilyFields.iEqu_wireSize_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
            infoFamily.SetString(FamilyFields.sEqu_wireSize_SharedParameter, "");

            infoFamily.SetInt(FamilyFields.iPanel_BusAmps_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
            infoFamily.SetString(FamilyFields.sPanel_BusAmps_SharedParameter, "");

            infoFamily.SetInt(FamilyFields.iXFMR_kVAValue_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
            infoFamily.SetString(FamilyFields.sXFMR_kVAValue_SharedParameter, "");

            // The K-factor is the only option here that also gets a plain string value
            // (sXFMR_kFactor) besides its shared-parameter pair.
            infoFamily.SetString(FamilyFields.sXFMR_kFactor, "");
            infoFamily.SetInt(FamilyFields.iXFMR_kFactor_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
            infoFamily.SetString(FamilyFields.sXFMR_kFactor_SharedParameter, "");

            infoFamily.SetInt(FamilyFields.iXFMR_impedance_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
            infoFamily.SetString(FamilyFields.sXFMR_impedance_SharedParameter, "");

            infoFamily.SetInt(FamilyFields.iXFMR_xr_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
            infoFamily.SetString(FamilyFields.sXFMR_xr_SharedParameter, "");

            infoFamily.SetInt(FamilyFields.iPanel_DisconnectType_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
            infoFamily.SetString(FamilyFields.sPanel_DisconnectType_SharedParameter, "");

            infoFamily.SetInt(FamilyFields.iPanel_DisconnectTrip_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
            infoFamily.SetString(FamilyFields.sPanel_DisconnectTrip_SharedParameter, "");

            infoFamily.SetInt(FamilyFields.iPanel_DisconnectFrame_SharedParameter, FamilyOptions.iSharedParameter_StandardInput);
            infoFamily.SetString(FamilyFields.sPanel_DisconnectFrame_SharedParameter, "");
        }

        public static DMElementInfo GetOneLineFamilyInfo(FamilyInstance fi)
        {
            // The one-line data belongs to the family of the instance's type (Symbol.Family), not
            // to the instance itself.
            return GetOneLineFamilyInfo(fi.Symbol.Family);
        }
        public static DMElementInfo GetOneLineFamilyInfo(Family f)
        {
            // The one-line getters neither cache nor upgrade. Their latest version is a local 1,
            // separate from DMFamilyVersion, and they only seed defaults when the record is empty.
            DMElementInfo infoFamily = GetElementInfo(f);
            int version = infoFamily.GetInt("iVersion");
            // this is the latest version currently. This will be updated when new parameters are added.
            int latestVersion = 1;
            //if empty create the family data
            if (version == 0)
            {
                // For a one-line family, an empty record gets iParametersLoaded = 0 along with
                // version 1.
                infoFamily.SetInt("iVersion", latestVersion);
                version = latestVersion;
                infoFamily.SetInt("iParametersLoaded", 0);
                if (f != null && f.IsValidObject == true && f.Document.IsModifiable == true)
                {
                    infoFamily.SaveDuringTransaction();
                }
            }

            infoFamily.bDirty = false;
            return infoFamily;
        }

        public static DMElementInfo GetOneLineInstanceDeviceInfo(FamilyInstance f)
        {
            // For a one-line device instance, an empty record receives only the version stamp,
            // with no other fields.
            DMElementInfo infoInstance = GetElementInfo(f);
            int version = infoInstance.GetInt("iVersion");
            // this is the latest version currently. This will be updated when new parameters are added.
            int latestVersion = 1;
            //if empty create the family data
            if (version == 0)
            {
                infoInstance.SetInt("iVersion", latestVersion);
                version = latestVersion;
                if (f != null && f.IsValidObject == true && f.Document.IsModifiable == true)
                {
                    infoInstance.SaveDuringTransaction();
                }
            }

            infoInstance.bDirty = false;
            return infoInstance;
        }

        /// <summary>
        /// This is an extension method on FamilyInstance. It seeds an empty record with connection
        /// number 1, marked as the default segment and not as an OCP segment.
        /// </summary>
        public static DMElementInfo GetOneLineInstanceElectricalSystemInfo(this FamilyInstance f)
        {
            DMElementInfo infoFamily = GetElementInfo(f);
            int version = infoFamily.GetInt("iVersion");
            // this is the latest version currently. This will be updated when new parameters are added.
            int latestVersion = 1;
            //if empty create the family data
            if (version == 0)
            {
                infoFamily.SetInt("iVersion", latestVersion);
                version = latestVersion;
                infoFamily.SetInt("iConnectionNumber", 1);
                infoFamily.SetBool("IsDefaultSegment", true);
                infoFamily.SetBool("IsOCPSegment", false);
                if (f != null && f.IsValidObject == true && f.Document.IsModifiable == true)
                {
                    infoFamily.SaveDuringTransaction();
                }
            }

            infoFamily.bDirty = false;
            return infoFamily;
        }

        public static DMElementInfo GetOneLineLabelInfo(this IndependentTag tag)
        {
            // This is an extension method on IndependentTag. Like the device-instance getter, it
            // seeds only the version stamp on an empty record.
            DMElementInfo infoInstance = GetElementInfo(tag);
            int version = infoInstance.GetInt("iVersion");
            // this is the latest version currently. This will be updated when new parameters are added.
            int latestVersion = 1;
            //if empty create the family data
            if (version == 0)
            {
                infoInstance.SetInt("iVersion", latestVersion);
                version = latestVersion;
                if (tag != null && tag.IsValidObject == true && tag.Document.IsModifiable == true)
                {
                    infoInstance.SaveDuringTransaction();
                }
            }

            infoInstance.bDirty = false;
            return infoInstance;
        }

        public static DMElementInfo GetPanelOrFamilyInstanceInfo(FamilyInstance fiModel)
        {
            // Panels are routed to GetPanelInfo and all other family instances to
            // GetFamilyInstanceInfo, so callers get the record suited to the instance.
            if (DistributionEquipment.IsPanel(fiModel) == true)
            {
                return GetPanelInfo(fiModel);
            }
            else
            {
                return GetFamilyInstanceInfo(fiModel);
            }
        }

        public static void InitFamilyInfoPerType(Family f, DMElementInfo infoFamily)
        {
            // Only the per-type bus amps are initialised here, and the family-level value is not
            // recomputed first. It must already be set, as InitBusAmpsPerType requires.
            InitBusAmpsPerType(f, infoFamily);
        }

        /// <summary>
        /// Set the default bus amps based on the most common used value
        /// </summary>
        /// <param name="infoFamily"></param>
        private static void InitBusAmps(Family f, DMElementInfo infoFamily)
        {
            // get the types and parameters for the families
            // fix the bus amps
            if (f.Document.IsFamilyDocument == true)
            {
                // This runs only in a family document, and in any other document the family-level
                // bus amps are left untouched, with even the default of 100 unset.
                try
                {
                    FamilyParameter busAmpsParam = f.Document.FamilyManager.get_Parameter(BuiltInParameter.RBS_ELEC_MAINS_AMPERAGE);
                    // The value 100 is stored when the family has no mains-amperage parameter or
                    // no type has a value for it.
                    int busAmps = 100;// default if we don't find any bus amps in types.
                    if (busAmpsParam != null)
                    {
                        // The loop counts how many types share each rounded amperage and keeps the
                        // value with the highest count. Because the test is strictly greater, the
                        // value that reaches a count first wins a tie. For example, types of 200,
                        // 100, 100, 200 give 100, and types of 225 and 400 give 225.
                        Dictionary<int, int> BusAmpCount = new Dictionary<int, int>();
                        int highestCount = 0;
                        foreach (FamilyType ft in f.Document.FamilyManager.Types)
                        {
                            double? ba = ft.AsDouble(busAmpsParam);
                            if (ba != null)
                            {
                                int val = 1;
                                // Values are grouped by Convert.ToInt32, which rounds to the
                                // nearest integer with halves going to the even neighbour, so 99.6
                                // and 100.4 count together as 100, and 100.5 also rounds to 100.
                                if (BusAmpCount.TryGetValue(Convert.ToInt32(ba), out val) == true)
                                {
                                    val++;
                                }
                                else
                                {
                                    val = 1;
                                }
                                if (val > highestCount)
                                {
                                    busAmps = Convert.ToInt32(ba);
                                    highestCount = val;
                                }
                                BusAmpCount[Convert.ToInt32(ba)] = val;
                            }
                        }
                    }

                    // The chosen value is written even when the default of 100 was kept, so
                    // InitBusAmpsPerType always finds a family-level value after this call in a
                    // family document.
                    infoFamily.SetInt(FamilyFields.iPanel_BusAmps, busAmps);
                }
                catch (Autodesk.Revit.Exceptions.InvalidOperationException)
                { // ignore, documents don't have parameters, family documents have.
                }
            }
        }

        // Assume that InitBusAmps was called so we are sure the Family Level Value is populated
        private static void InitBusAmpsPerType(Family f, DMElementInfo infoFamily)
        {
            // The per-type pass has no family-document check, so in a project document the
            // FamilyManager access raises the exception caught below and no per-type values are
            // written.
            try
            {
                FamilyParameter busAmpsParam = f.Document.FamilyManager.get_Parameter(BuiltInParameter.RBS_ELEC_MAINS_AMPERAGE);
                // Every type is compared against this family-level value, which InitBusAmps is
                // expected to have written already.
                int familyBusAmps = infoFamily.GetInt(FamilyFields.iPanel_BusAmps);
                foreach (FamilyType ft in f.Document.FamilyManager.Types)
                {
                    int typeId = 0;
                    // Only types already registered under their DMFamily.TypeName key are updated,
                    // and the stored int is the type id that keys the per-type fields.
                    // Unregistered types are skipped.
                    if (infoFamily.TryGetInt(DMFamily.TypeName(ft.Name), out typeId))
                    {
                        double? ba = null;
                        if (busAmpsParam != null)
                        {
                            ba = ft.AsDouble(busAmpsParam);
                        }

                        // The comparison is numeric, between the double and the int. For example,
                        // with a family value of 100, a type of 100.0 takes the else branch, while
                        // 100.4 is treated as an override but is stored as the rounded 100.
                        if ((ba != null) && (ba != familyBusAmps))
                        {
                            // An override sets the per-type flag and stores that type's own
                            // rounded amperage.
                            infoFamily.SetBool(typeId, FamilyFields.bPanel_BusAmps, true);
                            infoFamily.SetInt(typeId, FamilyFields.iPanel_BusAmps, Convert.ToInt32(ba));
                        }
                        else
                        {
                            // A type with no value, or one equal to the family value, is flagged
                            // false and given the family value, so every registered type ends up
                            // with an explicit per-type amperage.
                            infoFamily.SetBool(typeId, FamilyFields.bPanel_BusAmps, false);
                            infoFamily.SetInt(typeId, FamilyFields.iPanel_BusAmps, familyBusAmps);
                        }
                    }
                }
            }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException)
            {
                // ignore, documents don't have parameters, family documents have.
            }
        }
    }
}
