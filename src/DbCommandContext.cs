/*
 * Collects the items of one object state for a mapper and picks the prepared statement matching
 * that state. Commit builds a command from that statement inside the given transaction and hands
 * this context to the mapper's Commit.
 */
namespace ALBELOR.Data
{
  using System.Data;
  using System.Collections;

  public class DbCommandContext
  {
    public DataObjectStates State;
    public ParameterSQL ParamSQL;
    public DataMapper Mapper;
    public IDbTransaction Transaction;
    public IDbCommand Command;
    public int ProcessedItemsCount;
    public IList Items = new ArrayList();

    public DbCommandContext(DataMapper mapper, DataObjectStates state)
    {
      Mapper = mapper;
      State = state;
      // Archived maps to the expiry update and both created states to the insert. Any other state
      // leaves ParamSQL null, so Commit builds no command.
      switch (state)
      {
        case DataObjectStates.Archived:
          ParamSQL = Mapper.UpdateExpiryParamSQL;
          break;

        case DataObjectStates.RawCreated:
        case DataObjectStates.Created:
          ParamSQL = Mapper.InsertParamSQL;
          break;

        case DataObjectStates.Changed:
          ParamSQL = Mapper.UpdateParamSQL;
          break;

        case DataObjectStates.Deleted:
          ParamSQL = Mapper.DeleteParamSQL;
          break;
      }
    }

    public void Release(Database db)
    {
      if (db == null) return;
      db.ReleaseCommand(Command);
      // Clearing the field makes the next Commit build a fresh command.
      Command = null;
    }

    internal void Commit(IDbTransaction trans)
    {
      Transaction = trans;
      // The command is built only once and reused by later commits until Release clears it.
      if (Command == null && ParamSQL != null) Command = ParamSQL.GetCommand(Transaction);
      Mapper.Commit(this);
    }

    internal void InitObjectIDs()
    {
      Mapper.InitObjectIDs(Items);
    }
  }
}
