/*
 * Tests queries built as expression trees over QX property paths: joins through a reference,
 * comparisons with null, booleans, enums, a backslash string and empty, ordering, lazy loading,
 * and errors for queries a mapper cannot run. Root starts a path at a unit, and Path extends it by
 * a field.
 */
using ALBELOR.Data;
using ALBELOR.Example;
using ALBELOR.Math;
using Xunit;

public class QueryTests
{
    static QX Root(string unit) => new QX { _Unit = unit };

    // a field of the parent; a reference field names the unit it leads to
    static QX Path(QX parent, string field, string unit = null)
    {
        var qx = new QX { _Unit = unit };
        qx.SetPropertyExpr(parent, field);
        return qx;
    }

    /// <summary>
    /// Reads Amount through the list indexer, so lazy lists load their objects on access.
    /// </summary>
    static decimal[] Amounts(System.Collections.IList orders) =>
        Enumerable.Range(0, orders.Count).Select(i => ((Order)orders[i]).Amount).ToArray();

    [Fact]
    public void QueriesJoinCompareAndOrder()
    {
        var ws = TestDb.Connect(TestDb.Create("qx"));
        ws.LoginUser("qx");
        var alice = (Customer)ws.Customers.CreateObject();
        alice.Name = "Alice";
        alice.City = @"Lyon\";
        foreach (var (customer, amount, paid, state) in new[]
                 {
                     (alice, 10m, true, OrderState.Shipped), (alice, 20m, false, OrderState.Open),
                     (ws.Constants.Customer.WalkIn, 30m, true, OrderState.Open), (null, 40m, false, OrderState.Shipped)
                 })
        {
            var order = (Order)ws.Orders.CreateObject();
            (order.Customer, order.Amount, order.Paid, order.State) = (customer, amount, paid, state);
        }
        ws.Commit();
        var orderRoot = Root("Order");
        var customerOfOrder = Path(orderRoot, "Customer", "Customer");
        var byAmount = Path(orderRoot, "Amount");

        var ofAlice = new Expression(new Equal(), Path(customerOfOrder, "Name"), new Expression("Alice"));
        Assert.Equal(new[] { 10m, 20m }, Amounts(ws.Orders.LoadList(ofAlice, byAmount)));
        // Comparing the Customer reference with QX.Null finds only the order that has no customer.
        Assert.Equal(new[] { 40m }, Amounts(ws.Orders.LoadList(QX.Equal(customerOfOrder, QX.Null))));
        var isPaid = new Expression(new Equal(), Path(orderRoot, "Paid"), new Expression(true));
        Assert.Equal(new[] { 10m, 30m }, Amounts(ws.Orders.LoadList(isPaid, byAmount)));
        var shipped = QX.EqualEnum(Path(orderRoot, "State"), (int)OrderState.Shipped);
        Assert.Equal(new[] { 10m, 40m }, Amounts(ws.Orders.LoadList(shipped, byAmount)));
        var paidFirstThenLargest = new Expression(new And(), new Expression(new Not(), Path(orderRoot, "Paid"), null),
            new Expression(new Not(), byAmount, null));
        // An And of sort keys orders by each in turn, and Not makes a key descending: paid orders
        // come first, each group by falling amount, giving 30, 10, 40, 20.
        Assert.Equal(new[] { 30m, 10m, 40m, 20m }, Amounts(ws.Orders.LoadList(null, paidFirstThenLargest)));

        var inLyon = new Expression(new Equal(), Path(customerOfOrder, "City"), new Expression(@"Lyon\"));
        // A city ending in a backslash is matched exactly.
        Assert.Equal(new[] { 10m, 20m }, Amounts(ws.Orders.LoadList(inLyon, byAmount)));

        var noCity = new Expression(new Equal(), Path(Root("Customer"), "City"), Expression.Empty);
        // Expression.Empty matches the walk-in's empty city but not Alice's.
        Assert.Equal(new[] { "Walk-in customer" }, ws.Customers.LoadList(noCity).Cast<Customer>().Select(c => c.Name));

        var lazy = (DataList)TestDb.Connect(TestDb.Reopen(ws.Database)).Orders.LoadList(ofAlice, byAmount, DataMapper.LoadModes.Lazy);
        Assert.IsType<int>(lazy.GetObjectOrId(0));
        Assert.Equal(new[] { 10m, 20m }, Amounts(lazy));

        // Comparing Amount with a Customer Id brings in a second table, which a lazy LoadList
        // refuses.
        var twoTables = QX.Equal(byAmount, Path(Root("Customer"), "Id"));
        Assert.EndsWith(".LoadList only accepts queries based on one source table",
            Assert.Throws<Exception>(() => ws.Orders.LoadList(twoTables, DataMapper.LoadModes.Lazy)).Message);
        // The Customers mapper rejects a query whose primary table is Order.
        Assert.EndsWith(".LoadList for query failed: Query has primary table Order but mapper requires Customer for unit Customer",
            Assert.Throws<Exception>(() => ws.Customers.LoadList(ofAlice)).Message);
    }
}
