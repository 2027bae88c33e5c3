using Autodesk.Revit.DB;

using ZallaNix.Utilities.Extensions;

using System;
using System.Collections.Generic;
using System.Linq;

namespace ZallaNix.UIForm
{
    /// <summary>
    /// This class represents a shared parameter from the shared parameter file.
    /// It also represents a project parameter since they work nearly identically (except shared parameter is a GUID and Project is string combo)
    /// Global parameters are completely different animal and will not work in this class.
    /// </summary>
    public class DMSharedParameterClass : IEquatable<DMSharedParameterClass>
    {
        private string _value;

        /// <summary>
        /// Default state: not shared, empty name and empty GUID, so SaveString returns "" and
        /// DialogDisplay shows nothing until a caller fills the fields in.
        /// </summary>
        public DMSharedParameterClass()
        {
            IsSharedParameter = false;
            Name = "";
            Guid = Guid.Empty;
        }

        /// <summary>
        /// This constructor is used when picking a shared parameter from the family instance itself
        /// </summary>
        /// <param name="fi">Family instance</param>
        /// <param name="param">The parameter of the family instance</param>
        /// <param name="isInstance">True for an instance parameter</param>
        public DMSharedParameterClass(FamilyInstance fi, Parameter param, bool isInstance)
        {
            // Null-conditional reads leave ParamDefinition and Name null when no parameter is
            // passed, and IsValid is then false.
            ParamDefinition = param?.Definition;
            Name = ParamDefinition?.Name;


            if (param == null)
            {
                IsValid = false;
            }
            else
            {
                IsValid = true;
                IsSharedParameter = param.IsShared;
                IsInstance = isInstance;

                if (IsSharedParameter)
                {
                    Guid = param.GUID;
                }

                #region set ValueType

                // GetTypeCatalogStringForParameter does not work with Revit 2021 API

                try
                {
                    // Prefer the unit's type catalog string; parameters without a measurable unit
                    // throw here, and the catch falls back to a label taken from the storage type.
                    ValueType = UnitUtils.GetTypeCatalogStringForUnit(param.GetUnitTypeId());
                }
                catch (Exception)
                {
                    if (param.StorageType == StorageType.Double)
                    {
                        ValueType = "DOUBLE";
                    }
                    else if (param.StorageType == StorageType.Integer)
                    {
                        ValueType = "INTEGER";
                    }
                    else if (param.StorageType == StorageType.String)
                    {
                        ValueType = "STRING";
                    }
                    else if (param.StorageType == StorageType.None)
                    {
                        ValueType = "NONE";
                    }
                    else if (param.StorageType == StorageType.ElementId)
                    {
                        ValueType = "ID";
                    }
                    else
                    {
                        ValueType = "STRING";
                    }
                }


                #endregion

                try
                {
                    // Format treats the value as a double with the document's units; non-numeric
                    // parameters throw and fall back to Revit's own value string.
                    Value = UnitFormatUtils.Format(fi.Document.GetUnits(), ParamDefinition.GetDataType(), param.AsDouble(), false);
                }
                catch
                {
                    Value = param.AsValueString();
                }
            }
        }

