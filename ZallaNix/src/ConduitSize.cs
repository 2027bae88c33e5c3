using System;
using System.Collections.Generic;
using System.Globalization;

using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;

using ZallaNix.Utilities.Units;
using ZallaNix.Utilities.Extensions;
using Autodesk.Revit.DB.Electrical;
using System.Linq;

namespace ZallaNix
{
    /// <summary>
    /// Domain-side conduit size record. Equality and hashing use Name only, so two sizes with the
    /// same label but different groups or trade sizes compare equal and collide in hashed
    /// collections.
    /// </summary>
    public class ConduitSize : IEquatable<ConduitSize>
    {
        #region Fields and Properties

        //schema file elements

        public int IxConduitSize { get; set; }

        public String Name { get; set; }

        public String SxConduitSizeGroup { get; set; }

        public Double Area { get; set; }

        public Boolean IsStandard { get; set; }


        //dictionary elements are keyed by the revit value for nominal diameter

        public Double RevitTradeSize { get; set; }

        #endregion

        #region Public Methods
        public Autodesk.Revit.DB.Electrical.ConduitSize ConvertToRevit()
        {
            return ConvertToRevit(this);
        }

        #endregion

        #region Static Methods
        /// <summary>
        /// Convert to a revit Conduit Size
        /// </summary>
        /// <param name="dmSize">The Conduit Size</param>
        /// <returns>A Revit Conduit Size</returns>
        public static Autodesk.Revit.DB.Electrical.ConduitSize ConvertToRevit(ConduitSize dmSize)
        {
            // The nominal, inner and outer diameters are all set to the one trade size, and the
            // bend radius is estimated from it, so the Revit size carries no real wall thickness.
            return new Autodesk.Revit.DB.Electrical.ConduitSize(
                dmSize.RevitTradeSize,
                dmSize.RevitTradeSize,
                dmSize.RevitTradeSize,
                DmUnitUtils.InchesToFeet(GuessMinimumBendRadius(DmUnitUtils.FeetToInches(dmSize.RevitTradeSize))),
                true,
                true);
        }

        /// <summary>
        /// Same shape as the overload above but takes a raw nominal value in Revit internal units
        /// (feet) rather than a domain size.
        /// </summary>
        public static Autodesk.Revit.DB.Electrical.ConduitSize ConvertToRevit(double nominalValue)
        {
            return new Autodesk.Revit.DB.Electrical.ConduitSize(
                nominalValue,
                nominalValue,
                nominalValue,
                DmUnitUtils.InchesToFeet(GuessMinimumBendRadius(DmUnitUtils.FeetToInches(nominalValue))),
                true,
                true);
        }


        /// <summary>
        /// Converts a Revit Trade Size into Feet and return such
        /// </summary>
        /// <param name="groupName">The Conduit Type Group Name</param>
        /// <param name="revitSize">The Revit Conduit Size</param>
        /// <returns></returns>
        public static ConduitSize ConvertToDm(string groupName, Autodesk.Revit.DB.Electrical.ConduitSize revitSize)
        {
            return ConvertToDm(groupName, revitSize.NominalDiameter);
        }

        /// <summary>
        /// Converts a nominal into a revit trade size and returns a new Conduit Size with that 
        /// sizes from
        /// </summary>
        /// <param name="groupName">The Conduit Type Group Name</param>
        /// <param name="nominalSize">The Revit nominal size in feet</param>
        /// <returns></returns>
        public static ConduitSize ConvertToDm(
            string groupName, double nominalSize)
        {
            //Conduit Sizes are set in inches, Revit uses feet. 
            //We need to convert it into DM sizes

            // change the value of RevitTradeSize to match
            var revitTradeSize = nominalSize;

            // The label and the area are both computed in inches while RevitTradeSize keeps the
            // feet value. For a 0.0625 ft nominal this gives 0.75 in, Name "0.75\"" and Area
            // 0.5625.
            double inchValue = DmUnitUtils.FeetToInches(nominalSize);
            //fill in the DM fields

            return new ConduitSize()
            {
                IxConduitSize = -1, //Not being entered into the database
                Name = inchValue.ToString("N2") + "\"",
                SxConduitSizeGroup = groupName,
                Area = GetAreaFromNominal(inchValue),
                //dictionary is keyed by revit value for trade size
                RevitTradeSize = revitTradeSize               
            };

        }

