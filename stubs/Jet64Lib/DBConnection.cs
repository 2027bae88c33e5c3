// Stand-in for Jet64Lib.DBConnection, the COM database component behind the breaker tables: the
// calls the add-in makes, over a SQLite database file (Microsoft.Data.Sqlite).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.Data.Sqlite;

namespace Jet64Lib
{
    /// <summary>
    /// A record passes as a flat array of alternating column names and values (null or DBNull for
    /// an empty column). Each table opened with Table keeps its own order column and current row
    /// until CloseTable or Close. Yes/No columns (declared BOOLEAN) are stored as -1 and 0.
    /// </summary>
    public class DBConnection
    {
        private SqliteConnection db;
        private readonly Dictionary<string, (string Index, long? Row)> tables = new Dictionary<string, (string Index, long? Row)>(StringComparer.OrdinalIgnoreCase);
        private string current;

        /// <summary>
        /// Returns the engine version, or "" when the file is no database. A file that holds SQL
        /// text instead (the plain form a database ships in) is first built into a database in
        /// place. The meaning of the two flags is not known from the callers; they are ignored.
        /// </summary>
        public string Open(string sPath, bool bOption1, bool bOption2)
        {
            Close();
            try
            {
                if (!IsDatabaseFile(sPath))
                {
                    Build(sPath);
                }
                db = new SqliteConnection(ConnectionString(sPath, SqliteOpenMode.ReadWrite));
                db.Open();
                // A file that is not a database only fails at its first read.
                using (var cmd = Command("select count(*) from sqlite_master"))
                {
                    cmd.ExecuteScalar();
                }
                return db.ServerVersion;
            }
            catch (Exception)
            {
                Close();
                return "";
            }
        }

        public void Close()
        {
            db?.Dispose();
            db = null;
            tables.Clear();
            current = null;
        }

        public bool IsOpen()
        {
            return db != null;
        }

        public bool StatusIsOk()
        {
            return db != null && db.State == System.Data.ConnectionState.Open;
        }

        /// <summary>
        /// Makes the table current, ordered by the given column. A table that is already open keeps
        /// its current row. False when the table or the column does not exist.
        /// </summary>
        public bool Table(string sTable, string sIndex)
        {
            current = null;
            if (db == null)
            {
                return false;
            }
            string sName = SchemaName("select name from sqlite_master where type = 'table' and name = @p0 collate nocase", sTable);
            string sColumn = sName == null ? null : SchemaName("select name from pragma_table_info(@p1) where name = @p0 collate nocase", sIndex, sName);
            if (sColumn == null)
            {
                return false;
            }
            tables[sName] = (sColumn, tables.TryGetValue(sName, out var state) ? state.Row : null);
            current = sName;
            return true;
        }

        public void CloseTable(string sTable)
        {
            tables.Remove(sTable);
            if (string.Equals(current, sTable, StringComparison.OrdinalIgnoreCase))
            {
                current = null;
            }
        }

        /// <summary>
        /// Finds the first row whose order column equals the key and makes it the current row.
        /// </summary>
        public bool Seek(ref object key, out object record)
        {
            record = null;
            return current != null && Move("where " + Quote(tables[current].Index) + " = @p0 order by rowid limit 1", out record, key);
        }

        public bool Top(out object record)
        {
            record = null;
            return current != null && Move(Order() + " limit 1", out record);
        }

        /// <summary>
        /// Moves the given number of rows forward in the table's order. Past the last row there is
        /// no current row, and IsEOF is true.
        /// </summary>
        public bool Skip(int nRecords, out object record)
        {
            record = null;
            if (IsEOF())
            {
                return false;
            }
            string sIndex = Quote(tables[current].Index);
            return Move("where (" + sIndex + ", rowid) > (select " + sIndex + ", rowid from " + Quote(current) + " where rowid = @p0) " + Order() + " limit 1 offset @p1", out record, tables[current].Row, nRecords - 1);
        }

        public bool IsEOF()
        {
            return current == null || tables[current].Row == null;
        }

        /// <summary>
        /// Adds a row made of the given columns and returns it whole, generated key included; it
        /// becomes the current row. The meaning of the flag is not known from the callers; it is
        /// ignored.
        /// </summary>
        public void Append(ref object data, bool bOption, out object record)
        {
            record = null;
            if (current == null || !(data is object[] pairs))
            {
                return;
            }
            var columns = new List<string>();
            var names = new List<string>();
            var values = new List<object>();
            for (int i = 0; i + 1 < pairs.Length; i += 2)
            {
                columns.Add(Quote((string)pairs[i]));
                names.Add("@p" + values.Count);
                values.Add(pairs[i + 1]);
            }
            using (var cmd = Command("insert into " + Quote(current) + " (" + string.Join(", ", columns) + ") values (" + string.Join(", ", names) + ")", values.ToArray()))
            {
                cmd.ExecuteNonQuery();
            }
            Move("where rowid = last_insert_rowid()", out record);
        }

        /// <summary>
        /// Writes the given columns into the current row and returns the row whole.
        /// </summary>
        public void Replace(ref object data, out object record)
        {
            record = null;
            if (IsEOF() || !(data is object[] pairs))
            {
                return;
            }
            var sets = new List<string>();
            var values = new List<object> { tables[current].Row };
            for (int i = 0; i + 1 < pairs.Length; i += 2)
            {
                sets.Add(Quote((string)pairs[i]) + " = @p" + values.Count);
                values.Add(pairs[i + 1]);
            }
            using (var cmd = Command("update " + Quote(current) + " set " + string.Join(", ", sets) + " where rowid = @p0", values.ToArray()))
            {
                cmd.ExecuteNonQuery();
            }
            Move("where rowid = @p0", out record, values[0]);
        }

