/*
 * Holds one mapper's items with four separate commands, one each for insert, delete, update and
 * expiry update, so mixed states can be written in one pass. Commit builds none of these commands
 * itself.
 */
namespace ALBELOR.Data
{
  using System.Data;
  using System.Collections;

  public class DbMultiCommandContext
  {
    public DataMapper Mapper;
    public IDbTransaction Transaction;
    public IDbCommand Insert;
    public IDbCommand Delete;
    public IDbCommand Update;
    public IDbCommand UpdateExpiry;
    public IList Items = new ArrayList();

    public DbMultiCommandContext(DataMapper mapper)
    {
      Mapper = mapper;
    }

    public void Release(Database db)
    {
      // Each command is released to the database and cleared. Nothing is released when db is null.
      if (db == null) return;
      db.ReleaseCommand(Insert);
      Insert = null;
      db.ReleaseCommand(Delete);
      Delete = null;
      db.ReleaseCommand(Update);
      Update = null;
      db.ReleaseCommand(UpdateExpiry);
      UpdateExpiry = null;
    }

    internal void Commit(IDbTransaction trans)
    {
      Transaction = trans;
      Mapper.Commit(this);
    }

    internal void InitObjectIDs()
    {
      Mapper.InitObjectIDs(Items);
    }
  }
}