        /// <summary>
        /// Get the current display type for conduit size in the Revit Document.
        /// </summary>
        /// <param name="doc">The Revit Document</param>
        /// <returns>The Active Display Unit Type for Conduit Size - Revit Setting
        /// converted to DM Unit Type</returns>
        public static DMUnitType GetRevitDisplayType(Document doc)
        {
            // Reads the document's own unit setting for the conduit size spec, so the result
            // follows whatever the user chose in project units.
            FormatOptions fops = 
                doc.GetUnits().GetFormatOptions(SpecTypeId.ConduitSize);

            return fops.GetUnitTypeId().ForgeTypeIdToDmUnitType();
        }

        /// <summary>
        /// Parse an input by trying to understand the given Revit Unit Settings.
        /// Usually done in feet. 
        /// </summary>
        /// <param name="doc">Revit Document to get format and unit settings from</param>
        /// <param name="tradeSizeStr">String to try and parse into a trade size</param>
        /// <param name="tradeSizeDbl">Out parameter, if we are able to parse the tradeSize</param>
        /// <returns>Whether the String was successfully parsed into a double Value Revit Understands</returns>
        public static bool TryParseSize(Document doc, string tradeSizeStr, out double tradeSizeDbl)
        {
            // Parses with the document's units for conduit size, so "3/4\"" in an inch-formatted
            // document comes back in Revit internal feet.
            return UnitFormatUtils.TryParse(
                    doc.GetUnits(),
                    SpecTypeId.ConduitSize,
                    tradeSizeStr,
                    out tradeSizeDbl);
        }

        /// <summary>
        /// Parse an input by trying to understand the given Revit Unit Settings.
        /// Usually done in feet. 
        /// </summary>
        /// <param name="doc">Revit Document to get format and unit settings from</param>
        /// <param name="tradeSizeStr">String to try and parse into a trade size</param>
        /// <param name="tradeSizeDbl">Out parameter, if we are able to parse the tradeSize</param>
        /// <returns>Whether the String was successfully parsed into a double Value Revit Understands</returns>
        public static bool TryParseLength(Document doc, string tradeSizeStr, out double tradeSizeDbl)
        {
            // Same as TryParseSize but uses the Length spec, so the accepted input format follows
            // the document's length settings.
            return UnitFormatUtils.TryParse(
                    doc.GetUnits(),
                    SpecTypeId.Length,
                    tradeSizeStr,
                    out tradeSizeDbl);
        }

        /// <summary>
        /// Convert from the conduit size name to estimated trade size.
        /// </summary>
        /// <param name="name">The conduit size name to get the trade size for</param>
        /// <param name="area">The area used when the name cannot be parsed</param>
        /// <returns>Estimated Trade Size in feet</returns>
        public static double EstimateTradeSize(string name, double area)
        {            
            // The name is tried first, and the area is used only when the name does not parse as a
            // fraction.
            double conduitTradeSize;

            // attempt to parse the name as a value
            if (!name.TryParseFraction(out conduitTradeSize))
            {
                //use it to determine the trade size, or if the result is zero, use the area of one conductor
                conduitTradeSize = EstimateTradeSizeFromArea(area);
            }

            // Zero or negative results are returned unchanged instead of being converted, so
            // callers can test for 0 to detect "no estimate".
            if (conduitTradeSize > 0)
            {
                // convert to Revit's internal value of feet from inches
                conduitTradeSize = DmUnitUtils.InchesToFeet(conduitTradeSize);
            }

            return conduitTradeSize;
        }

