/*
 * Tests the object life cycle against a fresh database: creating, changing, deleting, partial
 * commits and reverts, loading by id, list, where clause, lazily and by reference, login stamping,
 * and constants with fixed ids. NewOrder creates its pending object through a mapper and
 * NewCustomer through the workspace by unit name.
 */
using ALBELOR.Data;
using ALBELOR.Example;
using Xunit;

public class ObjectTests
{
    static Order NewOrder(ShopWorkspace ws, Customer customer, decimal amount)
    {
        var order = (Order)ws.Orders.CreateObject();
        order.Customer = customer;
        order.Amount = amount;
        order.Date = new DateTime(2026, 12, 1);
        return order;
    }

    static Customer NewCustomer(ShopWorkspace ws, string name)
    {
        var customer = (Customer)ws.CreateObject("Customer");
        customer.Name = name;
        return customer;
    }

    [Fact]
    public void CreateChangeDeleteCommitAndRevert()
    {
        var db = TestDb.Create("objects");
        var ws = TestDb.Connect(db);
        var alice = NewCustomer(ws, "Alice");
        var first = NewOrder(ws, alice, 10);
        var second = NewOrder(ws, alice, 20);
        // Ids stay null until commit; Alice then gets 2 because the walk-in constant holds 1,
        // while orders count from 1 on their own.
        Assert.Null(alice.Id);

        Assert.True(ws.Commit());
        Assert.Equal(2, alice.Id);
        Assert.Equal(new object[] { 1, 2 }, new[] { first.Id, second.Id }.OrderBy(id => id));
        Assert.True(alice.IsLoaded);
        var version = alice.ALBELORVersion;

        alice.City = "Lyon";
        second.Amount = 25;
        ws.Delete(first);
        ws.Commit();
        // A change raises ALBELORVersion, and the object's version equals the newest row stored
        // for it.
        Assert.True(alice.ALBELORVersion > version);
        Assert.Equal(alice.ALBELORVersion, TestDb.Rows(db, "select max(ALBELORVersion) from Customer where Id = @p0", 2)[0][0]);
        Assert.Equal(new object[] { second.Id, 25m }, TestDb.Rows(db, "select Id, Amount from `Order`").Single());

        var pending = NewOrder(ws, alice, 30);
        var alone = NewOrder(ws, alice, 40);
        // Committing a given list writes only alone; pending stays created and unsaved, so two
        // order rows exist.
        Assert.True(ws.Commit(new[] { alone }));
        Assert.True(pending.IsCreated);
        Assert.Equal(2, TestDb.Rows(db, "select Id from `Order`").Count);

        second.Amount = 99;
        // Revert restores a loaded object to its stored values and clears a new object's dirty
        // state, so second still reads 25 after the next commit.
        second.Revert();
        pending.Revert();
        Assert.True(second.IsLoaded);
        Assert.False(pending.IsDirty);
        ws.Commit();
        Assert.Equal(25m, TestDb.Rows(db, "select Amount from `Order` where Id = @p0", second.Id)[0][0]);

        var again = TestDb.Connect(TestDb.Reopen(db));
        var next = NewOrder(again, null, 1);
        again.Commit();
        // A new connection continues the order id counter past alone's id, and an order without a
        // customer is accepted.
        Assert.Equal((int)alone.Id + 1, next.Id);
    }