        /// <summary>
        /// This constructor is used when picking a parameter from the family type
        /// </summary>
        /// <param name="doc">Document</param>
        /// <param name="familyParameter">The family parameter</param>
        public DMSharedParameterClass(Document doc, FamilyParameter familyParameter)
        {
            ParamDefinition = familyParameter?.Definition;
            Name = ParamDefinition?.Name;

            if (familyParameter == null)
            {
                IsValid = false;
            }
            else
            {
                IsValid = true;
                // Placeholder only; always overwritten by the unit lookup or its fallback below.
                ValueType = "None";
                IsSharedParameter = familyParameter.IsShared;
                IsInstance = familyParameter.IsInstance;

                #region set ValueType

                // GetTypeCatalogStringForParameter does not work with Revit 2021 API
                try
                {
                    ValueType = UnitUtils.GetTypeCatalogStringForUnit(familyParameter.GetUnitTypeId());
                }
                catch
                {
                    // Kept if the storage type matches none of the cases in the switch.
                    ValueType = "VALUE STRING";

                    switch (familyParameter.StorageType)
                    {
                        case StorageType.Double:
                            ValueType = "DOUBLE";
                            break;
                        case StorageType.Integer:
                            ValueType = "INTEGER";
                            break;
                        case StorageType.String:
                            ValueType = "STRING";
                            break;
                        case StorageType.None:
                            ValueType = "NONE";
                            break;
                        case StorageType.ElementId:
                            ValueType = "ID";
                            break;
                        default:
                            break;
                    }
                }
                #endregion

                try
                {
                    // An exception while reading the current type's value leaves Value empty
                    // instead of failing the whole constructor.
                    Value = DMUtil.GetParamReturnString(familyParameter, doc.FamilyManager.CurrentType, false);
                    // value set based on same formatting as evaluator.  Avoids problems going back and forth with inches -> feet and back.
                    // some shared parameter declare unit type to be FEET even though evaluator defaults to inches
                    // Example in Generic_Models.rvt:  elecDistSize  declared in shared parameters for unit FEET, but evaluator default is inches 144in = 12ft
                    // Input value of 144 into elecDistSize, 144 converted to 12 (feet), evaluator shows value of elecDistSize as 12ft!!!  THAT'S WRONG...
                }
                catch
                {
                    Value = "";
                }
               
                if (IsSharedParameter)
                {
                    Guid = familyParameter.GUID;
                }

                
            }
        }

        public class ParameterClass
        {
            public Document doc = null;
            public string savedSharedParameterString = null;
            public List<FamilyType> typeList = null;

            public ParameterClass()
            {
            }

        }
        /// <summary>
        /// Builds one entry across several family types: the value is shown only when every type in
        /// typeList agrees, otherwise it is the shared "varies" marker.
        /// </summary>
        public DMSharedParameterClass(ParameterClass parameterObj)
        {
            // this is for the edit multiple SharedParameterFamilyInstance with family instances!!!

            // typeList should not be null but just in case
            if (parameterObj.typeList != null)
            {
                FamilyParameter param = null;
                try
                {
                    // The saved string may be a GUID or a plain name; a malformed or null string
                    // lands in one of the catches and the name lookup below is tried next.
                    Guid sharedGuid = new Guid(parameterObj.savedSharedParameterString);
                    param = parameterObj.doc.FamilyManager.get_Parameter(sharedGuid);
                    this.Guid = sharedGuid;
                }
                catch (ArgumentNullException)
                {
                    //string is null
                }
                catch (FormatException)
                {
                    //string is not a valid GUID format 
                }
                catch (OverflowException)
                {
                    //string is a GUID but out of range
                }
                if(param == null)
                {
                    // Name lookup; a shared parameter found this way still gets its GUID, so
                    // saving and comparing work by GUID.
                    param = parameterObj.doc.FamilyManager.get_Parameter(parameterObj.savedSharedParameterString);
                    if (param != null && param.IsShared == true)
                        this.Guid = param.GUID;
                }
                if (param != null)
                {
                    Name = param.Definition.Name;
                    ValueType = param.StorageType.ToString();
                    IsSharedParameter = param.IsShared;
                    IsInstance = param.IsInstance;

                    Value = "";
                    // An empty typeList would make First() throw, so Value stays "".
                    if (parameterObj.typeList.Count > 0) // this check should not be necessary but checking anyway
                    {
                        string typeValue = DMUtil.GetParamReturnString(param, parameterObj.typeList.First(), false);
                        // Re-reads every type, including the first; the result is Value =
                        // typeValue only when all strings are exactly equal.
                        if (parameterObj.typeList.All(x => DMUtil.GetParamReturnString(param, x, false) == typeValue))
                        {
                            Value = typeValue;
                        }
                        else
                        {
                            Value = EditMultiUtil.Varies;
                        }
                    }
                }
            }
            
        }

