using System.Collections;
using System.Data;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;
using ALBELOR.Sys;

namespace ALBELOR.Data;

/// <summary>
/// abstract base class used to  model a database in ALBELOR
/// implement new databases types by implementing this 
/// abstract class
/// </summary>
public abstract class Database : IDisposable
{
    //connection behaviour
    public IsolationLevel WriteIsolationLevel = IsolationLevel.Serializable;
    public bool SupportsCommandTimeout = true;
    public int CommandTimeOut = -1;

    protected abstract IDbConnection NewConnection();

    public abstract IDbCommand GetCommand(string sql, IDbTransaction trans);
    public abstract IDbDataParameter GetParameter(int i, string datatype, bool required);
    public abstract void RenameTable(string oldname, string name);
    public abstract void DropTable(string name);
    public abstract void Clear();
    public abstract string DbType(Field fld);
    public abstract bool TableExists(string tab);
    public abstract DateTime GetCurrentDateTime();
    public abstract string GetShortDbName();
    public abstract TimeSpan GetTimeSpan(IDataReader reader, int index);

    public virtual void OpenDesignMode()
    {
    }

    public virtual void CloseDesignMode()
    {
    }

    private List<IDbConnection> _ConnectionList = [];
    private Queue<IDbConnection> _ConnectionPool = new();

    public string DisplayDSN
    {
        get
        {
            var tmpDSN = DSN.ToLower();
            var i = tmpDSN.IndexOf(";password");
            if (i < 0)
                i = tmpDSN.IndexOf(";pwd");
            if (i < 0)
                i = DSN.Length;
            return DSN.Substring(0, i);
        }
    }

    public IDbConnection GetConnection()
    {
        lock (_ConnectionPool)
        {
            IDbConnection conn;
            if (_ConnectionPool.Count == 0) {
                conn = NewConnection();
                conn.Open();
                _ConnectionList.Add(conn);
            }
            else
            {
                conn = _ConnectionPool.Dequeue();
                if (conn.State != ConnectionState.Open)
                    conn.Open();
                
                if (conn.State != ConnectionState.Open)
                    Trace.WriteLine("connection not open..");
            }
            if (conn.State != ConnectionState.Open)
                Trace.WriteLine("connection not open..");
            return conn;
        }
    }

    public void ReleaseConnection(IDbConnection conn)
    {
        if (conn == null)
            return;
        if (conn.State != ConnectionState.Open)
            Trace.WriteLine("adding non open connection back to the pool");
        if (conn.ConnectionString == string.Empty || conn.ConnectionString == null)
            Trace.WriteLine("connectionstring empty in releaseconnection");
        lock (_ConnectionPool)
        {
            _ConnectionPool.Enqueue(conn);
        }
    }

    public int ConnectionsInUse => _ConnectionList.Count - _ConnectionPool.Count;

    public void ClearConnections()
    {
        lock (_ConnectionPool)
        {
            if (ConnectionsInUse != 0)
                throw new Exception("all connections have to be released before pool can be cleared");
            foreach (IDbConnection conn in _ConnectionList)
            {
                conn.Dispose();
            }

            _ConnectionPool.Clear();
            _ConnectionList.Clear();
        }
    }

    public IDbTransaction BeginTransaction()
    {
        return GetConnection().BeginTransaction(WriteIsolationLevel);
    }

    public void CommitTransaction(IDbTransaction trans)
    {
        if (trans == null)
            return;
        var conn = trans.Connection;
        trans.Commit();
        ReleaseConnection(conn);
    }

    public void RollbackTransaction(IDbTransaction trans)
    {
        if (trans == null)
            return;
        var conn = trans.Connection;
        trans.Rollback();
        ReleaseConnection(conn);
    }

    //command interface

    public IDbCommand GetCommand(string sql)
    {
        return GetCommand(sql, null);
    }


    public void ReleaseCommand(IDbCommand cmd)
    {
        if (cmd == null) return;
        OpenCommandCount--;
        if (cmd.Transaction == null)
            ReleaseConnection(cmd.Connection);
        cmd.Dispose();
    }

    public void ExecSQL(IList sqllist)
    {
        ExecSQL(sqllist, -1);
    }

