// Stand-in for the System.Data.OleDb classes the web part calls, which Mono's System.Data lacks ("OleDb is not implemented").
// Compiled into the web part only off Windows (BellaRen.csproj); on Windows the framework's own OLE DB is used.
// It hands the work to System.Data.Odbc, unixODBC and the FreeTDS driver: a SQL Server provider's connection string
// (Provider=SQLOLEDB, MSOLEDBSQL, SQLNCLI11) becomes a FreeTDS driver string. OleDbType is the framework's own enum.
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Odbc;
using System.Text.RegularExpressions;

namespace System.Data.OleDb
{
    /// <summary>
    /// OleDbParameter, OleDbCommand and the rest take only the members shown here; the framework's
    /// classes also offer Dispose, transactions and more, which code calling them would not find.
    /// </summary>
    public class OleDbConnection
    {
        internal readonly OdbcConnection Odbc;

        public OleDbConnection(string connectionString)
        {
            Odbc = new OdbcConnection(DriverString(connectionString));
        }

        // Data Source (host, and a port after a comma), Initial Catalog, User ID and Password become FreeTDS's keywords;
        // Provider is dropped and other keywords are passed on as they are
        private static string DriverString(string connectionString)
        {
            DbConnectionStringBuilder ole = new DbConnectionStringBuilder();
            ole.ConnectionString = connectionString;
            string[] dataSource = Take(ole, "Data Source").Split(',');
            string odbc = "Driver={FreeTDS};Server=" + dataSource[0].Trim();
            if (dataSource.Length > 1) odbc += ";Port=" + dataSource[1].Trim();
            odbc += ";Database=" + Take(ole, "Initial Catalog") + ";UID=" + Take(ole, "User ID") + ";PWD=" + Take(ole, "Password");
            ole.Remove("Provider");
            foreach (string key in ole.Keys)
            {
                odbc += ";" + key + "=" + ole[key];
            }
            return odbc;
        }

        private static string Take(DbConnectionStringBuilder builder, string key)
        {
            object value;
            builder.TryGetValue(key, out value);
            builder.Remove(key);
            return Convert.ToString(value);
        }

        public void Open()
        {
            Odbc.Open();
        }

        public void Close()
        {
            Odbc.Close();
        }
    }

    public class OleDbParameter
    {
        public OleDbParameter(string name, OleDbType type)
        {
            ParameterName = name;
            OleDbType = type;
        }

        public string ParameterName { get; private set; }

        public OleDbType OleDbType { get; private set; }

        public object Value { get; set; }

        internal OdbcParameter ToOdbc()
        {
            // Only Integer, Boolean and Date keep a matching type: every other OleDbType, Decimal
            // and VarWChar included, is bound as ODBC NText, while the framework's OLE DB passes
            // the declared type to the provider.
            OdbcType type = OdbcType.NText;
            if (OleDbType == OleDbType.Integer) type = OdbcType.Int;
            else if (OleDbType == OleDbType.Boolean) type = OdbcType.Bit;
            else if (OleDbType == OleDbType.Date) type = OdbcType.DateTime;
            OdbcParameter odbc = new OdbcParameter(ParameterName, type);
            odbc.Value = Value;
            return odbc;
        }
    }

    public class OleDbCommand
    {
        public OleDbCommand()
        {
            Parameters = new List<OleDbParameter>();
        }

        public OleDbCommand(string commandText, OleDbConnection connection) : this()
        {
            CommandText = commandText;
            Connection = connection;
        }

        public OleDbConnection Connection { get; set; }

        public string CommandText { get; set; }

        public List<OleDbParameter> Parameters { get; private set; }

        // OLE DB binds by position: each parameter name in the text becomes a ?, bound in the order it appears there
        private OdbcCommand Odbc()
        {
            OdbcCommand odbc = new OdbcCommand();
            // A command with no connection fails here with NullReferenceException, where the
            // framework's OleDbCommand throws InvalidOperationException.
            odbc.Connection = Connection.Odbc;
            odbc.CommandText = Regex.Replace(CommandText, @"@\w+", m =>
            {
                // Parameters are matched to the text by name, so one that appears twice is bound
                // twice and one the text never names is not sent; the framework's OleDbCommand
                // ignores names and binds the collection by position against ? markers.
                OleDbParameter prm = Parameters.Find(p => p.ParameterName == m.Value);
                if (prm == null) return m.Value;
                odbc.Parameters.Add(prm.ToOdbc());
                return "?";
            });
            return odbc;
        }

