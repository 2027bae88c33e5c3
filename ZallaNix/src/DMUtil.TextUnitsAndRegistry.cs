using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.RegularExpressions;
using Autodesk.Revit.DB;
using Microsoft.Win32;
using Vector = System.Windows.Vector;

namespace ZallaNix
{
    /// <summary>
    /// Text, number and unit helpers, impedance arithmetic, the product's registry values and its
    /// folders.
    /// </summary>
    public static partial class DMUtil
    {
        public static readonly double root3 = Math.Sqrt(3.0);

        /// <summary>
        /// Reads the number at the start of the text as C's atof does: leading blanks, a sign,
        /// digits, a decimal point and an exponent; anything after it is ignored. No number gives 0.
        /// </summary>
        public static double atof(this object value)
        {
            Match m = Regex.Match(Convert.ToString(value, CultureInfo.InvariantCulture) ?? "", @"^\s*[+-]?(\d+\.?\d*|\.\d+)([eE][+-]?\d+)?");
            return m.Success ? double.Parse(m.Value, NumberStyles.Float, CultureInfo.InvariantCulture) : 0;
        }

        /// <summary>The whole number at the start of the text, as C's atoi; none or out of range gives 0.</summary>
        public static int atoi(object value)
        {
            Match m = Regex.Match(Convert.ToString(value, CultureInfo.InvariantCulture) ?? "", @"^\s*[+-]?\d+");
            return m.Success && int.TryParse(m.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) ? i : 0;
        }

        public static string StripNegativeSign(this string s) => s?.TrimStart('-');

        /// <summary>Keeps only the digits and decimal points, so "-1,200 A" becomes "1200".</summary>
        public static string StripToPositiveNumber(string s) => s == null ? null : new string(s.Where(c => char.IsAsciiDigit(c) || c == '.').ToArray());

        public static string RemoveLinebreaks(this string s) => s?.Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' ');

        public static string MakePlural(double count, string singular, string plural) => count == 1 ? singular : plural;

        public static double mmToInch(double mm) => mm / 25.4;

        public static double mmToFeet(double mm) => mm / 304.8;

        public static double inchStrToMM(string inches) => atof(inches) * 25.4;

        public static double sqIntoSqFt(double squareInches) => squareInches / 144.0;

        public static string millimeterToString(double mm) => mm.ToString("0.#") + " mm";

        public static string millimeterToInchString(double mm) => mmToInch(mm).ToString("0.#") + "\"";

        /// <summary>Feet and whole inches, for example 457.2 mm gives 1'-6".</summary>
        public static string millimeterToFootString(double mm)
        {
            long inches = (long)Math.Round(mmToInch(mm));
            return inches / 12 + "'-" + inches % 12 + "\"";
        }

        public static string feetToString(double feet) => feet.ToString("N0") + "'";

        public static string feetToString(string feet) => feetToString(atof(feet));

        public static string feetToMeterString(double feet) => (feet * 0.3048).ToString("N1") + " m";

        public static string feetToMeterString(string feet) => feetToMeterString(atof(feet));

        public static string kvaToString(double kva) => kva.ToString("N2") + " kVA";

        /// <summary>
        /// I = kVA·1000 / V single-phase and kVA·1000 / (√3·V) three-phase, V line to line. Without a
        /// line-to-line voltage the line-to-neutral one stands in (times √3 for three phases).
        /// </summary>
        public static double kvaToAmps(double kva, double voltsLineToLine, double voltsLineToNeutral, bool bThreePhase)
        {
            double v = LineVolts(voltsLineToLine, voltsLineToNeutral, bThreePhase) * (bThreePhase ? root3 : 1);
            return v == 0 ? 0 : kva * 1000 / v;
        }

        /// <summary>Inverse of kvaToAmps: kVA = I·V / 1000, times √3 for three phases.</summary>
        public static double ampsToKVA(double amps, double voltsLineToLine, double voltsLineToNeutral, bool bThreePhase)
        {
            return amps * LineVolts(voltsLineToLine, voltsLineToNeutral, bThreePhase) * (bThreePhase ? root3 : 1) / 1000;
        }

        private static double LineVolts(double vll, double vln, bool bThreePhase) => vll > 0 ? vll : vln * (bThreePhase ? root3 : 1);

        public static double RevitGetKVAConversion(double internalValue) => UnitUtils.ConvertFromInternalUnits(internalValue, UnitTypeId.KilovoltAmperes);

        public static double RevitSetKVAConversion(double kva) => UnitUtils.ConvertToInternalUnits(kva, UnitTypeId.KilovoltAmperes);

        public static double RevitGetVoltsConversion(double internalValue) => UnitUtils.ConvertFromInternalUnits(internalValue, UnitTypeId.Volts);

        public static double RevitGetVoltsConversion(Document doc, double internalValue) => RevitGetVoltsConversion(internalValue);