    public void ExecSQL(IList sqllist, int timeout)
    {
        ExecSQL(sqllist, timeout, null);
    }

    public void ExecSQL(IList sqllist, int timeout, IDbTransaction trans)
    {
        if (sqllist == null)
            return;
        foreach (string s in sqllist)
            ExecSQL(s, timeout, trans);
    }

    public int ExecSQL(string sql)
    {
        return ExecSQL(sql, -1, null);
    }

    public int ExecSQL(string sql, IDbTransaction trans)
    {
        return ExecSQL(sql, -1, trans);
    }

    public int ExecSQL(string sql, int timeout)
    {
        return ExecSQL(sql, timeout, null);
    }

    public int ExecSQL(string sql, int timeout, IDbTransaction trans)
    {
        if (sql == null)
            return 0;
        if (DoLog)
            Log("execsql " + sql);
        var cmd = GetCommand(sql, trans);
        SetTimeout(cmd, timeout);
        return ExecAndReleaseCommand(cmd);
    }

    protected void SetTimeout(IDbCommand cmd, int timeout = -1)
    {
        if (!SupportsCommandTimeout)
            return;
        if (timeout < 0)
            timeout = CommandTimeOut;
        if (timeout < 0)
            return;
        cmd.CommandTimeout = timeout;
    }

    public object ExecSQLScalar(string sql)
    {
        return ExecSQLScalar(sql, null);
    }
     internal int ExecCommand(IDbCommand cmd)
     {
         lock (_DbLock)
         {
             try
             {
                 return cmd.ExecuteNonQuery();
             }
             catch (Exception ex)
             {
                 if (ex is System.Security.SecurityException)
                     throw;
                 throw new DatabaseException(GetType() + ".ExecCommand error: " + Environment.NewLine +
                                             cmd.CommandText + Environment.NewLine + ex.Message);
             }
         }
     }


    /// <summary>
    /// execute a command and release it back into the 
    /// pool of free commands
    /// </summary>
    /// <param name="cmd"></param>
    /// <returns></returns>
    public int ExecAndReleaseCommand(IDbCommand cmd)
    {
        try
        {
            return ExecCommand(cmd);
        }
        finally
        {
            ReleaseCommand(cmd);
        }
    }

    public object ExecSQLScalar(string sql, IDbTransaction trans)
    {
        if (sql == null)
            return null;
        if (DoLog)
            Log("execscalar " + sql);
        var cmd = GetCommand(sql, trans);
        object retVal = null;
        try
        {
            retVal = cmd.ExecuteScalar();
        }
        catch (Exception ex)  //catch and wrap database exceptions
        {
            if (ex is System.Security.SecurityException)
                throw;
            throw new DatabaseException(GetType() + ".ExecSQLScalar error: " + Environment.NewLine + sql +
                                        Environment.NewLine + ex.Message);
        }
        finally
        {
            ReleaseCommand(cmd);
        }

        return retVal;
    }

    private void Log(string msg)
    {
        Trace.WriteLine(msg);
    }


    //reader

    //execute a reader that return a collection of objects
    public IDataReader GetReader(string sql, out IDbCommand command, params IDbDataParameter[] parameters)
    {
        command = null;
        if (sql == null)
            return null;
        IDataReader reader = null;
        try
        {
            command = GetCommand(sql);
            SetTimeout(command);
            for (var i = 0; i < parameters.Length; i++)
                command.Parameters.Add(parameters[i]);
            if (DoLog)
                Log("reader " + sql);
            reader = command.ExecuteReader();
        }
        catch (Exception ex)
        {
            ReleaseReader(reader, command);
            reader = null;
            command = null;
            throw new DatabaseException(GetType() + ".Reader error:" + Environment.NewLine + sql + Environment.NewLine +
                                        ex);
        }

        return reader;
    }

    //capture engine specific exceptions
    protected virtual bool IsDatabaseException(Exception ex)
    {
        return ex is DatabaseException;
    }

    //driver methods
    //string conversion

    public string SQLName(Unit unit)
    {
        return SQLName(unit.DbName);
    }

    public string SQLName(Field field)
    {
        return SQLName(field.DbName);
    }

    public string SQLFullName(Field field)
    {
        return SQLName(field.Unit) + "." + SQLName(field);
    }

