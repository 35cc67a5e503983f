/*
 * Implements the database layer for MariaDB and MySQL with MySqlConnector. It quotes names in
 * backticks, and it maps each model datatype name twice, to a MySqlDbType for parameters and to a
 * column type for DDL, with the same groups of names in both switches. A command runs on the
 * transaction's connection when one is given, and OpenCommandCount counts each command it hands
 * out, to be released afterwards as TableExists does. Create connects without a database name so
 * it can make the database, then makes ALBELORProp over the normal connection.
 */
using System.Data;
using MySqlConnector;

namespace ALBELOR.Data;

/// <summary>
/// Database for MariaDB and MySQL through MySqlConnector. The connection string names the
/// database; Create makes it and its ALBELORProp table when they are missing.
/// </summary>
public class MySqlDatabase : Database
{
    public MySqlDatabase(string dsn)
    {
        DSN = dsn;
        // SQLName wraps names in these, so Order becomes `Order`, as the generated selects in the
        // tests show; this matters because ORDER is a reserved word.
        SQLNamePrefix = "`";
        SQLNameSuffix = "`";
    }

    protected override IDbConnection NewConnection()
    {
        return new MySqlConnection(DSN);
    }

    public override IDbCommand GetCommand(string sql, IDbTransaction trans)
    {
        // A command inside a transaction runs on that transaction's connection, since
        // MySqlConnector needs the command's transaction to belong to its connection.
        var conn = trans != null ? trans.Connection : GetConnection();
        // Each command counts as open until ReleaseCommand is called on it.
        OpenCommandCount++;
        return new MySqlCommand(sql, (MySqlConnection)conn, (MySqlTransaction)trans);
    }

    public override IDbDataParameter GetParameter(int i, string datatype, bool required)
    {
        var par = new MySqlParameter(ParamName(i), ParameterType(datatype));
        // IsNullable is simply the inverse of required.
        par.IsNullable = !required;
        return par;
    }

    private static MySqlDbType ParameterType(string datatype)
    {
        switch (datatype)
        {
            case "id":
            case "auto":
            // The model names id, auto and int all map to a 32-bit integer, the same grouping
            // DbType uses for columns.
            case "int": return MySqlDbType.Int32;
            case "short": return MySqlDbType.Int16;
            case "byte": return MySqlDbType.UByte;
            case "abool":
            case "obool":
            case "bool": return MySqlDbType.Bool;
            case "guid": return MySqlDbType.Guid;
            case "string": return MySqlDbType.VarString;
            case "text": return MySqlDbType.LongText;
            case "datetime": return MySqlDbType.DateTime;
            case "decimal":
            case "money": return MySqlDbType.NewDecimal;
            case "float": return MySqlDbType.Float;
            case "double": return MySqlDbType.Double;
            case "bytes": return MySqlDbType.LongBlob;
            // A datatype with no case, such as "char", throws here rather than getting a default
            // type.
            default: throw new Exception("no parameter type for " + datatype);
        }
    }

    public override string DbType(Field fld)
    {
        switch (fld.DbType)
        {
            case "id":
            case "auto":
            case "int": return "int";
            case "short": return "smallint";
            case "byte": return "tinyint unsigned";
            case "abool":
            case "obool":
            case "bool": return "tinyint(1)";
            case "guid": return "char(36)";
            // The model's Size gives the length, so a Size of 50 gives varchar(50).
            case "string": return "varchar(" + fld.Size + ")";
            case "text": return "longtext";
            // Precision 3 keeps milliseconds, the same precision now(3) returns in
            // GetCurrentDateTime.
            case "datetime": return "datetime(3)";
            case "decimal":
            case "money":
                // A Precision of 0 means none was set and falls back to the Field defaults;
                // Precision 10 with Scale 2 gives decimal(10,2).
                return fld.Precision == 0
                    ? "decimal(" + Field.DefaultPrecision + "," + Field.DefaultScale + ")"
                    : "decimal(" + fld.Precision + "," + fld.Scale + ")";
            case "float": return "float";
            case "double": return "double";
            case "bytes": return "longblob";
            default: throw new Exception("no column type for " + fld);
        }
    }

    /// <summary>
    /// MariaDB reads a backslash in a quoted literal as an escape, so it is doubled as well.
    /// </summary>
    public override string SQLString(string s)
    {
        // Backslashes are doubled before the base adds its own quoting, so C:\tmp is sent as
        // C:\\tmp.
        return base.SQLString(s.Replace("\\", "\\\\"));
    }

    public override void RenameTable(string oldname, string name)
    {
        ExecSQL("rename table " + SQLName(oldname) + " to " + SQLName(name));
    }

    public override void DropTable(string name)
    {
        // With "if exists", dropping a table that is not there is not an error.
        ExecSQL("drop table if exists " + SQLName(name));
    }

    /// <summary>
    /// Drops every table of the database.
    /// </summary>
    public override void Clear()
    {
        // ToList copies the names first, so the loop does not enumerate TableList while its tables
        // are being dropped.
        foreach (var table in TableList.ToList())
            DropTable(table);
    }

    public override bool TableExists(string tab)
    {
        // The table name goes in as a parameter, not as text in the SQL, and database() limits the
        // search to the connected schema.
        var cmd = GetCommand("select count(*) from information_schema.tables where table_schema = database() and table_name = " + ParamNameSQL(0));
        var par = GetParameter(0, "string", true);
        par.Value = tab;
        cmd.Parameters.Add(par);
        try
        {
            // Convert.ToInt64 accepts whatever numeric type ExecuteScalar returns for count(*).
            return Convert.ToInt64(cmd.ExecuteScalar()) > 0;
        }
        finally
        {
            // Runs even when the query throws, so every command taken by GetCommand here is
            // released.
            ReleaseCommand(cmd);
        }
    }

    public override DateTime GetCurrentDateTime()
    {
        return (DateTime)ExecSQLScalar("select now(3)");
    }

    public override string GetShortDbName()
    {
        return new MySqlConnectionStringBuilder(DSN).Database;
    }

    public override TimeSpan GetTimeSpan(IDataReader reader, int index)
    {
        return ((MySqlDataReader)reader).GetTimeSpan(index);
    }

    /// <summary>
    /// BASE TABLE leaves views out; ListViewSQL selects only the views.
    /// </summary>
    protected override string ListTableSQL =>
        "SELECT table_schema, table_name FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA=DATABASE() AND TABLE_TYPE='BASE TABLE'";

    protected override string ListViewSQL =>
        "SELECT table_schema, table_name FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_SCHEMA=DATABASE() AND TABLE_TYPE='VIEW'";

    /// <summary>
    /// Creates the database named in the connection string if it is missing, and its
    /// ALBELORProp table (name, value, longvalue).
    /// </summary>
    public override void Create()
    {
        // The database name is cleared from a copy of the connection string, so the server accepts
        // the connection while the database does not exist yet.
        var builder = new MySqlConnectionStringBuilder(DSN);
        var name = builder.Database;
        builder.Database = "";
        using (var conn = new MySqlConnection(builder.ConnectionString))
        {
            conn.Open();
            using var cmd = new MySqlCommand("create database if not exists " + SQLName(name), conn);
            cmd.ExecuteNonQuery();
        }
        // "if not exists" in both statements lets Create run again on an existing database without
        // error.
        ExecSQL("create table if not exists " + SQLName("ALBELORProp") + " ( " + SQLName("name") +
                " varchar(250) not null primary key, " + SQLName("value") + " varchar(250) null, " +
                SQLName("longvalue") + " longtext null )");
    }
}