        // Impedances are Vectors of (X, R), that is Z = R + jX. A zero vector stands for no source.
        private static Complex Z(Vector v) => new Complex(v.Y, v.X);

        private static Vector V(Complex z) => new Vector(z.Imaginary, z.Real);

        /// <summary>The two sources in parallel: Z = Za·Zb / (Za + Zb).</summary>
        public static Vector AddImpedances(Vector a, Vector b)
        {
            if (a.LengthSquared == 0) return b;
            if (b.LengthSquared == 0) return a;
            return V(Z(a) * Z(b) / (Z(a) + Z(b)));
        }

        /// <summary>Takes source b back out of the parallel combination a: 1/Z = 1/Za − 1/Zb.</summary>
        public static Vector SubtractImpedances(Vector a, Vector b)
        {
            if (a.LengthSquared == 0 || b.LengthSquared == 0) return a;
            Complex y = Complex.Reciprocal(Z(a)) - Complex.Reciprocal(Z(b));
            return y == Complex.Zero ? new Vector() : V(Complex.Reciprocal(y));
        }

        /// <summary>
        /// Natural order: runs of digits compare by value, so "LP2" comes before "LP10"; letters
        /// compare without case.
        /// </summary>
        public static int StringCompare(string a, string b)
        {
            if (a == null || b == null) return a == null ? (b == null ? 0 : -1) : 1;
            int i = 0, j = 0;
            while (i < a.Length && j < b.Length)
            {
                if (char.IsAsciiDigit(a[i]) && char.IsAsciiDigit(b[j]))
                {
                    int i0 = i, j0 = j;
                    while (i < a.Length && char.IsAsciiDigit(a[i])) i++;
                    while (j < b.Length && char.IsAsciiDigit(b[j])) j++;
                    string na = a.Substring(i0, i - i0).TrimStart('0'), nb = b.Substring(j0, j - j0).TrimStart('0');
                    int c = na.Length != nb.Length ? na.Length.CompareTo(nb.Length) : string.CompareOrdinal(na, nb);
                    if (c != 0) return c;
                }
                else
                {
                    int c = char.ToUpperInvariant(a[i]).CompareTo(char.ToUpperInvariant(b[j]));
                    if (c != 0) return c;
                    i++;
                    j++;
                }
            }
            int r = (a.Length - i).CompareTo(b.Length - j);
            return r != 0 ? r : string.CompareOrdinal(a, b);
        }

        /// <summary>Sorts strings, or any items by their text, in natural order (see StringCompare).</summary>
        public class NaturalComparer : IComparer<object>, IDisposable
        {
            public int Compare(object x, object y) => StringCompare(x?.ToString(), y?.ToString());

            public void Dispose() { }
        }

        /// <summary>The name itself when free, else the name with the first free number from iStart.</summary>
        public static string EnsureUniqueName(string sName, IList<string> names, int iStart = 2)
        {
            if (!names.Contains(sName)) return sName;
            int i = iStart;
            while (names.Contains(sName + " " + i)) i++;
            return sName + " " + i;
        }

        /// <summary>The reverse of an index-to-name map; a repeated name keeps its first index.</summary>
        public static IDictionary<string, int> CreateIndexMap(IDictionary<int, string> names)
        {
            var map = new Dictionary<string, int>();
            foreach (KeyValuePair<int, string> kv in names.OrderBy(x => x.Key))
                if (kv.Value != null && !map.ContainsKey(kv.Value)) map.Add(kv.Value, kv.Key);
            return map;
        }

        /// <summary>The text paired with key in the parallel arrays, or sDefault when key is not there.</summary>
        public static string IntKeyToString(int key, int[] keys, string[] values, string sDefault = "")
        {
            int ix = Array.IndexOf(keys, key);
            return ix >= 0 && ix < values.Length ? values[ix] : sDefault;
        }

        public static void RemoveAll<T>(ICollection<T> list, T item)
        {
            while (list.Remove(item)) { }
        }

        /// <summary>Removes the characters Revit refuses in category and view names.</summary>
        public static string CategoryName(string s) => Regex.Replace(s ?? "", @"[\\:{}\[\]|;<>?`~]", "").Trim();

        /// <summary>The first count lines of a stack trace.</summary>
        public static string StackFrames(string trace, int count)
        {
            return string.Join("\n", (trace ?? "").Split('\n').Select(x => x.Trim()).Where(x => x != "").Take(count));
        }

        /// <summary>A stack trace without the source file paths, keeping the line numbers.</summary>
        public static string CleanExceptionStackTrace(string trace) => Regex.Replace(trace ?? "", @" in [^\r\n]*:line (\d+)", " line $1");

        // The product's values live under HKCU\Software\DorleRa Software\<product>. Where there is
        // no registry, they live in this process only, stored as the registry stores them.
        private static string RegKey => @"Software\DorleRa Software\" + MCP.McpServerHost.Product;
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, object> NoRegistry = new System.Collections.Concurrent.ConcurrentDictionary<string, object>();