        /// <summary>
        /// Deletes the current row; afterwards there is no current row.
        /// </summary>
        public void Delete()
        {
            if (IsEOF())
            {
                return;
            }
            using (var cmd = Command("delete from " + Quote(current) + " where rowid = @p0", tables[current].Row))
            {
                cmd.ExecuteNonQuery();
            }
            tables[current] = (tables[current].Index, null);
        }

        /// <summary>
        /// Runs a query. A one-column result is the plain list of its values; any other result
        /// gives, for each row, "*NewRecord*" followed by the row's column names and values.
        /// False when the query fails or returns no row.
        /// </summary>
        public bool SQL(string sSQL, out object result)
        {
            result = null;
            if (db == null)
            {
                return false;
            }
            var list = new List<object>();
            try
            {
                using (var cmd = Command(sSQL))
                using (var reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        if (reader.FieldCount == 1)
                        {
                            list.Add(Value(reader, 0));
                            continue;
                        }
                        list.Add("*NewRecord*");
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            list.Add(reader.GetName(i));
                            list.Add(Value(reader, i));
                        }
                    }
                }
            }
            catch (SqliteException)
            {
                return false;
            }
            if (list.Count == 0)
            {
                return false;
            }
            result = list.ToArray();
            return true;
        }

        /// <summary>
        /// Loads the first row of the current table that the clause selects and makes it the
        /// current row; with none found there is no current row.
        /// </summary>
        private bool Move(string sClause, out object record, params object[] args)
        {
            record = null;
            long? row = null;
            using (var cmd = Command("select rowid, * from " + Quote(current) + " " + sClause, args))
            using (var reader = cmd.ExecuteReader())
            {
                if (reader.Read())
                {
                    row = reader.GetInt64(0);
                    var pairs = new object[(reader.FieldCount - 1) * 2];
                    for (int i = 1; i < reader.FieldCount; i++)
                    {
                        pairs[i * 2 - 2] = reader.GetName(i);
                        pairs[i * 2 - 1] = Value(reader, i);
                    }
                    record = pairs;
                }
            }
            tables[current] = (tables[current].Index, row);
            return row != null;
        }

        private string Order()
        {
            return "order by " + Quote(tables[current].Index) + ", rowid";
        }

        private string SchemaName(string sQuery, params object[] args)
        {
            using (var cmd = Command(sQuery, args))
            {
                return cmd.ExecuteScalar() as string;
            }
        }

        /// <summary>
        /// Values are passed as parameters @p0, @p1...: null as an empty column, a bool as -1 or 0.
        /// </summary>
        private SqliteCommand Command(string sSQL, params object[] args)
        {
            var cmd = db.CreateCommand();
            cmd.CommandText = sSQL;
            for (int i = 0; i < args.Length; i++)
            {
                object value = args[i] is bool b ? (b ? -1 : 0) : args[i] ?? DBNull.Value;
                cmd.Parameters.AddWithValue("@p" + i, value);
            }
            return cmd;
        }

        /// <summary>
        /// An empty column reads as DBNull, a whole number that fits as an int, a Yes/No column as
        /// a bool.
        /// </summary>
        private static object Value(SqliteDataReader reader, int i)
        {
            if (reader.IsDBNull(i))
            {
                return DBNull.Value;
            }
            object value = reader.GetValue(i);
            if (string.Equals(reader.GetDataTypeName(i), "BOOLEAN", StringComparison.OrdinalIgnoreCase))
            {
                return Convert.ToInt64(value) != 0;
            }
            return value is long l && l >= int.MinValue && l <= int.MaxValue ? (int)l : value;
        }

        private static string Quote(string sName)
        {
            return "\"" + sName.Replace("\"", "\"\"") + "\"";
        }

        private static string ConnectionString(string sPath, SqliteOpenMode mode)
        {
            // No pooling, so Close releases the file and callers may copy over it.
            return new SqliteConnectionStringBuilder { DataSource = sPath, Mode = mode, Pooling = false }.ToString();
        }

        private static bool IsDatabaseFile(string sPath)
        {
            var head = new byte[16];
            using (var file = File.OpenRead(sPath))
            {
                file.ReadAtLeast(head, head.Length, false);
            }
            return Encoding.ASCII.GetString(head) == "SQLite format 3\0";
        }

        /// <summary>
        /// Runs the file's SQL text into a new database and puts that in the file's place. The file
        /// is left as it was when the text does not run.
        /// </summary>
        private static void Build(string sPath)
        {
            string sTemp = sPath + ".tmp";
            File.Delete(sTemp);
            try
            {
                using (var build = new SqliteConnection(ConnectionString(sTemp, SqliteOpenMode.ReadWriteCreate)))
                {
                    build.Open();
                    using (var cmd = build.CreateCommand())
                    {
                        cmd.CommandText = File.ReadAllText(sPath);
                        cmd.ExecuteNonQuery();
                    }
                }
                File.Move(sTemp, sPath, true);
            }
            finally
            {
                File.Delete(sTemp);
            }
        }
    }
}
