/*
 * Writes an order and a customer through the example workspace, reads the rows back with
 * DataImport.ImportList straight from the tables, and then checks the import code DataImport
 * generates. The generated code is tested twice over: by text, and by calling each Get method it
 * names on DataImport.
 */
using System.Text.RegularExpressions;
using ALBELOR.Data;
using ALBELOR.Example;
using Xunit;

public class DataImportTests
{
    [Fact]
    public void ImportsRowsAndGeneratesCode()
    {
        var db = TestDb.Create("import");
        var ws = TestDb.Connect(db);
        var order = (Order)ws.Orders.CreateObject();
        // Only Amount is set, so the expected row is (0, Common.DateTimeNull, 4m, false): the
        // missing Customer reads as 0 and the unset Date as DateTimeNull.
        order.Amount = 4;
        ((Customer)ws.Customers.CreateObject()).Name = "Nameless City";
        ws.Commit();

        Assert.Equal((0, Common.DateTimeNull, 4m, false),
            DataImport.ImportList(db, "Order", i => (i.GetInt("Customer"), i.GetDateTime("Date"), i.GetDecimal("Amount"), i.GetBoolean("Paid"))).Single());
        // Neither customer has a City, so each string ends in a space; the ordering puts Nameless
        // City before the Walk-in customer row, which the test expects beside the new one.
        Assert.Equal(new[] { "Nameless City ", "Walk-in customer " },
            DataImport.ImportList(db, "Customer", i => i.GetString("Name") + " " + (i.GetString("City") ?? "")).OrderBy(s => s));
        // null differs from "", so First returns the first City, and the assertion checks that a
        // NULL column reads as null, not as an empty string.
        Assert.Null(DataImport.ImportList(db, "Customer", i => i.GetString("City")).First(c => c != ""));

        string code;
        using (var import = new DataImport(db, DataImport.Modes.TableStructure, "Order"))
        {
            // The overload with null and false is used for the code checks below, while the
            // shorter overload is checked for the constructor taking a Workspace.
            code = import.GenerateClass("Order", null, false);
            Assert.Contains("public Order( Workspace ws ) : base( ws ) {}", import.GenerateClass("Order"));
        }
        var calls = Regex.Matches(code, @"import\.(Get\w+)\(").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
        // The calls follow the select order checked below, Id, Amount, Customer, Date, Paid and
        // State: Customer and State, a reference and an enum, are both read with GetInt32.
        Assert.Equal(new[] { "GetInt32", "GetDecimal", "GetInt32", "GetDateTime", "GetBoolean", "GetInt32" }, calls);
        // Each named call must exist on DataImport with an int parameter, or the generated code
        // would not compile.
        Assert.All(calls, call => Assert.NotNull(typeof(DataImport).GetMethod(call, new[] { typeof(int) })));
        Assert.Contains("SQLSelect=\"SELECT `Id`, `Amount`, `Customer`, `Date`, `Paid`, `State` FROM `Order`\"", code);

        // Tables mode gives one array per table, ALBELORProp included because Create made it.
        var workspaceCode = DataImport.GenerateImportClassCode("Shop.Import", db, null, DataImport.GenerateMode.Tables);
        foreach (var table in new[] { "ALBELORProp", "ALBELORUser", "Customer", "Order" })
            Assert.Contains($"public {table}[] {table};", workspaceCode);
        // with a column left out, the generated import reads the class's own select, in both templates
        foreach (var (mode, import) in new[]
                 {
                     (DataImport.GenerateMode.Tables, "ImportList( db, global::Shop.Import.Order.SQLSelect, imp => new Order(imp), DataImport.Modes.SQL )"),
                     (DataImport.GenerateMode.Tables | DataImport.GenerateMode.Persistable, "DataImport( db, DataImport.Modes.SQL, global::Shop.Import.Order.SQLSelect )")
                 })
            Assert.Contains(import, DataImport.GenerateImportClassCode("Shop.Import", db, (t, c) => t == "Order" && c != "Customer", mode));

        // an explicit statement is the class's select as it is
        Assert.Contains("SQLSelect=\"select `Name` from Customer\"",
            DataImport.GenerateImportClassCode("Shop.Import", db, null, 0, new[] { "select `Name` from Customer" }));

        // Explicit statements with mode 0 are accepted above, but together with Tables they throw
        // this message.
        var ex = Assert.Throws<Exception>(() =>
            DataImport.GenerateImportClassCode("Shop.Import", db, null, DataImport.GenerateMode.Tables, new[] { "select 1" }));
        Assert.Equal("cannot mix explicit sources and implicit generatemodes for tables/views", ex.Message);
    }
}