        /// <summary>
        /// This constructor is used when looking up a saved parameter on the family instance
        /// </summary>
        /// <param name="fi">Family instance</param>
        /// <param name="savedSharedParameterString">The shared parameter name -or- GUID</param>
        public DMSharedParameterClass(FamilyInstance fi, string savedSharedParameterString)
        {
            // First try the string as a GUID on the instance; any failure, including a null
            // parameter, drops to the name search.
            try
            {
                Guid sharedGuid = new Guid(savedSharedParameterString);
                Parameter param = fi.get_Parameter(sharedGuid);
                Name = param.Definition.Name;
                ValueType = param.StorageType.ToString();
                this.Guid = sharedGuid;
                if (param.HasValue)
                {
                    // This result is overwritten on the next line; only AsValueString decides
                    // Value when the parameter has a value.
                    Value = DMUtil.GetParamReturnString(fi, savedSharedParameterString, false);
                    Value = param.AsValueString();
                }
                else
                {
                    Value = DMUtil.GetParamReturnString(fi, savedSharedParameterString, false);
                }
                IsSharedParameter = param.IsShared;
                IsInstance = true;
                return;
            }
            catch
            {
                // not a GUID or not found by GUID, look it up by name below
            }

            try
            {
                // Instance parameters are searched before type (symbol) parameters, so an instance
                // parameter wins when both share a name.
                foreach (Parameter instanceParam in fi.Parameters)
                {
                    if (instanceParam.Definition.Name == savedSharedParameterString)
                    {
                        IsSharedParameter = instanceParam.IsShared;
                        IsInstance = true;

                        switch (instanceParam.StorageType)
                        {
                            case StorageType.Double:
                                ValueType = "Double";
                                break;
                            case StorageType.String:
                                ValueType = "String";
                                break;
                            case StorageType.Integer:
                                ValueType = "Integer";
                                break;
                        }

                        if (IsSharedParameter)
                        {
                            Guid = instanceParam.GUID;
                        }

                        ParamDefinition = instanceParam.Definition;
                        Name = ParamDefinition.Name;

                        try
                        {
                            ValueType = UnitUtils.GetTypeCatalogStringForUnit(instanceParam.GetUnitTypeId());
                        }
                        catch (Exception)
                        {
                            if (instanceParam.StorageType == StorageType.Double)
                            {
                                ValueType = "DOUBLE";
                            }
                            else if (instanceParam.StorageType == StorageType.Integer)
                            {
                                ValueType = "INTEGER";
                            }
                            else if (instanceParam.StorageType == StorageType.String)
                            {
                                ValueType = "STRING";
                            }
                            else if (instanceParam.StorageType == StorageType.None)
                            {
                                ValueType = "NONE";
                            }
                            else if (instanceParam.StorageType == StorageType.ElementId)
                            {
                                ValueType = "ID";
                            }
                            else
                            {
                                ValueType = "STRING";
                            }
                        }

                        try
                        {
                            Value = UnitFormatUtils.Format(fi.Document.GetUnits(), ParamDefinition.GetDataType(), instanceParam.AsDouble(), false);
                        }
                        catch
                        {
                            Value = instanceParam.AsValueString();
                        }
                        return;
                    }
                }

                foreach (Parameter symbolParam in fi.Symbol.Parameters)
                {
                    if (symbolParam.Definition.Name == savedSharedParameterString)
                    {
                        IsSharedParameter = symbolParam.IsShared;
                        // IsInstance is set true here even though the match came from the type's
                        // parameters.
                        IsInstance = true;

                        switch (symbolParam.StorageType)
                        {
                            case StorageType.Double:
                                ValueType = "Double";
                                break;
                            case StorageType.String:
                                ValueType = "String";
                                break;
                            case StorageType.Integer:
                                ValueType = "Integer";
                                break;
                        }

                        if (IsSharedParameter)
                        {
                            Guid = symbolParam.GUID;
                        }

                        ParamDefinition = symbolParam.Definition;
                        Name = ParamDefinition.Name;
                        Value = DMUtil.GetParamReturnString(fi, savedSharedParameterString, false);
                        return;
                    }
                }
            }
            catch
            {
            }

            // Reached only when nothing matched or the search threw; the empty name makes
            // SaveString and DialogDisplay return "".
            Name = "";
        }

        /// <summary>
        /// Shared parameters are saved by GUID and others by name, and the string-based
        /// constructors accept either form.
        /// </summary>
        public string SaveString
        {
            get
            {
                if (Name == null) return "";
                else if (IsSharedParameter) 
                {
                    return Guid.ToString();
                }
                else return Name;
                
            }
        }

