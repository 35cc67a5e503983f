/*
 * Tests history for versioned units: a change or a delete closes the current row by setting its
 * expiry date and adds a new version. History can be read per object or as of a date, and a query
 * can join across a reference.
 */
using ALBELOR.Data;
using ALBELOR.Example;
using ALBELOR.Math;
using Xunit;

public class HistoryTests
{
    [Fact]
    public void ChangesAndDeletesKeepHistory()
    {
        var db = TestDb.Create("history");
        var ws = TestDb.Connect(db);
        ws.LoginUser("historian");
        var alice = (Customer)ws.Customers.CreateObject();
        alice.Name = "Alice";
        alice.City = "Lyon";
        var bob = (Customer)ws.Customers.CreateObject();
        bob.Name = "Bob";
        var order = (Order)ws.Orders.CreateObject();
        order.Customer = alice;
        ws.Commit();
        // The sleeps place beforeChange strictly between the commit that created Alice and the
        // commit that changes her.
        Thread.Sleep(20);
        var beforeChange = db.GetCurrentDateTime();
        Thread.Sleep(20);

        alice.City = "Paris";
        ws.Delete(bob);
        ws.Commit();

        var current = TestDb.Connect(TestDb.Reopen(db)).Customers.LoadList().Cast<Customer>();
        // The deleted Bob is not loaded, and the walk-in constant has an empty city.
        Assert.Equal(new[] { "Alice Paris", "Walk-in customer " }, current.Select(c => c.Name + " " + c.City).OrderBy(n => n));
        var rows = TestDb.Rows(db, "select City, ALBELORExpiryDate from Customer where Id = @p0 order by ALBELORVersion", alice.Id);
        Assert.Equal("Lyon", rows[0][0]);
        Assert.InRange((DateTime)rows[0][1], beforeChange, beforeChange.AddMinutes(1));
        // Alice's first row expires at about the second commit time, and her current row keeps the
        // maximum date.
        Assert.Equal(Common.DateTimeMax, rows[1][1]);

        var history = alice.ALBELORHistory.Cast<Customer>().OrderBy(c => c.ALBELORVersion).ToList();
        Assert.Equal(new[] { "Lyon", "Paris" }, history.Select(c => c.City));
        // Bob keeps two rows, the original and the one written by his deletion.
        Assert.Equal(2, ws.Customers.GetALBELORHistory(bob.Id, Common.DateTimeMin, Common.DateTimeMax).Count);

        var customerOfOrder = new QX { _Unit = "Customer" };
        customerOfOrder.SetPropertyExpr(new QX { _Unit = "Order" }, "Customer");
        var ofAlice = new Expression(new Equal(), QX.PropertyExpr(customerOfOrder, "Name"), new Expression("Alice"));
        Assert.Single(ws.Orders.LoadList(ofAlice));

        // a commit with a mode closes history rows too, and a deletion names the user who deleted
        ws.LoginUser("clerk");
        var carol = (Customer)ws.Customers.CreateObject();
        carol.Name = "Carol";
        ws.Commit();
        carol.City = "Nice";
        ws.Commit(DataSet.CommitModes.Normal);
        var auditor = (ALBELORUser)ws.LoginUser("auditor");
        ws.Delete(carol);
        ws.Commit(DataSet.CommitModes.Normal);
        var carolRows = TestDb.Rows(db, "select ALBELORExpiryDate, ALBELORLastUser from Customer where Id = @p0 order by ALBELORVersion", carol.Id);
        Assert.Equal(3, carolRows.Count);
        Assert.DoesNotContain(carolRows, r => (DateTime)r[0] == Common.DateTimeMax);
        // All three of Carol's rows (created, changed, deleted) are expired, and the last one
        // records the auditor who deleted her.
        Assert.Equal(auditor.Id, carolRows[2][1]);

        // With AsOfDate set, GetObject loads a separate object as it stood then, so Alice's old
        // city and the since-deleted Bob are found.
        ws.AsOfDate = beforeChange;
        var then = (Customer)ws.Customers.GetObject(alice.Id);
        Assert.NotSame(alice, then);
        Assert.Equal("Lyon", then.City);
        Assert.Equal("Bob", ((Customer)ws.Customers.GetObject(bob.Id)).Name);
    }
}
