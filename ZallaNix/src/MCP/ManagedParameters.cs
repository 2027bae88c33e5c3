using System;
using System.Collections.Generic;
using System.Reflection;
using Autodesk.Revit.DB;

namespace ZallaNix.MCP
{
    /// <summary>
    /// The shared managed-parameter knowledge behind the parameter axis:
    /// which shared parameters belong to the add-in, and which native Revit
    /// parameters a write should be refused for, with guidance on what to
    /// use instead.
    /// </summary>
    internal static class ManagedParameters
    {
        /// <summary>
        /// Built once on first use of the class; the set is never changed afterwards.
        /// </summary>
        static readonly System.Collections.Generic.HashSet<Guid> _managedGuids = BuildManagedGuidSet();

        /// <summary>Every Guid field of DMP is a shared-parameter GUID. Derived by
        /// reflection rather than hand-listed, so a parameter added to DMP
        /// is picked up here too.</summary>
        static System.Collections.Generic.HashSet<Guid> BuildManagedGuidSet()
        {
            var set = new System.Collections.Generic.HashSet<Guid>();
            // Only public static Guid fields of DMP are collected; fields of any other type are
            // skipped.
            foreach (var field in typeof(DMP).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                if (field.FieldType != typeof(Guid)) continue;
                try { set.Add((Guid)field.GetValue(null)); }
                catch { /* unreadable constant: not a GUID we can use as one */ }
            }
            return set;
        }

        /// <summary>True for a shared parameter whose value belongs to the
        /// add-in.</summary>
        public static bool IsManagedOutput(Parameter p)
        {
            // Non-shared parameters are never managed, and checking IsShared first keeps p.GUID
            // from being read on them.
            if (p == null || !p.IsShared) return false;
            try { return _managedGuids.Contains(p.GUID); }
            catch { return false; }
        }

        /// <summary>GUID membership test for when no Parameter is at hand —
        /// a schedule field or a column header.</summary>
        public static bool IsManagedGuid(Guid guid)
        {
            try { return _managedGuids.Contains(guid); }
            catch { return false; }
        }

