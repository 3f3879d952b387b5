/*
 * Runs SQL against one SQLite file, opening a new connection for every call and closing it before
 * returning, so no connection or transaction is shared between calls. Callers pass values
 * positionally, and Command binds them as @p0, @p1, and so on. VNDataRow turns result rows into
 * strings, ints and times, falling back to "", 0 or DateTime.MinValue. SQLStatementBuilder numbers
 * its parameters in the same order it collects its values. That lets the Sql and Args of its
 * WhereCondition go straight into ExecuteQuery, Execute or ExecuteScalar.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Mono.Data.Sqlite;
using MqDBTools404;

namespace VNDBUtils
{
    /// <summary>
    /// A datastore of the install: one SQLite file. Values are passed as parameters @p0, @p1, ...
    /// </summary>
    public class VNDataStore
    {
        /// <summary>
        /// Callers name which datastore of a project they want with these values, for example main
        /// or action.
        /// </summary>
        public enum DataStoreType
        {
            main = 0,
            users = 1,
            asset = 2,
            action = 3
        }

        public enum DBProvider
        {
            SQLite = 1
        }

        public string FileName { get; private set; }

        public VNDataStore(string fileName)
        {
            FileName = fileName;
        }

        public VNDataStore(CMqDataStore dataStore) : this(dataStore.FileName)
        {
        }

        public DBProvider ProviderType
        {
            get { return DBProvider.SQLite; }
        }

        /// <summary>
        /// A new CMqDataStore is built from FileName on each read, so two reads give two separate
        /// objects.
        /// </summary>
        public CMqDataStore MQDataStore
        {
            get { return new CMqDataStore(FileName); }
        }

        private SqliteConnection Open()
        {
            SqliteConnection con = new SqliteConnection("Data Source=" + FileName + ";Version=3;Default Timeout=30;");
            con.Open();
            return con;
        }

        private static SqliteCommand Command(SqliteConnection con, string sql, object[] args)
        {
            SqliteCommand cmd = new SqliteCommand(sql, con);
            // A null args array binds nothing, so statements with no parameters can be run with no
            // arguments.
            for (int i = 0; args != null && i < args.Length; i++)
            {
                // A null argument is bound as DBNull, so it reaches SQLite as NULL.
                object value = args[i] ?? DBNull.Value;
                // DateTimes become fixed-width, most-significant-first text, so text order matches
                // time order and a < condition compares correctly. Milliseconds are dropped.
                if (value is DateTime d)
                    value = d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                else if (value is Enum)
                    value = Convert.ToInt32(value);
                // The name comes from the argument's position: the third argument becomes @p2.
                cmd.Parameters.AddWithValue("@p" + i, value);
            }
            return cmd;
        }

        /// <summary>
        /// The DataSet is filled before the connection closes and stays readable after. Callers
        /// read only Tables[0].
        /// </summary>
        public DataSet ExecuteQuery(string sql, params object[] args)
        {
            using (SqliteConnection con = Open())
            using (SqliteCommand cmd = Command(con, sql, args))
            using (SqliteDataAdapter adapter = new SqliteDataAdapter(cmd))
            {
                DataSet ds = new DataSet();
                adapter.Fill(ds);
                return ds;
            }
        }

        public int[] Execute_GetIDs(string sql, params object[] args)
        {
            DataTable table = ExecuteQuery(sql, args).Tables[0];
            // Each row's first column must hold a number; the result keeps the row order of the
            // query.
            return table.Rows.Cast<DataRow>().Select(r => Convert.ToInt32(r[0])).ToArray();
        }

        public object ExecuteScalar(string sql, params object[] args)
        {
            using (SqliteConnection con = Open())
            using (SqliteCommand cmd = Command(con, sql, args))
            {
                // This gives the first column of the first row, or null when the query returns no
                // rows.
                return cmd.ExecuteScalar();
            }
        }

        /// <summary>
        /// Runs a statement and gives the number of rows it changed.
        /// </summary>
        public int Execute(string sql, params object[] args)
        {
            using (SqliteConnection con = Open())
            using (SqliteCommand cmd = Command(con, sql, args))
            {
                return cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Runs an INSERT and gives the new row's ID.
        /// </summary>
        public int Insert(string sql, params object[] args)
        {
            // last_insert_rowid belongs to one connection. Each call here opens its own
            // connection, so the SELECT must run in the same command as the INSERT.
            return Convert.ToInt32(ExecuteScalar(sql + "; SELECT last_insert_rowid();", args));
        }

        public bool ColumnExists(string table, string column)
        {
            return ExecuteQuery("PRAGMA table_info([" + table + "])").Tables[0].Rows.Cast<DataRow>()
                .Any(r => string.Equals(Convert.ToString(r["name"]), column, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Reads typed values from data rows.
    /// </summary>
    public static class VNDataRow
    {
        public static string Get(DataRow row, string column)
        {
            // A missing column or NULL gives "". Numbers are written with the invariant culture,
            // so 3.5 becomes "3.5".
            return ColumnExists(row, column) && row[column] != DBNull.Value ? Convert.ToString(row[column], CultureInfo.InvariantCulture) : "";
        }

        public static bool ColumnExists(DataRow row, string column)
        {
            return row.Table.Columns.Contains(column);
        }

        public static int GetL(this DataRow row, string column)
        {
            // This goes through Get, so "", "abc" or "12.0" all give 0.
            return int.TryParse(Get(row, column), out int value) ? value : 0;
        }

        public static DateTime GetD(this DataRow row, string column)
        {
            // A value already typed as DateTime is returned as is. Text such as Command's
            // "yyyy-MM-dd HH:mm:ss" is parsed with the invariant culture.
            if (ColumnExists(row, column) && row[column] is DateTime d)
                return d;
            return DateTime.TryParse(Get(row, column), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime value) ? value : DateTime.MinValue;
        }
    }

    /// <summary>
    /// Builds the WHERE part of a statement; values become parameters @p0, @p1, ...
    /// </summary>
    public class SQLStatementBuilder
    {
        private readonly List<string> _conditions = new List<string>();
        /// <summary>
        /// Both lists grow together. _args.Count at the moment a condition is added is that
        /// condition's parameter number.
        /// </summary>
        private readonly List<object> _args = new List<object>();

        public void AddCondition_IsNull(string column)
        {
            // Null tests add no value, so they leave the numbering of later parameters unchanged.
            _conditions.Add("[" + column + "] IS NULL");
        }

        public void AddCondition_IsNull(Field field)
        {
            AddCondition_IsNull(field.Name);
        }

        public void AddCondition_IsNotNull(string column)
        {
            _conditions.Add("[" + column + "] IS NOT NULL");
        }

        public void AddCondition_IsNotNull(Field field)
        {
            AddCondition_IsNotNull(field.Name);
        }

        public void AddLTCondition(string column, object value)
        {
            // AddCondition("A", 1) then AddLTCondition("B", x) gives "[A] = @p0 AND [B] < @p1"
            // with Args {1, x}.
            _conditions.Add("[" + column + "] < @p" + _args.Count);
            _args.Add(value);
        }

        public void AddCondition(string column, object value)
        {
            _conditions.Add("[" + column + "] = @p" + _args.Count);
            _args.Add(value);
        }

        public string Where
        {
            // With no conditions this is "", so a caller must not add WHERE in front of it.
            get { return string.Join(" AND ", _conditions); }
        }

        public SQLWhereCondition WhereCondition
        {
            // Args is copied to an array, so later conditions don't change a condition already
            // taken.
            get { return new SQLWhereCondition { Sql = Where, Args = _args.ToArray() }; }
        }
    }

    /// <summary>
    /// A WHERE clause with the values of its parameters.
    /// </summary>
    public class SQLWhereCondition
    {
        public string Sql { get; set; }
        public object[] Args { get; set; }
    }
}
