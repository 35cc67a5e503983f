/*
 * Tests model evolution: ModelUpdater moving a populated database to the next model version across
 * a dropped table and renamed tables and fields, and the version checks made when a workspace
 * connects. V1 and V2 are string edits of the example's model XML, and Script collects trace
 * output so the generated SQL can be inspected.
 */
using ALBELOR.Data;
using ALBELOR.Example;
using Xunit;

public class EvolutionTests
{
    // the example's model with a unit that the next version removes
    static readonly string V1 = TestDb.ShopXml.Replace("</model>", "<table id=\"Coupon\"><field id=\"Id\" type=\"id\" /><field id=\"Code\" type=\"string\" /></table></model>");

    // a field renamed and one added, Order renamed to Purchase, Coupon gone
    static readonly string V2 = TestDb.ShopXml.Replace("version=\"1\"", "version=\"2\"")
        .Replace("<field id=\"City\"", "<field id=\"Phone\" type=\"string\" /><field id=\"Town\" oldname=\"City\"")
        .Replace("<table id=\"Order\">", "<table id=\"Purchase\" oldname=\"Order\">");

    /// <summary>
    /// Trace listener that queues each WriteLine message and ignores bare Write calls.
    /// </summary>
    class Script : System.Diagnostics.TraceListener
    {
        public readonly System.Collections.Concurrent.ConcurrentQueue<string> Lines = new();
        public override void Write(string message) { }
        public override void WriteLine(string message) => Lines.Enqueue(message);
    }

    static string[] Tables(Database db) => db.TableList.OrderBy(t => t, StringComparer.Ordinal).ToArray();

    [Fact]
    public void UpdateCopiesDataAcrossRenamesAndDropsOldTables()
    {
        var db = TestDb.Create("evolve");
        var ws = TestDb.Connect(db, ws: new ModelWorkspace(V1));
        ws.LoginUser("evolver");
        var alice = (Customer)ws.Customers.CreateObject();
        alice.Name = "Alice";
        alice.City = "Lyon";
        var order = (Order)ws.Orders.CreateObject();
        order.Customer = alice;
        order.Amount = 12;
        ws.Commit();
        // ModelWorkspace registers no mapper for Coupon, so its row is written with raw SQL and
        // the update must drop a table that holds data.
        TestDb.Exec(db, "insert into Coupon (Id, Code) values (@p0, @p1)", 1, "XMAS");
        var before = Tables(db);
        var v2 = new Model();
        v2.LoadFromXMLString(V2);
        v2.Complete();

        // For this pending update Check mode returns false and Test mode true; none of Check, Test
        // or Script changes the tables, as the comparison with the earlier list shows.
        Assert.False(new ModelUpdater(db, v2).Execute(ModelUpdater.Modes.Check));
        Assert.True(new ModelUpdater(db, v2).Execute(ModelUpdater.Modes.Test));
        var script = new Script();
        System.Diagnostics.Trace.Listeners.Add(script);
        try
        {
            Assert.True(new ModelUpdater(db, v2).Execute(ModelUpdater.Modes.Script));
        }
        finally
        {
            System.Diagnostics.Trace.Listeners.Remove(script);
        }
        // Script mode writes its statements to the trace, among them the creation of a Purchase#
        // table.
        Assert.Contains(script.Lines, line => line.StartsWith("create table `Purchase#`"));
        Assert.Equal(new[] { "ALBELORProp", "ALBELORUser", "Coupon", "Customer", "Order" }, before);
        Assert.Equal(before, Tables(db));
        Assert.Single(TestDb.Rows(db, "select Id from `Order`"));

        // Connecting with V2 and auto-update runs the real update: Coupon is dropped, Order
        // becomes Purchase, City's data moves to Town, and the new Phone column is null.
        TestDb.Connect(TestDb.Reopen(db), ws: new ModelWorkspace(V2));

        Assert.Equal(new[] { "ALBELORProp", "ALBELORUser", "Customer", "Purchase" }, Tables(db));
        Assert.Equal(new object[] { "Lyon", DBNull.Value }, TestDb.Rows(db, "select Town, Phone from Customer where Id = @p0", alice.Id).Single());
        Assert.Equal(12m, TestDb.Rows(db, "select Amount from Purchase where Customer = @p0", alice.Id).Single()[0]);
        Assert.Equal(2, TestDb.Reopen(db).Model.Version);
    }

    [Fact]
    public void StoredVersionsAreCheckedAndForcedUpdateRebuilds()
    {
        var db = TestDb.Create("versions");
        TestDb.Connect(db, ws: new ModelWorkspace(V2));

        // A program model older than the stored one is refused, and so is one whose minversion is
        // above the stored version.
        var ex = Assert.Throws<Exception>(() => TestDb.Connect(TestDb.Reopen(db)));
        Assert.Equal("model version 2 in database is higher than model version 1 in program - please use a newer version of the program", ex.Message);
        var v3 = V2.Replace("version=\"2\"", "version=\"3\" minversion=\"3\"");
        ex = Assert.Throws<Exception>(() => TestDb.Connect(TestDb.Reopen(db), ws: new ModelWorkspace(v3)));
        Assert.Equal("minimum required version 3 is not met by database model with version 2 - please upgrade via an older program version first", ex.Message);

        TestDb.Exec(db, "insert into Purchase (Id, Amount, State) values (@p0, @p1, @p1)", 7, 0);
        db.ExecSQL("alter table Purchase add column Junk int");
        db.ForceModelUpdate = true;
        Assert.True(db.ForceModelUpdate);
        // With ForceModelUpdate set, connecting rebuilds the table although the versions match:
        // the flag is cleared, the row with Id 7 survives, and the Junk column added outside the
        // model is gone.
        TestDb.Connect(TestDb.Reopen(db), ws: new ModelWorkspace(V2));

        Assert.False(db.ForceModelUpdate);
        Assert.Equal(new object[] { 7 }, TestDb.Rows(db, "select * from Purchase").Single().Take(1));
        Assert.Empty(TestDb.Rows(db, "select column_name from information_schema.columns where table_schema = database() and column_name = @p0", "Junk"));
    }
}