        /// <summary>Maps a native panel parameter to the set_electrical_panel
        /// field that owns it.</summary>
        public static bool TryGetSetPanelField(Parameter p, out string fieldKey)
        {
            fieldKey = null;
            var def = p?.Definition as InternalDefinition;
            if (def == null) return false;
            // Any parameter that is not built-in, or is built-in but not listed here, maps to no
            // field and returns false.
            switch (def.BuiltInParameter)
            {
                case BuiltInParameter.RBS_ELEC_PANEL_NAME:
                    fieldKey = "deviceName";
                    return true;
                case BuiltInParameter.RBS_ELEC_MAINS:
                    fieldKey = "busAmps";
                    return true;
                case BuiltInParameter.RBS_ELEC_SHORT_CIRCUIT_RATING:
                    fieldKey = "aicRating";
                    return true;
                case BuiltInParameter.ELEM_TYPE_PARAM:
                    fieldKey = "familyType";
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>One native Revit parameter whose write the add-in refuses.</summary>
        internal sealed class NativeParameterRule
        {
            /// <summary>The parameter's name in Revit.</summary>
            public string Name;

            /// <summary>Whether the parameter is kept out of the parameters list.</summary>
            public bool Hide;

            /// <summary>What a write here must do instead, worded for a project.</summary>
            public string Guidance;

            /// <summary>What a write here must do instead, worded for a family;
            /// null when there is no family-side advice.</summary>
            public string FamilyGuidance;
        }

        private const string WireGuidance = "ElectroBIM does its own conductor sizing and never writes Revit's wire parameters, so what is in them is stale. Set the conductor where it is actually owned: set_circuit (conductor / neutral / ground) for a branch circuit; set_electrical_panel on the DOWNSTREAM panel (conductor / neutral / ground / igConductor, plus the matching ...2 fields for a second feeder) for a feeder; set_instance (conductor) for a per-device sizing rule. Read the result from describe_circuit's `feeder` (the wire callout) or describe_electrical_panel's `feederSize`.";
        private const string OcpGuidance = "The breaker is sized by ElectroBIM; this parameter is the RESULT, and the next calc re-derives it. Set the sizing input instead: for a FEEDER, set_electrical_panel on the DOWNSTREAM panel (ocpTrip / ocpFrame, or ocpTrip2 / ocpFrame2 for its second feeder) -- the breaker protecting a feeder belongs to the panel it feeds, not to the panel it starts at; for a BRANCH CIRCUIT, set_circuit (ocpTrip / ocpFrame); for a per-device sizing rule, set_instance (ocpTrip). Read the resulting amps from describe_circuit's `ocpTripAmps` / `ocpFrameAmps`.";
        private const string MainDisconnectGuidance = "ElectroBIM does not use Revit's main-disconnect parameters. It keeps the main in its own parameters, and those are what the panel schedule, the one-line diagram and the fault calculations read. Set it with set_electrical_panel (mainDisconnectType, mainDisconnectTrip, mainDisconnectFrame) and read it back from describe_electrical_panel.";
        private const string MainDisconnectFamilyGuidance = "ElectroBIM does not use Revit's main-disconnect parameters. In a family it keeps the main in its own per-type settings: set_family_type (mainDisconnectType, mainDisconnectTrip, mainDisconnectFrame), read back from the `dorleRa` half of describe_family_type. THOSE FIELDS ONLY EXIST ONCE THE TYPE'S `deviceType` IS A 'Distribution equipment: ...' CLASS — a stock Revit panelboard family arrives as 'Branch circuit device: Other', which is why describe_family_type may not list them yet; set deviceType first (e.g. 'Distribution equipment: Panel'), and busAmps / mainDisconnect* / neutral / ground appear with it. Note none of this applies to Revit's `Mains` on the same family: ElectroBIM DOES read that one, to seed each type's bus amps, so it stays writable.";

        /// <summary>
        /// Hide decides whether a parameter is left out of the list; every entry here is still
        /// refused on write. Rating and Frame are refused but stay visible.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<BuiltInParameter, NativeParameterRule> _nativeRules
            = new System.Collections.Generic.Dictionary<BuiltInParameter, NativeParameterRule>
        {
            { BuiltInParameter.RBS_ELEC_CIRCUIT_WIRE_SIZE_PARAM, new NativeParameterRule
              { Name = "Wire Size",
                Hide = true,
                Guidance = WireGuidance } },
            { BuiltInParameter.RBS_ELEC_CIRCUIT_NUMBER_OF_RUNS_PARAM, new NativeParameterRule
              { Name = "Number of Runs",
                Hide = true,
                Guidance = WireGuidance } },
            { BuiltInParameter.RBS_ELEC_CIRCUIT_WIRE_NUM_HOTS_PARAM, new NativeParameterRule
              { Name = "Number of Hot Conductors",
                Hide = true,
                Guidance = WireGuidance } },
            { BuiltInParameter.RBS_ELEC_CIRCUIT_WIRE_NUM_GROUNDS_PARAM, new NativeParameterRule
              { Name = "Number of Ground Conductors",
                Hide = true,
                Guidance = WireGuidance } },
            { BuiltInParameter.RBS_ELEC_CIRCUIT_RATING_PARAM, new NativeParameterRule
              { Name = "Rating",
                Hide = false,
                Guidance = OcpGuidance } },
            { BuiltInParameter.RBS_ELEC_CIRCUIT_FRAME_PARAM, new NativeParameterRule
              { Name = "Frame",
                Hide = false,
                Guidance = OcpGuidance } },
            { BuiltInParameter.RBS_ELEC_PANEL_MCB_RATING_PARAM, new NativeParameterRule
              {
                  Name = "MCB Rating",
                  Hide = true,
                  Guidance = MainDisconnectGuidance,
                  FamilyGuidance = MainDisconnectFamilyGuidance
              } },
            { BuiltInParameter.RBS_ELEC_PANEL_MAINS_TYPE_PARAM, new NativeParameterRule
              {
                  Name = "Mains Type",
                  Hide = true,
                  Guidance = MainDisconnectGuidance,
                  FamilyGuidance = MainDisconnectFamilyGuidance
              } }
        };

        /// <summary>
        /// The rule for an element PARAMETER, if any. Used to decide whether a set_parameter write must stop with an instruction rather than go into Revit's write.
        /// </summary>
        public static bool TryGetNativeRule(Parameter p, out NativeParameterRule rule)
        {
            rule = null;
            var def = p?.Definition as InternalDefinition;
            if (def == null) return false;
            return TryGetNativeRule(def.BuiltInParameter, out rule);
        }

        /// <summary>
        /// The rule for a built-in parameter, if any.
        /// </summary>
        public static bool TryGetNativeRule(Autodesk.Revit.DB.BuiltInParameter bip, out NativeParameterRule rule)
        {
            rule = null;
            try { return _nativeRules.TryGetValue(bip, out rule); }
            catch { return false; }
        }

        /// <summary>
        /// The rule for a FAMILY PARAMETER, if any. Only rules with family-side guidance apply.
        /// </summary>
        public static bool TryGetNativeRule(FamilyParameter fp, out NativeParameterRule rule)
        {
            rule = null;
            if (!(fp?.Definition is InternalDefinition def)) return false;
            // A built-in rule without FamilyGuidance is not refused in a family. Only the
            // main-disconnect entries carry family guidance.
            if (!TryGetNativeRule(def.BuiltInParameter, out var found) || found.FamilyGuidance == null) return false; // no advice to give, so it is not refused here
            rule = found;
            return true;
        }

        /// <summary>The family rule for a family parameter that is hidden from
        /// the parameters list, if any.</summary>
        public static bool TryGetHiddenFamilyRule(FamilyParameter fp, out NativeParameterRule rule)
        {
            rule = null;
            // This returns true only when a family rule exists and is hidden; rule is left null
            // otherwise.
            return TryGetNativeRule(fp, out var r) && r.Hide ? (rule = r) != null : false;
        }

        public static NativeParameterRule GetHiddenRule(Parameter p)
        {
            return TryGetNativeRule(p, out var rule) && rule.Hide ? rule : null;
        }

        /// <summary>The guidance for a write to <paramref name="rule"/> aimed at
        /// <paramref name="doc"/> (a project or a family document).</summary>
        public static string GuidanceFor(NativeParameterRule rule, Document doc)
        {
            return Guidance(rule, doc,
                            DocumentTarget.IsDmProject, DocumentTarget.IsDmFamily);
        }

        /// <summary>Picks the family-side sentence for a family document, and
        /// for a project that has not been set up yet says so first.</summary>
        static string Guidance(NativeParameterRule rule, Document doc,
                               Func<Document, bool> isDmProject,
                               Func<Document, bool> isDmFamily)
        {
            if (rule == null) return null;

            // In a family document, project guidance is used when the rule has no family sentence.
            if (doc != null && doc.IsFamilyDocument)
                return FamilyGuidance(rule, doc, isDmFamily) ?? rule.Guidance;

            // With no document there is nothing to check, so the plain project guidance is
            // returned.
            if (doc == null || isDmProject(doc)) return rule.Guidance;

            return "This project has not been set up for " + McpServerHost.Product + " yet, which is the first thing to fix: ask the user to run any " + McpServerHost.Product + " command on it in Revit (that initializes the project), then do the electrical design through the product's own tools rather than through Revit's parameters. Once it is set up: " + rule.Guidance;
        }

        /// <summary>The FAMILY-SIDE sentence, unconditionally -- the counterpart
        /// of <see cref="GuidanceFor"/>. For a family that has not been set up
        /// yet it says so first.</summary>
        public static string FamilyGuidanceFor(NativeParameterRule rule, Document famDoc)
        {
            return FamilyGuidance(rule, famDoc, DocumentTarget.IsDmFamily);
        }

        static string FamilyGuidance(NativeParameterRule rule, Document famDoc,
                                      Func<Document, bool> isDmFamily)
        {
            if (rule?.FamilyGuidance == null) return null;
            // With no document there is nothing to check, so the family sentence is returned
            // without the setup preamble.
            if (famDoc == null || isDmFamily(famDoc)) return rule.FamilyGuidance;

            return "This family has not been set up for " + McpServerHost.Product + " yet, which comes first, and it takes a WRITE: set_family_type on this family initializes it for " + McpServerHost.Product + " as a side effect of the first write (setting `deviceType` is the natural one, and it is a prerequisite below anyway). describe_family_type will NOT do it — it is read-only and rolls its own initialization back, so it can report the settings without ever persisting the setup. The family must be writable. Then: " + rule.FamilyGuidance;
        }

        /// <summary>Guidance over one unit of work, remembering each
        /// document's setup status so it is checked only once.</summary>
        internal sealed class GuidanceScope
        {
            public string For(NativeParameterRule rule, Document doc)
            {
                return ManagedParameters.Guidance(rule, doc, IsDmProject, IsDmFamily);
            }

            public string ForFamily(NativeParameterRule rule, Document famDoc)
            {
                return ManagedParameters.FamilyGuidance(rule, famDoc, IsDmFamily);
            }

            bool IsDmProject(Document doc) => Memo(_project, doc, DocumentTarget.IsDmProject);

            bool IsDmFamily(Document doc) => Memo(_family, doc, DocumentTarget.IsDmFamily);

            /// <summary>
            /// The memo is keyed by the document key rather than the Document object. It does not
            /// expire, so one scope should cover a single unit of work, in which setup status
            /// cannot change.
            /// </summary>
            static bool Memo(System.Collections.Generic.Dictionary<string, bool> memo,
                              Document doc, Func<Document, bool> read)
            {
                string key;
                try { key = DocumentTarget.DocKey(doc); }
                catch { return read(doc); } // detached, no key: just ask
                if (memo.TryGetValue(key, out bool v)) return v;
                bool r = read(doc);
                memo[key] = r;
                return r;
            }

            readonly System.Collections.Generic.Dictionary<string, bool> _project
                = new System.Collections.Generic.Dictionary<string, bool>();
            readonly System.Collections.Generic.Dictionary<string, bool> _family
                = new System.Collections.Generic.Dictionary<string, bool>();
        }
    }
}
