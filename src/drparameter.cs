/*
 * Builds the SQL text for one unit and one statement kind. BuildPart joins column fragments, and
 * in parameter modes it appends each used field's index to FieldRef, so placeholder i belongs to
 * field FieldRef[i]. GetCommand later turns that mapping into typed parameters. ParameterHelper
 * converts values for parameters, mapping null and pre-1900 dates to defaults or DBNull.
 */
namespace ALBELOR.Data
{
  using System;
  using System.Collections.Generic;
  using System.Data;
  using System.Diagnostics;
  using ALBELOR.Sys;
  using System.Text;

  /// <summary>
  /// Parameterized SQL
  /// </summary>
  public class ParameterSQL
  {
    public string SQL;
    /// <summary>
    /// Maps parameter position to an index in Unit.Fields. Entries accumulate across BuildPart
    /// calls in the order their placeholders appear in SQL.
    /// </summary>
    public int[] FieldRef;

    private const string commasep = ", ";
    private const string andsep = " and ";
    private const string eq = "=";
    private const string lessoreq = "<=";
    private const string greateroreq = ">=";
    private const string less = "<";
    private const string greater = ">";

    private enum FieldSelection
    {
      All,
      AllButId,
      Id,
      AllButAutoId,
      IdAndVersion,
      ExpiryDate
    };

    private const string minus = "-";

    private enum NameParMode
    {
      Name,
      Parameter,
      NameWithTable,
      NameOpParameter,
      NameOpValue
    };

    public enum Typ
    {
      Select,
      Insert,
      Update,
      Delete,
      SelectId,
      DeleteAll,
      UpdateExpiry
    };

    public Unit Unit;
    public Database Database;


    public string Tablename;

    public ParameterSQL(Database db, Unit unit, Typ typ)
    {
      Unit = unit;
      Tablename = db.SQLPrefixTableName(Unit);
      Database = db;
      switch (typ)
      {
        case Typ.Select: BuildSelect();
          break;

        case Typ.Insert: BuildInsert();
          break;

        case Typ.Update: BuildUpdate();
          break;

        case Typ.Delete: BuildDelete();
          break;

        case Typ.SelectId: BuildSelectId();
          break;

        case Typ.DeleteAll: BuildDeleteAll();
          break;

        case Typ.UpdateExpiry: BuildUpdateExpiry();
          break;
      }
    }

    private void BuildUpdateExpiry()
    {
      string p1 = BuildPart(FieldSelection.ExpiryDate, NameParMode.NameOpParameter,
        commasep, eq, null);
      string p2 = BuildPart(FieldSelection.IdAndVersion, NameParMode.NameOpParameter,
        andsep, eq, null);
      // With fields Id, Version, Expiry, the expiry gets parameter 0, then id gets 1 and version
      // gets 2, giving FieldRef [2,0,1].
      SQL = "update " + Tablename + " set " + p1 + " where " + p2;
    }

    public IDbCommand GetCommand(IDbTransaction trans)
    {
      IDbCommand command = Database.GetCommand(SQL, trans);
      List<Field> fields = Unit.Fields;
      // Parameter i takes the DbType and Required flag of field FieldRef[i], matching placeholder
      // i in SQL.
      int l = FieldRef.Length;
      for (int i = 0; i < l; i++)
      {
        // zuletzt behandeltes Feld suchen
        int k = FieldRef[i];
        Field f = fields[k];
        // das Parameter-Objekt zum Command anlegen und mit Typinformation ausstatten
        IDbDataParameter par = Database.GetParameter(i, f.DbType, f.Required);
        command.Parameters.Add(par);
      }
      return command;
    }

    public Field Field(int i)
    {
      // Returns the field bound to parameter i.
      return Unit.Fields[FieldRef[i]];
    }

    private void BuildSelect()
    {
      string fieldpart = BuildPart(FieldSelection.All, NameParMode.Name,
        commasep, eq, null);
      // Name mode records no parameters; an empty FieldRef keeps GetCommand working.
      FieldRef = new int[0];
      SQL = "select " + fieldpart + " from " + Tablename;
    }

    private void BuildSelectId()
    {
      string fieldpart = BuildPart(FieldSelection.Id, NameParMode.Name,
       commasep, eq, null);
      FieldRef = new int[0];
      SQL = "select " + fieldpart + " from " + Tablename;
    }

    public void BuildInsert()
    {
      // Both parts use the same selection, so the column list and the value list line up. Only the
      // Parameter pass records FieldRef. The id column is left out only when the unit has an auto
      // id.
      FieldSelection parmode = (Unit.HasDatabaseIdentity ? FieldSelection.AllButAutoId : FieldSelection.All);
      string fieldpart = BuildPart(parmode, NameParMode.Name, commasep, eq, null);
      string parpart = BuildPart(parmode, NameParMode.Parameter, commasep, eq, null);
      SQL = "insert into " + Tablename + " ( " + fieldpart + " ) values ( " + parpart + " )";
      if (Unit.HasDatabaseIdentity && Database.InsideIdentity != null)
      {
        // InsideIdentity is appended as is to the insert text.
        SQL += Database.InsideIdentity;
      }
    }

    public void BuildUpdate()
    {
      string p1 = BuildPart(FieldSelection.AllButId, NameParMode.NameOpParameter,
        commasep, eq, null);
      string p2 = BuildPart(FieldSelection.Id, NameParMode.NameOpParameter,
         andsep, eq, null);
      // Non-id columns take the first parameter numbers and the id comes last. For example, fields
      // Id, Name, Amount give Name=p0, Amount=p1 where Id=p2, with FieldRef [1,2,0].
      SQL = "update " + Tablename + " set " + p1 + " where " + p2;
    }

