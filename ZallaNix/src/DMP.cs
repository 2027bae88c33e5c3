/*
 * Holds a fixed catalog of System.Guid identifiers as public static members of one class, and
 * gathers some of them into three lists. Each identifier is parsed from a hex string when the type
 * is first initialized. Static field initializers run in textual order, so every Guid field is
 * assigned before the lists at the end copy its value. A block of getters near the top forwards to
 * fields declared far below; they read those fields at each call, so that order does not affect
 * them. The code does no computing, and the rule to keep is that each list entry is declared above
 * the list that holds it.
 */
using System;
using System.Collections.Generic;

namespace ZallaNix {
    /// <summary>
    /// Declared with no access modifier, so the class is internal to its assembly, and without
    /// static, so it can be instantiated even though every member is static. All state lives in
    /// static fields that are set once during type initialization. None is readonly, so any code
    /// that can see the class can reassign a field or change a list at run time, and every later
    /// reader in the process sees that change.
    /// </summary>
    class DMP {
        #region Tab 0

        /// <summary>
        /// These are expression-bodied getters, not fields: each access reads the named DMER_ field
        /// as it is at that moment. Keep them as getters. Static fields initialized from the DMER_
        /// values would run before those fields are assigned, because initializers run in textual
        /// order, and so would hold the default Guid. A later reassignment of a DMER_ field is seen
        /// here, while all_Guid_List keeps the copy it took during initialization.
        /// </summary>
        public static System.Guid Comments => DMER_Comments;
        public static System.Guid Elevation_from_Level => DMER_Elevation_from_Level;
        /// <summary>
        /// Panel and Panel_Name below forward to two separate DMER_ fields with different Guid
        /// strings, so they compare unequal as long as neither field is reassigned and cannot be
        /// swapped for each other.
        /// </summary>
        public static System.Guid Panel => DMER_Panel;
        public static System.Guid Circuit_Number => DMER_Circuit_Number;
        /// <summary>
        /// Every getter in this region forwards to a DMER_ field whose name is the getter's name
        /// with that prefix added, and each of those fields is also named in all_Guid_List.
        /// </summary>
        public static System.Guid Enclosure => DMER_Enclosure;
        public static System.Guid Height => DMER_Height;
        public static System.Guid Location => DMER_Location; 
        public static System.Guid Mark => DMER_Mark;
        public static System.Guid Modifications => DMER_Modifications;
        public static System.Guid Mounting => DMER_Mounting;
        public static System.Guid Panel_Name => DMER_Panel_Name;
        public static System.Guid Schedule_Footer_Notes => DMER_Schedule_Footer_Notes;
        public static System.Guid Schedule_Header_Notes => DMER_Schedule_Header_Notes;
        public static System.Guid Supply_From => DMER_Supply_From;
        /// <summary>
        /// The four phase getters map to four distinct fields. Index and name are separate
        /// identifiers, and so are created and demolished, so code pairing a created index with its
        /// name needs both PhaseCreatedIndex and PhaseCreatedName.
        /// </summary>
        public static System.Guid PhaseCreatedIndex => DMER_PhaseCreatedIndex;
        public static System.Guid PhaseCreatedName => DMER_PhaseCreatedName;
        public static System.Guid PhaseDemolishedIndex => DMER_PhaseDemolishedIndex;
        public static System.Guid PhaseDemolishedName => DMER_PhaseDemolishedName;
        /// <summary>
        /// Number_of_Elements and Schedule_Circuit_Notes forward to DMER_ fields declared among the
        /// circuit-level entries of the Device Tab region, not among the panel-level ones near the
        /// top of that region.
        /// </summary>
        public static System.Guid Number_of_Elements => DMER_Number_of_Elements;
        public static System.Guid Schedule_Circuit_Notes => DMER_Schedule_Circuit_Notes;
        /// <summary>
        /// Length forwards to DMER_Length, not to DMEN_Circuit_Length or to any unit-suffixed DMET_
        /// length field. Each of those has a Guid string of its own.
        /// </summary>
        public static System.Guid Length => DMER_Length;
        /// <summary>
        /// Type_Comments and Type_Mark forward to DMER_Type_Comments and DMER_Type_Mark. These are
        /// separate from DMER_Comments and DMER_Mark, which sit behind Comments and Mark above.
        /// </summary>
        public static System.Guid Type_Comments => DMER_Type_Comments;
        public static System.Guid Type_Mark => DMER_Type_Mark;

        #endregion



        #region Tab 1
        /// <summary>
        /// Unlike the getters in the region above, this one reads no field. It returns
        /// System.Guid.Empty on every call, which is the same value as default(Guid) and new
        /// Guid(), and reassigning a field in this class cannot change it.
        /// </summary>
        public static System.Guid Device_Address => Guid.Empty;
        #endregion

        #region OLD PARAMETERS
        //DMET old Removed
        public static System.Guid old_DMET_Fault_Transformer_Z = new System.Guid("061BAF5D-BB11-466B-B99A-A89687C2F162");
        /// <summary>
        /// The old_ region starts with the field just above. Each old_ field is parsed at type
        /// initialization like the rest, but none is named in circuit_Number_Guid_List,
        /// circuit_Text_Guid_List or all_Guid_List, so they are reached only by name. Their strings
        /// are not tied to the newer names: for example old_DMET_Fault_FaultAtDevice and
        /// DMET_Fault_FaultAtDevice hold different Guids and compare unequal.
        /// </summary>
        public static System.Guid old_DMET_Fault_Transformer_XRRatio = new System.Guid("833DC786-000E-4F6B-B70A-EBA40022C7CC");
        /// <summary>
        /// A trailing 2, as here and in Transformer_XRRatio2, Transformer_kVA2 and
        /// LineToNeutralVoltage2, marks a separate field with its own Guid string, not an alias of
        /// the unsuffixed name.
        /// </summary>
        public static System.Guid old_DMET_Fault_Transformer_Z2 = new System.Guid("6585C135-00AB-411A-A4BC-21D761251655");
        public static System.Guid old_DMET_Fault_Transformer_XRRatio2 = new System.Guid("8121E2DE-F978-49C0-8F48-58B7D513B215");
        public static System.Guid old_DMET_Fault_Transformer_kVA2 = new System.Guid("F18D93F6-63AB-4B65-A304-837C19A605EF");
        /// <summary>
        /// The old LineToNeutralVoltage pair sits under Fault_, while the newer
        /// DMET_Panel_LineToNeutralVoltage sits under Panel_. A search by middle name will not
        /// connect them.
        /// </summary>
        public static System.Guid old_DMET_Fault_LineToNeutralVoltage = new System.Guid("3671233E-B435-4A63-BA87-3A8AE15949F4");
        public static System.Guid old_DMET_Fault_LineToNeutralVoltage2 = new System.Guid("7BAF79BA-A4F2-4157-B06A-F960211547BB");
        /// <summary>
        /// old_DMET_Fault_Transformer_kVA and old_DMET_Fault_Transformer_kVA2 are two identifiers.
        /// The unsuffixed one is declared after its numbered partner, so declaration order says
        /// nothing about which came first.
        /// </summary>
        public static System.Guid old_DMET_Fault_Transformer_kVA = new System.Guid("620EF03A-72BC-4D01-99F3-A2C601486522");
        /// <summary>
        /// The old_ fault entries each carry their own Guid. The _NoWarnings variant of
        /// FaultAtDevice is a distinct identifier, not a flag on the plain one.
        /// </summary>
        public static System.Guid old_DMET_Fault_Transformer_FaultAtPrimary = new System.Guid("44197E00-3C6E-4E63-BF85-C151E5C24C99");
        public static System.Guid old_DMET_Fault_FaultAtDevice = new System.Guid("6CF806BD-26DC-49F8-B6FC-05DAE3ADDFEE");
        public static System.Guid old_DMET_Fault_FaultAtDevice_NoWarnings = new System.Guid("876AEB96-4852-4A30-BF69-AC8D2418884E");
        public static System.Guid old_DMET_Fault_FedFromFault = new System.Guid("4DA4D098-531B-4C0D-A4C8-FF5AE6AD9314");
        public static System.Guid old_DMET_Fault_Display = new System.Guid("8567DC78-E950-4907-83EF-A0CB51886173");
        /// <summary>
        /// Unit-suffixed pairs such as _ft/_mm and _cal/_J are two independent identifiers, one per
        /// unit. Nothing in this class links them, so reading or matching one does not give the
        /// other.
        /// </summary>
        public static System.Guid old_DMET_ArcFlash_ProtectionBoundaryDistance_ft = new System.Guid("8AFA62CB-0103-4D5D-B289-8E086FB31479");
        public static System.Guid old_DMET_ArcFlash_ProtectionBoundaryDistance_mm = new System.Guid("B04CE27E-6BF3-419F-BB78-F4D65F66D66B");
        public static System.Guid old_DMET_ArcFlash_WorkingDistance_ft = new System.Guid("BC52A764-6AC1-413C-B4A9-E31CE49539D3");
        public static System.Guid old_DMET_ArcFlash_WorkingDistance_mm = new System.Guid("111EC26E-290A-4423-9368-5F25EE4AA285");
        public static System.Guid old_DMET_ArcFlash_MaximumIncidentEnergy_cal = new System.Guid("10FEA575-9C9B-444E-AC0B-1CB530B8BE3F");
        public static System.Guid old_DMET_ArcFlash_MaximumIncidentEnergy_J = new System.Guid("E68A53E7-E4EF-4D7A-9BB8-B93E8D05C9D9");
        public static System.Guid old_DMET_ArcFlash_LineToLineVoltage = new System.Guid("42B05655-B27B-4CE6-A1CB-D2A4A83FD984");
        public static System.Guid old_DMET_ArcFlash_LineToLineVoltage2 = new System.Guid("80C1DB0F-DA54-4123-B020-88D83727B8FA");
        /// <summary>
        /// old_DMET_ArcFlash_Calculate has a different Guid from DMET_ArcFlash_Calculate in the
        /// newer region, so the two compare unequal.
        /// </summary>
        public static System.Guid old_DMET_ArcFlash_Calculate = new System.Guid("CA2FBFEF-CD60-4C6C-8043-9CD1D4B230BE");
        /// <summary>
        /// The old PanelTree label and sort-order fields hold Guid strings that differ from
        /// DMET_PanelTree_Label and DMET_PanelTree_SortOrder, so code holding one of these values
        /// will not match the newer field.
        /// </summary>
        public static System.Guid old_DMET_PanelTree_Label = new System.Guid("83D768FD-4812-457C-9370-728D668D269F");
        public static System.Guid old_DMET_PanelTree_SortOrder = new System.Guid("D2522D87-42C1-44C9-A739-759AEDEF4FFA");
        /// <summary>
        /// Feeder_Callout and Feeder_Callout2 are independent. The newer region names its
        /// counterparts WireCallout, under DMET_Feeder_ and DMET_Feeder2_.
        /// </summary>
        public static System.Guid old_DMET_Feeder_Callout = new System.Guid("8FD2C60E-AADF-46CF-A527-319D8A0AE004");
        public static System.Guid old_DMET_Feeder_Callout2 = new System.Guid("EC9E0ECD-961E-4875-9462-AE1B790DE2A9");
        public static System.Guid old_DMET_Feeder_WireAmpacity = new System.Guid("1CD2D9A4-AB10-4A74-8E88-0993BB97C8A6");
        public static System.Guid old_DMET_Feeder_FrameSize = new System.Guid("BB33D310-5874-4613-9879-4D44804141FD");
        /// <summary>
        /// Length is split by unit into _ft and _m, each with its own Guid. The newer
        /// DMEN_Feeder_Length is a single field beside a DMET_ _ft/_m pair.
        /// </summary>
        public static System.Guid old_DMET_Feeder_Length_ft = new System.Guid("9421BBAB-64B8-4924-8E1F-27169049D37C");
        public static System.Guid old_DMET_Feeder_Length_m = new System.Guid("E1E8BC15-E9C3-499D-B140-DBDD9B166E06");
        /// <summary>
        /// X, R and Z per 1000 ft are three separate identifiers. The newer region adds an
        /// EffectiveZ variant beside each of them.
        /// </summary>
        public static System.Guid old_DMET_Feeder_XPer1000ft = new System.Guid("2919EAF3-E083-4BAE-B81A-65B135D6DACB");
        public static System.Guid old_DMET_Feeder_RPer1000ft = new System.Guid("CD4D9428-6DAE-4F86-BAA3-833CB5C9ECDD");
        public static System.Guid old_DMET_Feeder_ZPer1000ft = new System.Guid("807BACAB-AE10-4C62-AEBA-9AD2F87490A2");
        /// <summary>
        /// WireSize/WireSize2 and WireArea/WireArea2 pair the same way as the other numbered old_
        /// fields. Each of the four is its own identifier.
        /// </summary>
        public static System.Guid old_DMET_Feeder_WireSize = new System.Guid("FAAF1D91-3EF1-40B7-A166-DD4D9DBD6330");
        public static System.Guid old_DMET_Feeder_WireSize2 = new System.Guid("81DA8B3D-D459-49AA-AC25-B4DC3F871639");
        public static System.Guid old_DMET_Feeder_WireArea = new System.Guid("382EDBA9-D2BF-40AF-9CC3-FA42F5285C08");
        public static System.Guid old_DMET_Feeder_WireArea2 = new System.Guid("47122AB3-9B71-4F41-9ACD-B3A4E7233B39");
        public static System.Guid old_DMET_Feeder_IGConductor = new System.Guid("05EF3A49-3994-472D-B2C9-61234CAC882A");
        public static System.Guid old_DMET_Feeder_ConduitSize = new System.Guid("1A21A1EA-8683-4B41-8F8D-29ADC4CD9F6C");
        public static System.Guid old_DMET_Feeder_NeutralWireSize = new System.Guid("77E12DF3-7E51-45F2-9797-FE9F632636BD");
        public static System.Guid old_DMET_Feeder_GroundWireSize = new System.Guid("9265AE8A-4389-4C3A-8494-D8B206988585");
        /// <summary>
        /// Three old panel fields. Their newer counterparts are declared with DMET_Panel_ and
        /// DMEN_Panel_ prefixes and hold other Guid strings.
        /// </summary>
        public static System.Guid old_DMET_Panel_BusAmps = new System.Guid("481FBDDD-60A0-4853-BBC4-160D3EFA8306");
        public static System.Guid old_DMET_Panel_MainDisconnectTripSize = new System.Guid("6D9884C5-47A8-4761-9596-BF9B62D9AF9E");
        public static System.Guid old_DMET_Panel_MainDisconnectFrameSize = new System.Guid("D72FD2D9-A2ED-43AE-8727-0EA9D1A3676C");
        /// <summary>
        /// The old voltage-drop block holds Display plus five triples of Ignore, Reset and Include
        /// XFMR identifiers: plain, _NoWarnings, an old_DMEN_ set, a set suffixed 2 and a set
        /// suffixed _NoWarnings2. All fifteen of those are distinct Guids.
        /// </summary>
        public static System.Guid old_DMET_VoltageDrop_Display = new System.Guid("D057D37C-3BD3-4AA4-B0BE-E171953C5AE9");
        public static System.Guid old_DMET_VoltageDrop_Feeder_IgnoreXFMR = new System.Guid("400E8257-1270-47B6-BF32-A585A6313AC6");
        public static System.Guid old_DMET_VoltageDrop_Feeder_ResetXFMR = new System.Guid("FE18B4FD-0E15-4AAC-80D1-22FAB4C0ADA9");
        public static System.Guid old_DMET_VoltageDrop_Feeder_IncludeXFMR = new System.Guid("8638426F-EF1D-4156-A337-670E7B6FA2A0");
        public static System.Guid old_DMET_VoltageDrop_Feeder_IgnoreXFMR_NoWarnings = new System.Guid("80BEADF4-70D9-4FC9-A9D2-161BD145D8EF");
        public static System.Guid old_DMET_VoltageDrop_Feeder_ResetXFMR_NoWarnings = new System.Guid("C72EA814-DABD-404A-A686-2885F97D05E4");
        public static System.Guid old_DMET_VoltageDrop_Feeder_IncludeXFMR_NoWarnings = new System.Guid("0A6612CC-4A90-4D9C-AC99-0394092A9DE0");
        /// <summary>
        /// These three carry the old_DMEN_ prefix although they sit among old_DMET_ fields. Here
        /// the prefix, not the position, is what separates them from the old_DMET_ triple above.
        /// </summary>
        public static System.Guid old_DMEN_VoltageDrop_Feeder_IgnoreXFMR = new System.Guid("710162B6-4356-4605-A1BF-4E2E22F6F6A1");
        public static System.Guid old_DMEN_VoltageDrop_Feeder_ResetXFMR = new System.Guid("CAEF68ED-1F7B-40CC-983E-CC94DA590838");
        public static System.Guid old_DMEN_VoltageDrop_Feeder_IncludeXFMR = new System.Guid("ADA4A299-3F9D-47FA-8272-57F59768CE3F");
        public static System.Guid old_DMET_VoltageDrop_Feeder_IgnoreXFMR2 = new System.Guid("7612B1D9-9A39-4B3F-A39F-1C6C47F2AD7B");
        public static System.Guid old_DMET_VoltageDrop_Feeder_ResetXFMR2 = new System.Guid("B13FF984-925B-4802-887F-614269CE3ECE");
        public static System.Guid old_DMET_VoltageDrop_Feeder_IncludeXFMR2 = new System.Guid("31A08E57-A8BB-439F-AD60-978071577D27");
        public static System.Guid old_DMET_VoltageDrop_Feeder_IgnoreXFMR_NoWarnings2 = new System.Guid("105A85AE-6DDB-46EB-9EE5-E1BFFE0A8E1E");
        public static System.Guid old_DMET_VoltageDrop_Feeder_ResetXFMR_NoWarnings2 = new System.Guid("5F4717C8-5D31-4F73-A93E-FE119EAB3D7A");
        public static System.Guid old_DMET_VoltageDrop_Feeder_IncludeXFMR_NoWarnings2 = new System.Guid("E16CF56B-0FC0-476F-BA6C-8185B4657717");
        /// <summary>
        /// The old circuit group keeps Number and Number2 as two separate identifiers. Neither is
        /// the Guid held by DMER_Circuit_Number, which is what the Circuit_Number getter returns.
        /// </summary>
        public static System.Guid old_DMET_Circuit_WireCallout = new System.Guid("D2BF634E-381F-46FE-98EC-4B5FBF0CA188");
        public static System.Guid old_DMET_Circuit_ConductorWireSize = new System.Guid("495C5A7F-F30D-41DB-8D22-30D9C057CB22");
        public static System.Guid old_DMET_Circuit_GroundWireSize = new System.Guid("3A001E62-F68C-4050-A74E-CD0C528D8AD8");
        public static System.Guid old_DMET_Circuit_NeutralWireSize = new System.Guid("05D55B01-997E-439E-8596-0170B189CE0F");
        public static System.Guid old_DMET_Circuit_Number = new System.Guid("3CF47679-56C2-4BBC-AAC3-B4F60CED758A");
        public static System.Guid old_DMET_Circuit_Number2 = new System.Guid("2B13075D-3DEF-449B-88BE-8A710617BA9B");
        public static System.Guid old_DMET_Circuit_ConduitSize = new System.Guid("49F9E9BF-49D9-4AAB-8B16-2F57AA0E6137");