        /// <summary>
        /// Format is Name / Value / ExtraDisplayText
        /// Spacing is hardcoded to match existing Dialog approach
        /// </summary>
        public string DialogDisplay
        { 
            get
            {
                if (Name == null) return "";
                else if (Name == "") return "";
                else if (Value == "") return Name;
                else if(ExtraDisplayText == "" || ExtraDisplayText == null) 
                {
                    return Name + " / " + Value;
                }
                else return Name + " / " + Value + " / " + ExtraDisplayText;
            }
        }

        public string ExtraDisplayText { get; set; }

        public void SetValueToVaries()
        {
            Value = EditMultiUtil.Varies;
        }
        public bool IsValid { get; private set; }

        public Guid Guid { get; set; }
        public Parameter Param { get; private set; }

        public Definition ParamDefinition { get; private set; }
        private ParameterElement element { get; set; }
        public bool IsSharedParameter { get; set; }
        /// <summary>
        /// This is the parameter name
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The parameter value
        /// </summary>
        public string Value
        {
            get
            {
                return _value;
            }
            set
            {
                _value = value;
            }
        }

        /// <summary>
        /// The Revit parameter value type.  Not needed but thought the user might want to see it sometime in the future...
        /// Example:  text, integer, number, empty.
        /// </summary>
        public string ValueType { get; private set; }

        public bool IsInstance { get; private set; }

        public override string ToString()
        {
            return DialogDisplay;
        }

        public override bool Equals(object obj)
        {
            // If parameter is null, return false.
            if (obj == null)
            {
                return false;
            }

            // If parameter cannot be cast to DMSharedParameterClass, return false.
            DMSharedParameterClass p = obj as DMSharedParameterClass;
            if ((object)p == null)
            {
                return false;
            }

            // Return true if the fields match:
            return Equals(p);
        }

        /// <summary>
        /// Indicates whether the current parameter class is equal to another DMSharedParameterClass
        /// </summary>
        /// <param name="other">The parameter to compare the current shared parameter class with</param>
        /// <returns>Returns true if both parameters are the same.  False otherwise.</returns>
        public bool Equals(DMSharedParameterClass other)
        {
            // in order to have compare fn work properly with logic when shared parameter is on class1 and name is on class2
            // GetHashCode() will now be the class itself

            // If parameter is null, return false.
            if (other == null)
            {
                return false;
            }

            // Two shared parameters with different GUIDs fall through to the name check and are
            // equal when their names match.
            if (IsSharedParameter && other.IsSharedParameter && this.Guid == other.Guid)
            {
                return true;
            }
            else if (IsSharedParameter != other.IsSharedParameter)
            {
                return false;
            }
            else
            {
                if (Name == other.Name)
                    return true;
            }

            return false;
        }

        public override int GetHashCode()
        {
            // Reference-based hash, so equal objects can hash differently; hash-based collections
            // will not treat name or GUID matches as duplicates.
            return base.GetHashCode();
        }

        public static bool operator ==(DMSharedParameterClass info1, DMSharedParameterClass info2)
        {
            // When either side is null this reduces to a reference check, so null == null is true
            // without calling Equals.
            if (((object)info1 == null) || ((object)info2 == null))
                return Object.Equals(info1, info2);

            return info1.Equals(info2);
        }

        public static bool operator !=(DMSharedParameterClass info1, DMSharedParameterClass info2)
        {
            if (((object)info1 == null) || ((object)info2 == null))
                return !Object.Equals(info1, info2);

            return !(info1.Equals(info2));
        }

        private static string GetParamDisplay(Autodesk.Revit.DB.Document doc, Autodesk.Revit.DB.Parameter p)
        {
            {
                // A null parameter shows as "0" rather than empty.
                if (p == null) return "0";

                // get the readable string using the platorm API:
                string s = p.AsValueString();

                if (!string.IsNullOrEmpty(s)) return s;

                switch (p.StorageType)
                {
                    case StorageType.Double:
                        return UnitFormatUtils.Format(
                          doc.GetUnits(),
                          p.Definition.GetDataType(),
                          p.AsDouble(),
                          false);
                    case StorageType.Integer:
                        return p.AsInteger().ToString();
                    case StorageType.String:
                        return p.AsString() ?? "";
                    case StorageType.ElementId:
                        return p.AsElementId().ToString();
                }
                return "";
            }
        }
    }
}