    public string SQLName(string s)
    {
        return SQLNamePrefix + s + SQLNameSuffix;
    }

    public virtual string SQLDate(DateTime dt)
    {
        if (dt < ParameterHelper.MinDateTime)
            dt = ParameterHelper.MinDateTime;
        return $"N'{dt:yyyy-MM-dd\\THH:mm:ss.fff}'";
    }

    public virtual string SQLDateShort(DateTime dt)
    {
        if (dt < ParameterHelper.MinDateTime)
            dt = ParameterHelper.MinDateTime;
        return $"N'{dt:yyyy-MM-dd}'";
    }

    public virtual string SQLString(string s)
    {
        if (s.IndexOf("'") >= 0)
            s = s.Replace("'", "''");
        return "'" + s + "'";
    }

    public string SQLPrefixTableName(Unit unit)
    {
        return SQLPrefixName(SQLName(unit));
    }

    public string SQLPrefixTableName(string table)
    {
        return SQLPrefixName(SQLName(table));
    }

    public string SQLPrefixName(string name)
    {
        if (ObjectPrefix == null)
            return name;
        return ObjectPrefix + name;
    }

    public string ParamName(int i)
    {
        return ParamNamePrefix + "p" + i;
    }

    public virtual string ParamNameSQL(int i)
    {
        return ParamName(i);
    }

    public virtual string IdentSQL(string table, string sql)
    {
        return sql;
    }

    public string DefaultVal(Field field)
    {
        var def = string.Empty;
        if (field.DefaultVal != null)
            def = field.DefaultVal;
        else
        {
            if (!field.Required)
                return def;
            if (field.IsIdField)
                return def;
        }

        switch (field.Type)
        {
            case "bool":
                if (def == string.Empty)
                    def = "0";
                else
                {
                    if (bool.TryParse(def, out var val))
                        def = val ? "1" : "0";
                }

                break;
            case "int":
            case "money":
            case "float":
            case "decimal":
            case "double":
                if (def == string.Empty)
                    def = "0";
                break;
            case "text":
            case "string":
                if (def != string.Empty)
                    def = SQLString(def);
                break;
            case "datetime":
                var dt = def != string.Empty ? field.DefaultValDateTime : Common.DateTimeMin;
                def = SQLDateShort(dt);
                break;
            default:
                if (field.IsReference)
                {
                    def = "0";
                }

                break;
        }

        if (def != string.Empty)
            def = "default " + def;
        return def;
    }

    public IList CreateTableSQL(Unit unit)
    {
        return CreateTableSQL(unit, null, TableSQLModes.All);
    }

    [Flags]
    public enum TableSQLModes
    {
        Table = 0x01,
        Indexes = 0x02,
        References = 0x04,
        All = Table | Indexes,
        Constraints = 0x08
    }

    public IList CreateTableSQL(Unit unit, string tablename, TableSQLModes mode)
    {
        if (unit == null)
            return null;
        ArrayList sql = [];
        tablename ??= unit.DbName;
        if ((mode & TableSQLModes.Table) > 0)
        {
            var tsql = new StringBuilder();
            tsql.Append(
                $"create table {SQLPrefixTableName(tablename)}{Environment.NewLine}({Environment.NewLine}");
            CreateTableFields(tsql, unit);
            tsql.Append(")" + Environment.NewLine);
            sql.Add(tsql.ToString());
        }

        if ((mode & TableSQLModes.Indexes) > 0)
        {
            //create indexes for physical table	
            foreach (Index idx in unit.Indexes)
            {
                var idxsql = CreateIndexSQL(idx, tablename, unit);
                sql.Add(idxsql);
            }
        }

        if ((mode & TableSQLModes.References) > 0)
        {
            foreach (Field field in unit.Fields)
            {
                if (!field.IsReference)
                    continue;
                var refsql = CreateFieldRefSQL(field, tablename);
                if (refsql != null)
                    sql.Add(refsql);
            }
        }

        if ((mode & TableSQLModes.Constraints) > 0)
        {
            AddFieldConstraintsForTable(sql, unit, tablename);
        }

        return sql;
    }