        //DMEN Old Removed
        public static System.Guid old_DMEN_Feeder_WireArea = new System.Guid("17A9706D-2AFC-4A94-9AB1-CCC2F750070B");
        /// <summary>
        /// The old_DMEN_ group counts five fields, starting with old_DMEN_Feeder_WireArea just
        /// above. old_DMEN_Fault_Transformer_VA and the newer DMEN_Transformer_VA have different
        /// strings, so values under the old name do not match the new one.
        /// </summary>
        public static System.Guid old_DMEN_Fault_Transformer_Z = new System.Guid("CA7FAF8C-7E3F-40C8-810B-D5F51CF8AF18");
        public static System.Guid old_DMEN_Fault_Transformer_XRRatio = new System.Guid("DF9FF508-FE26-42D4-BE9E-1B2060BF7761");
        public static System.Guid old_DMEN_Fault_Transformer_VA = new System.Guid("ACBFF483-B908-4214-A6E2-5E331FADA52E");
        public static System.Guid old_DMEN_Circuit_Poles = new System.Guid("69083219-F025-4810-81A3-281CCB94A778");
        #endregion

        #region New Parameters
        /// <summary>
        /// The New Parameters region uses DMEN_ names first and DMET_ names from DMET_Transformer_Z
        /// onward, with a few DMEB_ and DMEX_ names mixed in. Many DMEN_ names have a DMET_ partner
        /// with the same suffix but a different Guid, as DMEN_Panel_LineToLineVoltage and
        /// DMET_Panel_LineToLineVoltage do. Treat each one as its own identifier.
        /// </summary>
        public static System.Guid DMEN_Panel_LineToLineVoltage = new System.Guid("5FCDC8EA-913A-41A2-A084-5D3BD9C8F0E0");
        public static System.Guid DMEN_Panel_LineToNeutralVoltage = new System.Guid("2DD9D026-C093-4076-B1A8-1812FE56A363");
        