        /// <summary>
        /// This function converts a nominal conduit size into an area.
        /// </summary>
        /// <param name="nominal">The Nominal Value of the conduit.</param>
        /// <returns>A double value representing the square inches of the conduit</returns>
        public static double GetAreaFromNominal(double nominal)
        {
            // This is the nominal squared, not πr², so the value is only consistent with other
            // areas produced the same way. For example, 0.75 gives 0.5625.
            return Math.Pow(nominal, 2);
        }

        public static Double GuessMinimumBendRadius(Double nominal)
        {
            // The units are whatever the caller passes. ConvertToRevit passes inches and converts
            // the result back to feet. For example, 0.75 in gives 5.5 in.
            return (4 * nominal) + 2.5;
        }

        /// <summary>
        /// Automatically determine how big the conduit should be based off of the 
        /// area parameter in the ConductorAmpacity class.
        /// </summary>
        /// <param name="area">Area to determine how big the conduit is</param>
        /// <returns>Nominal value of the conduit relating to the parameter area</returns>
        public static double EstimateTradeSizeFromArea(double area)
        {
            // convert area to diameter (first get radius, then get diameter)
            double diameter = Math.Pow(area / Math.PI, 0.5) * 2;

            // convert diameter to nearest quarter (1/4) inch
            double conduitDiameter = Math.Round(diameter * 4) / 4;

            // The area is treated as a circle and rounded to the nearest quarter inch. For
            // example, an area of 0.44 gives a diameter of about 0.748, which rounds to 0.75. An
            // area of 0 gives 0, which EstimateTradeSize leaves as 0.
            return conduitDiameter;
        }

        /// <summary>
        /// Formats with the document's conduit size settings. With no document, returns an empty
        /// string.
        /// </summary>
        public static String GetSizeAsRevitString(Document doc, double dValue)
        {
            if (doc != null)
            {
                return UnitFormatUtils.Format(
                            doc.GetUnits(),
                            SpecTypeId.ConduitSize,
                            dValue,
                            true);
            }

            // A null document yields an empty string rather than an exception, so callers must
            // treat "" as "no value".
            return "";
        }
        
        /// <summary>
        /// Getting the Length in Revit String
        /// </summary>
        /// <param name="dValue">A double in Revit Internals</param>
        /// <returns></returns>
        public static String GetLengthAsRevitString(Document doc, double dValue)
        {
            if (doc != null)
            {
                return UnitFormatUtils.Format(doc.GetUnits(), 
                                              SpecTypeId.Length, 
                                              dValue, 
                                              true);
            }

            return "";
        }

        /// <summary>
        /// Getting the Distance in Revit String
        /// </summary>
        /// <param name="dValue">A double in Revit Internals</param>
        /// <returns></returns>
        public static String GetDistanceAsRevitString(Document doc, double dValue)
        {
            if (doc != null)
            {
                return UnitFormatUtils.Format(doc.GetUnits(),
                                              SpecTypeId.Distance,
                                              dValue,
                                              true);
            }

            return "";
        }

        /// <summary>
        /// Get the value as a Revit String with regards to the Electrical Settings
        /// </summary>
        /// <param name="doc">The Revit Document</param>
        /// <param name="dValue">The Double Value We Want As A String</param>
        /// <returns></returns>
        public static String GetValueAsRevitElectricalSettings(Document doc, double dValue)
        {
            // Fractional display types are left to Revit's formatter, because a plain number
            // format cannot reproduce fractional inches.
            DMUnitType type = GetRevitDisplayType(doc);

            if (type == DMUnitType.FEET_AND_FRACTIONAL_INCHES ||
                type == DMUnitType.FRACTIONAL_INCHES)
            {
                // get the measurement in the Document UnitType
                return GetSizeAsRevitString(doc, dValue);
            }
            else
            {
                //convert into the document unit type
                double converted = dValue.ConvertUnit(
                                 DMUnitType.FEET,
                                 type);

                // Decimal places are fixed per unit, and invariant culture keeps the decimal
                // separator a period whatever the machine locale is.
                switch (type)
                {
                    case DMUnitType.CENTIMETERS:
                        return converted.ToString("0.0000", CultureInfo.InvariantCulture);

                    case DMUnitType.DECIMETERS:
                        return converted.ToString("0.000", CultureInfo.InvariantCulture);

                    case DMUnitType.FEET:
                        return converted.ToString("0.0000", CultureInfo.InvariantCulture);

                    case DMUnitType.INCHES:
                        return converted.ToString("0.000", CultureInfo.InvariantCulture);

                    case DMUnitType.METERS:
                        return converted.ToString("0.00000", CultureInfo.InvariantCulture);

                    case DMUnitType.MILLIMETERS:
                        return converted.ToString("0.000", CultureInfo.InvariantCulture);

                    case DMUnitType.METERS_AND_CENTIMETERS:
                        return converted.ToString("0.00000", CultureInfo.InvariantCulture);

                }

                // A unit not listed above falls back to the current culture's default formatting.
                return converted.ToString();
            }
        }
        
