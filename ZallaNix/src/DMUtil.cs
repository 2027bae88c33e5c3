using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.Revit.DB;
using ZallaNix.Utilities.Extensions;

namespace ZallaNix
{
    /// <summary>
    /// Shared helpers of the add-in. This part reads and writes element parameters and holds the
    /// worksharing checkout cache.
    /// </summary>
    public static partial class DMUtil
    {
        /// <summary>
        /// Checkout results by element id (true when this user owns the element). It exists only
        /// while a WorkeshareCaches scope is open.
        /// </summary>
        public static Dictionary<int, bool> cache_elementCheckedout;

        /// <summary>
        /// Opens the checkout cache for a command. Scopes nest: only the outermost one creates and
        /// clears the cache.
        /// </summary>
        public class WorkeshareCaches : IDisposable
        {
            private static int iCount;

            public WorkeshareCaches()
            {
                if (++iCount == 1) cache_elementCheckedout = new Dictionary<int, bool>();
            }

            public void Dispose()
            {
                if (--iCount > 0) return;
                iCount = 0;
                cache_elementCheckedout = null;
            }
        }

        /// <summary>A parameter value kept while an instance changes type.</summary>
        public class ParameterInfo
        {
            public string Name;
            public Guid Guid;
            public bool IsShared;
            public object Value;
        }

        /// <summary>
        /// Writes a number, yes/no, id or text to a parameter, converted to its storage type.
        /// Missing and read-only parameters are left alone.
        /// </summary>
        private static void Put(Parameter p, object value)
        {
            if (p == null || p.IsReadOnly) return;
            switch (p.StorageType)
            {
                case StorageType.String: p.Set(Convert.ToString(value, CultureInfo.InvariantCulture) ?? ""); break;
                case StorageType.Integer: p.Set(value is string si ? atoi(si) : Convert.ToInt32(value)); break;
                case StorageType.Double: p.Set(value is string sd ? atof(sd) : Convert.ToDouble(value)); break;
                case StorageType.ElementId: if (value is ElementId id) p.Set(id); break;
            }
        }

        private static double Dbl(Parameter p)
        {
            if (p == null) return 0;
            switch (p.StorageType)
            {
                case StorageType.Double: return p.AsDouble();
                case StorageType.Integer: return p.AsInteger();
                case StorageType.String: return atof(p.AsString());
                default: return 0;
            }
        }

        private static string Str(Parameter p)
        {
            if (p == null) return "";
            return (p.StorageType == StorageType.String ? p.AsString() : p.AsValueString()) ?? "";
        }

        public static void SetParam(this Element e, Guid guid, object value) => Put(e?.get_Parameter(guid), value);

        /// <summary>
        /// bDemo marks the text as trial output when its parameter is one DMLicense marks.
        /// </summary>
        public static void SetParam(this Element e, Guid guid, string value, bool bDemo)
        {
            Put(e?.get_Parameter(guid), bDemo ? DMLicense.DemoValue(guid, value) : value);
        }

        public static void SetParam(this Element e, string name, object value) => Put(e?.LookupParameter(name), value);

        public static void SetParam(this Element e, BuiltInParameter bip, object value) => Put(e?.get_Parameter(bip), value);

        /// <summary>Writes one of the legacy "old_" parameters, where the element still has it.</summary>
        public static void SetOldParam(this Element e, Guid guid, object value) => Put(e?.get_Parameter(guid), value);

        public static double GetParamDouble(this Element e, Guid guid) => Dbl(e?.get_Parameter(guid));

        public static double GetParamDouble(this Element e, BuiltInParameter bip) => Dbl(e?.get_Parameter(bip));

        public static double GetParamDouble(FamilyInstance fi, string name) => DmExtensions.GetParamDouble(fi, name);

        /// <summary>Reads a family parameter of the current type of a family document.</summary>
        public static double GetParamDouble(Document famDoc, string name)
        {
            FamilyManager fm = famDoc.FamilyManager;
            FamilyParameter fp = fm.get_Parameter(name);
            if (fp == null || fm.CurrentType == null || fp.StorageType != StorageType.Double) return 0;
            return fm.CurrentType.AsDouble(fp) ?? 0;
        }

        public static string GetParamString(this Element e, Guid guid) => Str(e?.get_Parameter(guid));

        public static string GetParamString(this Element e, BuiltInParameter bip) => Str(e?.get_Parameter(bip));

