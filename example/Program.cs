using ALBELOR.Data;

namespace ALBELOR.Example;

/// <summary>
/// Connects to the MariaDB database named by the connection string in the first argument,
/// logs a user in, creates customers and orders, commits, and prints what it reads back.
/// </summary>
public static class Program
{
    public static void Main(string[] args)
    {
        var db = new MySqlDatabase(args[0]);
        db.Create();
        var ws = new ShopWorkspace { HistoryEnabled = true, AutoUpdateDatabaseModel = true };
        ws.Database = db;
        var user = ws.LoginUser("admin");

        var alice = (Customer)ws.Customers.CreateObject();
        alice.Name = "Alice";
        alice.City = "Lyon";
        foreach (var (customer, amount) in new[] { (alice, 12.50m), (ws.Constants.Customer.WalkIn, 3.20m) })
        {
            var order = (Order)ws.Orders.CreateObject();
            order.Customer = customer;
            order.Date = DateTime.Today;
            order.Amount = amount;
        }
        ws.Commit();

        var reader = new ShopWorkspace { HistoryEnabled = true };
        reader.Database = new MySqlDatabase(args[0]);
        Console.WriteLine("user " + user.UserName);
        foreach (Customer customer in reader.Customers.LoadList())
            Console.WriteLine($"customer #{customer.Id} {customer.Name} v{customer.ALBELORVersion} by {customer.User?.UserName}");
        foreach (Order order in reader.Orders.LoadList())
            Console.WriteLine($"order #{order.Id} {order.Customer.Name} {order.Date:yyyy-MM-dd} {order.Amount:0.00} {order.State}");
    }
}