        /// <summary>
        /// The transformer size is DMEN_Transformer_VA on this side but DMET_Transformer_kVA on the
        /// DMET_ side. The suffix differs as well as the prefix, so matching partners by identical
        /// suffix misses this pair.
        /// </summary>
        public static System.Guid DMEN_Transformer_Z = new System.Guid("58F9B8AF-4EFB-4821-B606-82F4AEF208ED");
        public static System.Guid DMEN_Transformer_XRRatio = new System.Guid("0B0002C9-A61E-4EB9-94FC-24B7BAEC5D82");
        public static System.Guid DMEN_Transformer_VA = new System.Guid("36D3DBDD-9BD0-4341-9022-B271209612F4");
        /// <summary>
        /// Connected and Calculated primary current are two identifiers with no DMET_ partner in
        /// this class. Both are named in all_Guid_List.
        /// </summary>
        public static System.Guid DMEN_Transformer_PrimaryCurrent_Connected = new System.Guid("DB952635-3414-45DD-B909-63698959B8CA");
        public static System.Guid DMEN_Transformer_PrimaryCurrent_Calculated = new System.Guid("3C91683F-8036-44B4-A1F1-DC648CF4A95C");
        /// <summary>
        /// DMEN_Fault_Transformer_FaultAtPrimary keeps the Fault_ middle, unlike the
        /// DMEN_Transformer_ fields above. Its DMET_ partner does the same.
        /// </summary>
        public static System.Guid DMEN_Fault_Transformer_FaultAtPrimary = new System.Guid("31BCF607-268F-4B81-8018-B0DD30FFC855");
        public static System.Guid DMEN_Fault_FaultAtDevice = new System.Guid("02489B8C-17DC-4F93-A96A-CACD9387BD3C");
        /// <summary>
        /// FedFromFault, FedFromFault1 and FedFromFault2 are three distinct Guids; the unnumbered
        /// one is not an alias of 1. On the DMET_ side only DMET_Fault_FedFromFault exists.
        /// </summary>
        public static System.Guid DMEN_Fault_FedFromFault = new System.Guid("F3E03239-3855-4A51-9D68-B99499ABCD54");
        public static System.Guid DMEN_Fault_FedFromFault1 = new System.Guid("36F2D1CE-212E-4B31-BEF5-BFAE13D69506");
        public static System.Guid DMEN_Fault_FedFromFault2 = new System.Guid("C4695098-13A6-4936-8BA2-B295CF4A28EB");
        /// <summary>
        /// The Utility, MotorTotal and MotorDirectlyConnected trio recurs under DMEN_Circuit_,
        /// DMET_Fault_ and DMET_Circuit_, each time with fresh Guids.
        /// </summary>
        public static System.Guid DMEN_Fault_FaultUtility = new System.Guid("342DF734-A741-4988-A42D-39B9DA0AF1BC");
        public static System.Guid DMEN_Fault_FaultMotorTotal = new System.Guid("2C627190-146F-4F73-9133-2B1F3F523DA6");
        public static System.Guid DMEN_Fault_FaultMotorDirectlyConnected = new System.Guid("DB8D48CF-4CF2-4E8A-8A0B-787F7D81417D");
        /// <summary>
        /// Each DMEN_ArcFlash_ distance, energy and enclosure measure here is one field. Its
        /// DMET_ArcFlash_ partners below split it into two fields by unit suffix, such as _ft/_mm,
        /// _inch/_mm or _cal/_J.
        /// </summary>
        public static System.Guid DMEN_ArcFlash_ProtectionBoundaryDistance = new System.Guid("6D578B1F-19B2-4135-BB4A-543134D9B875");
        public static System.Guid DMEN_ArcFlash_WorkingDistance = new System.Guid("02A0741C-79EB-495D-B1D2-EAF6E2D3D489");
        public static System.Guid DMEN_ArcFlash_MaximumIncidentEnergy = new System.Guid("2D3CFFEE-E7F8-4BC0-91B9-AF0EA8AA2595");
        public static System.Guid DMEN_ArcFlash_EnclosureWidth = new System.Guid("5F37A5DC-F704-4C4C-948C-535C9681F517");
        public static System.Guid DMEN_ArcFlash_EnclosureHeight = new System.Guid("323892F5-BDDC-4DC7-AD53-A27E905ACD01");
        public static System.Guid DMEN_ArcFlash_EnclosureDepth = new System.Guid("10048BA5-2AC8-4DB0-9378-4E00F9C2A971");
        public static System.Guid DMEN_ArcFlash_ConductorGap = new System.Guid("22477702-86C3-4DD2-AA4C-CE17ED8B609B");
        /// <summary>
        /// Arcing current, incident energy and trip time each come as a Maximum and a Reduced
        /// identifier, and the plain DMEN_ArcFlash_TripTime makes a third trip-time entry. The
        /// DMET_ side mirrors these, splitting only the energies into _cal and _J.
        /// </summary>
        public static System.Guid DMEN_ArcFlash_ArcingCurrentMaximum = new System.Guid("05331CA4-DF09-4039-8DC3-009454A168B0");
        public static System.Guid DMEN_ArcFlash_ArcingCurrentReduced = new System.Guid("2F77A691-01B7-440D-B08E-49A8F5BE3EF4");
        public static System.Guid DMEN_ArcFlash_IncidentEnergyAtMaximumCurrent = new System.Guid("0D98CE7C-78CF-4696-9027-6AC3E8A906F9");
        public static System.Guid DMEN_ArcFlash_IncidentEnergyAtReducedCurrent = new System.Guid("FC286B41-AE25-4400-B940-01FC574E77CB");
        public static System.Guid DMEN_ArcFlash_TripTime = new System.Guid("966771A3-D539-444E-818C-DB5FBFFCBD8A");
        public static System.Guid DMEN_ArcFlash_TripTimeAtMaximumCurrent = new System.Guid("2726D789-7C43-4903-9E9D-A860FD8F9035");
        public static System.Guid DMEN_ArcFlash_TripTimeAtReducedCurrent = new System.Guid("7FC15034-DE38-4CB6-ABA4-3F622CCB0150");
        /// <summary>
        /// The DMEN_Feeder_ block has sixteen fields, DMEB_Feeder_NeutralDouble included. The
        /// DMEN_Feeder2_ block below repeats the same suffixes in the same order with different
        /// Guids, so adding a suffix to one block does not add it to the other.
        /// </summary>
        public static System.Guid DMEN_Feeder_WireAmpacity = new System.Guid("795EAD61-9ABD-465C-880F-DD4E19B7A53F");
        public static System.Guid DMEN_Feeder_TripSize = new System.Guid("BF2E2A36-94A4-4EDE-AF8C-B62201C8F6D0");
        public static System.Guid DMEN_Feeder_FrameSize = new System.Guid("CDE9AE65-733C-4D85-B5C3-E80ADB443D75");
        public static System.Guid DMEN_Feeder_Length = new System.Guid("CF70FC3D-D425-4673-B345-17364591D975");
        public static System.Guid DMEN_Feeder_XPer1000ft = new System.Guid("153F2C7B-E6CB-4E33-8B6C-FF0151B15DC9");
        public static System.Guid DMEN_Feeder_RPer1000ft = new System.Guid("DC393760-2821-4A80-9FB5-DEAD87FB4282");
        public static System.Guid DMEN_Feeder_ZPer1000ft = new System.Guid("433B5A56-9FBD-4CCD-8EB9-100D387CB517");
        /// <summary>
        /// EffectiveZPer1000ft sits beside the plain X, R and Z values as a fourth identifier. Each
        /// feeder block on the DMEN_ and DMET_ sides has its own copy.
        /// </summary>
        public static System.Guid DMEN_Feeder_EffectiveZPer1000ft = new System.Guid("6458B100-2D30-461E-B7CB-168002EBD136");
        public static System.Guid DMEN_Feeder_ConductorWireArea = new System.Guid("00B91D4A-F300-49EA-B263-2DCF2134396D");
        public static System.Guid DMEN_Feeder_NeutralWireArea = new System.Guid("A0D9368E-252C-49AB-966C-38B08D7CD6EB");
        public static System.Guid DMEN_Feeder_NeutralWireCount = new System.Guid("82BF678E-D005-4144-8B37-7373CEB475EF");
        /// <summary>
        /// DMEB_ appears only here and in DMEB_Feeder2_NeutralDouble. Both are named in
        /// all_Guid_List among the DMEN_ entries, in declaration order.
        /// </summary>
        public static System.Guid DMEB_Feeder_NeutralDouble = new System.Guid("3CAD96B2-F21E-4402-9738-BC12EC0230BB");
        public static System.Guid DMEN_Feeder_GroundWireArea = new System.Guid("5B872020-7A81-4BA5-9ADC-12E8E582F871");
        public static System.Guid DMEN_Feeder_ParallelRuns = new System.Guid("0F104A49-C9E2-4F7E-831D-AEE9044DDC03");
        public static System.Guid DMEN_Feeder_ConduitFill = new System.Guid("8F7B09AA-69CA-441F-B575-61BE2743CED5");
        public static System.Guid DMEN_Feeder_ConduitArea = new System.Guid("36577892-5923-4058-A35E-925BB6BC06DE");
        /// <summary>
        /// DMEN_Feeder2_ mirrors the DMEN_Feeder_ block field for field. There is no DMEN_Feeder1_
        /// block, although the DMET_ side has a DMET_Feeder1_ block.
        /// </summary>
        public static System.Guid DMEN_Feeder2_WireAmpacity = new System.Guid("5A26CC72-3D31-4D09-9067-926A9E8B904B");
        public static System.Guid DMEN_Feeder2_TripSize = new System.Guid("E5B5E88A-7728-42D7-82C3-88BA1ACCD910");
        public static System.Guid DMEN_Feeder2_FrameSize = new System.Guid("3AB8EF9B-A9D6-4945-8469-7DC852F3AD84");
        public static System.Guid DMEN_Feeder2_Length = new System.Guid("0ADF3109-4BB4-495F-9556-B5FB702DADE2");
        public static System.Guid DMEN_Feeder2_XPer1000ft = new System.Guid("B0948A5D-CF61-414E-97D7-EBD79C5D5492");
        public static System.Guid DMEN_Feeder2_RPer1000ft = new System.Guid("B0830ED0-8A54-49E6-9EC9-F11C6E273051");
        public static System.Guid DMEN_Feeder2_ZPer1000ft = new System.Guid("CAFDCEE0-906E-41AE-8F6E-05F4D07797E1");
        public static System.Guid DMEN_Feeder2_EffectiveZPer1000ft = new System.Guid("5D017BAA-DFAC-460C-8B6D-6B135FE1C9A0");
        public static System.Guid DMEN_Feeder2_ConductorWireArea = new System.Guid("B272F8BA-FB7A-4F23-BC92-D9828EE14B1F");
        public static System.Guid DMEN_Feeder2_NeutralWireArea = new System.Guid("3C540A8B-C0A1-4555-A7E8-27D94A4D3F0F");
        public static System.Guid DMEN_Feeder2_NeutralWireCount = new System.Guid("08445BF4-8D05-47EF-8F9A-F7E581149312");
        public static System.Guid DMEB_Feeder2_NeutralDouble = new System.Guid("F0E3DAC3-F5D7-45F0-8797-F8868C854EA5");
        public static System.Guid DMEN_Feeder2_GroundWireArea = new System.Guid("3995A35C-1818-4870-B421-0E9E3B08C047");
        public static System.Guid DMEN_Feeder2_ParallelRuns = new System.Guid("14E4BED7-D2E3-40B1-B165-965F69CBEC4F");
        public static System.Guid DMEN_Feeder2_ConduitFill = new System.Guid("6DDEB022-5C74-4C14-A939-03F35B8ABF2A");
        public static System.Guid DMEN_Feeder2_ConduitArea = new System.Guid("3C43E136-8E37-4ED1-A621-664ED53078F3");
        /// <summary>
        /// Panel main-disconnect data is trip size, frame size, poles, type and lugs type. The
        /// DMET_ side names the lugs field DMET_Panel_Lugs and adds DMET_Panel_MainDisconnect, so
        /// the two sides do not match one to one.
        /// </summary>
        public static System.Guid DMEN_Panel_MainDisconnectTripSize = new System.Guid("6F47D687-3653-41CA-A809-6242AD86ADA4");
        public static System.Guid DMEN_Panel_MainDisconnectFrameSize = new System.Guid("F48EF8CD-69DF-4F14-B535-D8B9AF32AB3F");
        public static System.Guid DMEN_Panel_MainDisconnectPoles = new System.Guid("B1766183-21C6-4BBB-9BEC-6343957FDD2E");
        public static System.Guid DMEN_Panel_MainDisconnectType = new System.Guid("0CC8150D-EB3A-4274-95FE-BE4321681726");
        public static System.Guid DMEN_Panel_LugsType = new System.Guid("ABED289B-8A34-496A-9863-06E248A6184B");
        /// <summary>
        /// Six voltage-drop identifiers: Feeder, Feeder1, Feeder2, Transformer, MaxCircuit and
        /// Total. The plain Feeder entry is a separate Guid from Feeder1.
        /// </summary>
        public static System.Guid DMEN_VoltageDrop_Feeder = new System.Guid("104E1450-F06B-42E0-A7A5-8EF387602689");
        public static System.Guid DMEN_VoltageDrop_Feeder1 = new System.Guid("DBC378C7-DA81-4CE3-B9F8-7AC57ACD891E");
        public static System.Guid DMEN_VoltageDrop_Feeder2 = new System.Guid("BA295FDD-D670-4256-A55B-236B6F8E10C3");
        public static System.Guid DMEN_VoltageDrop_Transformer = new System.Guid("8D6CB576-B227-4729-9E64-1835AEAC857C");
        public static System.Guid DMEN_VoltageDrop_MaxCircuit = new System.Guid("EA26C52D-471E-4EB9-A3FC-DD781E260465");
        public static System.Guid DMEN_VoltageDrop_Total = new System.Guid("F7D54A26-A6F6-498F-A209-CD5B0647CAB8");
        /// <summary>
        /// The DMEN_Circuit_ block feeds circuit_Number_Guid_List, which copies thirteen of these
        /// fields in declaration order. Adding a field here does not add it to that list or to
        /// all_Guid_List; each list has to be edited by hand.
        /// </summary>
        public static System.Guid DMEN_Circuit_ConductorWireArea = new System.Guid("123D64CC-09DE-4294-9B79-F90C32315EBB");
        public static System.Guid DMEN_Circuit_NeutralWireArea = new System.Guid("EF7029FC-D10F-4CB7-98CC-9228430A3C0A");
        public static System.Guid DMEN_Circuit_GroundWireArea = new System.Guid("F84BB8F8-2D5F-4EEB-B78E-6AD067CCFC2F");
        public static System.Guid DMEN_Circuit_ConduitArea = new System.Guid("666497F5-5DEB-460C-BB22-D509BD694FF4");
        public static System.Guid DMEN_Circuit_ParallelRuns = new System.Guid("B36C8052-F3B0-462F-860F-22EF829DC277");
        public static System.Guid DMEN_Circuit_ConduitFill = new System.Guid("09F294AC-56E7-4650-8E4E-2A11578F3236");
        public static System.Guid DMEN_Circuit_VoltageDrop = new System.Guid("9C85A0F9-2050-4AC9-AD26-DE39DEA0414B");
        public static System.Guid DMEN_Circuit_VoltageDrop_Total = new System.Guid("541F429E-F9D9-4DDE-970D-E82E0361060E");
        /// <summary>
        /// DMEN_Circuit_VoltageDrop_Upsized is declared between VoltageDrop_Total and Length, but
        /// neither circuit_Number_Guid_List nor all_Guid_List names it, so code that walks those
        /// lists does not reach it.
        /// </summary>
        public static System.Guid DMEN_Circuit_VoltageDrop_Upsized = new System.Guid("05518318-4E00-4CE0-BBC5-908F60E4A0C9");
        public static System.Guid DMEN_Circuit_Length = new System.Guid("2F59106E-F251-450D-8C06-5FC831B3FAF2");
        /// <summary>
        /// Although it sits inside the circuit block, DMEN_Fixture_Elevation has a different middle
        /// name and is not in circuit_Number_Guid_List. all_Guid_List names it between
        /// DMEN_Circuit_Length and DMEN_Circuit_FaultAtDevice, the same place it has here.
        /// </summary>
        public static System.Guid DMEN_Fixture_Elevation = new System.Guid("62B255AF-3BD1-4356-A30B-10ADCCCC3C8D");
        public static System.Guid DMEN_Circuit_FaultAtDevice = new System.Guid("AE15660A-6225-4181-87D6-2B000C27EB21");
        public static System.Guid DMEN_Circuit_FaultUtility = new System.Guid("82DB47A5-E2F5-47EA-B0C5-8C4FD1F1B34A");
        public static System.Guid DMEN_Circuit_FaultMotorTotal = new System.Guid("2EC41AE7-C250-442B-80FA-EFF471946AC7");
        public static System.Guid DMEN_Circuit_FaultMotorDirectlyConnected = new System.Guid("CDAC12AB-7186-476E-946A-3B0142FA4A47");
        /// <summary>
        /// Four of the five DMEX_ fields are declared here, with names ending in Old. Of the five,
        /// only DMEX_Circuit_WireCallout_Comparison, declared with the DMET_Circuit_ group, is
        /// named in all_Guid_List.
        /// </summary>
        public static System.Guid DMEX_Circuit_OldRating = new System.Guid("B04332AD-360B-4ECC-87F6-639AB717BC42");
        public static System.Guid DMEX_Circuit_OldLoadName = new System.Guid("8DB68FE2-446F-4AB1-998F-4C60A38D184E");
        public static System.Guid DMEX_Circuit_OldValue_Filter = new System.Guid("AEA5FB10-689B-4E49-A55F-11A82C0E76DE");
        public static System.Guid DMEX_Transformer_OldOCP = new System.Guid("786F1577-ADA1-4E20-8B5D-AC518FCB6247");
        /// <summary>
        /// FLA, MCA and MOCP have no DMET_ partners here. All three are named in all_Guid_List.
        /// </summary>
        public static System.Guid DMEN_Equipment_FLA = new System.Guid("01FFC65D-9676-4FEF-826B-B3FFC139B745");
        public static System.Guid DMEN_Equipment_MCA = new System.Guid("10F2DED3-640A-41AD-820B-1D4903A5C036");
        public static System.Guid DMEN_Equipment_MOCP = new System.Guid("24E2CEB3-1525-498E-A7EB-6DDFAD1EB275");