        private static object RegGet(string name, bool bMachine = false)
        {
            if (!OperatingSystem.IsWindows()) return bMachine ? null : NoRegistry.TryGetValue(name, out object v) ? v : null;
            using RegistryKey key = (bMachine ? Registry.LocalMachine : Registry.CurrentUser).OpenSubKey(RegKey);
            return key?.GetValue(name);
        }

        public static string RegGetStr(string name, string sDefault = "") => RegGet(name) is object v ? Convert.ToString(v, CultureInfo.InvariantCulture) : sDefault;

        /// <summary>Reads the value the installer wrote for all users (HKLM).</summary>
        public static string RegGetLMStr(string name) => RegGet(name, true) is object v ? Convert.ToString(v, CultureInfo.InvariantCulture) : "";

        public static bool RegGetBool(string name, bool bDefault = false)
        {
            object v = RegGet(name);
            if (v is string s) return bool.TryParse(s, out bool b) ? b : s == "" ? bDefault : atoi(s) != 0;
            return v == null ? bDefault : Convert.ToInt64(v) != 0;
        }

        public static long RegGetLong(string name, long lDefault = 0)
        {
            try { return RegGet(name) is object v ? Convert.ToInt64(v, CultureInfo.InvariantCulture) : lDefault; }
            catch (FormatException) { return lDefault; }
        }

        public static double RegGetDouble(string name, double dDefault = 0)
        {
            try { return RegGet(name) is object v ? Convert.ToDouble(v, CultureInfo.InvariantCulture) : dDefault; }
            catch (FormatException) { return dDefault; }
        }

        /// <summary>Stores yes/no and int as DWORD, long as QWORD and anything else as text.</summary>
        public static void RegPut(string name, object value)
        {
            if (!OperatingSystem.IsWindows()) { NoRegistry[name] = value is bool b ? (b ? 1 : 0) : value is int || value is long ? value : Convert.ToString(value, CultureInfo.InvariantCulture) ?? ""; return; }
            using RegistryKey key = Registry.CurrentUser.CreateSubKey(RegKey);
            switch (value)
            {
                case bool b: key.SetValue(name, b ? 1 : 0, RegistryValueKind.DWord); break;
                case int i: key.SetValue(name, i, RegistryValueKind.DWord); break;
                case long l: key.SetValue(name, l, RegistryValueKind.QWord); break;
                default: key.SetValue(name, Convert.ToString(value, CultureInfo.InvariantCulture) ?? ""); break;
            }
        }

        /// <summary>A file beside the add-in assembly; the path may use either slash.</summary>
        public static string InstallFilePath(string relativePath)
        {
            string rel = relativePath.TrimStart('\\', '/').Replace('\\', Path.DirectorySeparatorChar);
            return Path.Combine(Path.GetDirectoryName(typeof(DMUtil).Assembly.Location) ?? "", rel);
        }

        private static string Folder(Environment.SpecialFolder root, params string[] parts)
        {
            string path = Path.Combine(new[] { Environment.GetFolderPath(root, Environment.SpecialFolderOption.Create) }.Concat(parts).ToArray());
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>ProgramData\DorleRa Software\Electrical RT, shared by every user (the breaker database lives here).</summary>
        public static string AppDataRTPath() => Folder(Environment.SpecialFolder.CommonApplicationData, "DorleRa Software", "Electrical RT");

        /// <summary>This user's local folder for the product, holding cached copies per Revit version.</summary>
        public static string LocalAppDataProductPath() => Folder(Environment.SpecialFolder.LocalApplicationData, "DorleRa Software", MCP.McpServerHost.Product);

        /// <summary>The folder for fileName under this user's DorleRa Software application data.</summary>
        public static string AppDataCompanyPath(string fileName)
        {
            string path = Path.GetDirectoryName(Path.Combine(Folder(Environment.SpecialFolder.ApplicationData, "DorleRa Software"), fileName));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>Creates (if needed) and returns the default customization folder in Documents, adding the shipped default files it lacks.</summary>
        public static string CreateCustomizationFolder(string product)
        {
            string path = Folder(Environment.SpecialFolder.MyDocuments, "DorleRa Software", product, "Customization");
            string shipped = InstallFilePath("Customization");
            if (Directory.Exists(shipped))
                foreach (string file in Directory.GetFiles(shipped).Where(f => !File.Exists(Path.Combine(path, Path.GetFileName(f)))))
                    File.Copy(file, Path.Combine(path, Path.GetFileName(file)));
            return path;
        }

        /// <summary>The folder of the document's file, or Documents for a file never saved.</summary>
        public static string GetDirectoryPath(Document doc)
        {
            return string.IsNullOrEmpty(doc?.PathName) ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments) : Path.GetDirectoryName(doc.PathName);
        }
    }
}