    private string CreateFieldRefSQL(Field field, string tablename)
    {
        if (!field.IsReference)
            return null;
        return "alter table " + SQLPrefixTableName(tablename) + Environment.NewLine + "add constraint " +
               SQLName("fk" + field.Unit.DbName + field.Name) + Environment.NewLine + "foreign key ( " + SQLName(field) +
               " ) references " + SQLPrefixTableName(field.RefUnit) + " ( " + SQLName(field.RefUnit.IDField) + " ) " +
               Environment.NewLine;
    }

    private string CreateIndexSQL(Index idx, string tn, Unit unit)
    {
        var sql = new StringBuilder();
        CreateTableIndexHeader(sql, idx, tn);
        sql.Append($"{Environment.NewLine}({Environment.NewLine}");

        if (idx.Unit != unit)
            throw new Exception("unit and index.unit do not match");
        CreateTableIndexFields(sql, idx);
        sql.Append(")" + Environment.NewLine);
        if (
            idx.Primary &&
            WithPrimary //primary in create ... not identically to alter table add primary don't create duplicate constraints with same name 
            )
            sql.Append(" with primary" + Environment.NewLine);
        return sql.ToString();
    }

    private void CreateTableIndexFields(StringBuilder sql, Index idx)
    {
        var count = 0;
        var unit = idx.Unit;
        foreach (Field fld in idx.Fields)
        {
            sql.Append($"\t{SQLName(unit[fld.Name])}");
            if (fld.Descending)
                sql.Append(" desc");
            if (++count < idx.Fields.Count)
                sql.Append(',');
            sql.Append(Environment.NewLine);
        }
    }

    private void CreateTableIndexHeader(StringBuilder sql, Index index, string tablename)
    {
        if (index.Primary && !WithPrimary)
        {
            sql.Append("alter table " + SQLPrefixTableName(tablename) + Environment.NewLine + "add primary key");
            return;
        }

        {
            sql.Append("create");
            if (index.Unique && !index.Primary)
                sql.Append(" unique");
            sql.Append(" index " + SQLName(index.Name) + " on " + SQLPrefixTableName(tablename));
        }
    }

    private void CreateTableFields(StringBuilder sql, Unit unit)
    {
        var fi = new ArrayList();
        foreach (Field field in unit.Fields)
        {
            if (!field.IsColumn)
                continue;
            var required = field.Required || field == unit.IDField;
            var fieldsql = SQLName(field) + " " + DbType(field) + (required ? " not null " : " null ") +
                           DefaultVal(field);
            fi.Add(fieldsql);
        }

        var count = 0;
        foreach (string fieldsql in fi)
        {
            if (count++ > 0)
                sql.Append("," + Environment.NewLine);
            sql.Append("\t" + fieldsql);
        }

        sql.Append(Environment.NewLine);
    }

    private void AddFieldConstraintsForTable(ArrayList sql, Unit unit, string tablename)
    {
        foreach (Field field in unit.Fields)
        {
            if (!field.IsColumn)
                continue;

            var def = DefaultVal(field);
            if (!string.IsNullOrEmpty(def)) //no constraint or null
            {
                var constraint = $"alter table {SQLPrefixTableName(tablename)} add constraint {SQLName("df" + unit.DbName + field.Name)} {def} for {SQLName(field)}";
                sql.Add(constraint);
                sql.Add(string.Empty);
            }
        }
    }

    public virtual IList CreateTableProcs(Unit unit)
    {
        return null;
    }


    //storage management
    private const string ALBELORPropTab = "ALBELORProp";
    public bool ForceModelUpdate
    {
        get
        {
            return GetProp(forceupdatekey, null) != null;
        }
        set
        {
            
            if (!value)
            {
                DeleteProp(forceupdatekey, null);
                return;
            }
            SetProp(forceupdatekey, "true", null, null);    
        }
    }
    private const string ALBELORVersionTab = "ALBELORVersion";
    
    public const string ALBELORUserType = "ALBELORUser";

    public const string ALBELORIdName = "Id";

    public const string ALBELORVersionType = "int";
    public const string ALBELORVersionName = "ALBELORVersion";
    public const string ALBELORValidType = "datetime";

    public const string ALBELORValidFrom = "ALBELORFrom";
    public const string ALBELORValidFromAlias = "GueltigVon";

