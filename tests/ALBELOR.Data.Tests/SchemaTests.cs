/*
 * Tests DDL generation and schema setup: the columns, keys, defaults and date index CreateTableSQL
 * produces for a history unit, its separate reference and constraint modes, other field types, and
 * the tables, properties and constants that connecting creates.
 */
using ALBELOR.Data;
using ALBELOR.Example;
using Xunit;

public class SchemaTests
{
    /// <summary>
    /// Loads the example model from its embedded XML and completes it before use.
    /// </summary>
    static Model ShopModel()
    {
        var model = new Model();
        model.LoadFromXMLString(TestDb.ShopXml);
        model.Complete();
        return model;
    }

    [Fact]
    public void CreateTableSqlRunsForHistoryUnit()
    {
        var db = TestDb.Create("ddl");

        db.ExecSQL(db.CreateTableSQL(ShopModel()["Customer"]));

        const string columns = "select column_name, column_key, is_nullable, column_default from information_schema.columns " +
                               "where table_schema = database() and table_name = @p0 order by ordinal_position";
        var rows = TestDb.Rows(db, columns, "Customer").Select(r => string.Join(" ", r)).ToList();
        // History adds four bookkeeping columns before the model's fields; Id with ALBELORVersion
        // forms the primary key, so each version is its own row.
        Assert.Equal(new[]
        {
            "Id PRI NO ", "ALBELORVersion PRI NO 0", "ALBELORLastUser  NO 0", "ALBELORLastDate  NO '1900-01-01 00:00:00.000'",
            "ALBELORExpiryDate MUL NO '9999-01-01 00:00:00.000'", "City  YES NULL", "Name  YES NULL"
        }, rows);
        var index = TestDb.Rows(db, "select column_name from information_schema.statistics where table_schema = database() " +
                                    "and table_name = @p0 and index_name = @p1 order by seq_in_index", "Customer", "ALBELORDateIndex");
        // ALBELORDateIndex covers the expiry date, then the last date.
        Assert.Equal(new[] { "ALBELORExpiryDate", "ALBELORLastDate" }, index.Select(r => (string)r[0]));

        // references and default constraints are modes of their own
        var customer = ShopModel()["Customer"];
        // References mode emits no default clauses, while Constraints mode emits defaults as
        // separate alter statements.
        Assert.DoesNotContain(db.CreateTableSQL(customer, null, Database.TableSQLModes.References).Cast<string>(), s => s.Contains("default"));
        Assert.Contains("alter table `Customer` add constraint `dfCustomerALBELORVersion` default 0 for `ALBELORVersion`",
            db.CreateTableSQL(customer, null, Database.TableSQLModes.Constraints).Cast<string>());

        var tags = new Model();
        tags.LoadFromXMLString("<model id=\"M\"><table id=\"Tag\"><field id=\"Id\" type=\"id\"/><field id=\"Key\" type=\"guid\"/>" +
                               "<field id=\"On\" type=\"abool\"/><field id=\"Off\" type=\"obool\"/></table></model>");
        db.ExecSQL(db.CreateTableSQL(tags["Tag"]));
        // The guid and both boolean kinds each make a column, four in all with Id.
        Assert.Equal(4, TestDb.Rows(db, columns, "Tag").Count);
    }

    [Fact]
    public void ConnectingCreatesAndChecksTheSchema()
    {
        var db = TestDb.Create("connect");
        // Without auto-update, an empty database fails with a message ending in (MissingModel).
        Assert.EndsWith("(MissingModel)", Assert.Throws<Exception>(() => TestDb.Connect(db, false)).Message);

        var ws = TestDb.Connect(TestDb.Reopen(db));

        Assert.Equal(new[] { "ALBELORProp", "ALBELORUser", "Customer", "Order" }, db.TableList.OrderBy(t => t));
        Assert.Equal(new[] { "ALBELORUser", "Customer", "Order" }, TestDb.Reopen(db).Model.Units.Select(u => u.Name));
        Assert.Equal(1, ws.Constants.Customer.WalkIn.Id);
        // After the walk-in is created, the Customer counter and the version counter stand at 1
        // and the Order counter at 0.
        Assert.Equal(1, db.GetPropInt("#Customer", null));
        Assert.Equal(1, db.GetPropInt(Workspace.VersionCounterName, null));
        Assert.Equal(0, db.GetPropInt("#Order", null));

        TestDb.Exec(db, "insert into `Order` (`Id`, `Amount`, `State`) values (@p0, @p1, @p1)", -5, 0);
        var second = TestDb.Connect(TestDb.Reopen(db), false);

        // After connecting without auto-update and checking, the model is reported Ok, the raw
        // order row with Id -5 is gone, and the walk-in remains.
        Assert.Equal(Workspace.ModelCheckResult.Ok, second.CheckDatabaseModel());
        Assert.Empty(TestDb.Rows(db, "select * from `Order`"));
        Assert.Single(TestDb.Rows(db, "select * from Customer"));
    }
}
