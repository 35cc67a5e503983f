using ALBELOR.Data;
using Xunit;

public class ModelXmlTests
{
    /// <summary>
    /// Data files sit in a Data folder next to the test assembly.
    /// </summary>
    static string DataPath(string name) => Path.Combine(AppContext.BaseDirectory, "Data", name);

    static Model FromString(string units) =>
        Load("<model id=\"M\" acllevel=\"2\">" + units + "</model>");

    static Model Load(string xml)
    {
        var model = new Model();
        model.LoadFromXMLString(xml);
        return model;
    }

    [Fact]
    public void LoadsFromFileStringAndResource()
    {
        var fromFile = new Model();
        fromFile.LoadFromXml(DataPath("Shop.xml"));
        var fromRes = new Model();
        fromRes.LoadFromRes("Shop.xml");
        var fromString = Load(File.ReadAllText(DataPath("Shop.xml")));

        // File, resource and string must all yield the same model.
        foreach (var model in new[] { fromFile, fromRes, fromString })
        {
            Assert.Equal("Shop", model.Name);
            Assert.Equal(2, model.ALBELORLevel);
            // Unit lookup by name ignores case.
            Assert.Equal(Unit.Versioning.History, model["customer"].Versioned);
        }
        Assert.StartsWith(DataPath("Shop.xml") + ":7: ", fromFile["Customer"].ToString());
    }

    [Fact]
    public void UnitErrorFromFileNamesFileAndLine()
    {
        // Errors from a file are prefixed with its name and line.
        var ex = Assert.Throws<Exception>(() => new Model().LoadFromXml(DataPath("UnknownType.xml")));
        Assert.Contains("UnknownType.xml:4: Customer.Name [nosuchtype] has unknown type", ex.Message);
        // A missing file surfaces as an IOException, not a model error.
        Assert.ThrowsAny<IOException>(() => new Model().LoadFromXml(DataPath("NoSuchModel.xml")));
    }

    [Fact]
    public void CompleteAddsHistoryFieldsAndIndexes()
    {
        var model = Load(File.ReadAllText(DataPath("Shop.xml")));
        model.Complete();
        var customer = model["Customer"];

        // Complete inserts the history fields right after Id, ahead of the declared fields.
        Assert.Equal(new[] { "Id", "ALBELORVersion", "ALBELORLastUser", "ALBELORLastDate", "ALBELORExpiryDate", "Name" },
            customer.Fields.Select(f => f.Name));
        Assert.Same(model["ALBELORUser"], customer.LastUserField.RefUnit);
        // Expiry defaults to the far-future date that marks the current version.
        Assert.Equal("01/01/9999", customer.ExpiryDateField.DefaultVal);
        var pk = customer.Indexes.Single(i => i.Primary);
        // The key includes the version, so one Id can have many rows.
        Assert.Equal(new[] { "Id", "ALBELORVersion" }, pk.Fields.Cast<Field>().Select(f => f.Name));
        var dateIndex = customer.Indexes.Single(i => i.Name == "ALBELORDateIndex");
        Assert.Equal(new[] { "ALBELORExpiryDate", "ALBELORLastDate" }, dateIndex.Fields.Cast<Field>().Select(f => f.Name));
        // a unit without versioning gets only its primary key
        Assert.Equal(new[] { "Id", "UserName" }, model["ALBELORUser"].Fields.Select(f => f.Name));
    }

    /// <summary>
    /// Each case throws while loading, before Complete is called.
    /// </summary>
    [Theory]
    [InlineData("<table id=\"A\"><field id=\"Id\" type=\"id\"/><field id=\"X\" type=\"nosuch\"/></table>", "A.X [nosuch] has unknown type")]
    [InlineData("<table id=\"A\"><field id=\"Id\" type=\"id\"/><field id=\"X\" type=\"int\"/><field id=\"x\" type=\"string\"/></table>", "A.x [string]: 2 fields with same name")]
    [InlineData("<table id=\"A\" extends=\"B\" extensionid=\"1\"><field id=\"Id\" type=\"id\"/></table>", "missing base unit B for extension with A")]
    [InlineData("<table id=\"B\"><field id=\"Id\" type=\"id\"/></table><table id=\"A\" extends=\"B\"/>", "missing extentid for A")]
    public void CheckAndWireRejects(string units, string message)
    {
        var ex = Assert.Throws<Exception>(() => FromString(units));
        Assert.Equal(message, ex.Message);
    }

    [Fact]
    public void GenXmlRoundTrips()
    {
        var model = Load(File.ReadAllText(DataPath("Shop.xml")));
        model.Complete();
        var xml = model.ToString();

        var reloaded = Load(xml);

        // Reloading the generated XML reproduces it exactly and keeps the 6 completed Customer
        // fields.
        Assert.Equal(xml, reloaded.ToString());
        Assert.Equal(6, reloaded["Customer"].Fields.Count);

        // an extension unit keeps its id, a field its alias and mode
        var extended = Load(FromString("<table id=\"B\"><field id=\"Id\" type=\"id\"/><field id=\"X\" type=\"string\" alias=\"Ex\" mode=\"override\"/></table>" +
                                       "<table id=\"A\" extends=\"B\" extensionid=\"3\"/>").ToString());
        Assert.Equal(3, extended["A"].ExtensionId);
        Assert.Equal(("Ex", Field.Modes.Override), (extended["B"]["X"].Alias, extended["B"]["X"].Mode));
    }
}