        /// <summary>
        /// The DMET_ half of the region begins here. Compared with the DMEN_ half, it adds
        /// unit-split pairs, _NoWarnings variants, callouts and descriptive text fields, each with
        /// its own Guid.
        /// </summary>
        public static System.Guid DMET_Transformer_Z = new System.Guid("97C4BE78-E390-41D2-B577-82A0A035C5CC");
        public static System.Guid DMET_Transformer_XRRatio = new System.Guid("FC793CE3-4EDC-44ED-AF06-1C9F31C3B7E0");
        public static System.Guid DMET_Transformer_kVA = new System.Guid("A17A5D92-7930-4759-B2E0-E52E4B358DA7");
        /// <summary>
        /// DMET_Fault_Transformer_FaultAtPrimary keeps the Fault_ middle, as its DMEN_ partner
        /// does, while the other transformer fields here drop it.
        /// </summary>
        public static System.Guid DMET_Fault_Transformer_FaultAtPrimary = new System.Guid("B512235F-A814-4AE8-AA5C-CA4889F2E245");
        /// <summary>
        /// KFactor and Secondary_Distribution_System have no DMEN_ partner.
        /// DMET_Transformer_Secondary_Distribution_System and DMER_Secondary_Distribution_System
        /// hold different Guids.
        /// </summary>
        public static System.Guid DMET_Transformer_KFactor = new System.Guid("CC6BB55B-CBF3-4F51-9330-EC99E32989FC");
        public static System.Guid DMET_Transformer_Secondary_Distribution_System = new System.Guid("FE08F1CC-9012-4243-9A5E-1F2EDC319672");
        public static System.Guid DMET_Fault_FaultAtDevice = new System.Guid("6562FB7A-41AF-405A-993A-2C097486D264");
        /// <summary>
        /// The _NoWarnings form is a second identifier beside DMET_Fault_FaultAtDevice, not an
        /// option of it. DMET_Circuit_FaultAtDevice has a _NoWarnings partner of its own.
        /// </summary>
        public static System.Guid DMET_Fault_FaultAtDevice_NoWarnings = new System.Guid("E3492041-614D-4BD0-B49B-603E7741ECE5");
        public static System.Guid DMET_Fault_FedFromFault = new System.Guid("8BD0F080-0172-4938-ACB1-A1EEA19D309B");
        /// <summary>
        /// Display has no DMEN_ partner. Its old_ namesake holds a different Guid.
        /// </summary>
        public static System.Guid DMET_Fault_Display = new System.Guid("44BD3378-36AC-4F9F-9A32-C0130C573E9C");
        public static System.Guid DMET_Fault_FaultUtility = new System.Guid("E466DBEB-325A-4970-90F5-1EC86231CCC2");
        public static System.Guid DMET_Fault_FaultMotorTotal = new System.Guid("6F1C9F69-CBD2-47B0-8C5C-FD7E6558A17A");
        public static System.Guid DMET_Fault_FaultMotorDirectlyConnected = new System.Guid("8DDFB4ED-34F2-4A6C-B23F-9F3B84A4F824");
        /// <summary>
        /// Each arc-flash measure here is a unit pair. DMEN_ArcFlash_ProtectionBoundaryDistance on
        /// the DMEN_ side corresponds by name to both the _ft and the _mm field.
        /// </summary>
        public static System.Guid DMET_ArcFlash_ProtectionBoundaryDistance_ft = new System.Guid("6AC2D7EF-8018-49E6-9C0E-4D47EC1F7F1F");
        public static System.Guid DMET_ArcFlash_ProtectionBoundaryDistance_mm = new System.Guid("42096858-FBFD-4AAE-B2F6-281AFBBF13A9");
        public static System.Guid DMET_ArcFlash_WorkingDistance_ft = new System.Guid("AAC27AE5-CF02-4A7D-B31D-B5A9D6FE6F10");
        public static System.Guid DMET_ArcFlash_WorkingDistance_mm = new System.Guid("716BFA90-729F-4682-A752-FAA15DAF8887");
        public static System.Guid DMET_ArcFlash_MaximumIncidentEnergy_cal = new System.Guid("FB2B219B-742E-404D-B4B9-BEE398994645");
        public static System.Guid DMET_ArcFlash_MaximumIncidentEnergy_J = new System.Guid("9B92856D-3187-4EA0-9A12-DB6E4A07E656");
        /// <summary>
        /// ElectrodeConfiguration has no DMEN_ partner. The enclosure dimensions and conductor gap
        /// that follow come as _inch/_mm pairs.
        /// </summary>
        public static System.Guid DMET_ArcFlash_ElectrodeConfiguration = new System.Guid("61D56582-1E3E-479B-96E3-1523D584F386");
        public static System.Guid DMET_ArcFlash_EnclosureWidth_inch = new System.Guid("6321E63A-320D-48DC-BC5C-D0D7A38B3CCB");
        public static System.Guid DMET_ArcFlash_EnclosureWidth_mm = new System.Guid("B015C03B-8BCC-4CFD-A084-0DF05AA802D2");
        public static System.Guid DMET_ArcFlash_EnclosureHeight_inch = new System.Guid("369D592A-909B-4647-BF18-3C63B917425A");
        public static System.Guid DMET_ArcFlash_EnclosureHeight_mm = new System.Guid("DDDEDC20-2F7F-46FD-A4A3-8C6DC496AF40");
        public static System.Guid DMET_ArcFlash_EnclosureDepth_inch = new System.Guid("0C6F9C91-6BC6-49FE-AA92-EE873893E719");
        public static System.Guid DMET_ArcFlash_EnclosureDepth_mm = new System.Guid("EECC352A-4D2F-44D3-851C-688A6DA13487");
        public static System.Guid DMET_ArcFlash_ConductorGap_inch = new System.Guid("F3B6B07B-85D7-4A75-8A72-64245EBE41BF");
        public static System.Guid DMET_ArcFlash_ConductorGap_mm = new System.Guid("B12CE064-F48B-4209-8048-B8E35E159F2B");
        /// <summary>
        /// The three trip-time identifiers carry no unit suffix, matching the three DMEN_ArcFlash_
        /// trip-time fields one for one.
        /// </summary>
        public static System.Guid DMET_ArcFlash_TripTime = new System.Guid("7BAE224C-E99C-4606-AA93-30C992B4609C");
        public static System.Guid DMET_ArcFlash_TripTimeAtMaximumCurrent = new System.Guid("5C30C05E-7616-43CA-B7C2-E9EDE6F4EBD7");
        public static System.Guid DMET_ArcFlash_TripTimeAtReducedCurrent = new System.Guid("E029760A-EF40-4EF5-A842-A4FF1C43DC9A");
        public static System.Guid DMET_ArcFlash_ArcingCurrentMaximum = new System.Guid("C13671B2-57EB-43B5-8D7C-0C638146C29A");
        public static System.Guid DMET_ArcFlash_ArcingCurrentReduced = new System.Guid("01772B76-2C62-4407-922B-56327CAD63D7");
        /// <summary>
        /// The incident energies at maximum and reduced current are each split into _cal and _J,
        /// making four fields. DMEN_ArcFlash_ has one field for each of the two currents.
        /// </summary>
        public static System.Guid DMET_ArcFlash_IncidentEnergyAtMaximumCurrent_cal = new System.Guid("464AC632-FE7E-4C08-9A98-99B59DE342C8");
        public static System.Guid DMET_ArcFlash_IncidentEnergyAtMaximumCurrent_J = new System.Guid("B4EEEA8F-8D7E-4FC8-8B68-0F7359A9E6E3");
        public static System.Guid DMET_ArcFlash_IncidentEnergyAtReducedCurrent_cal = new System.Guid("E21ADE56-7425-4402-8AA2-188B8F4A52A7");
        public static System.Guid DMET_ArcFlash_IncidentEnergyAtReducedCurrent_J = new System.Guid("975DA05E-C45E-4BDB-A753-26CE9A4402EF");
        /// <summary>
        /// DMET_ArcFlash_Calculate and the two PanelTree fields below have no DMEN_ partner. Their
        /// old_ namesakes hold different Guids.
        /// </summary>
        public static System.Guid DMET_ArcFlash_Calculate = new System.Guid("5948187A-BB4C-48E8-9C3C-D7DD07C9CC71");
        public static System.Guid DMET_PanelTree_Label = new System.Guid("8BC1A8EC-6CCF-4A9E-B5BC-46217845B40B");
        public static System.Guid DMET_PanelTree_SortOrder = new System.Guid("9CE5689B-9DC1-4992-B1E0-EFECC1612765");
        /// <summary>
        /// The DMET_Feeder_ block starts with callout, compact callout and feeder ID text. None of
        /// these has a DMEN_ partner.
        /// </summary>
        public static System.Guid DMET_Feeder_WireCallout = new System.Guid("188C909F-62D4-41A2-BE4F-21CB8B4A5BC0");
        public static System.Guid DMET_Feeder_WireCalloutCompact = new System.Guid("B7A09617-41CB-49F5-83DE-83DCE855CC74");
        public static System.Guid DMET_Feeder_FeederID = new System.Guid("AEC02EB7-CBED-45B9-8531-33E15D414716");
        public static System.Guid DMET_Feeder_WireAmpacity = new System.Guid("B827E49A-C7EB-4B1B-A549-35C30F68A5CD");
        public static System.Guid DMET_Feeder_TripSize = new System.Guid("5ED4C4A0-4F54-4270-B0B3-30EEC4189392");
        /// <summary>
        /// The poles field is spelled Trip_Poles, with an underscore, unlike the panel's
        /// MainDisconnectPoles. It exists only for DMET_Feeder_; DMET_Feeder2_ has no poles field.
        /// </summary>
        public static System.Guid DMET_Feeder_Trip_Poles = new System.Guid("EC7F6106-9CCB-468E-9787-D62D4FDEC599");
        public static System.Guid DMET_Feeder_FrameSize = new System.Guid("0691089A-2FDF-4F7B-A78A-023FC77519AA");
        /// <summary>
        /// Feeder length is a _ft/_m pair here against the single DMEN_Feeder_Length. The same
        /// split recurs for Feeder1, Feeder2, MaxCircuit and Circuit.
        /// </summary>
        public static System.Guid DMET_Feeder_Length_ft = new System.Guid("855208E5-7D09-4B6C-8A26-5178DBE5FF74");
        public static System.Guid DMET_Feeder_Length_m = new System.Guid("A4EE9BEC-94A5-48F7-A25C-65FF69C51D25");
        public static System.Guid DMET_Feeder_XPer1000ft = new System.Guid("4146161A-F809-416C-A281-2DB25692DCB4");
        public static System.Guid DMET_Feeder_RPer1000ft = new System.Guid("0D9F9044-B75F-4949-83A4-1812969B7A6F");
        public static System.Guid DMET_Feeder_ZPer1000ft = new System.Guid("5BC4D479-1251-4E48-B709-D8C599060337");
        public static System.Guid DMET_Feeder_EffectiveZPer1000ft = new System.Guid("2B5EB04F-5115-4C07-B627-EE22A3654618");
        /// <summary>
        /// ConductorWireSize and ConductorWireSizeOnly are two identifiers. The same pair recurs
        /// under Feeder1, Feeder2, VoltageDrop_MaxCircuit and Circuit.
        /// </summary>
        public static System.Guid DMET_Feeder_ConductorWireSize = new System.Guid("26B2F957-A7A2-4037-B5E6-1D7D8C92DD58");
        public static System.Guid DMET_Feeder_ConductorWireSizeOnly = new System.Guid("4156C55B-B958-47A4-AA82-303C9A5CE0F2");
        public static System.Guid DMET_Feeder_ConductorWireArea = new System.Guid("D16D4593-0F64-4E5D-BFA2-6AEC5DC1E107");