    [Fact]
    public void LoadsByIdListWhereLazyAndReference()
    {
        var db = TestDb.Create("load");
        var ws = TestDb.Connect(db);
        var alice = NewCustomer(ws, "Alice");
        var orders = new[] { NewOrder(ws, alice, 5), NewOrder(ws, alice, 15), NewOrder(ws, ws.Constants.Customer.WalkIn, 25) };
        ws.Commit();
        // Within one workspace GetObject returns the instance already held; a second connection
        // loads a distinct but equal object.
        Assert.Same(orders[0], ws.Orders.GetObject(orders[0].Id));

        var reader = TestDb.Connect(TestDb.Reopen(db));
        var loaded = (Order)reader.Orders.GetObject(orders[0].Id);
        Assert.NotSame(orders[0], loaded);
        Assert.True(loaded.ObjectIdIsEqual(orders[0]));
        Assert.Empty(loaded.Difference(orders[0]));
        Assert.Equal(5m, loaded.Amount);
        Assert.Equal(new DateTime(2026, 12, 1), loaded.Date);
        Assert.Equal("Alice", loaded.Customer.Name);
        Assert.Null(reader.Orders.GetObject(99));

        Assert.Equal(3, reader.Orders.LoadList().Count);
        // LoadListWhere takes raw SQL for the where and order parts, so a bad column name makes it
        // throw.
        var where = reader.Orders.LoadListWhere("`Amount` > 10", "`Amount` desc");
        Assert.Equal(new[] { 25m, 15m }, where.Cast<Order>().Select(o => o.Amount));
        Assert.ThrowsAny<Exception>(() => reader.Orders.LoadListWhere("`NoSuchColumn` > 10"));

        var lazyReader = TestDb.Connect(TestDb.Reopen(db));
        var lazy = (DataList)lazyReader.Orders.LoadList(DataMapper.LoadModes.Lazy);
        Assert.Equal(3, lazy.Count);
        // A lazy list first holds only ids, and indexing into it loads each object.
        Assert.All(lazy.Cast<object>(), (_, i) => Assert.IsType<int>(lazy.GetObjectOrId(i)));
        Assert.Equal(new[] { 5m, 15m, 25m }, Enumerable.Range(0, 3).Select(i => ((Order)lazy[i]).Amount).OrderBy(a => a));

        // LoadRefList picks the orders whose Customer field points at Alice, leaving out the
        // walk-in's order.
        var ofAlice = reader.Orders.LoadRefList(reader.Customers.GetObject(alice.Id), "Customer");
        Assert.Equal(new[] { 5m, 15m }, Enumerable.Range(0, ofAlice.Count).Select(i => ((Order)ofAlice[i]).Amount).OrderBy(a => a));
        Assert.Equal(2, reader.Customers.GetFullList().Count);
    }

    [Fact]
    public void LoginUserCreatesOnceAndStampsVersionedObjects()
    {
        var db = TestDb.Create("users");
        var ws = TestDb.Connect(db);
        var bob = ws.LoginUser("Bob");
        Assert.Same(bob, ws.User);
        // Logins match names regardless of case and return the same user object, which new objects
        // take as their user.
        Assert.Same(bob, ws.LoginUser("BOB"));
        var customer = NewCustomer(ws, "Carol");
        Assert.Same(bob, customer.User);
        var before = db.GetCurrentDateTime();
        ws.Commit();

        // Commit stamps the row with the user's id and a last date close to the database time.
        var row = TestDb.Rows(db, "select ALBELORLastUser, ALBELORLastDate from Customer where Id = @p0", customer.Id).Single();
        Assert.Equal(((ALBELORUser)bob).Id, row[0]);
        Assert.InRange((DateTime)row[1], before, before.AddMinutes(1));
        var other = TestDb.Connect(TestDb.Reopen(db));
        Assert.Equal(((ALBELORUser)bob).Id, ((ALBELORUser)other.LoginUser("bob")).Id);
        Assert.Single(TestDb.Rows(db, "select Id from ALBELORUser"));
    }

    [Fact]
    public void ConstantsKeepTheirIds()
    {
        var db = TestDb.Create("constants");
        var walkIn = TestDb.Connect(db).Constants.Customer.WalkIn;
        // The walk-in constant is created with Id 1 on first connect and found again, not
        // duplicated, on reopening.
        Assert.Equal(new object[] { 1, "Walk-in customer", "" }, new[] { walkIn.Id, walkIn.Name, walkIn.City });

        var again = TestDb.Connect(TestDb.Reopen(db)).Constants.Customer.WalkIn;
        Assert.NotSame(walkIn, again);
        Assert.Equal(1, again.Id);
        Assert.Equal("Walk-in customer", again.Name);
        Assert.Single(TestDb.Rows(db, "select Id from Customer"));

        var missing = new ShopWorkspace { HistoryEnabled = true, AutoUpdateDatabaseModel = true };
        missing.Constants.Customer = null;
        var ex = Assert.Throws<Exception>(() => missing.Database = TestDb.Reopen(db));
        // A workspace whose constant holder is null fails when the database is attached, naming
        // the missing member.
        Assert.Equal("constants not defined/initialized for ALBELOR.Example.ShopWorkspace.Constants.Customer", ex.Message);
    }
}
