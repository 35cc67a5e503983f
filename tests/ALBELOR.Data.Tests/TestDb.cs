using System.Data;
using ALBELOR.Data;
using ALBELOR.Example;

/// <summary>
/// Fresh databases on the test server (ALBELOR_TEST_DSN, set by scripts/test.sh) and example
/// workspaces connected to them.
/// </summary>
static class TestDb
{
#if NET
    const string Framework = "net10";
#else
    const string Framework = "net48";
#endif

    public static readonly string ShopXml =
        new StreamReader(typeof(ShopWorkspace).Assembly.GetManifestResourceStream("ALBELOR.Example.Shop.xml")).ReadToEnd();

    public static MySqlDatabase Create(string name)
    {
        var dsn = Environment.GetEnvironmentVariable("ALBELOR_TEST_DSN");
        if (string.IsNullOrEmpty(dsn))
            throw new InvalidOperationException("ALBELOR_TEST_DSN is not set; run the tests with scripts/test.sh");
        var db = new MySqlDatabase(dsn + ";Database=t_" + name + "_" + Framework + "_" + Guid.NewGuid().ToString("N").Substring(0, 8));
        db.Create();
        return db;
    }

    public static MySqlDatabase Reopen(Database db) => new MySqlDatabase(db.DSN);

    public static ShopWorkspace Connect(Database db, bool autoUpdate = true, ShopWorkspace ws = null)
    {
        ws ??= new ShopWorkspace();
        ws.HistoryEnabled = true;
        ws.AutoUpdateDatabaseModel = autoUpdate;
        // the user is per thread: this thread gets its own before constants are created
        ws.User = null;
        ws.Database = db;
        return ws;
    }

    static IDbCommand Command(Database db, string sql, object[] values)
    {
        var cmd = db.GetCommand(sql);
        for (int i = 0; i < values.Length; i++)
        {
            var par = db.GetParameter(i, values[i] is int ? "int" : "string", true);
            par.Value = values[i];
            cmd.Parameters.Add(par);
        }
        return cmd;
    }

    /// <summary>
    /// Runs a statement whose values are given as parameters @p0, @p1, ...
    /// </summary>
    public static int Exec(Database db, string sql, params object[] values) => db.ExecAndReleaseCommand(Command(db, sql, values));

    /// <summary>
    /// Rows of a query whose values are given as parameters @p0, @p1, ...
    /// </summary>
    public static List<object[]> Rows(Database db, string sql, params object[] values)
    {
        var cmd = Command(db, sql, values);
        var rows = new List<object[]>();
        try
        {
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var row = new object[reader.FieldCount];
                reader.GetValues(row);
                rows.Add(row);
            }
        }
        finally
        {
            db.ReleaseCommand(cmd);
        }
        return rows;
    }
}

/// <summary>
/// The example's workspace on another version of its model; Order may be renamed to Purchase
/// or left out.
/// </summary>
class ModelWorkspace : ShopWorkspace
{
    private readonly string _Xml;

    public ModelWorkspace(string xml) => _Xml = xml;

    public override void InitModel()
    {
        Model.LoadFromXMLString(_Xml);
        AddMapper(new ShopMapper<ALBELORUser>("ALBELORUser"));
        AddMapper(new ShopMapper<Customer>("Customer"));
        var order = Model["Order"] ?? Model["Purchase"];
        if (order != null)
            AddMapper(new ShopMapper<Order>(order.Name));
    }
}
