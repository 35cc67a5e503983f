/*
 * Exercises the data-folder check of the abstract database manager through a minimal subclass that
 * records what EnsureDataDir returns.
 */
using ALBELOR.Data;
using Xunit;

public class DatabaseManagerTests
{
    /// <summary>
    /// Stores the result of each InstantiateServer call in Created so the test can read it.
    /// </summary>
    class Manager : AbstractDatabaseManager
    {
        public string Created;
        public override void InstantiateServer(bool throwIfExists = false) => Created = EnsureDataDir(throwIfExists);
    }

    [Fact]
    public void EnsureDataDirCreatesOnlyAnEmptyFolder()
    {
        var manager = new Manager { BasePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()) };
        var dataDir = Path.Combine(manager.BasePath, "data");

        // A missing data folder is created and an existing empty one is accepted; both calls
        // return its path.
        manager.InstantiateServer();
        Assert.Equal(dataDir, manager.Created);
        Assert.True(Directory.Exists(dataDir));

        manager.InstantiateServer();
        Assert.Equal(dataDir, manager.Created);

        File.WriteAllText(Path.Combine(dataDir, "db"), "");
        // Once the folder holds a file, the call returns null without throwing, unless
        // throwIfExists is true, in which case it throws a plain Exception naming the folder.
        manager.InstantiateServer();
        Assert.Null(manager.Created);
        var ex = Assert.Throws<Exception>(() => manager.InstantiateServer(true));
        Assert.Equal("directory " + dataDir + " exists and has files", ex.Message);
        Directory.Delete(manager.BasePath, true);
    }
}
