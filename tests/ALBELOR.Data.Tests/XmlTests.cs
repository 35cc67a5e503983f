/*
 * Checks that XMLWriter and XMLReader round-trip data: scalar elements read back in written order,
 * the five markup characters are escaped as named entities, and an unknown entity fails. Objects
 * exported from a committed workspace are re-read through a reopened connection, rewritten, and
 * must match the export text. Cross-references inside one document resolve to the same instance,
 * and a parameter's XML string matches the export fragment.
 */
using System.Text;
using ALBELOR.Data;
using ALBELOR.Example;
using Xunit;

public class XmlTests
{
    [Fact]
    public void WriterValuesReadBack()
    {
        var date = new DateTime(2026, 12, 13, 10, 20, 30);
        var writer = new XMLWriter();
        writer.WriteElementStart("Values");
        writer.WriteElementString("Text", "a<b>&'\"c");
        writer.WriteElementInt("Int", 42);
        // No read consumes this element, yet the next read after 42 is expected to return 12.5, so
        // a zero int is not expected back as the next value.
        writer.WriteElementInt("Zero", 0);
        writer.WriteElementDecimal("Decimal", 12.5m);
        writer.WriteElementDateTime("Date", date);
        writer.WriteElementBool("Bool", true);
        writer.WriteElementEnd("Values");
        var xml = writer.ToString();
        Assert.Contains("<Text>a&lt;b&gt;&amp;&apos;&quot;c</Text>", xml);

        // A null workspace is enough here because only scalar values are read.
        var reader = new XMLReader(xml, null);
        reader.ReadElementStart("Values");
        // ElementName names the next element without consuming it.
        Assert.Equal("Text", reader.ElementName);
        Assert.Equal("a<b>&'\"c", reader.ReadString());
        Assert.Equal(42, reader.ReadInt());
        Assert.Equal(12.5m, reader.ReadDecimal());
        Assert.Equal(date, reader.ReadDateTime());
        Assert.True(reader.ReadBool());
        // Once every child has been read, ElementName becomes null before the closing tag.
        Assert.Null(reader.ElementName);
        reader.ReadElementEnd("Values");
    }

    [Fact]
    public void UnknownEscapeIsAnError()
    {
        var reader = new XMLReader("<Text>a&nbsp;b</Text>", null);
        // Only named entities the reader handles are accepted; the message gives the entity name
        // without its ampersand and semicolon.
        var ex = Assert.Throws<Exception>(() => reader.ReadString());
        Assert.Equal("unhandled special nbsp", ex.Message);
    }

    [Fact]
    public void ExportedObjectsReadBackThroughTheWorkspace()
    {
        var ws = TestDb.Connect(TestDb.Create("xml"));
        ws.LoginUser("writer");
        var customer = (Customer)ws.Customers.CreateObject();
        customer.Name = "Tom & \"Jerry's\" <Shop>";
        customer.City = "Lyon";
        var order = (Order)ws.Orders.CreateObject();
        (order.Customer, order.Amount, order.Paid, order.Date, order.State) = (customer, 9.5m, true, new DateTime(2026, 12, 1), OrderState.Shipped);
        ws.Commit();
        var text = new MemoryStream();
        using (var writer = new StreamWriter(text))
            Workspace.ExportXml(ws, writer, null);
        var xml = Encoding.UTF8.GetString(text.ToArray());

        // A second connection to the same database resolves the exported objects' references from
        // stored rows.
        var reader = TestDb.Connect(TestDb.Reopen(ws.Database));
        // The export is a run of sibling elements, so it gets a single root for ReadList.
        var objects = new XMLReader("<All>" + xml + "</All>", reader).ReadList();
        var rewritten = new XMLWriter();
        foreach (DataObject obj in objects)
            obj.WriteXML(rewritten);

        // Trailing whitespace in the export is ignored; the rest must match exactly.
        Assert.Equal(xml.TrimEnd(), rewritten.ToString());
        var read = objects.OfType<Customer>().Single(c => c.Id.Equals(customer.Id));
        Assert.True(read.IsCreated);
        Assert.Equal(customer.Name, read.Name);
        // Starting at the first Order element reads that order alone.
        var readOrder = (Order)XMLReader.ReadObject(reader, xml.Substring(xml.IndexOf("<Order>")));
        Assert.Equal(new object[] { order.Id, customer.Id, 9.5m, true, OrderState.Shipped },
            new object[] { readOrder.Id, readOrder.Customer.Id, readOrder.Amount, readOrder.Paid, readOrder.State });

        // a reference to an object of the same document resolves to it, with no row in the database
        var both = new XMLWriter();
        both.WriteElementList("Objects", new object[] { customer, order });
        var copies = new XMLReader(both.ToString(), TestDb.Connect(TestDb.Create("xml_empty"))).ReadList();
        Assert.Same(copies[0], ((Order)copies[1]).Customer);

        var parameter = ws.Database.GetParameter(0, "text", true);
        ParameterHelper.SetXmlString(parameter, customer);
        Assert.Contains("<Name>Tom &amp; &quot;Jerry&apos;s&quot; &lt;Shop&gt;</Name>", (string)parameter.Value);
        // The parameter holds exactly the customer's fragment from the export.
        Assert.Contains((string)parameter.Value, xml);
    }
}