        public int ExecuteNonQuery()
        {
            return Odbc().ExecuteNonQuery();
        }

        public OleDbDataReader ExecuteReader()
        {
            return new OleDbDataReader(Odbc().ExecuteReader());
        }
    }

    public class OleDbDataAdapter
    {
        internal readonly OdbcDataAdapter Odbc;

        public OleDbDataAdapter(string selectCommandText, OleDbConnection selectConnection)
        {
            Odbc = new OdbcDataAdapter(selectCommandText, selectConnection.Odbc);
        }

        public int Fill(DataSet dataSet, string srcTable)
        {
            return Odbc.Fill(dataSet, srcTable);
        }

        public int Update(DataSet dataSet, string srcTable)
        {
            return Odbc.Update(dataSet, srcTable);
        }
    }

    // makes the adapter's update, insert and delete commands, as ODBC's command builder does
    public class OleDbCommandBuilder
    {
        public OleDbCommandBuilder(OleDbDataAdapter adapter)
        {
            new OdbcCommandBuilder(adapter.Odbc);
        }
    }

    // the ODBC reader behind an OLE DB command, for DataTable.Load
    public class OleDbDataReader : DbDataReader
    {
        private readonly OdbcDataReader odbc;

        internal OleDbDataReader(OdbcDataReader reader)
        {
            odbc = reader;
        }

        public override int Depth => odbc.Depth;
        public override int FieldCount => odbc.FieldCount;
        public override bool HasRows => odbc.HasRows;
        public override bool IsClosed => odbc.IsClosed;
        public override int RecordsAffected => odbc.RecordsAffected;
        public override object this[int ordinal] => odbc[ordinal];
        public override object this[string name] => odbc[name];
        public override void Close() => odbc.Close();
        public override bool GetBoolean(int ordinal) => odbc.GetBoolean(ordinal);
        public override byte GetByte(int ordinal) => odbc.GetByte(ordinal);
        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) => odbc.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);
        public override char GetChar(int ordinal) => odbc.GetChar(ordinal);
        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) => odbc.GetChars(ordinal, dataOffset, buffer, bufferOffset, length);
        public override string GetDataTypeName(int ordinal) => odbc.GetDataTypeName(ordinal);
        public override DateTime GetDateTime(int ordinal) => odbc.GetDateTime(ordinal);
        public override decimal GetDecimal(int ordinal) => odbc.GetDecimal(ordinal);
        public override double GetDouble(int ordinal) => odbc.GetDouble(ordinal);
        public override IEnumerator GetEnumerator() => odbc.GetEnumerator();
        public override Type GetFieldType(int ordinal) => odbc.GetFieldType(ordinal);
        public override float GetFloat(int ordinal) => odbc.GetFloat(ordinal);
        public override Guid GetGuid(int ordinal) => odbc.GetGuid(ordinal);
        public override short GetInt16(int ordinal) => odbc.GetInt16(ordinal);
        public override int GetInt32(int ordinal) => odbc.GetInt32(ordinal);
        public override long GetInt64(int ordinal) => odbc.GetInt64(ordinal);
        public override string GetName(int ordinal) => odbc.GetName(ordinal);
        public override int GetOrdinal(string name) => odbc.GetOrdinal(name);
        public override DataTable GetSchemaTable() => odbc.GetSchemaTable();
        public override string GetString(int ordinal) => odbc.GetString(ordinal);
        public override object GetValue(int ordinal) => odbc.GetValue(ordinal);
        public override int GetValues(object[] values) => odbc.GetValues(values);
        public override bool IsDBNull(int ordinal) => odbc.IsDBNull(ordinal);
        public override bool NextResult() => odbc.NextResult();
        public override bool Read() => odbc.Read();
    }
}
