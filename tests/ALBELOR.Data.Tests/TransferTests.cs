using System.Collections.Concurrent;
using System.Diagnostics;
using ALBELOR.Data;
using ALBELOR.Example;
using Xunit;

public class TransferTests
{
    // Source data without users: two customers besides the walk-in and an order of each.
    static ShopWorkspace Source(string name)
    {
        var ws = TestDb.Connect(TestDb.Create(name));
        foreach (var (customerName, amount) in new[] { ("Alice", 10m), ("Bob", 20m) })
        {
            var customer = (Customer)ws.Customers.CreateObject();
            customer.Name = customerName;
            var order = (Order)ws.Orders.CreateObject();
            order.Customer = customer;
            order.Amount = amount;
        }
        ws.Commit();
        return ws;
    }

    static string[] Orders(Database db) =>
        TestDb.Connect(TestDb.Reopen(db)).Orders.LoadList().Cast<Order>().Select(o => o.Id + " " + o.Customer.Name + " " + o.Amount).OrderBy(s => s).ToArray();

    [Fact]
    public void TransferCopiesUnitsAndExportsXml()
    {
        var source = Source("transfer_src");
        var dest = TestDb.Connect(TestDb.Create("transfer_dst"));
        dest.LoginUser("dest");

        Workspace.Transfer(source, dest);

        Assert.Equal(Orders(source.Database), Orders(dest.Database));
        Assert.Equal(3, TestDb.Rows(dest.Database, "select Id from Customer").Count);
        Assert.Empty(TestDb.Rows(dest.Database, "select Id from ALBELORUser"));
        var next = (Order)dest.Orders.CreateObject();
        dest.Commit();
        Assert.Equal(3, next.Id);

        var text = new MemoryStream();
        using (var writer = new StreamWriter(text))
            Workspace.ExportXml(source, writer, m => m.Unit.Name != "Order");
        var xml = System.Text.Encoding.UTF8.GetString(text.ToArray());
        Assert.Contains("<Name>Alice</Name>", xml);
        Assert.DoesNotContain("<Order>", xml);

        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
        var ex = Assert.ThrowsAny<Exception>(() => source.ExportTo(file));
        Assert.Equal("file databases are not supported on non windows platforms", ex.Message);
#if NET
        Assert.IsType<NotImplementedException>(ex);
#endif
        ex = Assert.Throws<Exception>(() => source.ImportFrom(file));
        Assert.Equal("database file not found for import: " + file, ex.Message);
        var zip = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".zip");
        File.WriteAllText(zip, "");
        Assert.Throws<NotSupportedException>(() => source.ImportFrom(zip));
    }

    class ThreadErrors : TraceListener
    {
        public readonly ConcurrentQueue<string> Messages = new();
        public override void Write(string message) { }
        public override void WriteLine(string message)
        {
            if (message.StartsWith("thread ") && message.Contains(" ended by "))
                Messages.Enqueue(message);
        }
    }

    [Fact]
    public void ChangeStreamsExportImportAndFlush()
    {
        var errors = new ThreadErrors();
        Trace.Listeners.Add(errors);
        try
        {
            var source = Source("adf_src");
            source.FlushWriterDelay = 10;
            var stream = new MemoryStream();
            Workspace.ExportAdf(source, stream, null);

            // the field Name and City change places, each through its oldname
            var swapped = TestDb.ShopXml.Replace("<field id=\"Name\"", "<field id=\"Place\" oldname=\"Name\"")
                .Replace("<field id=\"City\"", "<field id=\"Name\" oldname=\"City\"").Replace("\"Place\"", "\"City\"");
            var dest = TestDb.Connect(TestDb.Create("adf_dst"), ws: new ModelWorkspace(swapped));
            dest.FlushWriterDelay = 10;
            Workspace.ImportAdf(dest, new MemoryStream(stream.ToArray()));

            foreach (var id in new object[] { 1, 2 })
            {
                Order sent = (Order)source.Orders[id], received = (Order)dest.Orders[id];
                Assert.Equal(sent.Amount, received.Amount);
                Assert.Equal(sent.Customer.Id, received.Customer.Id);
                Assert.Equal(sent.Customer.Name, received.Customer.City);
                Assert.Null(received.Customer.Name);
            }

            // a unit and a field that the model no longer has are read past; new ids follow the imported ones
            var smaller = System.Text.RegularExpressions.Regex.Replace(TestDb.ShopXml,
                "<table id=\"Order\">.*?</table>|<field id=\"City\"[^>]*>", "", System.Text.RegularExpressions.RegexOptions.Singleline);
            var without = TestDb.Connect(TestDb.Create("adf_less"), ws: new ModelWorkspace(smaller));
            Workspace.ImportAdf(without, new MemoryStream(stream.ToArray()));
            Assert.Equal(new[] { "Alice", "Bob" }, new object[] { 2, 3 }.Select(id => ((Customer)without.Customers[id]).Name).OrderBy(n => n));
            var next = (Customer)without.Customers.CreateObject();
            without.Commit();
            Assert.Equal(4, next.Id);

            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + Workspace.DataFileExtension);
            var walkIn = source.Constants.Customer.WalkIn;
            var fields = source.Customers.Unit.Fields;
            source.CreateADF(path);
            source.Customers.WriteFieldValue(walkIn, (short)(fields.IndexOf(source.Customers.Unit["Name"]) + 1), "Streamed");
            var deadline = DateTime.Now.AddSeconds(10);
            while (new FileInfo(path).Length == 0 && DateTime.Now < deadline)
                Thread.Sleep(10);
            Assert.NotEqual(0, new FileInfo(path).Length);
            source.FlushWriterDelay = 60000;
            Thread.Sleep(50);
            source.Customers.WriteFieldValue(walkIn, (short)(fields.IndexOf(source.Customers.Unit["City"]) + 1), "Harbour");
            source.Dispose();

            var reader = TestDb.Connect(TestDb.Reopen(dest.Database));
            Workspace.ImportAdf(reader, new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            var streamed = reader.Constants.Customer.WalkIn;
            Assert.Equal(new[] { "Streamed", "Harbour" }, new[] { streamed.Name, streamed.City });

            // a workspace that streams to its own file and imports a stream keeps its pending records: Dispose writes them to a new file
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            var streaming = TestDb.Connect(TestDb.Reopen(source.Database));
            (streaming.DataDirectory, streaming.FlushWriterDelay) = (dir, 60000);
            streaming.CreateADF(Path.Combine(dir, "own" + Workspace.DataFileExtension));
            streaming.Customers.WriteFieldValue(streaming.Constants.Customer.WalkIn, (short)(fields.IndexOf(source.Customers.Unit["Name"]) + 1), "Pending");
            Workspace.ImportAdf(streaming, new MemoryStream(stream.ToArray()));
            streaming.Dispose();
            var pending = TestDb.Connect(TestDb.Reopen(source.Database));
            Workspace.ImportAdf(pending, File.OpenRead(Directory.GetFiles(dir).Single(f => !f.EndsWith("own" + Workspace.DataFileExtension))));
            Assert.Equal("Pending", pending.Constants.Customer.WalkIn.Name);

            Thread.Sleep(200);
            Assert.Equal("", string.Join("\n", errors.Messages));
        }
        finally
        {
            Trace.Listeners.Remove(errors);
        }
    }
}