    public const string ALBELORValidUntil = "ALBELORUntil";
    public const string ALBELORValidUntilAlias = "GueltigBis";

    public const string ALBELORLastDate = "ALBELORLastDate";
    public const string ALBELORLastDateType = "datetime";

    public const string ALBELORExpiryDate = "ALBELORExpiryDate";
    public const string ALBELORExpiryDateType = "datetime";

    public const string ALBELORLastUser = "ALBELORLastUser";

    private const string modelkey = "model";
    private const string forceupdatekey = "forceupdate";

    public bool UpdateByMatchedDbNames;
     
    private Model _Model;
    public Model OldModel => _OldModel;

    public Model Model
    {
        get 
        {
            if (_Model == null)
            {
                if (IsALBELORPrepared)
                {
                    var s = GetPropLong(modelkey, null);
                    if (s != null)
                    {
                        _Model = new Model();
                        _Model.LoadFromXMLString(s);
                    }
                }
            }
            return _Model;
        }
        set
        {
            if (_Model == value) return;
            _OldModel = _Model;
            _Model = value;
            if (_Model == null) return;
            SetProp(modelkey, null, _Model.ToString(), null);
        }
    }

    private Model _OldModel;

    public bool TableExists(Unit unit)
    {
        return TableExists(unit.DbName);
    }

    //list of user tables
    private const string SchemaTablesSelect = "SELECT table_schema, table_name FROM INFORMATION_SCHEMA.TABLES";

    protected virtual string ListTableSQL => SchemaTablesSelect + " WHERE TABLE_TYPE='BASE TABLE'";

    public virtual IEnumerable<string> TableList
    {
       get { return GetColumnContent(ListTableSQL, "table_name");}
    }

    protected virtual string ListViewSQL => SchemaTablesSelect + " WHERE TABLE_TYPE='VIEW'";

    public virtual IEnumerable<string> ViewList => GetColumnContent(ListViewSQL, "table_name");


        public IEnumerable<string> GetColumnContent(string sql, string column)
        {
            using var di = new DataImport(this, DataImport.Modes.SQL, sql);
            while (di.Read())
                yield return di.GetString(column);
        }

        public bool IsALBELORPrepared => TableExists(ALBELORPropTab);

        public virtual void Create()
        {
            throw new Exception("create not implemented");
        }

        //property get/set

        public string GetProp(string name, IDbTransaction trans)
        {
            return GetProp(name, false, trans);
        }


        public bool GetPropBool(string name, IDbTransaction trans)
        {
            var s = GetProp(name, false, trans);
            return s != null && bool.Parse(s);
        }

        public void SetPropBool(string name, bool val, IDbTransaction trans)
        {
            SetProp(name, val.ToString(), null, trans);
        }

        public const int PropIntNotFound = -2147483648;
        public int GetPropInt(string name, IDbTransaction trans)
        {
            var s = GetProp(name, false, trans);
            if (s == null) return PropIntNotFound;
            return int.Parse(s);
        }

        public void SetPropInt(string name, int val, IDbTransaction trans)
        {
            SetProp(name, val.ToString(), null, trans);
        }


        public string GetPropLong(string name, IDbTransaction trans)
        {
            return GetProp(name, true, trans);
        }

        public string GetProp(string name, bool getlval, IDbTransaction trans)
        {
            if (DoLog)
                Log("getprop " + name + " lval:" + getlval);
            var col = getlval ? "longvalue" : "value";
            object s = null;
            s = ExecSQLScalar(
                "select " + SQLName(col) + " from " + SQLName(ALBELORPropTab) + " where " + SQLName("name") + "=" +
                SQLString(name ?? string.Empty), trans);
            if (DoLog)
                Log("propval " + Tools.ObjString(s));
            if (s != null && s != DBNull.Value)
                return (string)s;
            return null;
        }

