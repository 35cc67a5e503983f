namespace ALBELOR.Data;

/// <summary>
/// Sets up a database server instance.
/// </summary>
public interface IDatabaseManager
{
    void InstantiateServer(bool throwIfExists = false);
}