        public static int GetParamInt(this Element e, BuiltInParameter bip) => (int)Dbl(e?.get_Parameter(bip));

        public static bool GetParamBool(FamilyInstance fi, string name) => DmExtensions.GetParamBool(fi, name);

        public static ElementId GetParamId(this Element e, BuiltInParameter bip) => e?.get_Parameter(bip)?.AsElementId();

        /// <summary>
        /// Finds the parameter a setting names by GUID or by name, on the instance first and then
        /// on its type.
        /// </summary>
        private static Parameter FindParam(Element e, string sParam, bool bDisplayError)
        {
            Parameter p = null;
            if (e != null && !string.IsNullOrEmpty(sParam))
            {
                bool bGuid = Guid.TryParse(sParam, out Guid guid);
                p = bGuid ? e.get_Parameter(guid) : e.LookupParameter(sParam);
                if (p == null && e is FamilyInstance fi && fi.Symbol != null)
                    p = bGuid ? fi.Symbol.get_Parameter(guid) : fi.Symbol.LookupParameter(sParam);
            }
            if (p == null && bDisplayError)
                MessageBox("Parameter \"" + sParam + "\" was not found on " + e?.Name + ".");
            return p;
        }

        /// <summary>Text of a parameter named by GUID or name: text as stored, others as shown.</summary>
        public static string GetParamReturnString(Element e, string sParam, bool bDisplayError = true)
        {
            return Str(FindParam(e, sParam, bDisplayError));
        }

        public static string GetParamReturnString(FamilyParameter fp, FamilyType type, bool bDisplayError)
        {
            if (fp == null || type == null)
            {
                if (bDisplayError) MessageBox("Family parameter was not found.");
                return "";
            }
            return (fp.StorageType == StorageType.String ? type.AsString(fp) : type.AsValueString(fp)) ?? "";
        }

        /// <summary>
        /// Number of a parameter named by GUID or name, in its display unit, or in kVA when bKVA is
        /// set. Text parameters are parsed with atof.
        /// </summary>
        public static double GetParamReturnDouble(Element e, string sParam, bool bKVA, bool bDisplayError)
        {
            Parameter p = FindParam(e, sParam, bDisplayError);
            if (p == null || p.StorageType != StorageType.Double) return Dbl(p);
            if (bKVA) return RevitGetKVAConversion(p.AsDouble());
            try { return UnitUtils.ConvertFromInternalUnits(p.AsDouble(), p.GetUnitTypeId()); }
            catch { return p.AsDouble(); }
        }

        public static int GetParamReturnInt(Element e, string sParam, bool bDisplayError = true)
        {
            Parameter p = FindParam(e, sParam, bDisplayError);
            if (p != null && p.StorageType == StorageType.Integer) return p.AsInteger();
            if (p != null && p.StorageType == StorageType.String) return atoi(p.AsString());
            return (int)Math.Round(GetParamReturnDouble(e, sParam, false, false));
        }

        /// <summary>Shared, family and project parameter values of an instance; built-in ones are left out.</summary>
        public static List<ParameterInfo> SaveSharedAndFamilyParameters(FamilyInstance fi)
        {
            var list = new List<ParameterInfo>();
            foreach (Parameter p in fi.Parameters)
            {
                if (!p.HasValue || (!p.IsShared && (p.Definition as InternalDefinition)?.BuiltInParameter != BuiltInParameter.INVALID)) continue;
                object value;
                switch (p.StorageType)
                {
                    case StorageType.Double: value = p.AsDouble(); break;
                    case StorageType.Integer: value = p.AsInteger(); break;
                    case StorageType.String: value = p.AsString(); break;
                    case StorageType.ElementId: value = p.AsElementId(); break;
                    default: continue;
                }
                list.Add(new ParameterInfo { Name = p.Definition.Name, IsShared = p.IsShared, Guid = p.IsShared ? p.GUID : Guid.Empty, Value = value });
            }
            return list;
        }

        public static void RestoreSharedAndFamilyParameters(FamilyInstance fi, List<ParameterInfo> values)
        {
            foreach (ParameterInfo info in values)
                Put(info.IsShared ? fi.get_Parameter(info.Guid) : fi.LookupParameter(info.Name), info.Value);
        }

        public static void CopySharedAndFamilyParameters(FamilyInstance from, FamilyInstance to)
        {
            RestoreSharedAndFamilyParameters(to, SaveSharedAndFamilyParameters(from));
        }
    }
}
