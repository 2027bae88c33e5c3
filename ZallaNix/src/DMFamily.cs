/*
 * Builds and parses the "Family default (value)" text that marks a value as inherited from the
 * family, and turns names into prefixed tag strings that are cached for the life of the process.
 * IsFamilyDefault and RemoveFamilyDefault both depend on the 16-character prefix that
 * FamilyDefault writes, so the three must change together.
 */
using System.Collections.Generic;
using System.Text;

namespace ZallaNix
{
    #region DMFamily
    public class DMFamily
    {
        public string FamilyDefaultString
        {
            get { return "Family default"; }
        }


        #region Family Default handling (for spec. attributes)
        public static string FamilyDefault(string sValue)
        {
            return "Family default (" + sValue + ")";
        }

        public static string RemoveFamilyDefault(string sValueWithFamilyDefault)
        {
            // Example: "Family default (100)" first loses its 16-character prefix, leaving "100)",
            // and then its last character, leaving "100"; text without the prefix comes back
            // unchanged.
            if (DMFamily.IsFamilyDefault(sValueWithFamilyDefault))
            {
                // "Family default (100)"
                sValueWithFamilyDefault = sValueWithFamilyDefault.Substring(16); // Remove "Family default ("
                sValueWithFamilyDefault = sValueWithFamilyDefault.Substring(0, sValueWithFamilyDefault.Length - 1); // Remove ")"
            }
            return sValueWithFamilyDefault;
         }

        public static bool IsFamilyDefault(string s)
        {
            // Null, and any string shorter than the 16-character prefix, count as not a family
            // default.
            if (s != null)
                return (s.Length >= 16 && s.Substring(0, 16) == "Family default (");
            return false;
        }
        #endregion

        
        #region TypeName and ConnectorName
        /// <summary>
        /// Results are cached by input name and entries are never removed, so each distinct name is
        /// built once per process.
        /// </summary>
        private static IDictionary<string, string>
            TypeNameDictionary = new Dictionary<string,string>();
        public static string TypeName(string sName)
        {
            string sResult;
            if (TypeNameDictionary.TryGetValue(sName, out sResult))
            {
                return sResult;
            }
            else
            {
                // Appends a dot after each lowercase character, so "AbcDe" becomes "FT:Ab.c.De.".
                StringBuilder sb = new StringBuilder(sName.Length * 3);
                sb.Append("FT:");

                foreach (char c in sName)
                {
                    sb.Append(c);
                    if (char.IsLower(c))
                    {
                        sb.Append(".");
                    }
                }
                TypeNameDictionary.Add(sName, sb.ToString());
                return sb.ToString();
            }
        }
        private static IDictionary<string, string>
                    ConnectorNameDictionary = new Dictionary<string, string>();
        /// <summary>
        /// Uses the same scheme as TypeName but with a "C:" prefix and its own cache, so "AbcDe"
        /// becomes "C:Ab.c.De.".
        /// </summary>
        public static string ConnectorName(string sName)
        {
            string sResult;
            if (ConnectorNameDictionary.TryGetValue(sName, out sResult))
            {
                return sResult;
            }
            else
            {
                StringBuilder sb = new StringBuilder(sName.Length * 3);
                sb.Append("C:");

                foreach (char c in sName)
                {
                    sb.Append(c);
                    if (char.IsLower(c))
                    {
                        sb.Append(".");
                    }
                }
                ConnectorNameDictionary.Add(sName, sb.ToString());
                return sb.ToString();
            }
        }
        #endregion

    }
    #endregion
}