    public void BuildDelete()
    {
      string p2 = BuildPart(FieldSelection.Id, NameParMode.NameOpParameter,
        andsep, eq, null);
      // Yields a single id parameter, so FieldRef holds just the id field's index.
      SQL = "delete from " + Tablename + " where " + p2;
    }

    public void BuildDeleteAll()
    {
      // Deletes every row and has no parameters.
      FieldRef = new int[0];
      SQL = "delete from " + Tablename;
    }

    private string BuildPart(FieldSelection fieldsel, NameParMode namepar, string sep, string op, object val)
    {
      StringBuilder sb = new StringBuilder();
      Field idfield = Unit.IDField;
      Field vfield = Unit.VersionField;
      Field xfield = Unit.ExpiryDateField;
      List<Field> fields = Unit.Fields;
      bool haveautoid = Unit.HasAutoId;
      int l = fields.Count;
      int[] newfieldref = null;
      int j = 0;
      if (namepar != NameParMode.Name)
      {
        // In parameter modes the new array keeps the earlier entries, and j continues from their
        // count, so placeholder numbers keep rising across calls. Name mode leaves FieldRef
        // untouched.
        if (FieldRef != null) j = FieldRef.Length;
        newfieldref = new int[j + l];
        if (j > 0) Array.Copy(FieldRef, newfieldref, j);
      }
      for (int i = 0; i < fields.Count; i++)
      {
        Field f = fields[i];
        bool id = (f == idfield);
        bool ver = (f == vfield);
        // Non-column fields are skipped before selection, so they never get a fragment or a
        // parameter.
        if (!f.IsColumn) continue;
        switch (fieldsel)
        {
          case FieldSelection.AllButId: if (id) continue; break;
          case FieldSelection.Id: if (!id) continue; break;
          case FieldSelection.AllButAutoId: if (id && haveautoid) continue; break;
          case FieldSelection.IdAndVersion: if (!id && !ver) continue; break;
          case FieldSelection.ExpiryDate: if (f != xfield) continue; break;
        }
        string part = null;
        string fn = Database.SQLName(f);
        string param = Database.ParamNameSQL(j);
        switch (namepar)
        {
          case NameParMode.NameWithTable: part = Tablename + "." + fn; break;
          case NameParMode.NameOpParameter: part = fn + op + param; break;
          case NameParMode.Name: part = fn; break;
          case NameParMode.Parameter: part = param; break;
          case NameParMode.NameOpValue: part = fn + op + val.ToString(); break;
        }
        // The separator goes only between fragments, never before the first one.
        if (sb.Length > 0) sb.Append(sep);
        sb.Append(part);
        if (newfieldref != null) newfieldref[j++] = i;
      }
      if (newfieldref != null)
      {
        // Trims the array to the slots actually used.
        FieldRef = new int[j];
        Array.Copy(newfieldref, FieldRef, j);
      }
      return sb.ToString();
    }
  }

  /// Static Class for POS unifying the setting of database parameter objects
  public class ParameterHelper
  {
    /// minimum date
    public static DateTime MinDateTime = new DateTime(1900, 1, 1);

    /// <summary>
    /// Limits the unsupported-type trace to the first ten occurrences across all calls.
    /// </summary>
    static int objectnullwarning = 10;

    public static void SetDatetime(IDataParameter par, DateTime val)
    {
      // Dates before 1 Jan 1900, such as DateTime.MinValue, are written as that minimum.
      if (val < MinDateTime) par.Value = MinDateTime; else par.Value = val;
    }

    public static void SetDatetimeNull(IDataParameter par, DateTime val)
    {
      // The same early dates become DBNull instead.
      if (val < MinDateTime) par.Value = DBNull.Value; else par.Value = val;
    }

    public static void SetString(IDataParameter par, string val)
    {
      // A null string is written as empty rather than as DBNull.
      if (val == null) par.Value = string.Empty; else par.Value = val;
    }

    public static void SetStringNull(IDataParameter par, string val)
    {
      if (val == null) par.Value = DBNull.Value; else par.Value = val;
    }

    public static void SetObject(IDataParameter par, object val)
    {
      // A null reference becomes 0, an IDataObject becomes its Id (or DBNull when that is null),
      // and an int is written as itself. Anything else becomes DBNull.
      if (val == null) par.Value = 0;
      else if (val is IDataObject) par.Value = ((IDataObject)val).Id ?? DBNull.Value;
      else if (val is int) par.Value = val;
      else
      {
        par.Value = DBNull.Value;
        if (objectnullwarning > 0)
        {
          objectnullwarning--;
          Trace.WriteLine("warning: object write not implemented for " + Tools.ObjString(val));
        }
      }
    }

    public static void SetObjectNull(IDataParameter par, object val)
    {
      // Differs from SetObject only for null, which becomes DBNull instead of 0.
      if (val == null) par.Value = DBNull.Value;
      else SetObject(par, val);
    }

    public static void SetXmlString(IDataParameter par, object val)
    {
      string s = XmlString(val);
      SetString(par, s);
    }

    public static void SetXmlStringNull(IDataParameter par, object val)
    {
      // A null value becomes DBNull without being serialized.
      string s = val == null ? null : XmlString(val);
      SetStringNull(par, s);
    }

    private static string XmlString(object val)
    {
      XMLWriter w = new XMLWriter();
      w.WriteObject(val);
      return w.ToString();
    }
  }
}