        public static System.Guid DMET_Feeder_IGConductor = new System.Guid("5269DBC2-8DDF-45A6-BB0C-541F572962CF");
        /// <summary>
        /// The conduit size, neutral and ground wire sizes, parallel runs and fill follow as
        /// separate identifiers. The DMEN_Feeder_ block has the matching area, count and fill
        /// values.
        /// </summary>
        public static System.Guid DMET_Feeder_ConduitSize = new System.Guid("9B57C62A-C42D-433C-A8F2-12BEF143ECEA");
        public static System.Guid DMET_Feeder_NeutralWireSize = new System.Guid("E9E99947-038B-4B73-91F2-35DC8638D829");
        public static System.Guid DMET_Feeder_GroundWireSize = new System.Guid("ABABEF6C-65D7-4928-B398-CCED05D3B634");
        public static System.Guid DMET_Feeder_ParallelRuns = new System.Guid("DD515E62-A1BA-48B0-9AA2-CC82C9339CC6");
        public static System.Guid DMET_Feeder_ConduitFill = new System.Guid("A6477C2A-3662-4276-B416-AC879FD1223E");
        /// <summary>
        /// DMET_Feeder1_ has no DMEN_ counterpart block. Its fields cover length, impedance, wire
        /// size and area, and conduit and wire sizes, and all twelve are named in all_Guid_List.
        /// </summary>
        public static System.Guid DMET_Feeder1_Length_ft = new System.Guid("34F981EC-C9D8-4C7F-8F93-C861D6335AD5");
        public static System.Guid DMET_Feeder1_Length_m = new System.Guid("539F3A2E-DF29-49AF-83FD-53612452C71F");
        public static System.Guid DMET_Feeder1_XPer1000ft = new System.Guid("A8BE3FEA-B22A-40D7-9660-4D520B4F3428");
        public static System.Guid DMET_Feeder1_RPer1000ft = new System.Guid("B692AF4C-22EC-49B3-8686-5D691C22D3D4");
        public static System.Guid DMET_Feeder1_ZPer1000ft = new System.Guid("0B6F18A4-B9EC-45F8-99EC-279B056D25B6");
        public static System.Guid DMET_Feeder1_EffectiveZPer1000ft = new System.Guid("19332202-02C4-4196-B822-A241D493EE4A");
        public static System.Guid DMET_Feeder1_ConductorWireSize = new System.Guid("FF0461DC-FBE8-4754-9F1C-118CA0526B00");
        public static System.Guid DMET_Feeder1_ConductorWireSizeOnly = new System.Guid("28915898-1120-463C-BEC5-CFB8D88B879A");
        public static System.Guid DMET_Feeder1_ConductorWireArea = new System.Guid("57A23447-1A0F-4371-827D-10BE6F2C0484");
        public static System.Guid DMET_Feeder1_ConduitSize = new System.Guid("89D8A194-BA77-47EA-9C60-8DF8C6E2662F");
        public static System.Guid DMET_Feeder1_NeutralWireSize = new System.Guid("767C65F8-1740-4902-9D44-CB6F2C5FC8FF");
        public static System.Guid DMET_Feeder1_GroundWireSize = new System.Guid("3E238DA1-09FC-4A9F-B38D-7A8596F705AE");
        /// <summary>
        /// DMET_Feeder2_ repeats the DMET_Feeder_ suffixes with fresh Guids, so code choosing
        /// between feeder 1 and 2 must pick from the matching block.
        /// </summary>
        public static System.Guid DMET_Feeder2_WireCallout = new System.Guid("771E06C7-BE0B-45EF-8124-AA3651E885AA");
        public static System.Guid DMET_Feeder2_WireCalloutCompact = new System.Guid("7D17FAF3-FD98-4B56-91E6-E84C1F572EDE");
        public static System.Guid DMET_Feeder2_FeederID = new System.Guid("AC4D38E0-67E3-4CE6-B114-D03CDC1B4A07");
        public static System.Guid DMET_Feeder2_WireAmpacity = new System.Guid("BCC5A92F-E2E5-41FD-B867-B31072EDC36A");
        public static System.Guid DMET_Feeder2_TripSize = new System.Guid("7F16A633-0150-4F71-BF23-E1960FBB4C86");
        public static System.Guid DMET_Feeder2_FrameSize = new System.Guid("79340AB8-232E-4C84-8169-BFB033EA1900");
        public static System.Guid DMET_Feeder2_Length_ft = new System.Guid("3384DAC0-F994-4E29-A663-B96D1CC02487");
        public static System.Guid DMET_Feeder2_Length_m = new System.Guid("B362467D-D871-4F58-9571-205CA075A633");
        public static System.Guid DMET_Feeder2_XPer1000ft = new System.Guid("403B3415-BD68-43DA-9D9F-39D8232640FF");
        public static System.Guid DMET_Feeder2_RPer1000ft = new System.Guid("964B0087-58AA-45F9-B1A3-C7642D12D6A9");
        public static System.Guid DMET_Feeder2_ZPer1000ft = new System.Guid("DE132884-9F31-4156-A088-4054F7EE11FC");
        public static System.Guid DMET_Feeder2_EffectiveZPer1000ft = new System.Guid("88C4AB6C-CC51-45BA-A052-FC50B0925783");
        public static System.Guid DMET_Feeder2_ConductorWireSize = new System.Guid("FF9A8056-A51A-463B-BEB3-517B95DCC698");
        public static System.Guid DMET_Feeder2_ConductorWireSizeOnly = new System.Guid("119E4D23-B1AE-4507-AC21-858DB680FBFC");
        public static System.Guid DMET_Feeder2_ConductorWireArea = new System.Guid("61887CCA-9F04-4DCE-8B31-5C59EAE92D85");
        public static System.Guid DMET_Feeder2_IGConductor = new System.Guid("F12CD5AD-B250-49CD-9563-B3C17BEDD592");
        public static System.Guid DMET_Feeder2_ConduitSize = new System.Guid("02CABB9B-835E-45EF-973A-800143CF277B");
        public static System.Guid DMET_Feeder2_NeutralWireSize = new System.Guid("6DF501F0-DD6E-4848-A4FD-D0934BDE68C7");
        public static System.Guid DMET_Feeder2_GroundWireSize = new System.Guid("BDD9CD00-C30F-4B07-855A-E907BC54BFA7");
        public static System.Guid DMET_Feeder2_ParallelRuns = new System.Guid("D24451F9-49CB-492C-8417-A9CAC8BDB1A1");
        public static System.Guid DMET_Feeder2_ConduitFill = new System.Guid("CB5DDC71-3E7E-47D8-A319-E674B0BD5189");
        /// <summary>
        /// The DMET_Panel_ block holds the bus, main disconnect, lugs, voltage and upstream or
        /// fed-from identifiers.
        /// </summary>
        public static System.Guid DMET_Panel_BusAmps = new System.Guid("BA36612C-EE10-4444-9ABD-611F4769F585");
        public static System.Guid DMET_Panel_MainDisconnect = new System.Guid("B38B5568-C404-4A73-8062-7A548E154EA4");
        public static System.Guid DMET_Panel_MainDisconnectType = new System.Guid("6EABAC80-E28B-4297-8507-D249D877D378");
        public static System.Guid DMET_Panel_MainDisconnectTripSize = new System.Guid("B5AAAD6A-C796-49A8-9F80-24EB7DD3AED2");
        public static System.Guid DMET_Panel_MainDisconnectFrameSize = new System.Guid("D8FBB0AA-228D-4B3A-8E6C-DB95A4C376EA");
        public static System.Guid DMET_Panel_MainDisconnectPoles = new System.Guid("130AEBB0-A3DF-46A6-94AA-DA0B7E0E4A2C");
        public static System.Guid DMET_Panel_Lugs = new System.Guid("B0BD1A6B-0A1E-4C28-BD5C-CB26125D617B");
        /// <summary>
        /// DMET_Panel_LineToLineVoltage and DMET_Panel_LineToNeutralVoltage hold different Guids
        /// from their DMEN_Panel_ partners.
        /// </summary>
        public static System.Guid DMET_Panel_LineToLineVoltage = new System.Guid("1E18A083-C79F-4BFF-9088-F6F6863975A2");
        public static System.Guid DMET_Panel_LineToNeutralVoltage = new System.Guid("37A8726A-AD38-4110-8736-167DF5043425");
        /// <summary>
        /// DMET_Panel_Distribution_System is separate from DMER_Distribution_System in the Device
        /// Tab region, with a different Guid.
        /// </summary>
        public static System.Guid DMET_Panel_Distribution_System = new System.Guid("715938D7-B192-416F-9FBB-9BDE7955CA1E");
        /// <summary>
        /// UpstreamDescription, FedFrom and FedFromCircuit each come in a plain and a 2 form,
        /// making six fields. all_Guid_List names the UpstreamDescription and FedFrom pairs but
        /// neither FedFromCircuit field.
        /// </summary>
        public static System.Guid DMET_Panel_UpstreamDescription = new System.Guid("11170D26-AB6A-4F44-AC52-44FCC2C9481C");
        public static System.Guid DMET_Panel_UpstreamDescription2 = new System.Guid("19AE91F8-D17E-4FBB-A604-6431EB4CE497");
        public static System.Guid DMET_Panel_FedFrom = new System.Guid("FF063540-3C73-4A49-99AF-12323DFF41AF");
        public static System.Guid DMET_Panel_FedFromCircuit = new System.Guid("741D8D7F-6675-43CB-A469-AFD3F3CF7920");
        public static System.Guid DMET_Panel_FedFrom2 = new System.Guid("6C0A15F8-5CAB-40E0-90FC-88B0AD01F48C");
        public static System.Guid DMET_Panel_FedFromCircuit2 = new System.Guid("E2433E04-7A36-4150-987C-36C9458B033D");
        /// <summary>
        /// The voltage-drop identifiers here run from Display through Transformer. Only the plain
        /// Feeder entry has a _NoWarnings partner; Feeder1 and Feeder2 do not.
        /// </summary>
        public static System.Guid DMET_VoltageDrop_Display = new System.Guid("D6CDE58A-8563-4565-A9FD-A48CE8F4AF1F");
        public static System.Guid DMET_VoltageDrop_Feeder = new System.Guid("BF6C3938-886B-4205-B1C0-05F0E3434D8F");
        public static System.Guid DMET_VoltageDrop_Feeder_NoWarnings = new System.Guid("BD2C284E-0C4F-471A-80E7-D35D9838C379");
        public static System.Guid DMET_VoltageDrop_Feeder1 = new System.Guid("23D98E19-0766-4868-A134-C74B52CBD07B");
        public static System.Guid DMET_VoltageDrop_Feeder2 = new System.Guid("1A5BE0ED-9EE2-4281-8321-437D2501D8EC");
        public static System.Guid DMET_VoltageDrop_Transformer = new System.Guid("719B3265-146F-4F01-9963-9751BBE7F011");
        /// <summary>
        /// The MaxCircuit block names circuit number, callouts, wire sizes and a _ft/_m length,
        /// then the drop value with its _NoWarnings partner.
        /// </summary>
        public static System.Guid DMET_VoltageDrop_MaxCircuit_Number = new System.Guid("DDA42C8E-D520-4FDB-9FF6-5D0745AC1283");
        public static System.Guid DMET_VoltageDrop_MaxCircuit_WireCallout = new System.Guid("AFF8BAAF-1504-4A50-B857-FE222B2338F4");
        public static System.Guid DMET_VoltageDrop_MaxCircuit_WireCalloutCompact = new System.Guid("B8B3A551-823C-4019-8491-59CD0A29E064");
        public static System.Guid DMET_VoltageDrop_MaxCircuit_ConductorWireSize = new System.Guid("00F87AB6-E678-4EDF-9F4B-8D94FD003E4A");
        public static System.Guid DMET_VoltageDrop_MaxCircuit_ConductorWireSizeOnly = new System.Guid("EB20CD34-F8A3-4D80-9D5B-DA1BE2FDFD8A");
        public static System.Guid DMET_VoltageDrop_MaxCircuit_Length_ft = new System.Guid("E4304EFF-E0FE-4EF8-A140-C2ECA27D12BF");
        public static System.Guid DMET_VoltageDrop_MaxCircuit_Length_m = new System.Guid("D8104E21-CA58-402D-85A4-1978527027F9");
        /// <summary>
        /// This DMEN_ field is declared among DMET_ fields, and all_Guid_List keeps it at the same
        /// spot. So that list follows declaration order, not prefix.
        /// </summary>
        public static System.Guid DMEN_VoltageDrop_MaxCircuit_Length = new System.Guid("B54D0BA8-711C-41D2-961C-8192BC212585");       
        public static System.Guid DMET_VoltageDrop_MaxCircuit = new System.Guid("3FBA44AE-3C12-49DD-8DA7-00AB0E0EA121");
        public static System.Guid DMET_VoltageDrop_MaxCircuit_NoWarnings = new System.Guid("87AC3881-E50E-4DB6-924E-CE5CBEEBEE00");
        /// <summary>
        /// Total and Total_NoWarnings are two identifiers. They are the last DMET_VoltageDrop_
        /// entries before the circuit block.
        /// </summary>
        public static System.Guid DMET_VoltageDrop_Total = new System.Guid("CC8970D4-9E88-4841-8703-8288B8B0E12B");
        public static System.Guid DMET_VoltageDrop_Total_NoWarnings = new System.Guid("BE5C6B0C-5F7A-4CD4-B73E-501C5E04A12D");
        /// <summary>
        /// The DMET_Circuit_ block feeds circuit_Text_Guid_List, which copies the twenty
        /// DMET_Circuit_ fields from WireCallout through FaultMotorDirectlyConnected in declaration
        /// order, leaving out the DMEX_ field between them.
        /// </summary>
        public static System.Guid DMET_Circuit_WireCallout = new System.Guid("A79FC9FE-ABC9-452C-9BAD-0D677AC13A02");
        /// <summary>
        /// DMEX_Circuit_WireCallout_Comparison sits in the circuit block but is not in
        /// circuit_Text_Guid_List. all_Guid_List names it, right after DMET_Circuit_WireCallout.
        /// </summary>
        public static System.Guid DMEX_Circuit_WireCallout_Comparison = new System.Guid("7AD782B4-918C-43FF-9A68-19CFA158748F");
        public static System.Guid DMET_Circuit_WireCalloutCompact = new System.Guid("6EC1A436-C7C5-462E-B98C-BDFC09EE0451");
        /// <summary>
        /// WireCallout, WireCalloutCompact and WireCalloutHR are three separate callout identifiers
        /// for a circuit.
        /// </summary>
        public static System.Guid DMET_Circuit_WireCalloutHR = new System.Guid("813C6202-B0B5-43BD-AA2E-2E71A49F24EB");
        public static System.Guid DMET_Circuit_FeederID = new System.Guid("5EBABBC2-BE91-4BC9-A9E3-6A0498CA78FA");
        public static System.Guid DMET_Circuit_ConductorWireSize = new System.Guid("B8842DD2-A86C-4700-A23C-4C77748527BC");
        public static System.Guid DMET_Circuit_ConductorWireSizeOnly = new System.Guid("11E2C6BC-4E64-4CB5-8572-01E713D72122");
        public static System.Guid DMET_Circuit_GroundWireSize = new System.Guid("949320DE-A356-4A30-8647-6F927A94121C");
        public static System.Guid DMET_Circuit_NeutralWireSize = new System.Guid("10404030-72D7-4C4F-A8C8-0DADB1A815F0");
        public static System.Guid DMET_Circuit_ConduitSize = new System.Guid("49F9E9BF-49D9-4AAB-8B16-2F57AA0E6137");
        public static System.Guid DMET_Circuit_ParallelRuns = new System.Guid("CEBA67E9-C54D-4266-9151-20ABA9CC2684");
        public static System.Guid DMET_Circuit_ConduitFill = new System.Guid("94ECA168-31C1-405E-A2DD-35D92AC3C2E1");
        /// <summary>
        /// VoltageDrop and VoltageDrop_Total are separate values. The Total form also exists under
        /// DMEN_Circuit_.
        /// </summary>
        public static System.Guid DMET_Circuit_VoltageDrop = new System.Guid("514D6D2C-749C-4539-8380-B08B067B5BF4");
        public static System.Guid DMET_Circuit_VoltageDrop_Total = new System.Guid("69B621E8-B69E-491E-A709-4ECA1B8402DA");
        public static System.Guid DMET_Circuit_Length_ft = new System.Guid("17C4E9E5-3626-405B-B0CE-979A1B6390E6");
        public static System.Guid DMET_Circuit_Length_m = new System.Guid("040469E4-6B2D-49D0-B1A7-47418EB18273");
        /// <summary>
        /// FaultAtDevice, its _NoWarnings partner and the Utility/MotorTotal/MotorDirectlyConnected
        /// trio end the twenty fields copied into circuit_Text_Guid_List.
        /// </summary>
        public static System.Guid DMET_Circuit_FaultAtDevice = new System.Guid("B0D86019-3C4D-49AC-99D1-468196D209F9");
        public static System.Guid DMET_Circuit_FaultAtDevice_NoWarnings = new System.Guid("1E37954C-EC84-4EE1-8B76-01EE7FF17F1E");
        public static System.Guid DMET_Circuit_FaultUtility = new System.Guid("3DAEDD98-09D0-4BEA-8003-D5C62F249C2F");
        public static System.Guid DMET_Circuit_FaultMotorTotal = new System.Guid("D2BBB305-4EDF-49D7-8652-7271E0DCA152");
        public static System.Guid DMET_Circuit_FaultMotorDirectlyConnected = new System.Guid("04E0DA60-319E-4B1C-9C76-D69B28AFD219");
        /// <summary>
        /// The _Original, Upsized and Type fields are declared after the twenty that
        /// circuit_Text_Guid_List copies, and none of them is named in that list or in
        /// all_Guid_List.
        /// </summary>
        public static System.Guid DMET_Circuit_ConductorWireSize_Original = new System.Guid("0AEF1E52-4D54-491D-864C-57ABC1395FE1");
        public static System.Guid DMET_Circuit_VoltageDrop_Original = new System.Guid("8AEB5380-FED4-4D96-A1B2-6B7451731D18");
        public static System.Guid DMET_Circuit_VoltageDrop_Total_Original = new System.Guid("26080BDA-74E7-4F6C-B554-535BE4F4B4E3");
        public static System.Guid DMET_Circuit_VoltageDrop_Upsized = new System.Guid("B54071DE-EEF9-417B-92B4-91E1C0359A06");
        public static System.Guid DMET_Circuit_Type = new System.Guid("A012EC64-07CE-43F9-9E3B-16F22BC1C462");

