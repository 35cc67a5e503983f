using ALBELOR.Data;
using Xunit;

public class CodeGenTests
{
#if !NET
    [Entity]
    public class Client
    {
        [Identifier] public int IdClient;
        public string Client_ = "";
        public string ClientText = "";
        public int Status;
    }

    [Entity]
    public class Invoice
    {
        [Identifier] public int IdInvoice;
        public int IdClient;
        [ReadFrom("Amt")] public decimal Amount;
        public int Status;
    }

    // Reflection-only loading exists on .NET Framework (Mono) only.
    [Fact]
    public void LoadsEntitiesAndMapsTypes()
    {
        var ns = new CodeNamespace("Shop");
        ns.Load(typeof(CodeGenTests).Assembly.Location);
        ns.LoadMaps(Path.Combine(AppContext.BaseDirectory, "Data"));
        var client = ns.ClassMap["client"];
        var invoice = ns.ClassMap["invoice"];
        client.Fields.Single(f => f.Name == "Client_").Name = "Client";

        client.MapTypes(ns);
        invoice.MapTypes(ns);

        Assert.Empty(ns.NameMap);
        Assert.Equal(new[] { "Id int", "ClientName string", "ClientText string", "Status StatusKind" },
            client.Fields.Select(f => f.Name + " " + f.Type));
        Assert.Equal(new[] { "Id int", "Client Client", "Amount decimal", "Status int" },
            invoice.Fields.Select(f => f.Name + " " + f.Type));
        Assert.IsType<IdentifierAttribute>(invoice.Fields[0].Attributes[0]);
        Assert.Equal("IdInvoice", ((ReadFromAttribute)invoice.Fields[0].Attributes[1]).Name);
        Assert.Equal("Amt", ((ReadFromAttribute)invoice.Fields[2].Attributes.Single()).Name);
        Assert.Same(client, invoice.Fields[1].FieldClass);
    }
#endif

    [Fact]
    public void TypeNameConverterNamesTypes()
    {
        Assert.Equal("int", TypeNameConverter.TypeName(typeof(int)));
        Assert.Equal("Foo", TypeNameConverter.TypeName("A.B.Foo"));
        Assert.Equal("System.Guid", TypeNameConverter.TypeName("System.Guid"));
        Assert.Equal("0 != dr.GetInt16", TypeNameConverter.GetFunc("bool"));
        Assert.Equal("dr.GetInt64", TypeNameConverter.GetFunc(typeof(long)));
        Assert.Equal("_Unknown_char", TypeNameConverter.GetFunc("char"));
        Assert.Equal(typeof(byte[]), TypeNameConverter.GetCSBaseType("bytes"));
        Assert.Equal(typeof(DateTime), TypeNameConverter.GetCSBaseType("datetime"));
        Assert.Null(TypeNameConverter.GetCSBaseTypeName("char"));
        Assert.Equal("cannot find type for char/char", Assert.Throws<Exception>(() => TypeNameConverter.GetCSBaseType("char")).Message);
        Assert.Equal(new[] { typeof(double), typeof(Guid), typeof(object), typeof(System.Collections.IList) },
            new[] { "double", "guid", "object", "list" }.Select(TypeNameConverter.GetCSBaseType));
        Assert.Equal(new[] { true, true, false }, new[] { "datetime", "guid", "string" }.Select(TypeNameConverter.IsValueType));
    }
}
