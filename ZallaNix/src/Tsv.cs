using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace ZallaNix.UIForm.Custom
{
    /// <summary>One row of a tab-separated section: column name to cell text.</summary>
    public class TsvRowMap : Dictionary<string, string>
    {
    }

    /// <summary>Names the column a property is written to and read from.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class TsvColumnNameAttribute : Attribute
    {
        public string Name { get; }
        public TsvColumnNameAttribute(string name) { Name = name; }
    }

    /// <summary>
    /// A record that can be written as one row of a tab-separated file: its columns are the
    /// properties marked with TsvColumnName. Parent is the list that holds it.
    /// </summary>
    public abstract class IDataErrorInfoTsv : NotifyDataErrorInfoBase
    {
        public object Parent { get; set; }

        protected IDataErrorInfoTsv()
        {
        }

        /// <summary>Sets each column property from the row; missing or unreadable cells are left alone.</summary>
        protected IDataErrorInfoTsv(TsvRowMap rowMap)
        {
            foreach (var (prop, name) in Columns(GetType()))
            {
                if (rowMap.TryGetValue(name, out string text))
                {
                    try { prop.SetValue(this, Convert.ChangeType(text, prop.PropertyType, System.Globalization.CultureInfo.InvariantCulture)); }
                    catch (FormatException) { }
                }
            }
        }

        public static List<(PropertyInfo, string)> Columns(Type type) => type.GetProperties()
            .Select(p => (p, p.GetCustomAttribute<TsvColumnNameAttribute>()?.Name)).Where(c => c.Item2 != null).ToList();
    }

    /// <summary>
    /// Reads and writes record lists as sections of one tab-separated file: a "[TypeName]" line,
    /// a header of column names, one row per record, then a blank line.
    /// </summary>
    public class TsvStreamer
    {
        readonly string readPath, writePath;
        readonly StringBuilder text = new StringBuilder();

        public string Error { get; private set; } = "";
        public string TextToWrite => text.ToString();

        public TsvStreamer(string readPath, string writePath)
        {
            this.readPath = readPath;
            this.writePath = writePath;
        }

        public void ResetText() => text.Clear();

        public void AppendText<T>(IEnumerable<T> records) where T : IDataErrorInfoTsv
        {
            var columns = IDataErrorInfoTsv.Columns(typeof(T));
            text.AppendLine("[" + typeof(T).Name + "]");
            text.AppendLine(string.Join("\t", columns.Select(c => c.Item2)));
            foreach (T record in records)
                text.AppendLine(string.Join("\t", columns.Select(c => Cell(c.Item1.GetValue(record)))));
            text.AppendLine();
        }

        static string Cell(object value) =>
            Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)?.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ') ?? "";

        public bool WriteText()
        {
            try
            {
                File.WriteAllText(writePath, TextToWrite);
                return true;
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException)
            {
                Error = "Could not write " + writePath + ".\n\n" + e.Message;
                return false;
            }
        }

        /// <summary>The records of T's section; an absent file or section gives an empty list.</summary>
        public List<T> ReadFile<T>() where T : IDataErrorInfoTsv
        {
            var list = new List<T>();
            if (!File.Exists(readPath)) return list;
            string[] lines = File.ReadAllLines(readPath);
            int i = Array.IndexOf(lines, "[" + typeof(T).Name + "]");
            if (i < 0 || i + 1 >= lines.Length) return list;
            string[] header = lines[i + 1].Split('\t');
            for (i += 2; i < lines.Length && lines[i] != ""; i++)
            {
                string[] cells = lines[i].Split('\t');
                TsvRowMap row = new TsvRowMap();
                for (int c = 0; c < header.Length && c < cells.Length; c++) row[header[c]] = cells[c];
                list.Add((T)Activator.CreateInstance(typeof(T), row));
            }
            return list;
        }
    }
}
