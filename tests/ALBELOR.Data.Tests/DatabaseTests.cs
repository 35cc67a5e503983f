/*
 * Tests the property store of a database (plain, long and integer values, counters, conditional
 * updates and deletes) and that pooled connections are given back after commits, loads and failed
 * statements.
 */
using ALBELOR.Data;
using ALBELOR.Example;
using Xunit;

public class DatabaseTests
{
    [Fact]
    public void PropertiesAreStoredAndUpdated()
    {
        var db = TestDb.Create("props");

        db.SetProp("name", "value", null, null);
        Assert.Equal("value", db.GetProp("name", null));
        // Setting only the long value clears the short one, so GetProp returns null while
        // GetPropLong holds all 5000 characters.
        db.SetProp("name", null, new string('x', 5000), null);
        Assert.Null(db.GetProp("name", null));
        Assert.Equal(5000, db.GetPropLong("name", null).Length);

        Assert.Equal(1, db.IncProp("counter", null));
        Assert.Equal(2, db.IncProp("counter", null));
        // UpdateProp writes 7 only when the stored value equals the expected one, so expecting "1"
        // fails and expecting "2" succeeds.
        Assert.False(db.UpdateProp("counter", "7", "1", null));
        Assert.True(db.UpdateProp("counter", "7", "2", null));
        Assert.Equal(7, db.GetPropInt("counter", null));

        db.SetProp("dir", @"C:\tmp", null, null);
        // Backslashes in the stored and expected values are compared literally.
        Assert.True(db.UpdateProp("dir", @"D:\new", @"C:\tmp", null));
        Assert.Equal(@"D:\new", db.GetProp("dir", null));

        db.DeleteProp("counter", null);
        Assert.Null(db.GetProp("counter", null));
        // A deleted integer property reads as PropIntNotFound, not zero.
        Assert.Equal(Database.PropIntNotFound, db.GetPropInt("counter", null));
    }

    [Fact]
    public void ConnectionsAreReleasedAndFailuresRollBack()
    {
        var db = TestDb.Create("connections");
        var ws = TestDb.Connect(db);
        Assert.Equal(0, db.ConnectionsInUse);
        var customer = (Customer)ws.Customers.CreateObject();
        customer.Name = "Dora";
        ws.Commit();
        ws.Orders.LoadList();
        ws.Customers.LoadObject(customer.Id);
        Assert.Equal(0, db.ConnectionsInUse);

        var fine = (Customer)ws.Customers.CreateObject();
        fine.Name = "Eve";
        var tooLong = (Customer)ws.Customers.CreateObject();
        tooLong.Name = new string('n', 200);
        // The commit fails on the 200-character name, and neither new customer is written: only
        // the walk-in constant with Id 1 and Dora remain.
        Assert.ThrowsAny<Exception>(() => ws.Commit());
        Assert.Equal(new[] { 1, (int)customer.Id }, TestDb.Rows(db, "select Id from Customer order by Id").Select(r => (int)r[0]));
        Assert.Equal(0, db.ConnectionsInUse);

        var ex = Assert.Throws<Database.DatabaseException>(() => db.ExecSQL("select nosuchcolumn from Customer"));
        Assert.Contains("select nosuchcolumn from Customer", ex.Message);
        Assert.Equal(0, db.ConnectionsInUse);

        // GetCommand(null) on the select template yields a command with no parameters, which is
        // then handed back with ReleaseCommand.
        var select = ws.Customers.SelectParamSQL.GetCommand(null);
        Assert.Empty(select.Parameters);
        db.ReleaseCommand(select);
    }
}