        /// <summary>
        /// These two instance-description identifiers are named in all_Guid_List just after the
        /// circuit entries.
        /// </summary>
        public static System.Guid DMET_Instance_CircuitDescription = new System.Guid("040C3F77-7B75-4EF2-9105-38A9BE01E61B");
        public static System.Guid DMET_Instance_ThisDescription = new System.Guid("027B9C25-62D4-4C2B-9842-C8B16200A05A");

        #region OCPSettings

        /// <summary>
        /// The OCP settings form three groups, OCP, OCP2 and MainOCP, each with the same six
        /// suffixes and fresh Guids. None is named in any of the three lists. The nested region
        /// markers only group the code and have no effect on compilation.
        /// </summary>
        public static System.Guid DMET_OCP_Setting_Description = new System.Guid("ECE9A4C1-BC72-4B4F-9905-1F127C3930B8");
        public static System.Guid DMET_OCP_Setting_LTDelay = new System.Guid("7D4A8DBA-3155-44EC-A0DC-4A5DA20CC827");
        public static System.Guid DMET_OCP_Setting_STPickup = new System.Guid("C7885FF1-BBBB-495F-9913-31019C9BD114");
        public static System.Guid DMET_OCP_Setting_STDelay = new System.Guid("BEF93C27-6B15-4F25-8A52-EB60E13F368F");
        public static System.Guid DMET_OCP_Setting_I2T = new System.Guid("0C290ABB-2B19-495D-A0BD-64880343B3AF");
        public static System.Guid DMET_OCP_Setting_InstPickup = new System.Guid("3486C3F5-FDD6-42B3-9869-6C0F9444C5F6");

        /// <summary>
        /// The OCP2 group repeats the six suffixes of the group above. Code choosing a group must
        /// use the matching prefix, since no mapping between groups exists here.
        /// </summary>
        public static System.Guid DMET_OCP2_Setting_Description = new System.Guid("FDA5B01C-40EB-450C-87FE-9BC33FA8C002");
        public static System.Guid DMET_OCP2_Setting_LTDelay = new System.Guid("E0619876-B5C5-4978-BB8C-80F8A3227D2E");
        public static System.Guid DMET_OCP2_Setting_STPickup = new System.Guid("EC58F253-E261-4E71-AD26-E41D6E2FF286");
        public static System.Guid DMET_OCP2_Setting_STDelay = new System.Guid("9EED922B-3CA0-426B-8436-D04559B87E3F");
        public static System.Guid DMET_OCP2_Setting_I2T = new System.Guid("8FB104C8-CED7-4019-BEED-D0EB7CB960A7");
        public static System.Guid DMET_OCP2_Setting_InstPickup = new System.Guid("7BFCFAAE-3A78-4AD4-B4EB-AB7F0E4B07E3");

        /// <summary>
        /// MainOCP is the third group with the same six suffixes.
        /// </summary>
        public static System.Guid DMET_MainOCP_Setting_Description = new System.Guid("42C229A0-7358-4577-A42A-DC76D309CED7");
        public static System.Guid DMET_MainOCP_Setting_LTDelay = new System.Guid("61A90960-4AF7-4C6E-9B7C-6C78A676CB15");
        public static System.Guid DMET_MainOCP_Setting_STPickup = new System.Guid("B30D3195-D65E-43A6-8E62-02C9B6B63DF9");
        public static System.Guid DMET_MainOCP_Setting_STDelay = new System.Guid("941286BA-9C1C-4340-A872-358E7A516AB2");
        public static System.Guid DMET_MainOCP_Setting_I2T = new System.Guid("905FD0F4-E9F1-40C6-B160-F2F3A2A7126B");
        public static System.Guid DMET_MainOCP_Setting_InstPickup = new System.Guid("7C2F9D59-646E-4360-979F-7016A5754F56");

        #endregion OCPSettings

        #endregion New Parameters

        #region Device Tab

