/*
 * Builds and searches the list of choices offered for conductor sizing. That list holds fixed
 * entries for automatic or named sizing options, Custom and None, then one entry per wire ampacity
 * read from the document. ConductorOptions.Update reads the active sizing index and the option
 * names from the document's extensible storage, loads the wire list, and adds ConductorOption
 * entries in a fixed order. It skips any entry whose key text is already present. Each
 * ConductorOption keeps a KeyText that stays as created for lookups, and a LabelText that
 * SetUpsize can rewrite with an upsize prefix. Callers find entries by key, label or wire save
 * value, fall back to the automatic default, and step up to a larger wire through the FindNext
 * methods, which read the state Update fills.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

namespace ZallaNix
{
    // represents the combobox selction list of sizes by wire
    public class ConductorOption
    {
        /// <summary>
        /// Backing field for Wire, kept separate so the setter can fill in LabelText when it is
        /// still empty.
        /// </summary>
        private WireAmpacity _wireConductor;

        /// <summary>
        /// Option type code, compared against ConductorOptionType values cast to int;
        /// FirstOrDefaultOption also treats codes 0 and 2 specially.
        /// </summary>
        public int SizeConductor { get; set; }
        /// <summary>
        /// Index of a named sizing option, or -1 for the entries Update adds that are not tied to
        /// one, such as the fixed entries and wires.
        /// </summary>
        public int SizeOption { get; set; }
        
        public ConductorUpsizeReason UpsizeReason { get; set; }
        
        /// <summary>
        /// True for any reason whose enum value is greater than None, so this relies on None being
        /// ordered below every real reason.
        /// </summary>
        public bool IsUpsized { get { return UpsizeReason > ConductorUpsizeReason.None; } }

        public WireAmpacity Wire
        {
            get
            {
                return _wireConductor;
            }
            set
            {
                _wireConductor = value;

                // Only an empty label is replaced, so an explicit label given to the constructor,
                // or set earlier, survives a later wire assignment.
                if (string.IsNullOrEmpty(LabelText))
                {
                    LabelText = WireLabelValue();                  
                }
            }
        }

        public string LabelText { get; set; }

        /// <summary>
        /// Text that SetUpsize placed after the upsize prefix; it is set only when a reason above
        /// None is applied and is left unchanged otherwise.
        /// </summary>
        public string BasisLabel { get; private set; }
        /// <summary>
        /// Identity used by ContainsKey, FindByKeyText and the duplicate check in AddConductor;
        /// unlike LabelText, SetUpsize never changes it.
        /// </summary>
        public string KeyText { get; set; }

        /// <summary>
        /// Always recomputed from the current wire, so it ignores any custom or upsized LabelText.
        /// </summary>
        public string WireLabelText
        {
            get { return WireLabelValue(); }
        }

        public ConductorOption(int iSizeConductor,
                               int iSizeOption,
                               string label_text,                             
                               WireAmpacity wire = null,
                               ConductorUpsizeReason upsizeReason = ConductorUpsizeReason.None)
        {
            SizeConductor = iSizeConductor;
            SizeOption = iSizeOption;

            // Key and label start equal; for wire entries Update passes the wire's display text
            // here, so both hold that text.
            KeyText = label_text;
            LabelText = label_text;

            // Assigned after LabelText so the setter sees the given label and falls back to the
            // wire text only when label_text is null or empty.
            Wire = wire; // Wire sets Label if not a custom option

            // Set last and directly, so passing a reason here does not rewrite the label; only
            // SetUpsize does that.
            UpsizeReason = upsizeReason;
        }

        /// <summary>
        /// The copy gets the source's current LabelText as both key and label, so an upsized source
        /// gives a copy whose KeyText is the upsized text; BasisLabel is not copied.
        /// </summary>
        public ConductorOption(ConductorOption conductorCopy) 
            : this(conductorCopy.SizeConductor,
                   conductorCopy.SizeOption,
                   conductorCopy.LabelText,
                   conductorCopy.Wire,
                   conductorCopy.UpsizeReason)
        { }

        public override String ToString()
        {
            if (!string.IsNullOrEmpty(LabelText))
            {
                return LabelText;
            }

            // Used when no label is set; for example, type code 3 with option -1 gives "3:-1".
            return SizeConductor.ToString() + ":" + SizeOption.ToString();
        }

        public String WireLabelValue()
        {
            // Empty string when there is no wire, so callers can test the result with
            // string.IsNullOrEmpty.
            return Wire?.WireAmpacityToStringWithSize() ?? "";
        }

        public String WireSaveValue()
        {
            return Wire?.sxWireAmpacity() ?? "";
        }

        public double GetWireAmpacity()
        {
            // Returns 0 when there is no wire.
            return Wire?.iAmpacity ?? 0;
        }

        /// <summary>
        /// Provide a 'default' upsized label using the wire ampacity and wire size.
        /// </summary>
        /// <returns></returns>
        public String GetUpsizedLabel()
        {
            // Plain form without parentheses. With more than one parallel run, the run text and
            // size are used without checking whether either is empty; otherwise the size is added
            // only when both parts are non-empty.
            if (Wire != null)
            {
                string wireAmpacity = WireSaveValue();
                string wireSize = Wire.sxWireSize;

                if (Wire.iParallelRuns > 1)
                {
                    string parallelRunsStr = Circuit.ParallelRunsString(Wire.doc,
                                                                        Wire.iParallelRuns);
                    return $"Upsized ({wireAmpacity}, {parallelRunsStr}{wireSize})";
                }                
                else
                if (!string.IsNullOrEmpty(wireSize) && !string.IsNullOrEmpty(wireAmpacity))
                {
                    return $"Upsized ({wireAmpacity}, {wireSize})";
                }  
                else if (!string.IsNullOrEmpty(wireAmpacity))
                {
                    return $"Upsized ({wireAmpacity})";
                }

            }

            return "Upsized";
        }


        public String GetUpsizedPrefix()
        {
            // Same pieces as GetUpsizedLabel, but in the parenthesised form that SetUpsize writes
            // in front of the label; here parallel runs are shown only when both ampacity and size
            // are non-empty.
            if (Wire != null)
            {
                string wireAmpacity = WireSaveValue();
                string wireSize = Wire.sxWireSize;


                if (Wire.iParallelRuns > 1 &&
                    !string.IsNullOrEmpty(wireAmpacity) && 
                    !string.IsNullOrEmpty(wireSize))
                {
                    string parallelRuns = Circuit.ParallelRunsString(Wire.doc, 
                                                                     Wire.iParallelRuns);

                    return $"(Upsized, {wireAmpacity}, {parallelRuns}{wireSize})";
                }
                else if (!string.IsNullOrEmpty(wireAmpacity) && 
                        !string.IsNullOrEmpty(wireSize))
                {
                    return $"(Upsized, {wireAmpacity}, {wireSize})";
                }
                else if (!string.IsNullOrEmpty(wireAmpacity))
                {
                    return $"(Upsized, {wireAmpacity})";
                }
            }

            // Also reached when a wire exists but its save value is empty.
            return "(Upsized)";
        }
        
        /// <summary>
        /// Set the upsize reason and update the label text.
        /// </summary>
        /// <param name="upsizeReason"></param>
        /// <param name="sBasisLabel"></param>
        public void SetUpsize(ConductorUpsizeReason upsizeReason, string sBasisLabel = null)
        {
            // Stored before the label changes, so IsUpsized reflects the new reason even on the
            // branch that reverts the label.
            UpsizeReason = upsizeReason;

            // need to change the label only on upsized
            if (UpsizeReason > ConductorUpsizeReason.None)
            {
                BasisLabel = sBasisLabel;

                // With no basis given, the current label is used, or the wire text when there is
                // no label.
                if (string.IsNullOrEmpty(BasisLabel))
                {
                    BasisLabel = string.IsNullOrEmpty(LabelText) ?
                        WireLabelValue() : LabelText;
                }

                // retain the old basis info
                if (BasisLabel.StartsWith("(Upsized"))
                {
                    // A basis that already carries a prefix from an earlier SetUpsize is replaced
                    // by the wire text, so repeated calls produce one prefix instead of stacking
                    // them.
                    BasisLabel = WireLabelValue();
                }

                // update the label text
                LabelText = GetUpsizedPrefix() + ' ' + BasisLabel;                
            }
            else
            {
                // Clearing the upsize restores the wire text, so an entry without a wire ends up
                // with an empty label.
                LabelText = WireLabelValue();
            }
        }

        public void SetUpsize(int upsizeValue, string sBasisLabel = null)
        {
            // Values not defined in the enum are ignored and leave the option unchanged.
            if (Enum.IsDefined(typeof(ConductorUpsizeReason), upsizeValue))
            {
                SetUpsize((ConductorUpsizeReason)upsizeValue, sBasisLabel);
            }
        }       
    }

    /// <summary>
    /// Ordered list of ConductorOption entries for one document, plus the cached wire list used for
    /// next-size searches; Update rebuilds both in place.
    /// </summary>
    public class ConductorOptions
    {
        /// <summary>
        /// Active sizing option index read by Update; ResolveSizingOption uses it in place of any
        /// negative index.
        /// </summary>
        public int ixSizingOptionActive;
        /// <summary>
        /// Map from sizing option index to name, replaced by the stored map on each Update.
        /// </summary>
        public IDictionary<int, String> sizingOption_sName = new Dictionary<int, String>();

        
        private readonly Func<WireAmpacity, string> func_save = (wire) => wire.sxWireAmpacity();
        private readonly Func<WireAmpacity, string> func_text = (wire) => wire.WireAmpacityToStringWithSize();

        /// <summary>
        /// These constants become both KeyText and LabelText of the fixed entries, so those entries
        /// can be found with ContainsKey or FindByKeyText.
        /// </summary>
        public const string sConductorAmpsAutomatic = "Size automatically";
        public const string sConductorAmpsCustom = "Custom";
        public const string sConductorAmpsNone = "None";

        /// <summary>
        /// Order is the display order: sizing entries, then Custom, then None, then wires;
        /// PrependOption can put an entry ahead of them.
        /// </summary>
        public List<ConductorOption> Conductors { get; set; } = new List<ConductorOption>();

        /// <summary>
        /// Full wire list from the last Update, kept even when no wire entries are added, so the
        /// FindNext searches still see every wire.
        /// </summary>
        private List<WireAmpacity> wireAmpacities;

        public ConductorOptions(Document _doc, bool _bIncludeWires = true)
        {
            // The constructor fills the lists immediately, so a new instance is ready to search.
            Update(_doc, _bIncludeWires);
        }

        public int Update(Document _doc, bool _bIncludeWires = true)
        {
            // Both are cleared first, so an invalid document leaves empty lists and a return of 0,
            // while ixSizingOptionActive and wireAmpacities keep their values from the previous
            // Update.
            Conductors.Clear();
            sizingOption_sName.Clear();

            if (_doc.IsValidObject)
            {
                Schema schemaSizingOption = ElectricalSchemas.GetSizingOptionSchema();
                Entity entitySizingOption = ElementInfo.GetDocumentDataStorage(_doc).GetEntity(schemaSizingOption);

                if (!entitySizingOption.IsValid())
                {
                    // With no stored data, a new entity of the same schema is used, so the field
                    // reads below still run against an entity of that schema.
                    entitySizingOption = new Entity(schemaSizingOption);
                }

                ixSizingOptionActive = entitySizingOption.Get<int>(
                    schemaSizingOption.GetField("ixSizingOptionActive"));

                sizingOption_sName = entitySizingOption.Get<IDictionary<int, string>>(
                    schemaSizingOption.GetField("sName"));


                //set options for wire and multiple options
                wireAmpacities = WireAmpacity.GetList(_doc);

                // With two or more named options, a Default entry naming the active option comes
                // first, followed by one entry per name with type code 0 and SizeOption equal to
                // its index. For example, names {0:"A",1:"B"} with active 1 give "Default (B)",
                // "A", "B". With one or no names, a single "Size automatically" entry is added.
                if (sizingOption_sName.Count > 1)
                {
                    AddConductor((int)ConductorOptionType.Sizing, -1, $"Default ({sizingOption_sName[ixSizingOptionActive]})");
                    foreach (var sizing_row in sizingOption_sName)
                    {
                        // A name equal to an earlier key is skipped by AddConductor, so the first
                        // entry with that key wins.
                        AddConductor(0, sizing_row.Key, sizing_row.Value);
                    }
                }
                else
                {
                    AddConductor((int)ConductorOptionType.Sizing, -1, sConductorAmpsAutomatic);
                }

                // add custom size option
                AddConductor((int)ConductorOptionType.Custom, -1, sConductorAmpsCustom);

                // add None option.
                AddConductor((int)ConductorOptionType.None, -1, sConductorAmpsNone);

                // When this is false, no wire entries are added, so the FindNext*Conductor methods
                // return null even if a larger wire exists in wireAmpacities.
                if (_bIncludeWires)
                {
                    foreach (var wire in wireAmpacities)
                    {
                        AddConductor((int)ConductorOptionType.Wire, -1, wire);
                    }
                }

            }

            // The count excludes entries skipped as duplicates.
            return Conductors.Count;
        }

        public bool ContainsKey(string keyText)
        {
            // Key matching is exact and case-sensitive; a null Conductors list gives false.
            return Conductors?.Any(conductor => conductor.KeyText == keyText) ?? false;
        }

        public bool ContainsKey(string keyText, out ConductorOption conductorFound)
        {
            conductorFound = Conductors.FirstOrDefault(conductor => conductor.KeyText == keyText);
            return conductorFound != null;
        }

        public bool ContainsLabel(string labelText, out ConductorOption conductorFound)
        {
            // Compares display labels, which change after SetUpsize, so an upsized entry is found
            // only by its new label.
            conductorFound = Conductors.FirstOrDefault(conductor => conductor.LabelText == labelText);
            return conductorFound != null;
        }

        public ConductorOption FindByKeyText(string keyText)
        {
            return Conductors?.FirstOrDefault(conductor => conductor.KeyText == keyText);
        }

        /// <summary>
        /// Wire entries are keyed by the wire's display text; a wire with null or empty text is not
        /// added, and false is returned.
        /// </summary>
        private bool AddConductor(int _conductor, int _option, WireAmpacity _wire)
        {
            if (_wire != null)
            {
                string sxWire = GetNameFromWire(_wire);
                if (!string.IsNullOrEmpty(sxWire))
                {                    
                    return AddConductor(_conductor, _option, sxWire, _wire);
                }
            }

            return false;
        }

        private bool AddConductor(int _conductor, int _option, string _name, WireAmpacity _wire = null)
        {
            if (!string.IsNullOrEmpty(_name))
            {
                // Returns false without adding when the name is empty or already a key, which
                // keeps the first entry with any given key.
                if (!ContainsKey(_name))
                {
                    // name does not exist as a key, add it
                    Conductors.Add(new ConductorOption(_conductor, _option, _name, _wire));
                    return true;
                }
            }

            return false;
        }

        public bool GetConductorFromLabel(string _sxWireAmpacityConductor, ref ConductorOption _option)
        {
            // The ref argument is overwritten, and set to null when no entry has that label.
            return ContainsLabel(_sxWireAmpacityConductor, out _option);
        }


        /// <summary>
        /// Get the list of visible names
        /// </summary>
        /// <returns></returns>
        public string[] GetLabels()
        {
            // Labels in list order, including any prepended entry; GetLabelsAll builds the same
            // array.
            return Conductors.Select(a => a.LabelText).ToArray();
        }

        /// <summary>
        /// Get the list of all names represented in
        /// the Conductors dictionary values.
        /// </summary>
        /// <returns></returns>
        public string[] GetLabelsAll()
        {
            return Conductors.Select(a => a.LabelText).ToArray();
        }

        /// <summary>
        /// The default option to select in a list of Conductors - 
        /// first option sizing with a SizeOption of -1.
        /// </summary>
        /// <param name="op"></param>
        /// <returns></returns>
        public bool FindAutoDefault(out ConductorOption op)
        {
            // Searches for type code 0 with SizeOption -1. FirstOrDefaultOption skips its fallback
            // for exactly this pair; otherwise the two methods would call each other endlessly.
            return FirstOrDefaultOption(out op, 0, -1, "");
        }

        /// <summary>
        /// Get the Feeder wire text 
        /// </summary>
        /// <param name="_wireamp"></param>
        /// <returns></returns>
        public string GetNameFromWire(WireAmpacity _wireamp)
        {
            // A null wire gives null, which AddConductor treats as no name.
            return _wireamp?.WireAmpacityToStringWithSize();
        }

        public string GetNameFromWire(ConductorOption op)
        {
            return GetNameFromWire(op.Wire);
        }

        public string SaveValue(WireAmpacity _wireamp)
        {
            return _wireamp.sxWireAmpacity();
        }

        // sxFeederWire
        public string SaveValue(ConductorOption op)
        {
            // Only entries whose type code equals ConductorOptionType.Wire produce a save value;
            // all others give an empty string.
            return op.SizeConductor == (int)ConductorOptionType.Wire ? SaveValue(op.Wire) : "";
        }

        public bool FindByWire(out ConductorOption op, string sx)
        {
            op = null;

            if (string.IsNullOrEmpty(sx) && Conductors == null)
                return false;

            // Entries without a wire have an empty save value, so an empty sx matches the first
            // wireless entry in the list.
            foreach (var conductor in Conductors)
            {
                if (conductor.WireSaveValue() == sx)
                {
                    op = conductor;
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// The default option to select in a list of Conductors - 
        /// first option sizing eith a SizeOption of -1.
        /// </summary>
        /// <param name="op"></param>
        /// <returns></returns>
        public bool FirstOrDefaultOption(out ConductorOption op, int iSize, int iOption, string sx = "")
        {
            op = null;
            foreach (var item in Conductors)
            {
                // The type code must equal iSize. For code 0, SizeOption must also equal iOption;
                // for code 2, the wire's save value must also equal sx. Other codes match on type
                // alone.
                if (item.SizeConductor == iSize && ((iSize == 0 ? item.SizeOption == iOption : true) && ((iSize == 2 ? SaveValue(item.Wire) == sx : true))))
                {
                    op = item;
                    return true;
                }
            }

            // return the first item of ConductorType Sizing:
            if (op == null && !(iSize == 0 && iOption == -1))
            {
                // When nothing matches, op is set to the automatic default but the result stays
                // false, so callers can tell a fallback from a real match. For example, (0, 5)
                // with no option 5 yields the (0, -1) entry and false.
                FindAutoDefault(out op);
            }

            return false;
        }

        /// <summary>
        /// This function returns the label of the wire size that was used to size this.
        /// </summary>
        /// <param name="iSizeOption">The number of this branch circuit that was set.</param>
        /// <returns>The label or an empty string depending on whether it was found or not.</returns>
        public string GetAutoBasisLabel(int iSizeOption)
        {
            ConductorOption op;
            // The return value is ignored, so a missing option falls back to the default entry's
            // label; the result is "" only when that entry is missing too.
            FirstOrDefaultOption(out op, 0, iSizeOption, "");

            return op != null ? op.LabelText : "";
        }

        /// <summary>
        /// Puts this conductor at the beginning of the list of Conductor Options.
        /// Used typically when its an 'Override' option.
        /// </summary>
        /// <param name="conductor">The option that should be first.</param>
        public void PrependOption(ConductorOption conductor)
        {
            if (conductor != null)
            {
                // There is no duplicate check, so the inserted entry can share a key with a later
                // one, and key and label lookups then find it first.
                Conductors.Insert(0, conductor);
            }
        }

        public ConductorOption FindNextConductor(ConductorOption conductor)
        {
            // The next wire is found in the cached list, then mapped back to the entry holding an
            // equal wire; the result is null when no larger wire exists or no entry holds it.
            var nextWireAmp = FindNextWireAmpacity(conductor);

            if (nextWireAmp != null)
            {
                foreach (ConductorOption conductorOption in Conductors)
                {
                    if (conductorOption?.Wire?.Equals(nextWireAmp) == true)
                    {
                        return conductorOption;
                    }
                }
            }

            return null;
        }

        public ConductorOption FindNextFeederConductor(ConductorOption conductor, int ixSizingOption = -1)
        {
            // Works like FindNextConductor, but the next wire must also be a standard feeder for
            // the resolved sizing option; -1 selects the active option.
            var nextWireAmp = FindNextFeederWireAmpacity(conductor, ixSizingOption);

            if (nextWireAmp != null)
            {
                foreach (ConductorOption conductorOption in Conductors)
                {
                    if (conductorOption?.Wire?.Equals(nextWireAmp) == true)
                    {
                        return conductorOption;
                    }
                }
            }

            return null;
        }

        public ConductorOption FindNextEquipmentConductor(ConductorOption conductor, int ixSizingOption = -1)
        {
            // Works like FindNextFeederConductor, with the standard-equipment test in place of the
            // feeder test.
            var nextWireAmp = FindNextEquipmentWireAmpacity(conductor, ixSizingOption);

            if (nextWireAmp != null)
            {
                foreach (ConductorOption conductorOption in Conductors)
                {
                    if (conductorOption?.Wire?.Equals(nextWireAmp) == true)
                    {
                        return conductorOption;
                    }
                }
            }

            return null;
        }
        
        public ConductorOption FindNextBranchConductor(ConductorOption conductor, int ixSizingOption = -1)
        {
            // Works like FindNextFeederConductor, with the standard-branch test in place of the
            // feeder test.
            var nextWireAmp = FindNextBranchWireAmpacity(conductor, ixSizingOption);

            if (nextWireAmp != null)
            {
                foreach (ConductorOption conductorOption in Conductors)
                {
                    if (conductorOption?.Wire?.Equals(nextWireAmp) == true)
                    {                      
                        return conductorOption;
                    }
                }
            }

            return null;
        }

        private WireAmpacity FindNextWireAmpacity(ConductorOption conductor)
        {
            // Entries without a wire, such as the fixed entries, have no next size.
            if (conductor is null || conductor.Wire is null)
            {
                return null;
            }

            return FindNextWireAmpacity(
                      conductor.Wire.iAmpacity,
                      conductor.Wire.sDescription);            
        }

        // this function requires an ampacity type
        private WireAmpacity FindNextBranchWireAmpacity(ConductorOption conductor, int ixSizingOption)
        {
            if (conductor is null || conductor.Wire is null)
            {
                return null;
            }

            return FindNextBranchWireAmpacity(
                      conductor.Wire.iAmpacity,
                      conductor.Wire.sDescription,
                      ixSizingOption);
        }

        // this function requires an ampacity and feeder type
        private WireAmpacity FindNextFeederWireAmpacity(ConductorOption conductor, int ixSizingOption)
        {
            if (conductor is null || conductor.Wire is null)
            {
                return null;
            }

            return FindNextFeederWireAmpacity(
                      conductor.Wire.iAmpacity,
                      conductor.Wire.sDescription,
                      ixSizingOption);
        }

        private WireAmpacity FindNextEquipmentWireAmpacity(ConductorOption conductor, int ixSizingOption)
        {
            if (conductor is null || conductor.Wire is null)
            {
                return null;
            }

            return FindNextEquipmentWireAmpacity(
                      conductor.Wire.iAmpacity,
                      conductor.Wire.sDescription,
                      ixSizingOption);
        }

        // this function doesn't require an ampacity type
        private WireAmpacity FindNextWireAmpacity(int ampacity, string description)
        {
            if (wireAmpacities != null && wireAmpacities.Count > 0)
            {
                // Takes the first wire, in the order WireAmpacity.GetList returned, with strictly
                // greater ampacity and the same description. That is the next size up only if the
                // list ascends. For example, ampacity 30 with matching wires 25, 35, 40 in that
                // order gives 35; an equal ampacity never counts.
                return wireAmpacities.FirstOrDefault(a =>
                    a.iAmpacity > ampacity && a.sDescription.Equals(description));
            }

            return null;
        }

        // this function requires an ampacity and feeder type
        private WireAmpacity FindNextFeederWireAmpacity(int ampacity, string description, int ixSizingOption)
        {
            if (wireAmpacities != null && wireAmpacities.Count > 0)
            {
                // A negative index becomes the active option before each wire's feeder test.
                int ixSizingOptionCheck = ResolveSizingOption(ixSizingOption);
                return wireAmpacities.FirstOrDefault(a =>
                                            a.iAmpacity > ampacity &&
                                            a.IsStandardFeeder(ixSizingOptionCheck) &&
                                            a.sDescription.Equals(description)
                                        );
            }

            return null;
        }

        /// <summary>
        /// Get the next wire ampacity - standard or field
        /// </summary>
        /// <param name="ampacity"></param>
        /// <param name="description"></param>
        /// <param name="ixSizingOption"></param>
        /// <returns></returns>
        private WireAmpacity FindNextBranchWireAmpacity(int ampacity, string description, int ixSizingOption)
        {
            if (wireAmpacities != null && wireAmpacities.Count > 0)
            {
                // A negative index becomes the active option before each wire's branch test.
                int ixSizingOptionCheck = ResolveSizingOption(ixSizingOption);
                return wireAmpacities.FirstOrDefault(a =>
                                        a.iAmpacity > ampacity &&
                                        a.IsStandardBranch(ixSizingOptionCheck) &&
                                        a.sDescription.Equals(description)
                                    );
            }

            return null;
        }

        /// <summary>
        /// Get the next wire ampacity - standard or field
        /// </summary>
        /// <param name="ampacity"></param>
        /// <param name="description"></param>
        /// <param name="ixSizingOption"></param>
        /// <returns></returns>
        private WireAmpacity FindNextEquipmentWireAmpacity(int ampacity, string description, int ixSizingOption)
        {
            if (wireAmpacities != null && wireAmpacities.Count > 0)
            {
                // A negative index becomes the active option before each wire's equipment test.
                int ixSizingOptionCheck = ResolveSizingOption(ixSizingOption);
                return wireAmpacities.FirstOrDefault(a =>
                                            a.iAmpacity > ampacity &&
                                            a.IsStandardEquipment(ixSizingOptionCheck) &&
                                            a.sDescription.Equals(description)
                                        );
            }

            return null;
        }

        private int ResolveSizingOption(int ixSizingOption)
        {
            // For example, -1 with active option 2 gives 2; an index of 0 or more is used as
            // given.
            return ixSizingOption < 0 ? ixSizingOptionActive : ixSizingOption;
        }

        // helper functions
        // Calculate the index in which the are in the strings differ
        private int DiffersAtIndex(String[] s1, String[] s2)
        {
            // Compares elements case-insensitively through ToUpper. Returns the first differing
            // index, or the shorter length when one array is a prefix of the other, or -1 when the
            // lengths match and all elements agree. For example, ["a","B"] against ["A","b"] gives
            // -1, and ["a","b"] against ["a"] gives 1.
            int pos = 0;
            int minLen = Math.Min(s1.Length, s2.Length);
            while ((pos < minLen) && (s1[pos].ToUpper() == s2[pos].ToUpper()))
                pos++;

            return (pos == minLen && s1.Length == s2.Length) ? -1 : pos;
        }


    }
}