        public void SetProp(string name, string sval, string lval, IDbTransaction trans)
        {
            DeleteProp(name, trans);
            string sqlval = ParamNameSQL(0), lvalsql = ParamNameSQL(1);
            var sql = "insert into " + SQLName(ALBELORPropTab) + " ( " + SQLName("name") + ", " + SQLName("value") + ", " + SQLName("longvalue") + " ) values ( " + SQLString(name ?? string.Empty) + ", " + sqlval + ", " + lvalsql + " )";
            IDbCommand cmd = GetCommand(sql, trans);
            var valu = GetParameter(0, "string", true);
            var lvalu = GetParameter(1, "text", true);
            cmd.Parameters.Add(valu);
            cmd.Parameters.Add(lvalu);
            valu.Value = sval;
            if (sval == null)
                valu.Value = DBNull.Value;
            lvalu.Value = lval;
            if (lval == null)
                lvalu.Value = DBNull.Value;
            ExecAndReleaseCommand(cmd);
        }

        public void DeleteProp(string name, IDbTransaction trans)
        {
            ExecSQL("delete from " + SQLName(ALBELORPropTab) + " where " + SQLName("name") + "=" + SQLString(name ?? string.Empty), trans);
        }

        public bool UpdateProp(string name, string val, string oldval, IDbTransaction trans)
        {
            var sql = "update " + SQLName(ALBELORPropTab) + " set " + SQLName("value") + "=" + SQLString(val ?? string.Empty) + " where " + SQLName("name") + "=" + SQLString(name ?? string.Empty) + " and " + SQLName("value") + "=" + SQLString(oldval ?? string.Empty);
            IDbCommand cmd = GetCommand(sql, trans);
            var cnt = ExecAndReleaseCommand(cmd);
            return cnt != 0;
        }

        public static void WaitRandomTime()
        {
            Thread.Sleep(_Random.Next(5, 100));
        }

        private static readonly Random _Random = new();

        public int IncProp(string name, IDbTransaction trans)
        {
            while (true)
            {
                var s = GetProp(name, trans);
                if (s == null)
                {
                    s = "0";
                    SetProp(name, s, null, trans);
                }

                var i = int.Parse(s) + 1;
                var si = i.ToString();
                if (UpdateProp(name, si, s, trans))
                    return i;
                WaitRandomTime();
            }
        }

        public static Func<string, Database> FromPathOrDSN;

        public static Database OpenOrCreateFileDatabase(string pathOrDsn)
        {
            if (!CoreEnvironment.IsWindows)
            {
#if NET
                throw new NotImplementedException("file databases are not supported on non windows platforms");
#else
                throw new Exception("file databases are not supported on non windows platforms");
#endif
            }
            
            if (pathOrDsn == null)
                throw new ArgumentNullException("path for database cannot be null");

            Database db;
            var path = pathOrDsn;
            if (DataSourceName.IsDSN(path))
            {
                DataSourceName dsn = new DataSourceName(path);
                path = dsn.FilePath;
            }

            var exists = File.Exists(path);
            var ext = Path.GetExtension(path).ToLower();

            db = FromPathOrDSN.Invoke(pathOrDsn);
            if (!exists)
                db.Create();
            return db;
        }
        public static int OpenCommandCount;
        internal void ReleaseReader(IDataReader reader, IDbCommand cmd)
        {
            if (reader != null)
            {
                reader.Close();
                reader.Dispose();
            }

            ReleaseCommand(cmd);
        }

        public string SQLSelectAll(string table)
        {
            return "select * from " + SQLPrefixTableName(table);
        }

        public void Dispose()
        {
            ClearConnections();
        }

        internal void CheckProperties() 
        {
        
        }

        internal int GetLastUpdateVersionProp()
        {
            return GetLastUpdateVersionProp(null);
        }

        internal int GetLastUpdateVersionProp(IDbTransaction trans)
        {
            return GetPropInt("$$versioncounter", trans);
        }

        public enum CheckLevel
        {
            Verify = 0,
            Repair,
            RepairWithLoss,
        }

        public virtual void CheckAndRepair(CheckLevel repair) { }

        public class DatabaseException : Exception
        {
            public DatabaseException(string msg) : base(msg)
            {
            }
        }

        public string SQLNamePrefix = "[";
        public string SQLNameSuffix = "]";
        public string ParamNamePrefix = "@";
        public bool TableNameWithSchema;
        public bool DoLog;
        public string DSN;
        public string InsideIdentity;
        public string OutsideIdentity;
        public bool Positional;
        public bool WithPrimary;
        public bool BoxedJoin;
        public string ObjectPrefix;
        public bool FullHistory;

        private static object _DbLock = new object();
    }
