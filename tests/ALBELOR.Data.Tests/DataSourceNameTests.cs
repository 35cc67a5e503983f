/*
 * Checks parsing and rebuilding of a semicolon-separated connection string whose keys are looked
 * up regardless of case.
 */
using ALBELOR.Data;
using Xunit;

public class DataSourceNameTests
{
    [Fact]
    public void ParsesAndRebuilds()
    {
        var dsn = new DataSourceName("Data Source=|DataDirectory|shop.db;Password=a=b;Pooling");

        Assert.True(DataSourceName.IsDSN(dsn.DSN));
        // The password keeps "a=b", so only the first equals sign splits key from value; a bare
        // key reads as an empty string and an absent key as null.
        Assert.Equal("a=b", dsn["PASSWORD"]);
        Assert.Equal("", dsn["pooling"]);
        Assert.Null(dsn["user"]);
        Assert.Equal("shop.db", dsn.FilePath);

        var built = new DataSourceName();
        built["Server"] = "127.0.0.1";
        built["Pooling"] = "";
        // The rebuilt string has lowercased keys, and an empty value writes the key alone.
        Assert.Equal("server=127.0.0.1;pooling", built.DSN);
    }
}
