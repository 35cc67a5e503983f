using ALBELOR.Data;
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
        writer.WriteElementInt("Zero", 0);
        writer.WriteElementDecimal("Decimal", 12.5m);
        writer.WriteElementDateTime("Date", date);
        writer.WriteElementBool("Bool", true);
        writer.WriteElementEnd("Values");
        var xml = writer.ToString();
        Assert.Contains("<Text>a&lt;b&gt;&amp;&apos;&quote;c</Text>", xml);

        var reader = new XMLReader(xml, null);
        reader.ReadElementStart("Values");
        Assert.Equal("Text", reader.ElementName);
        Assert.Equal("a<b>&'\"c", reader.ReadString());
        Assert.Equal(42, reader.ReadInt());
        Assert.Equal(12.5m, reader.ReadDecimal());
        Assert.Equal(date, reader.ReadDateTime());
        Assert.True(reader.ReadBool());
        Assert.Null(reader.ElementName);
        reader.ReadElementEnd("Values");
    }

    [Fact]
    public void UnknownEscapeIsAnError()
    {
        var reader = new XMLReader("<Text>a&nbsp;b</Text>", null);
        var ex = Assert.Throws<Exception>(() => reader.ReadString());
        Assert.Equal("unhandled special nbsp", ex.Message);
    }
}