        /// <summary>
        /// The Device Tab region's DMER_ fields are named in all_Guid_List, every one of them in
        /// declaration order. Twenty-three of them are also exposed through the getters of the Tab
        /// 0 region.
        /// </summary>
        public static System.Guid DMER_Apparent_Load_Phase_A = new System.Guid("B0296D7B-F265-4747-9F7D-EE3B6EE84072");
        public static System.Guid DMER_Apparent_Load_Phase_B = new System.Guid("8FFCEB7E-14A9-41BA-BFA7-33CDD3A0E58D");
        public static System.Guid DMER_Apparent_Load_Phase_C = new System.Guid("560A6467-56B4-4102-AB87-1BEB0DD0B91C");
        /// <summary>
        /// Branch-circuit load and current come per phase, A to C. Each is a separate Guid from the
        /// panel-level per-phase fields around it.
        /// </summary>
        public static System.Guid DMER_Branch_Circuit_Apparent_Load_Phase_A = new System.Guid("ED626D0B-0673-4537-94BC-6365766D1732");
        public static System.Guid DMER_Branch_Circuit_Apparent_Load_Phase_B = new System.Guid("F3D9025F-F7E2-4A67-8892-BDBFF3753EF2");
        public static System.Guid DMER_Branch_Circuit_Apparent_Load_Phase_C = new System.Guid("F79D1C53-C51D-441D-BDF8-8AC5C6BDE26A");
        public static System.Guid DMER_Branch_Circuit_Current_Phase_A = new System.Guid("378FC594-D4F7-4B0E-B27C-4D4CE3B84F61");
        public static System.Guid DMER_Branch_Circuit_Current_Phase_B = new System.Guid("86A0649C-330D-4034-820E-D016389503D8");
        public static System.Guid DMER_Branch_Circuit_Current_Phase_C = new System.Guid("7340877E-80B8-4937-9D19-78EA36BD456A");
        /// <summary>
        /// DMER_Comments is read by the Comments getter. DMER_Type_Comments, read by Type_Comments,
        /// is a different Guid.
        /// </summary>
        public static System.Guid DMER_Comments = new System.Guid("53553187-32B7-4B34-BDCB-73AA4BA096AD");
        public static System.Guid DMER_Type_Comments = new System.Guid("F5718B4D-F123-416F-AFC2-EF6DEDD8A0F0");
        /// <summary>
        /// Per-phase current appears in five families: plain Current, Branch_Circuit,
        /// Feed_Through_Lugs, Apparent_Current and True_Current. Each phase of each family is its
        /// own identifier.
        /// </summary>
        public static System.Guid DMER_Current_Phase_A = new System.Guid("BE56E277-D7DC-4616-8A97-BFFED8B1A5DA");
        public static System.Guid DMER_Current_Phase_B = new System.Guid("8FF94010-2009-4595-AAEB-617FFB8A2DAF");
        public static System.Guid DMER_Current_Phase_C = new System.Guid("D434A999-3439-4549-A2B2-CC598044E033");
        public static System.Guid DMER_Distribution_System = new System.Guid("253E26AD-A138-48B4-B7CE-F1B371BDE2EC");
        public static System.Guid DMER_Electrical_Data = new System.Guid("67062877-94B5-43D4-9345-16113EFB0C80");
        public static System.Guid DMER_Elevation_from_Level = new System.Guid("8DAAFC64-1419-40FC-BC62-CFB924BF04F7");
        public static System.Guid DMER_Enclosure = new System.Guid("14741AE1-D420-44CA-BD02-4ECECCE58104");
        public static System.Guid DMER_Feed = new System.Guid("A4629263-F749-44B4-9B77-CE9CC7728D0C");
        /// <summary>
        /// Feed_Through_Lugs is one identifier, and its per-phase apparent load and current follow
        /// as six more.
        /// </summary>
        public static System.Guid DMER_Feed_Through_Lugs = new System.Guid("D6EF69C9-C7AD-488B-944D-DA0D80A2CE3E");
        public static System.Guid DMER_Feed_Through_Lugs_Apparent_Load_Phase_A = new System.Guid("1662E512-8EA1-45D6-84D9-8A8A0A7893FA");
        public static System.Guid DMER_Feed_Through_Lugs_Apparent_Load_Phase_B = new System.Guid("83251465-AACE-4A7A-8B51-9F182BFE72DB");
        public static System.Guid DMER_Feed_Through_Lugs_Apparent_Load_Phase_C = new System.Guid("7DC65401-8BC6-46DD-AB4F-7BB652261D2C");
        public static System.Guid DMER_Feed_Through_Lugs_Current_Phase_A = new System.Guid("4EEB6E71-ECEE-4B67-AA6D-BD070E6020DA");
        public static System.Guid DMER_Feed_Through_Lugs_Current_Phase_B = new System.Guid("289FE0F4-9503-4C60-AE20-F90A6DFC1693");
        public static System.Guid DMER_Feed_Through_Lugs_Current_Phase_C = new System.Guid("DEB938CD-C6A3-4B28-9707-FD8E6E47BF04");
        public static System.Guid DMER_Height = new System.Guid("35864D49-20A5-42FF-8691-0B39FEFCA57C");
        public static System.Guid DMER_Location = new System.Guid("0AB192B6-5951-49DA-9236-B7C24B80F406");
        /// <summary>
        /// DMER_Mark and DMER_Type_Mark are distinct; the Mark and Type_Mark getters read them
        /// separately.
        /// </summary>
        public static System.Guid DMER_Mains = new System.Guid("DA838CC5-8EDC-496B-9669-5061AA96D46D");
        public static System.Guid DMER_Mark = new System.Guid("4FF28C98-640B-429B-9F44-FA0FD5236839");
        public static System.Guid DMER_Type_Mark = new System.Guid("2A53AF22-FD68-444F-B682-E704ACF6A7F5");
        public static System.Guid DMER_Max_1_Pole_Breakers = new System.Guid("CFB9570C-2A1F-422B-9C86-0DFCD2E5148F");
        public static System.Guid DMER_Modifications = new System.Guid("5E34601D-9FE5-4997-AE4D-174D0D190D20");
        public static System.Guid DMER_Mounting = new System.Guid("87EE76AF-47C8-48FE-9A33-4CBAB62DAF5C");
        /// <summary>
        /// Number_of_Phases and Number_of_Wires are panel-level identifiers, separate from the
        /// Num_of_ conductor counts further down.
        /// </summary>
        public static System.Guid DMER_Number_of_Phases = new System.Guid("FF384C53-8E07-407A-9DEA-CDABA3CB9F32");
        public static System.Guid DMER_Number_of_Wires = new System.Guid("D0E5F0B4-A950-497A-8FE6-B6E91E789D71");
        public static System.Guid DMER_Panel_Name = new System.Guid("B9BBC3AF-6653-4656-92A0-6DA678EAEF25");
        public static System.Guid DMER_Schedule_Footer_Notes = new System.Guid("C4460151-98B4-42F4-BE7B-2CB7E5692829");
        public static System.Guid DMER_Schedule_Header_Notes = new System.Guid("3398BE86-6E0B-4FB2-B905-474E09619863");
        public static System.Guid DMER_Secondary_Distribution_System = new System.Guid("D24644E1-614A-47EB-ABEC-563EB191340E");
        public static System.Guid DMER_Short_Circuit_Rating = new System.Guid("5E37BDA7-F0A0-4AE8-AF55-CBC4A4DD6A4F");
        public static System.Guid DMER_SubFeed_Lugs = new System.Guid("212028D7-DED9-4DC6-9BF0-0387F5E92A8C");
        public static System.Guid DMER_Supply_From = new System.Guid("5784B8A9-D9B6-40C5-B6B6-3A53820415DC");
        /// <summary>
        /// The totals come as connected load and current, demand factor, and estimated demand and
        /// its current. That makes five identifiers.
        /// </summary>
        public static System.Guid DMER_Total_Connected = new System.Guid("2EB7FA89-4AAC-4942-B950-993134EB7E39");
        public static System.Guid DMER_Total_Connected_Current = new System.Guid("033375AE-91AF-4FC2-98F1-7BD8FBF0917D");
        public static System.Guid DMER_Total_Demand_Factor = new System.Guid("0F900B9C-9489-40D6-9440-603355AC6B78");
        public static System.Guid DMER_Total_Estimated_Demand = new System.Guid("AF9FC0A8-7FDE-4187-92C7-DB60F342AD4A");
        public static System.Guid DMER_Total_Estimated_Demand_Current = new System.Guid("D46A7999-1FE2-42B2-93D2-882A6DF90AE3");
        /// <summary>
        /// The Num_of_ conductor fields for ground, hot and neutral are named in all_Guid_List in
        /// this order.
        /// </summary>
        public static System.Guid DMER_Num_of_Ground_Conductors = new System.Guid("647C42FF-ED5D-4489-87F2-BA119FC2BC59");
        public static System.Guid DMER_Num_of_Hot_Conductors = new System.Guid("155A93A6-38F3-4FFE-8E51-00DEBC5080F7");
        public static System.Guid DMER_Num_of_Neutral_Conductors = new System.Guid("634A31EE-F1C5-4C6A-B647-B5F358175618");
        public static System.Guid DMER_Num_of_Runs = new System.Guid("634A31EE-F1C5-4C6A-B647-B5F358175618");
        /// <summary>
        /// Apparent_Current, Apparent_Load, True_Current and True_Load each have a total identifier
        /// plus three per-phase ones.
        /// </summary>
        public static System.Guid DMER_Apparent_Current = new System.Guid("4406BAF8-8CF5-4236-B134-63A48BA26B21");
        public static System.Guid DMER_Apparent_Current_Phase_A = new System.Guid("D9A0EC8F-E518-4AAD-9188-CA80CB49E0AB");
        public static System.Guid DMER_Apparent_Current_Phase_B = new System.Guid("4040B1C5-389C-4053-BAFF-60AE09757FAC");
        public static System.Guid DMER_Apparent_Current_Phase_C = new System.Guid("4F3488CA-85B0-479D-9B6B-3B1F86139687");
        public static System.Guid DMER_Apparent_Load = new System.Guid("42369B07-D66A-4AC2-BFCA-B74D8A325188");
        public static System.Guid DMER_Balanced_Load = new System.Guid("64036107-21FB-49AD-AA4E-4D28A64BC251");
        /// <summary>
        /// DMER_Circuit_Number is the Guid returned by the Circuit_Number getter. The
        /// old_DMET_Circuit_Number fields hold different ones.
        /// </summary>
        public static System.Guid DMER_Circuit_Number = new System.Guid("6C23F508-8094-480C-ADD4-06D9C43FF020");
        public static System.Guid DMER_Frame = new System.Guid("D2A94A80-4FB1-4370-A8A1-DC922152108D");
        /// <summary>
        /// DMER_Length is the Guid behind the Length getter, distinct from every DMEN_ and DMET_
        /// length field.
        /// </summary>
        public static System.Guid DMER_Length = new System.Guid("1BB3B537-7721-4DAD-862D-03C731912234");
        public static System.Guid DMER_Load_Classification = new System.Guid("CC3ACB32-9452-4E59-8367-94602D9169CE");
        public static System.Guid DMER_Load_Name = new System.Guid("582D6E1B-3F1C-44B3-B848-78AE610B448F");
        public static System.Guid DMER_Number_of_Elements = new System.Guid("37A9EF34-FA83-44AB-AC20-102BDC22D4EC");
        public static System.Guid DMER_Number_of_Poles = new System.Guid("DAF9A2D9-6719-4B48-A32D-ED17D69AFACF");
        public static System.Guid DMER_Panel = new System.Guid("E4D0D575-BEC7-4217-ABE3-C30FB634546E");
        public static System.Guid DMER_Power_Factor = new System.Guid("147D79E6-4EDA-4CBE-9A66-053AB31D7E21");
        public static System.Guid DMER_Rating = new System.Guid("8931C03F-6A72-42EE-8DEE-9E32BC33F7BE");
        public static System.Guid DMER_Schedule_Circuit_Notes = new System.Guid("342CA4A3-39D2-480D-9EAB-73DC97FCFC0B");
        public static System.Guid DMER_True_Current = new System.Guid("615BE8E5-C0B7-41DA-AD05-2617E9C2C0DB");
        public static System.Guid DMER_True_Current_Phase_A = new System.Guid("57211B12-7C51-40F4-B114-0D22B6DCB00A");
        public static System.Guid DMER_True_Current_Phase_B = new System.Guid("5B3A27C7-97E1-4267-8F5F-EE0BC9C40AF1");
        public static System.Guid DMER_True_Current_Phase_C = new System.Guid("529C04A6-8CF9-406F-B3E2-BD272D0EC32E");
        public static System.Guid DMER_True_Load = new System.Guid("0BAE96E5-9955-40FD-AEFC-B052A9B845BC");
        public static System.Guid DMER_True_Load_Phase_A = new System.Guid("A31D95B8-9A8B-4E0C-A627-A3DA03ADEF0D");
        public static System.Guid DMER_True_Load_Phase_B = new System.Guid("D819F638-A6F8-4E3A-BB4E-5B09BD79E4AF");
        public static System.Guid DMER_True_Load_Phase_C = new System.Guid("2F1F810A-A117-4268-8A55-9FA61DB76B78");
        public static System.Guid DMER_Type_Name = new System.Guid("BA321B18-4EF0-428A-A42A-F3FEFD9E220C");
        public static System.Guid DMER_Voltage = new System.Guid("8F04E6F7-488A-4C75-82BB-513866E67018");
        /// <summary>
        /// The four phase fields are declared index, index, name, name, and all_Guid_List keeps
        /// that order. The Tab 0 getters list them created first instead.
        /// </summary>
        public static System.Guid DMER_PhaseCreatedIndex = new System.Guid("31580FD1-9C26-4C1B-8017-1F9E4E87852A");
        public static System.Guid DMER_PhaseDemolishedIndex = new System.Guid("027C26E8-2B5C-49BA-96B9-D75DF7EE71D2");
        public static System.Guid DMER_PhaseCreatedName = new System.Guid("BD9D1414-B068-4051-A7F4-DE57DDC7AFAE");
        public static System.Guid DMER_PhaseDemolishedName = new System.Guid("4BB8B8D5-2E6F-45C3-B178-FE29418F2819");
        #endregion

        /// <summary>
        /// DMET_LastModified is declared outside any region. It is the last entry of all_Guid_List.
        /// </summary>
        public static System.Guid DMET_LastModified = new System.Guid("77EA71F6-A254-41A3-99A7-CA09A1F3FD94");

        /// <summary>
        /// Built once at type initialization from the thirteen DMEN_Circuit_ fields, in their
        /// declaration order. Guid is a value type, so the list holds copies: reassigning a field
        /// later does not change the entries, and changing the list does not touch the fields. Each
        /// entry is also named in all_Guid_List. Being a public static List, it can be changed by
        /// any code that sees the class, and it keeps order and any duplicate added to it.
        /// </summary>
        public static List<System.Guid> circuit_Number_Guid_List = new List<System.Guid>() {
                        DMEN_Circuit_ConductorWireArea,
                        DMEN_Circuit_NeutralWireArea,
                        DMEN_Circuit_GroundWireArea,
                        DMEN_Circuit_ConduitArea,
                        DMEN_Circuit_ParallelRuns,
                        DMEN_Circuit_ConduitFill,
                        DMEN_Circuit_VoltageDrop,
                        DMEN_Circuit_VoltageDrop_Total,
                        DMEN_Circuit_Length,
                        DMEN_Circuit_FaultAtDevice,
                        DMEN_Circuit_FaultUtility,
                        DMEN_Circuit_FaultMotorTotal,
                        DMEN_Circuit_FaultMotorDirectlyConnected
                    };
        /// <summary>
        /// Built at type initialization from the twenty DMET_Circuit_ fields, in declaration order.
        /// It holds value copies, so later field reassignments are not reflected. Each entry also
        /// appears in all_Guid_List, and like the other lists it stays mutable and shared across
        /// the process.
        /// </summary>
        public static List<System.Guid> circuit_Text_Guid_List = new List<System.Guid>() {
                        DMET_Circuit_WireCallout,
                        DMET_Circuit_WireCalloutCompact,
                        DMET_Circuit_WireCalloutHR,
                        DMET_Circuit_FeederID,
                        DMET_Circuit_ConductorWireSize,
                        DMET_Circuit_ConductorWireSizeOnly,
                        DMET_Circuit_GroundWireSize,
                        DMET_Circuit_NeutralWireSize,
                        DMET_Circuit_ConduitSize,
                        DMET_Circuit_ParallelRuns,
                        DMET_Circuit_ConduitFill,
                        DMET_Circuit_VoltageDrop,
                        DMET_Circuit_VoltageDrop_Total,
                        DMET_Circuit_Length_ft,
                        DMET_Circuit_Length_m,
                        DMET_Circuit_FaultAtDevice,
                        DMET_Circuit_FaultAtDevice_NoWarnings,
                        DMET_Circuit_FaultUtility,
                        DMET_Circuit_FaultMotorTotal,
                        DMET_Circuit_FaultMotorDirectlyConnected
                    };

