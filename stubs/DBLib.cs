// Stand-in for the company's database library cz.belletix.db (DBLib, ParameterCollection):
// hands on to Npgsql, with PostgreSQL standing in for the Oracle database.
using System;
using System.Data;
using System.Text.RegularExpressions;
using Npgsql;
using NpgsqlTypes;

namespace cz.belletix.db
{
    public class DBLib
    {
        private readonly string connectionString;

        private DBLib(string connectionString)
        {
            this.connectionString = connectionString;
        }

        /// <summary>The provider names of the code and the config ("ORACLE", "Npgsql") all reach the PostgreSQL stand-in.</summary>
        public static DBLib CreateDBLib(string providerName, string name, string connectionString)
        {
            if (!string.Equals(providerName, "ORACLE", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(providerName, "Npgsql", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException(string.Format("Database provider '{0}' is not supported.", providerName));
            return new DBLib(connectionString);
        }

        public DataTable GetDataTable(string sql, ParameterCollection parameters)
        {
            using (var conn = Open())
            using (var cmd = Command(conn, sql, parameters))
            using (var adapter = new NpgsqlDataAdapter(cmd))
            {
                var table = new DataTable();
                adapter.Fill(table);
                return table;
            }
        }

        public string GetResult(string sql, ParameterCollection parameters)
        {
            object result = Scalar(sql, parameters);
            return result == null || result == DBNull.Value ? null : result.ToString();
        }

        public long GetLongResult(string sql, ParameterCollection parameters)
        {
            object result = Scalar(sql, parameters);
            return result == null || result == DBNull.Value ? long.MinValue : Convert.ToInt64(result);
        }

        public int ExecuteNonQuery(string sql, ParameterCollection parameters)
        {
            using (var conn = Open())
            using (var cmd = Command(conn, sql, parameters))
                return cmd.ExecuteNonQuery();
        }

        /// <summary>An Oracle package procedure PKG.PROC is a procedure of the schema PKG, called with named arguments.</summary>
        public void ExecuteProcedure(string name, ParameterCollection parameters)
        {
            string args = parameters == null ? "" : string.Join(", ",
                Array.ConvertAll(parameters.Parameters.ToArray(), p => p.ParameterName + " => @" + p.ParameterName));
            ExecuteNonQuery(string.Format("CALL {0}({1})", name, args), parameters);
        }

        private object Scalar(string sql, ParameterCollection parameters)
        {
            using (var conn = Open())
            using (var cmd = Command(conn, sql, parameters))
                return cmd.ExecuteScalar();
        }

        private NpgsqlConnection Open()
        {
            var conn = new NpgsqlConnection(connectionString);
            conn.Open();
            return conn;
        }

        private static NpgsqlCommand Command(NpgsqlConnection conn, string sql, ParameterCollection parameters)
        {
            var cmd = new NpgsqlCommand(Regex.Replace(sql, @"\bSYSDATE\b", "LOCALTIMESTAMP", RegexOptions.IgnoreCase), conn);
            if (parameters != null)
                foreach (var p in parameters.Parameters)
                    cmd.Parameters.Add(p.Clone());
            return cmd;
        }
    }

    public class ParameterCollection
    {
        internal readonly System.Collections.Generic.List<NpgsqlParameter> Parameters = new System.Collections.Generic.List<NpgsqlParameter>();

        public ParameterCollection(DBLib db)
        {
        }

        public void AddLong(string name, object value)
        {
            Add(name, NpgsqlDbType.Bigint, IsNull(value) ? null : (object)Convert.ToInt64(value));
        }

        public void AddInt(string name, object value)
        {
            Add(name, NpgsqlDbType.Integer, IsNull(value) ? null : (object)Convert.ToInt32(value));
        }

        public void AddString(string name, object value)
        {
            Add(name, NpgsqlDbType.Text, IsNull(value) ? null : value.ToString());
        }

        public void AddDateTime(string name, DateTime? value)
        {
            Add(name, NpgsqlDbType.Timestamp, value);
        }

        private void Add(string name, NpgsqlDbType type, object value)
        {
            Parameters.Add(new NpgsqlParameter(name, type) { Value = value ?? DBNull.Value });
        }

        private static bool IsNull(object value)
        {
            return value == null || value == DBNull.Value;
        }
    }
}
