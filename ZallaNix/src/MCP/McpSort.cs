using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ZallaNix.MCP.Tools
{
    /// <summary>Orders names the way people read them: "Level 2" before "Level 10", case ignored.</summary>
    internal static class McpSort
    {
        public static NaturalStringComparer New() => new NaturalStringComparer();

        /// <summary>The items ordered by the first key, ties by the next.</summary>
        public static List<T> ByName<T>(IEnumerable<T> items, params Func<T, string>[] keys)
        {
            using (var cmp = New())
            {
                IOrderedEnumerable<T> ordered = items.OrderBy(keys[0], cmp);
                foreach (var key in keys.Skip(1)) ordered = ordered.ThenBy(key, cmp);
                return ordered.ToList();
            }
        }

        public static List<string> Names(IEnumerable<string> names) => ByName(names, n => n);

        /// <summary>Compares runs of digits by value and the rest case-insensitively. It keeps each
        /// name's split form for the sort; Dispose drops them.</summary>
        internal sealed class NaturalStringComparer : IComparer<string>, IDisposable
        {
            private static readonly Regex Runs = new Regex(@"\d+|\D+", RegexOptions.CultureInvariant);
            private readonly Dictionary<string, string[]> _split = new Dictionary<string, string[]>(StringComparer.Ordinal);

            public int Compare(string a, string b)
            {
                string[] x = Split(a ?? ""), y = Split(b ?? "");
                for (int i = 0; i < Math.Min(x.Length, y.Length); i++)
                {
                    int c = char.IsDigit(x[i][0]) && char.IsDigit(y[i][0])
                        ? CompareNumbers(x[i], y[i])
                        : string.Compare(x[i], y[i], StringComparison.OrdinalIgnoreCase);
                    if (c != 0) return c;
                }
                int byLength = x.Length.CompareTo(y.Length);
                return byLength != 0 ? byLength : string.CompareOrdinal(a ?? "", b ?? "");
            }

            private string[] Split(string s)
            {
                if (!_split.TryGetValue(s, out string[] parts))
                    _split[s] = parts = Runs.Matches(s).Cast<Match>().Select(m => m.Value).ToArray();
                return parts;
            }

            // Leading zeros are ignored, so "007" equals "7" by value; the longer run sorts after.
            private static int CompareNumbers(string a, string b)
            {
                string x = a.TrimStart('0'), y = b.TrimStart('0');
                int c = x.Length != y.Length ? x.Length.CompareTo(y.Length) : string.CompareOrdinal(x, y);
                return c != 0 ? c : a.Length.CompareTo(b.Length);
            }

            public void Dispose() => _split.Clear();
        }
    }
}