        /// <summary>
        /// The broadest list, copied at type initialization. It holds DMEN_ and DMEB_ entries, then
        /// DMET_ entries with one DMEX_ and one late DMEN_ mixed in, then every DMER_ field, and
        /// DMET_LastModified last, each group in declaration order. It includes every entry of both
        /// circuit lists and every field behind a Tab 0 getter. It names no old_ or OCP field, and
        /// because List&lt;T&gt; is not a set, Contains on it scans the whole list.
        /// </summary>
        public static List<System.Guid> all_Guid_List = new List<System.Guid>() {
                        DMEN_Panel_LineToLineVoltage,
                        DMEN_Panel_LineToNeutralVoltage,
                        DMEN_Transformer_Z,
                        DMEN_Transformer_XRRatio,
                        DMEN_Transformer_VA,
                        DMEN_Transformer_PrimaryCurrent_Connected,
                        DMEN_Transformer_PrimaryCurrent_Calculated,
                        DMEN_Fault_Transformer_FaultAtPrimary,
                        DMEN_Fault_FaultAtDevice,
                        DMEN_Fault_FedFromFault,
                        DMEN_Fault_FedFromFault1,
                        DMEN_Fault_FedFromFault2,
                        DMEN_Fault_FaultUtility,
                        DMEN_Fault_FaultMotorTotal,
                        DMEN_Fault_FaultMotorDirectlyConnected,
                        DMEN_ArcFlash_ProtectionBoundaryDistance,
                        DMEN_ArcFlash_WorkingDistance,
                        DMEN_ArcFlash_MaximumIncidentEnergy,
                        DMEN_ArcFlash_EnclosureWidth,
                        DMEN_ArcFlash_EnclosureHeight,
                        DMEN_ArcFlash_EnclosureDepth,
                        DMEN_ArcFlash_ConductorGap,
                        DMEN_ArcFlash_TripTime,
                        DMEN_ArcFlash_TripTimeAtMaximumCurrent,
                        DMEN_ArcFlash_TripTimeAtReducedCurrent,
                        DMEN_ArcFlash_ArcingCurrentMaximum,
                        DMEN_ArcFlash_ArcingCurrentReduced,
                        DMEN_ArcFlash_IncidentEnergyAtMaximumCurrent,
                        DMEN_ArcFlash_IncidentEnergyAtReducedCurrent,
                        DMEN_Feeder_WireAmpacity,
                        DMEN_Feeder_TripSize,
                        DMEN_Feeder_FrameSize,
                        DMEN_Feeder_Length,
                        DMEN_Feeder_XPer1000ft,
                        DMEN_Feeder_RPer1000ft,
                        DMEN_Feeder_ZPer1000ft,
                        DMEN_Feeder_ConductorWireArea,
                        DMEN_Feeder_NeutralWireArea,
                        DMEN_Feeder_NeutralWireCount,
                        DMEB_Feeder_NeutralDouble,
                        DMEN_Feeder_GroundWireArea,
                        DMEN_Feeder_ParallelRuns,
                        DMEN_Feeder_ConduitFill,
                        DMEN_Feeder_ConduitArea,
                        DMEN_Feeder2_WireAmpacity,
                        DMEN_Feeder2_TripSize,
                        DMEN_Feeder2_FrameSize,
                        DMEN_Feeder2_Length,
                        DMEN_Feeder2_XPer1000ft,
                        DMEN_Feeder2_RPer1000ft,
                        DMEN_Feeder2_ZPer1000ft,
                        DMEN_Feeder2_ConductorWireArea,
                        DMEN_Feeder2_NeutralWireArea,
                        DMEN_Feeder2_NeutralWireCount,
                        DMEB_Feeder2_NeutralDouble,
                        DMEN_Feeder2_GroundWireArea,
                        DMEN_Feeder2_ParallelRuns,
                        DMEN_Feeder2_ConduitFill,
                        DMEN_Feeder2_ConduitArea,
                        DMEN_Panel_MainDisconnectTripSize,
                        DMEN_Panel_MainDisconnectFrameSize,
                        DMEN_Panel_MainDisconnectPoles,
                        DMEN_Panel_MainDisconnectType,
                        DMEN_Panel_LugsType,
                        DMEN_VoltageDrop_Feeder,
                        DMEN_VoltageDrop_Feeder1,
                        DMEN_VoltageDrop_Feeder2,
                        DMEN_VoltageDrop_Transformer,
                        DMEN_VoltageDrop_MaxCircuit,
                        DMEN_VoltageDrop_Total,
                        DMEN_Circuit_ConductorWireArea,
                        DMEN_Circuit_NeutralWireArea,
                        DMEN_Circuit_GroundWireArea,
                        DMEN_Circuit_ConduitArea,
                        DMEN_Circuit_ParallelRuns,
                        DMEN_Circuit_ConduitFill,
                        DMEN_Circuit_VoltageDrop,
                        DMEN_Circuit_VoltageDrop_Total,
                        DMEN_Circuit_Length,
                        DMEN_Fixture_Elevation,
                        DMEN_Circuit_FaultAtDevice,
                        DMEN_Circuit_FaultUtility,
                        DMEN_Circuit_FaultMotorTotal,
                        DMEN_Circuit_FaultMotorDirectlyConnected,
                        DMEN_Equipment_FLA,
                        DMEN_Equipment_MCA,
                        DMEN_Equipment_MOCP,
                        DMET_Transformer_Z,
                        DMET_Transformer_XRRatio,
                        DMET_Transformer_kVA,
                        DMET_Fault_Transformer_FaultAtPrimary,
                        DMET_Transformer_KFactor,
                        DMET_Transformer_Secondary_Distribution_System,
                        DMET_Fault_FaultAtDevice,
                        DMET_Fault_FaultAtDevice_NoWarnings,
                        DMET_Fault_FedFromFault,
                        DMET_Fault_Display,
                        DMET_Fault_FaultUtility,
                        DMET_Fault_FaultMotorTotal,
                        DMET_Fault_FaultMotorDirectlyConnected,
                        DMET_ArcFlash_ProtectionBoundaryDistance_ft,
                        DMET_ArcFlash_ProtectionBoundaryDistance_mm,
                        DMET_ArcFlash_WorkingDistance_ft,
                        DMET_ArcFlash_WorkingDistance_mm,
                        DMET_ArcFlash_MaximumIncidentEnergy_cal,
                        DMET_ArcFlash_MaximumIncidentEnergy_J,
                        DMET_ArcFlash_ElectrodeConfiguration,
                        DMET_ArcFlash_EnclosureWidth_inch,
                        DMET_ArcFlash_EnclosureWidth_mm,
                        DMET_ArcFlash_EnclosureHeight_inch,
                        DMET_ArcFlash_EnclosureHeight_mm,
                        DMET_ArcFlash_EnclosureDepth_inch,
                        DMET_ArcFlash_EnclosureDepth_mm,
                        DMET_ArcFlash_ConductorGap_inch,
                        DMET_ArcFlash_ConductorGap_mm,
                        DMET_ArcFlash_TripTime,
                        DMET_ArcFlash_TripTimeAtMaximumCurrent,
                        DMET_ArcFlash_TripTimeAtReducedCurrent,
                        DMET_ArcFlash_ArcingCurrentMaximum,
                        DMET_ArcFlash_ArcingCurrentReduced,
                        DMET_ArcFlash_IncidentEnergyAtMaximumCurrent_cal,
                        DMET_ArcFlash_IncidentEnergyAtMaximumCurrent_J,
                        DMET_ArcFlash_IncidentEnergyAtReducedCurrent_cal,
                        DMET_ArcFlash_IncidentEnergyAtReducedCurrent_J,
                        DMET_ArcFlash_Calculate,
                        DMET_PanelTree_Label,
                        DMET_PanelTree_SortOrder,
                        DMET_Feeder_WireCallout,
                        DMET_Feeder_WireCalloutCompact,
                        DMET_Feeder_FeederID,
                        DMET_Feeder_WireAmpacity,
                        DMET_Feeder_TripSize,
                        DMET_Feeder_Trip_Poles,
                        DMET_Feeder_FrameSize,
                        DMET_Feeder_Length_ft,
                        DMET_Feeder_Length_m,
                        DMET_Feeder_XPer1000ft,
                        DMET_Feeder_RPer1000ft,
                        DMET_Feeder_ZPer1000ft,
                        DMET_Feeder_ConductorWireSize,
                        DMET_Feeder_ConductorWireSizeOnly,
                        DMET_Feeder_ConductorWireArea,
                        DMET_Feeder_IGConductor,
                        DMET_Feeder_ConduitSize,
                        DMET_Feeder_NeutralWireSize,
                        DMET_Feeder_GroundWireSize,
                        DMET_Feeder_ParallelRuns,
                        DMET_Feeder_ConduitFill,
                        DMET_Feeder1_Length_ft,
                        DMET_Feeder1_Length_m,
                        DMET_Feeder1_XPer1000ft,
                        DMET_Feeder1_RPer1000ft,
                        DMET_Feeder1_ZPer1000ft,
                        DMET_Feeder1_ConductorWireSize,
                        DMET_Feeder1_ConductorWireSizeOnly,
                        DMET_Feeder1_ConductorWireArea,
                        DMET_Feeder1_ConduitSize,
                        DMET_Feeder1_NeutralWireSize,
                        DMET_Feeder1_GroundWireSize,
                        DMET_Feeder2_WireCallout,
                        DMET_Feeder2_WireCalloutCompact,
                        DMET_Feeder2_FeederID,
                        DMET_Feeder2_WireAmpacity,
                        DMET_Feeder2_TripSize,
                        DMET_Feeder2_FrameSize,
                        DMET_Feeder2_Length_ft,
                        DMET_Feeder2_Length_m,
                        DMET_Feeder2_XPer1000ft,
                        DMET_Feeder2_RPer1000ft,
                        DMET_Feeder2_ZPer1000ft,
                        DMET_Feeder2_ConductorWireSize,
                        DMET_Feeder2_ConductorWireSizeOnly,
                        DMET_Feeder2_ConductorWireArea,
                        DMET_Feeder2_IGConductor,
                        DMET_Feeder2_ConduitSize,
                        DMET_Feeder2_NeutralWireSize,
                        DMET_Feeder2_GroundWireSize,
                        DMET_Feeder2_ParallelRuns,
                        DMET_Feeder2_ConduitFill,
                        DMET_Panel_BusAmps,
                        DMET_Panel_MainDisconnect,
                        DMET_Panel_MainDisconnectType,
                        DMET_Panel_MainDisconnectTripSize,
                        DMET_Panel_MainDisconnectFrameSize,
                        DMET_Panel_MainDisconnectPoles,
                        DMET_Panel_Lugs,
                        DMET_Panel_LineToLineVoltage,
                        DMET_Panel_LineToNeutralVoltage,
                        DMET_Panel_Distribution_System,
                        DMET_Panel_UpstreamDescription,
                        DMET_Panel_UpstreamDescription2,
                        DMET_Panel_FedFrom,
                        DMET_Panel_FedFrom2,
                        DMET_VoltageDrop_Display,
                        DMET_VoltageDrop_Feeder,
                        DMET_VoltageDrop_Feeder_NoWarnings,
                        DMET_VoltageDrop_Feeder1,
                        DMET_VoltageDrop_Feeder2,
                        DMET_VoltageDrop_Transformer,
                        DMET_VoltageDrop_MaxCircuit_Number,
                        DMET_VoltageDrop_MaxCircuit_WireCallout,
                        DMET_VoltageDrop_MaxCircuit_WireCalloutCompact,
                        DMET_VoltageDrop_MaxCircuit_ConductorWireSize,
                        DMET_VoltageDrop_MaxCircuit_ConductorWireSizeOnly,
                        DMET_VoltageDrop_MaxCircuit_Length_ft,
                        DMET_VoltageDrop_MaxCircuit_Length_m,
                        DMEN_VoltageDrop_MaxCircuit_Length,
                        DMET_VoltageDrop_MaxCircuit,
                        DMET_VoltageDrop_MaxCircuit_NoWarnings,
                        DMET_VoltageDrop_Total,
                        DMET_VoltageDrop_Total_NoWarnings,
                        DMET_Circuit_WireCallout,
                        DMEX_Circuit_WireCallout_Comparison,
                        DMET_Circuit_WireCalloutCompact,
                        DMET_Circuit_WireCalloutHR,
                        DMET_Circuit_FeederID,
                        DMET_Circuit_ConductorWireSize,
                        DMET_Circuit_ConductorWireSizeOnly,
                        DMET_Circuit_GroundWireSize,
                        DMET_Circuit_NeutralWireSize,
                        DMET_Circuit_ConduitSize,
                        DMET_Circuit_ParallelRuns,
                        DMET_Circuit_ConduitFill,
                        DMET_Circuit_VoltageDrop,
                        DMET_Circuit_VoltageDrop_Total,
                        DMET_Circuit_Length_ft,
                        DMET_Circuit_Length_m,
                        DMET_Circuit_FaultAtDevice,
                        DMET_Circuit_FaultAtDevice_NoWarnings,
                        DMET_Circuit_FaultUtility,
                        DMET_Circuit_FaultMotorTotal,
                        DMET_Circuit_FaultMotorDirectlyConnected,
                        DMET_Instance_CircuitDescription,
                        DMET_Instance_ThisDescription,
                        DMER_Apparent_Load_Phase_A,
                        DMER_Apparent_Load_Phase_B,
                        DMER_Apparent_Load_Phase_C,
                        DMER_Branch_Circuit_Apparent_Load_Phase_A,
                        DMER_Branch_Circuit_Apparent_Load_Phase_B,
                        DMER_Branch_Circuit_Apparent_Load_Phase_C,
                        DMER_Branch_Circuit_Current_Phase_A,
                        DMER_Branch_Circuit_Current_Phase_B,
                        DMER_Branch_Circuit_Current_Phase_C,
                        DMER_Comments,
                        DMER_Type_Comments,
                        DMER_Current_Phase_A,
                        DMER_Current_Phase_B,
                        DMER_Current_Phase_C,
                        DMER_Distribution_System,
                        DMER_Electrical_Data,
                        DMER_Elevation_from_Level,
                        DMER_Enclosure,
                        DMER_Feed,
                        DMER_Feed_Through_Lugs,
                        DMER_Feed_Through_Lugs_Apparent_Load_Phase_A,
                        DMER_Feed_Through_Lugs_Apparent_Load_Phase_B,
                        DMER_Feed_Through_Lugs_Apparent_Load_Phase_C,
                        DMER_Feed_Through_Lugs_Current_Phase_A,
                        DMER_Feed_Through_Lugs_Current_Phase_B,
                        DMER_Feed_Through_Lugs_Current_Phase_C,
                        DMER_Height,
                        DMER_Location,
                        DMER_Mains,
                        DMER_Mark,
                        DMER_Type_Mark,
                        DMER_Max_1_Pole_Breakers,
                        DMER_Modifications,
                        DMER_Mounting,
                        DMER_Number_of_Phases,
                        DMER_Number_of_Wires,
                        DMER_Panel_Name,
                        DMER_Schedule_Footer_Notes,
                        DMER_Schedule_Header_Notes,
                        DMER_Secondary_Distribution_System,
                        DMER_Short_Circuit_Rating,
                        DMER_SubFeed_Lugs,
                        DMER_Supply_From,
                        DMER_Total_Connected,
                        DMER_Total_Connected_Current,
                        DMER_Total_Demand_Factor,
                        DMER_Total_Estimated_Demand,
                        DMER_Total_Estimated_Demand_Current,
                        DMER_Num_of_Ground_Conductors,
                        DMER_Num_of_Hot_Conductors,
                        DMER_Num_of_Neutral_Conductors,
                        DMER_Num_of_Runs,
                        DMER_Apparent_Current,
                        DMER_Apparent_Current_Phase_A,
                        DMER_Apparent_Current_Phase_B,
                        DMER_Apparent_Current_Phase_C,
                        DMER_Apparent_Load,
                        DMER_Balanced_Load,
                        DMER_Circuit_Number,
                        DMER_Frame,
                        DMER_Length,
                        DMER_Load_Classification,
                        DMER_Load_Name,
                        DMER_Number_of_Elements,
                        DMER_Number_of_Poles,
                        DMER_Panel,
                        DMER_Power_Factor,
                        DMER_Rating,
                        DMER_Schedule_Circuit_Notes,
                        DMER_True_Current,
                        DMER_True_Current_Phase_A,
                        DMER_True_Current_Phase_B,
                        DMER_True_Current_Phase_C,
                        DMER_True_Load,
                        DMER_True_Load_Phase_A,
                        DMER_True_Load_Phase_B,
                        DMER_True_Load_Phase_C,
                        DMER_Type_Name,
                        DMER_Voltage,
                        DMER_PhaseCreatedIndex,
                        DMER_PhaseDemolishedIndex,
                        DMER_PhaseCreatedName,
                        DMER_PhaseDemolishedName,
                                                DMET_LastModified
                    };
    }
}
