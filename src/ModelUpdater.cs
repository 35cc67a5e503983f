namespace ALBELOR.Data
{
  using System;
  using System.Collections;
  using System.Text;

  using ALBELOR.Sys;

  public class ModelUpdater
  {
    [Flags]
    public enum Modes
    {
      None = 0,
      Check = 1,
      Test = 2,
      Update = 4,
      UpdateAll = 8,
      Script = 32
    };

    const int dbtimeout = 9000;
    static bool ConsoleInfo = false;

    /// <summary>
    /// Separator between columns in generated insert statements, one column per line.
    /// </summary>
    static string sep = ", " + System.Environment.NewLine;

    Database _Database;
    Model _OldModel;
    Model _NewModel;
    bool _CheckOnly;
    bool _TestOnly;
    bool _Script;
    bool _UpdateAll;

    ArrayList _ChangedUnits;

    public ModelUpdater(Database database, Model newmodel)
    {
      _Database = database;
      _NewModel = newmodel;
      _OldModel = _Database.Model;
      // With no stored model an empty one is used, so every table counts as new and has no source
      // data.
      if (_OldModel == null) _OldModel = new Model();
    }

    private bool ListEqual(IList a, IList b)
    {
      if (a == null || b == null) return false;
      int c = a.Count;
      if (c != b.Count) return false;
      for (int i = 0; i < c; i++)
      {
        if ((string)a[i] != (string)b[i]) return false;
      }
      return true;
    }

    void Log(string s)
    {
      // Script mode's output is this log, so it always writes there.
      if (!ConsoleInfo && !_Script) return;
      if (s == null) return;
      System.Diagnostics.Trace.WriteLine(s);
      return;
    }

    void Log(IList s)
    {
      if (s == null) return;
      foreach (string item in s) Log(item);
    }

    public bool Execute(Modes changemode)
    {
      _CheckOnly = (changemode & Modes.Check) != 0;
      // Check implies Test, so a check never renames or drops real tables.
      _TestOnly = (changemode & Modes.Test) != 0 || _CheckOnly;
      // A database flagged with ForceModelUpdate has every table rebuilt by its next update.
      _UpdateAll = (changemode & Modes.UpdateAll) != 0 || _Database.ForceModelUpdate;
      _Script = (changemode & Modes.Script) != 0;
      // A level upgrade forces every table to be rebuilt; a check returns false at once because an
      // update is needed.
      if (LevelNeedsUpdate())
      {
        if (_CheckOnly) return false;
        _UpdateAll = true;
        PrepareLevelUpdate();
      }
      CheckOrUpdateUnits();
      if (_CheckOnly) return (_ChangedUnits.Count == 0);
      ReplaceChangedTables();
      RemoveObsoleteTables();
      if (!_TestOnly && !_Script)
      {
        _Database.ForceModelUpdate = false;
        _Database.ClearConnections();
      }
      return true;
    }

    private void PrepareLevelUpdate()
    {
      // Steps run in order from the stored level up, e.g. level 0 runs step 0 then step 1.
      for (int fromlevel = _OldModel.ALBELORLevel; fromlevel < Model.CurrentALBELORLevel; fromlevel++)
      {
        switch (fromlevel)
        {
          case 0:
            PrepareLevelUpdate0();
            break;

          case 1:
            PrepareLevelUpdate1();
            break;
        }
      }
    }

    private void PrepareLevelUpdate1()
    {
      foreach (Unit unit in _OldModel.Units)
      {
        if (unit.IsTable == false) continue;
        Field vf = unit.VersionField;
        if (vf != null && _Database.TableExists(unit))
        {
          // Every row's version field is set to 1 in each existing table that has one.
          string sql = "update " + _Database.SQLName(unit) + " set " + _Database.SQLName(vf) + " =1";
          _Database.ExecSQL(sql);
        }
      }
    }

    private void PrepareLevelUpdate0()
    {
      Unit versionsunit = _OldModel["ALBELORVersion"];
      // Step 0 expects a unit named ALBELORVersion with a User field in the stored model.
      string userfieldname = _Database.SQLName(versionsunit["User"]);
      string sql = "update " + _Database.SQLName(versionsunit) +
        " set " + userfieldname + "=1" +
        " where " + userfieldname + " is null";
      _Database.ExecSQL(sql);
    }

    private bool LevelNeedsUpdate()
    {
      if (_Database == null) return false;
      int newlevel = _OldModel.ALBELORLevel;
      // A stored level above the current one throws rather than downgrade the database.
      if (newlevel > Model.CurrentALBELORLevel) throw new Exception("database was created with newer albelor and cannot be used with this version!");
      return (newlevel != Model.CurrentALBELORLevel);
    }

    private void CheckOrUpdateUnits()
    {
      // ChangedUnits in jedem Fall leeren
      _ChangedUnits = new ArrayList();
      foreach (Unit newunit in _NewModel.Units)
      {
        if (!newunit.IsTable || newunit.Obsolete || newunit.External) continue;
        string newtablename = TempName(newunit.DbName);
        // die alte Unit finden, im Zweifelsfall noch einen Versuch
        // unter dem evtl gesetzten OldNamen wagen...
        Unit oldunit = _OldModel[newunit.Name];
        // When the old unit is missing or its OldName differs, the lookup is retried under the new
        // unit's OldName.
        if (oldunit == null || oldunit.OldName != newunit.OldName)
          oldunit = _OldModel[newunit.OldName];

        // vergleiche erzeugte SQL alte -> neue
        // dabei SQL-Befehle, die direkt an die Tabelle angeschlossen
        // sind ohne temporären Namen erzeugen
        Database.TableSQLModes mode = Database.TableSQLModes.All;
        IList newsql = _Database.CreateTableSQL(newunit, newtablename, mode);
        // Both sides are generated with the same temporary name so only structural differences
        // make the lists unequal; a table renamed through OldName is changed as well.
        IList oldsql = _Database.CreateTableSQL(oldunit, newtablename, mode);
        if (!ListEqual(newsql, oldsql) || _UpdateAll || oldunit.DbName != newunit.DbName)
        {
          _ChangedUnits.Add(newunit);
          // In check mode the scan stops at the first difference; the caller only needs to know
          // the list is not empty.
          if (_CheckOnly) return;  // eins ist anders bei Check - noch gar nichts machen
          // vorher die alte Tempbank löschen falls existent
          if (!_Script) _Database.DropTable(newtablename);    // need to happen _before_ the anything in here, check the generated SQL!!
          // in jedem Fall inklusive Nonclustered Index anlegen
          newsql = _Database.CreateTableSQL(newunit, newtablename, Database.TableSQLModes.Table);
          // In script mode statements are only logged.
          if (_Script)
          {
            Log(newsql);
          }
          else _Database.ExecSQL(newsql);
          // Daten aus der bisherigen Tabelle einfügen
          if (oldunit == null)
            Log("-- unit " + newunit.Name + " missing in old model.");
          else
          {
            string updatesql = UpgradeUnit(newunit, oldunit, newtablename);
            if (updatesql != null)
            {
              if (_Script)
              {
                Log(updatesql);
              }
              else
              {
                Log(updatesql);
                Log(">" + System.DateTime.Now.ToString());
                // Data is copied only if the old table really exists, with the longer timeout for
                // large tables.
                if (_Database.TableExists(oldunit))
                  _Database.ExecSQL(updatesql, dbtimeout);
                else Log("-- " + oldunit + " missing source data in old db");
                Log("#" + System.DateTime.Now.ToString());
              }
            }
          }
          // Sequence generieren
          newsql = _Database.CreateTableSQL(newunit, newtablename, Database.TableSQLModes.Indexes);
          if (_Script)
          {
            Log(newsql);
          }
          else _Database.ExecSQL(newsql);
        }
      }
    }

    /// <summary>
    /// Runs after all temp tables are built and filled, so old tables are replaced only once every
    /// copy succeeded.
    /// </summary>
    private void ReplaceChangedTables()
    {
      _Database.OpenDesignMode();
      try
      {
        foreach (Unit newunit in _ChangedUnits)
        {
          string tablename = newunit.DbName;
          string oldtablename = newunit.OldName;
          string newtablename = TempName(tablename);
          // In test mode the filled temp table is dropped and the live table is kept.
          if (_TestOnly)
          {
            if (!_Script) _Database.DropTable(newtablename);
          }
          else
          {
            // die alte BioS... löschen, die Neue umbenennen und das Post SQL ablassen
            IList postsql = _Database.CreateTableProcs(newunit);
            if (_Script)
            {
              Log(postsql);
            }
            else
            {
              // The old table is dropped, then the temp table takes the unit's DbName. The live
              // table is found under OldName only until the rename has been done.
              if (_Database.TableExists(tablename)) _Database.DropTable(tablename);
              else if (_Database.TableExists(oldtablename)) _Database.DropTable(oldtablename);
              else Log("-- " + oldtablename + " missing in old db");
              _Database.RenameTable(newtablename, tablename);
              _Database.ExecSQL(postsql);
            }
          }
        }
      }
      finally
      {
        _Database.CloseDesignMode();
      }
    }

    private void RemoveObsoleteTables()
    {
      foreach (Unit oldunit in _OldModel.Units)
      {
        string tablename = oldunit.DbName;
        // Old tables whose DbName is absent from the new model are dropped; in script mode nothing
        // is logged or dropped.
        if (_NewModel.UnitByDbName(tablename) == null)
        {
          // die alte Tabelle löschen
          if (!_Script)
          {
            Log("delete obsolete table " + tablename);
            if (!_TestOnly) _Database.DropTable(tablename);
          }
        }
      }
    }

    private static string TempName(string s)
    {
      // Temp tables are named by appending '#', e.g. Orders becomes Orders#.
      return s + "#";
    }

    private string UpgradeUnit(Unit unit, Unit oldunit, string tablename)
    {
      if (!oldunit.IsTable) return null;
      bool identInsert = false;
      StringBuilder fields = new StringBuilder();
      StringBuilder oldfields = new StringBuilder();
      string oldfieldname;
      int ccount = 0;
      foreach (Field f in unit.Fields)
      {
        oldfieldname = null;
        if (!f.IsColumn) continue;
        Field of = oldunit[f.Name];
        // Feld von altem Namen versuchen
        if (of == null || of.OldName != f.OldName) of = oldunit[f.OldName];
        // Feld unter selbem Namen sucht nicht noch mal...
        if (of == null || !of.IsColumn)
        {
          System.Diagnostics.Trace.WriteLine("Field " + unit.Name + "." + f.Name + (f.Name != f.OldName ? "[" + f.OldName + "]" : "") + " missing in old unit " + oldunit.Name);
        }
        if (of != null && of.IsColumn)
        {
          if (FieldTypesConvertible(f, of)) oldfieldname = _Database.SQLFullName(of);
          else System.Diagnostics.Trace.WriteLine("Field " + unit.Name + "." + f.Name + (f.Name != f.OldName ? "[" + f.OldName + "]" : "") + " cannot be converted because of mismatching types");
        }
        if (oldfieldname != null)
        {
          // The separator goes before every column except the first, keeping the two lists
          // aligned.
          if (ccount++ > 0)
          {
            fields.Append(sep);
            oldfields.Append(sep);
          }
          fields.Append(_Database.SQLName(f));
          oldfields.Append(oldfieldname);
          // Copying an auto-counter column needs explicit identity values, hence the wrapped
          // statement below.
          if (f.IsAutoCounter) identInsert = true;
        }
      }
      // Returns null when nothing can be copied, and the caller then skips the copy.
      if (ccount == 0)
      {
        Log("-- No fields to copy for unit " + unit.Name);
        return null;
      }

      string oldtablename = _Database.SQLName(oldunit);
      string where = string.Empty;

      string sql = "insert into " + _Database.SQLName(tablename)
        + System.Environment.NewLine + " ("
        + System.Environment.NewLine + fields.ToString()
        + System.Environment.NewLine + " )  select "
        + oldfields.ToString()
        + System.Environment.NewLine + " from " + oldtablename;
      if (where != string.Empty) sql += " where " + where;
      if (identInsert && unit.HasDatabaseIdentity)
        sql = _Database.IdentSQL(tablename, sql);
      return sql;
    }

    /// <summary>
    /// if the type is compatible enough to be used in an update sql statement
    /// </summary>
    private bool FieldTypesConvertible(Field newfield, Field oldfield)
    {
      string f1 = Tools.NullEmpty(newfield.Type).ToLower();
      string f2 = Tools.NullEmpty(oldfield.Type).ToLower();
      if (f1 == f2) return true;
      // Only string to text counts as convertible besides an exact type match.
      if (f1 == "text" && f2 == "string") return true;
      return false;
    }


  }
}