        /// <summary>
        /// Comparison delegate for sorting by area, smallest first. Exactly equal areas return 0,
        /// and NaN areas end up sorting as greater.
        /// </summary>
        public static int CompareArea(ConduitSize left, ConduitSize right)
        {
            if (left.Area < right.Area)
            {
                return -1;
            }
            else 
            if (left.Area == right.Area)
            {
                return 0;
            }
            
            return 1;
        }
        #endregion

        #region Overrides        
        public override string ToString()
        {
            return Name;
        }

        #endregion

        #region Static Methods

        /// <summary>
        /// Returns the name of the smallest standard size in the group whose area is strictly
        /// greater than dArea. A size exactly equal to dArea is not accepted. If nothing matches,
        /// returns an empty string. bDisplayError is never changed here.
        /// </summary>
        public static string GetSxConduitSizeFromArea(string sxConduitSizeGroup,
                                                      double dArea,
                                                      Document doc,
                                                      ref bool bDisplayError)
        {
            //load table ConduitSizes into dmtConduitSize
            DMTable dmtConduitsize = new DMTable(ElectricalSchemas.GetConduitSizeSchema(),
                                                 ElementInfo.GetDocumentDataStorage(doc));

            // These lookups index by the key from the area map, so every size in the area map must
            // also have a group, a standard flag and a name, or a KeyNotFoundException is thrown.
            IDictionary<int, String> mapSize_sxConduitSizeGroup = dmtConduitsize.GetMapString("sxConduitSizeGroup");
            IDictionary<int, Double> mapSize_dArea = dmtConduitsize.GetMapArea("dArea");
            IDictionary<int, Boolean> mapSize_bStandard = dmtConduitsize.GetMapBool("bStandard");
            IDictionary<int, String> mapSize_sName = dmtConduitsize.GetMapString("sName");

            int iSizeSmallestArea = -1;
            // A value of 0 means "nothing chosen yet". A stored size whose area is 0 can never be
            // picked, because it is never greater than a non-negative dArea.
            double dSmallestArea = 0;

            foreach (KeyValuePair<int, Double> oSize in mapSize_dArea)
            {
                if (oSize.Value > dArea &&
                    mapSize_sxConduitSizeGroup[oSize.Key] == sxConduitSizeGroup &&
                    mapSize_bStandard[oSize.Key] == true && //only return standards sized wires
                    ((dSmallestArea == 0) || (oSize.Value < dSmallestArea)))
                {
                    // update value with best guess closer to input:
                    iSizeSmallestArea = oSize.Key;
                    dSmallestArea = oSize.Value;
                }
            }
            //if failed to find a size, return an empty string
            if (iSizeSmallestArea == -1)
            {
                return System.String.Empty;
            }

            return mapSize_sName[iSizeSmallestArea];
        }
        public static List<ConduitSize> GetList(Document doc)
        {
            Schema schemaConduitSize = ElectricalSchemas.GetConduitSizeSchema();
            // If no entity is stored yet, an empty entity is used so the maps read as empty and
            // the method returns an empty list.
            Entity entityConduit = ElementInfo.GetDocumentDataStorage(doc).GetEntity(schemaConduitSize);

            if (!entityConduit.IsValid())
            {
                entityConduit = new Entity(schemaConduitSize);
            }

            IDictionary<string, int> mapName_ixConduitSize;
            IDictionary<int, string> mapIx_sName;
            IDictionary<int, string> mapIx_sxConduitSizeGroup;
            IDictionary<int, double> mapIx_dArea;
            IDictionary<int, double> mapIx_dRevitTradeSize;
            IDictionary<int, bool> mapIx_bIsStandard;

            mapName_ixConduitSize = entityConduit.Get<IDictionary<string, int>>(
                schemaConduitSize.GetField("sxConduitSize"));

            mapIx_sName = entityConduit.Get<IDictionary<int, string>>(
                schemaConduitSize.GetField("sName"));

            mapIx_sxConduitSizeGroup = entityConduit.Get<IDictionary<int, string>>(
                schemaConduitSize.GetField("sxConduitSizeGroup"));

            mapIx_dArea = entityConduit.Get<IDictionary<int, double>>(
                schemaConduitSize.GetField("dArea"), UnitTypeId.SquareInches);

            mapIx_dRevitTradeSize = entityConduit.Get<IDictionary<int, double>>(
                schemaConduitSize.GetField("dRevitTradeSize"), UnitTypeId.Custom);

            mapIx_bIsStandard = entityConduit.Get<IDictionary<int, bool>>(
                schemaConduitSize.GetField("bStandard"));

            List<ConduitSize> sizeList = new List<ConduitSize>();

            foreach (var conduitSize in mapName_ixConduitSize)
            {
                // skip any unrecognized sizes - which would have 0 entries 
                ConduitSize dmSize = new ConduitSize();

                dmSize.IxConduitSize = conduitSize.Value;

                // A size that is missing any of its fields is left out of the list entirely,
                // rather than being added with default values.
                if (!mapIx_sName.ContainsKey(conduitSize.Value) ||
                    !mapIx_sxConduitSizeGroup.ContainsKey(conduitSize.Value) ||
                    !mapIx_dArea.ContainsKey(conduitSize.Value) ||
                    !mapIx_bIsStandard.ContainsKey(conduitSize.Value) ||
                    !mapIx_dRevitTradeSize.ContainsKey(conduitSize.Value))
                {
                    continue;
                }

                dmSize.Name = mapIx_sName[conduitSize.Value];
                dmSize.SxConduitSizeGroup = mapIx_sxConduitSizeGroup[conduitSize.Value];
                dmSize.Area = mapIx_dArea[conduitSize.Value];
                dmSize.IsStandard = mapIx_bIsStandard[conduitSize.Value];
                dmSize.RevitTradeSize = mapIx_dRevitTradeSize[conduitSize.Value];

                sizeList.Add(dmSize);
            }

            return sizeList;
        }

        #endregion

        #region Equality Overrides
        public override bool Equals(System.Object obj)
        {
            if (obj == null)
            {
                return false;
            }

            ConduitSize conduitSizeObj = obj as ConduitSize;
            if (conduitSizeObj == null)
            {
                return false;
            }

            return Equals(conduitSizeObj);
        }

        public bool Equals(ConduitSize other)
        {
            if (other == null)
            {
                return false;
            }

            if (this.Name == other.Name)
            {
                return true;
            }

            return false;
        }

        public override int GetHashCode()
        {
            // Throws when Name is null. Equals, by contrast, treats two null names as equal.
            return Name.GetHashCode();
        }

        public static bool operator ==(ConduitSize info1, ConduitSize info2)
        {
            // The casts to object avoid calling this same operator recursively when checking for
            // null.
            if ((object)info1 == null || (object)info2 == null)
                return Object.Equals(info1, info2);

            return info1.Equals(info2);
        }

        public static bool operator !=(ConduitSize info1, ConduitSize info2)
        {
            if (info1 is null || info2 is null)
                return !Object.Equals(info1, info2);

            return !info1.Equals(info2);
        }
        #endregion
    }   
}
