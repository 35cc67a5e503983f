/*
 * Unit describes one entry of a model, which is a table, a class or an enum, together with its
 * fields, indexes and constants. LoadFromXml fills it from an XML element, and GenXML writes it
 * back. CheckAndWire resolves the unit named in "extends" through Model, so that unit must already
 * be in the model, and it validates field types, field names and references. Complete then adds
 * generated fields, indexes and a null constant, depending on Model.ALBELORLevel. IDField,
 * IDFieldIndex, RefFields and PseudoIDField are computed on first read and kept. AsOfWhere builds
 * an SQL condition from the expiry and last-date fields for history queries.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace ALBELOR.Data
{
  using ALBELOR.Sys;

  /// <summary>
  /// CompareTo orders units by Name, case-sensitively and with invariant culture; any object that
  /// is not a Unit compares as equal.
  /// </summary>
  public class Unit : IComparable
  {
    /// <summary>
    /// Unit is an alias of Table with value 1, so ParseKind returns the same kind for "table" and
    /// "unit".
    /// </summary>
    public enum Kinds
    {
      None = 0,
      Table = 1, Unit = Table,
      Class = 2,
      Enum = 3
    }

    /// <summary>
    /// Range is 3, the sum of From and Until, so HasFlag in AddValidityFields finds both flags in
    /// it and adds both validity fields.
    /// </summary>
    public enum Validities
    {
      None = 0, From = 1, Until = 2, Range = From + Until
    }

    /// <summary>
    /// True is an alias of Simple, so a version attribute of "true" parses to Simple. Names that
    /// are not members make Enum.Parse throw when the XML is loaded.
    /// </summary>
    public enum Versioning
    {
      None = 0, Simple = 1, True = Simple, History = 2
    }

    public short Id;

    public string Name { get; set; }

    /// <summary>
    /// The getter falls back to Name when nothing is set. GenXML reads this backing field directly,
    /// so a fallback value is never written out as an attribute.
    /// </summary>
    private string _OldName;
    public string OldName
    {
      get { return _OldName ?? Name; }
      set { _OldName = value; }
    }

    private string _Alias;
    public string Alias
    {
      get { return _Alias ?? Name; }
      set { _Alias = value; }
    }

    /// <summary>
    /// When no dbname is set, the name in the database is Name. For example, Name "Order" with no
    /// dbname gives DbName "Order".
    /// </summary>
    private string _DbName;
    public string DbName
    {
      get { return _DbName ?? Name; }
      set { _DbName = value; }
    }

    public bool Hidden;
    public string BaseType { get; set; }
    public string MapperType { get; set; }
    public Versioning Versioned { get; set; }
    public string ExplicitInterface { get; set; }

    public Validities _Validity;
    public Validities Validity
    {
      get { return _Validity; }
      set { _Validity = value; }
    }

    /// <summary>
    /// Kind defaults to Table, so an element without a kind attribute loads as a table.
    /// </summary>
    public Kinds Kind = Kinds.Table;
    public string Comment;
    /// <summary>
    /// ExtendsName holds the name read from XML. CheckAndWire resolves it into ExtendedUnit, which
    /// IsExtension and IDField depend on. Among the extensions of one base unit, ExtensionId must
    /// be non-zero and unique.
    /// </summary>
    public string ExtendsName;
    public Unit ExtendedUnit;
    public int ExtensionId;

    public bool IsExtension { get { return ExtendedUnit != null; } }

    public string ClassName { get { return Name; } }

    /// <summary>
    /// The interface name is "I" followed by Name, so a unit named "Order" gives "IOrder".
    /// </summary>
    public string InterfaceName { get { return InterfaceNamePrefix + ClassName; } }

    public List<Field> Fields = new List<Field>();
    public List<Index> Indexes = new List<Index>();
    public List<Constant> Constants = new List<Constant>();
    public const string InterfaceNamePrefix = "I";
    public FileLocation FileLocation;
    public Model Model;

    /// <summary>
    /// The parse ignores case. When it fails, the out value is the default, so an unknown text such
    /// as "view" yields Kinds.None instead of throwing.
    /// </summary>
    public static Kinds ParseKind(string kindText)
    {
      Kinds kind;
      Enum.TryParse(kindText, true, out kind);
      return kind;
    }

    public static Validities ParseValidity(string validityText)
    {
      Validities val;
      Enum.TryParse(validityText, true, out val);
      return val;
    }

    public bool IsTable { get { return Kind == Kinds.Table; } }
    public bool IsClass { get { return Kind == Kinds.Class; } }
    public bool IsEnum { get { return Kind == Kinds.Enum; } }

    public bool HasConstants { get { return Constants.Count > 0; } }

    /// <summary>
    /// Returns the first index marked Primary, or null when there is none. AddPKForIdField relies
    /// on this null to decide whether to create a key.
    /// </summary>
    private Index PrimaryKey
    {
      get
      {
        foreach (var index in Indexes)
          if (index.Primary) return index;

        return null;
      }
    }

    private Index GetIndex(string name)
    {
      foreach (var index in Indexes)
        if (index.Name == name) return index;

      return null;
    }

    /// <summary>
    /// Field.Unknown marks "not looked up yet", which keeps it apart from null, meaning "looked up,
    /// and no ID field exists". An extension takes the ID field of its base unit. Any other unit
    /// takes the first of its own fields with IsIdField. The result is cached after the first read.
    /// </summary>
    private Field _IDField = Field.Unknown;

    public Field IDField
    {
      get
      {
        if (_IDField == Field.Unknown)
        {
          _IDField = null;
          if (ExtendedUnit != null)
           _IDField= ExtendedUnit.IDField;     
          else        
          foreach (var fld in Fields)
          {
            if (fld.IsIdField)
            {
              _IDField = fld;
              break;
            }
          }
        }
        return _IDField;
      }
    }

    private Field _PseudoIdField;
    public bool HasDatabaseIdentity;

    /// <summary>
    /// The pseudo field is created on demand with Name "*" and points back to this unit. It is
    /// never added to Fields, so name lookups and GenXML do not see it.
    /// </summary>
    public Field PseudoIDField
    {
      get
      {
        if (_PseudoIdField == null)
        {
          _PseudoIdField = new Field();
          _PseudoIdField.Unit = this;
          _PseudoIdField.Name = "*";
        }

        return _PseudoIdField;
      }
    }

    /// <summary>
    /// These lookups go through the case-insensitive name indexer. They return null until the XML
    /// defines the field or Complete adds it.
    /// </summary>
    public Field VersionField
    {
      get
      {
        return this["ALBELORVersion"];
      }
    }

    public Field LastUserField
    {
      get
      {
        return this["ALBELORLastUser"];
      }
    }

    public Field LastDateField
    {
      get
      {
        return this["ALBELORLastDate"];
      }
    }

    public Field ExpiryDateField
    {
      get
      {
        return this["ALBELORExpiryDate"];
      }
    }

    /// <summary>
    /// int.MinValue marks "not computed". IndexOf gives -1 when IDField is null or not in this
    /// unit's own Fields, as for an extension whose ID field belongs to its base unit. The value is
    /// not recomputed when Fields changes later.
    /// </summary>
    private int _IDFieldIndex = int.MinValue;

    public int IDFieldIndex
    {
      get
      {
        if (_IDFieldIndex == int.MinValue)
        {
          _IDFieldIndex = Fields.IndexOf(IDField);
        }
        return _IDFieldIndex;
      }
    }

    public bool HasAutoId
    {
      get
      {
        // A unit without an ID field counts as having no auto ID.
        return IDField?.IsAutoCounter ?? false;
      }
    }

    /// <summary>
    /// Holds every attribute that LoadFromXml does not recognise, with its name lowercased.
    /// Hashtable.Add throws if two attributes differ only in case, such as "Foo" and "foo".
    /// </summary>
    public Hashtable UserProperties = new Hashtable();
    /// <summary>
    /// Both "name" and "id" load into Name, but GenXML always writes "id".
    /// </summary>
    private const string attribute_name = "name";
    private const string attribute_id = "id";
    private const string attribute_oldname = "oldname";
    private const string attribute_alias = "alias";
    private const string attribute_unit = "unit";
    private const string attribute_table = "table";
    private const string attribute_class = "class";
    private const string attribute_enum = "enum";
    private const string attribute_dbname = "dbname";
    private const string attribute_extends = "extends";
    private const string attribute_extensionid = "extensionid";
    private const string attribute_base = "base";
    private const string attribute_mapper = "mapper";
    private const string attribute_identity = "identity";
    private const string attribute_hidden = "hidden";
    private const string attribute_versioned = "version";
    private const string attribute_validity = "valid";
    private const string attribute_kind = "kind";
    private const string attribute_obsolete = "obsolete";
    private const string attribute_external = "external";
    private const string attribute_required = "required";
    private const string attribute_explicitinterface = "explicitinterface";
    private const string attribute_part = "part";
    private const string attribute_autofulltext = "autofulltext";
    private const string ALBELORDateIndex = "ALBELORDateIndex";

    public bool Obsolete;
    public bool External;
    public bool Required;
    public bool AutoFullText;

    /// <summary>
    /// Filled on first read from every field of every unit in Model whose RefUnit is this unit. It
    /// is then cached, so fields added afterwards are not included.
    /// </summary>
    private ArrayList _RefFields;

    public ArrayList RefFields
    {
      get
      {
        if (_RefFields == null)
        {
          FillRefFields();
        }
        return _RefFields;
      }
    }

    private void FillRefFields()
    {
      _RefFields = new ArrayList();
      foreach (var unit in Model.Units)
      {
        foreach (var fld in unit.Fields)
        {
          try
          {
            if (fld.RefUnit == this)
            {
              _RefFields.Add(fld);
            }
          }
          catch (Exception e)
          {
            // The message is traced and the exception is then rethrown unchanged, so the failing
            // lookup still stops the scan.
            Trace.WriteLine(e.Message);
            throw;
          }
        }
      }
    }

    /// <summary>
    /// The new field gets this unit as its owner and is added to Fields before the caller sets its
    /// name or kind.
    /// </summary>
    public Field NewField()
    {
      var newfld = new Field();
      newfld.Unit = this;
      this.Fields.Add(newfld);
      return newfld;
    }

    public Index NewIndex()
    {
      var newIdx = new Index();
      newIdx.Unit = this;
      this.Indexes.Add(newIdx);
      return newIdx;
    }

    /// <summary>
    /// Unlike NewField and NewIndex, the constant is not added to Constants here. LoadXmlConst adds
    /// it only after it has loaded and passed the duplicate check.
    /// </summary>
    public Constant NewConstant()
    {
      var newConst = new Constant();
      return newConst;
    }

    /// <summary>
    /// The element is named after the lowercased Kind, and Name goes into the "id" attribute.
    /// Optional attributes appear only when they differ from their defaults. Fields whose GenXML
    /// returns null are left out. Constants are grouped under a "constants" child that comes after
    /// fields and indexes.
    /// </summary>
    public XmlNode GenXML(XmlDocument doc)
    {
      var kind = Kind.ToString().ToLower();
      var elm = doc.CreateElement(kind);
      elm.SetAttribute(attribute_id, Name);
      // oldname and dbname are written only when they were set and differ from Name. alias, below,
      // is written whenever it was set.
      if (_OldName != null && _OldName != Name)
      {
        elm.SetAttribute(attribute_oldname, _OldName);
      }
      if (_DbName != null && Name != _DbName)
      {
        elm.SetAttribute(attribute_dbname, _DbName);
      }
      if (_Alias != null)
      {
        elm.SetAttribute(attribute_alias, _Alias);
      }
      // extends and extensionid are written only once CheckAndWire has set ExtendedUnit; a unit
      // with only ExtendsName gets neither attribute.
      if (ExtendedUnit != null)
      {
        elm.SetAttribute(attribute_extends, ExtendedUnit.Name);
        elm.SetAttribute(attribute_extensionid, ExtensionId.ToString());
      }
      if (BaseType != null)
      {
        elm.SetAttribute(attribute_base, BaseType);
      }
      if (MapperType != null)
      {
        elm.SetAttribute(attribute_mapper, MapperType);
      }
      if (HasDatabaseIdentity)
      {
        elm.SetAttribute(attribute_identity, "true");
      }
      if (Hidden)
      {
        elm.SetAttribute(attribute_hidden, "true");
      }
      if (Versioned != Versioning.None)
      {
        elm.SetAttribute(attribute_versioned, Versioned.ToString());
      }
      if (Validity != Validities.None)
      {
        elm.SetAttribute(attribute_validity, Validity.ToString());
      }
      if (Obsolete)
      {
        elm.SetAttribute(attribute_obsolete, "true");
      }
      if (External)
      {
        elm.SetAttribute(attribute_external, "true");
      }
      if (Required)
      {
        elm.SetAttribute(attribute_required, "true");
      }
      if (AutoFullText)
      {
        elm.SetAttribute(attribute_autofulltext, "true");
      }

      foreach (Field f in Fields)
      {
        XmlNode fld = f.GenXML(doc);
        if (fld != null)
        {
          elm.AppendChild(fld);
        }
      }

      foreach (Index i in Indexes)
      {
        elm.AppendChild(i.GenXML(doc));
      }

      if (HasConstants)
      {
        var col = doc.CreateElement("constants");
        elm.AppendChild(col);
        foreach (var c in this.Constants)
        {
          col.AppendChild(c.GenXML(doc));

        }
      }

      return elm;
    }

    /// <summary>
    /// Children whose Constant.LoadFromXml returns false are skipped. Any two loaded constants with
    /// the same ID cause an exception naming the unit and the ID.
    /// </summary>
    private void LoadXmlConst(XmlNode nod)
    {
      foreach (XmlNode item in nod.ChildNodes)
      {
        var newConst = NewConstant();
        if (newConst.LoadFromXml(item))
        {
          foreach (var cst in Constants)
          {
            if (cst.ID == newConst.ID)
            {
              throw new Exception("duplicate constant " + Name + "." + newConst.ID);
            }
          }
          this.Constants.Add(newConst);
        }
      }
    }

    /// <summary>
    /// The file location is kept only for XmlPosElement nodes, and LocationText uses it as a prefix
    /// in messages. Attribute names are matched case-insensitively. Boolean.Parse and Int32.Parse
    /// throw on values that are not valid booleans or integers.
    /// </summary>
    public void LoadFromXml(XmlNode nod)
    {
      if (nod is XmlPosElement elm)
      {
        FileLocation = elm.FileLocation;
      }

      foreach (XmlAttribute atr in nod.Attributes)
      {
        switch (atr.Name.ToLower())
        {
          case attribute_name:
          case attribute_id:
            this.Name = atr.Value;
            break;
          case attribute_alias:
            this.Alias = atr.Value;
            break;
          case attribute_oldname:
            this.OldName = atr.Value;
            break;
          case attribute_dbname:
            this.DbName = atr.Value;
            break;
          case attribute_extends:
            this.ExtendsName = atr.Value;
            break;
          case attribute_extensionid:
            this.ExtensionId = Int32.Parse(atr.Value);
            break;
          case attribute_kind:
            this.Kind = ParseKind(atr.Value);
            break;
          case attribute_identity:
            // The assignment happens before the test, so identity="false" is accepted and leaves
            // HasDatabaseIdentity false, while "true" always throws.
            if ((this.HasDatabaseIdentity = Boolean.Parse(atr.Value)))
            {
              throw new Exception("identity insert currently not supported");
            }
            break;
          case attribute_hidden:
            this.Hidden = Boolean.Parse(atr.Value);
            break;
          case attribute_base:
            this.BaseType = atr.Value;
            break;
          case attribute_mapper:
            this.MapperType = atr.Value;
            break;
          case attribute_versioned:
            this.Versioned = (Versioning)Enum.Parse(typeof(Versioning), atr.Value, true);
            break;
          case attribute_validity:
            this.Validity = ParseValidity(atr.Value);
            break;
          case attribute_obsolete:
            this.Obsolete = Boolean.Parse(atr.Value);
            break;
          case attribute_external:
            this.External = Boolean.Parse(atr.Value);
            break;
          case attribute_required:
            this.Required = Boolean.Parse(atr.Value);
            break;
          case attribute_autofulltext:
            this.AutoFullText = bool.Parse(atr.Value);
            break;
          case attribute_explicitinterface:
            this.ExplicitInterface = atr.Value;
            break;
          default:
            this.UserProperties.Add(atr.Name.ToLower(), atr.Value);
            break;
        }
      }
      // Comment nodes are skipped. "index", "constants" and "comment" children are handled by
      // name. Any other child becomes a field whose kind comes from the element name, and names
      // for which Field.ParseKind returns None add nothing.
      foreach (XmlNode xfld in nod.ChildNodes)
      {
        if (!(xfld is XmlComment))
        {
          var fldtyp = xfld.Name.ToLower();

          switch (fldtyp)
          {
            case "index":
              NewIndex().LoadFromXml(xfld);
              continue;
            case "constants":
              LoadXmlConst(xfld);
              continue;
            case "comment":
              Comment = xfld.InnerText;
              continue;
          }

          var fldkind = Field.ParseKind(fldtyp);

          if (fldkind != Field.Kinds.None)
          {
            var f = NewField();
            f.Kind = fldkind;
            f.LoadFromXml(xfld);
          }
        }
      }
    }

    /// <summary>
    /// Which generated fields and indexes are added depends on Model.ALBELORLevel; unknown levels
    /// add nothing. Obsolete units are never completed.
    /// </summary>
    public void Complete()
    {
      if (Obsolete)
        return;

      switch (Model.ALBELORLevel)
      {
        case 0:
          CompleteV0();
          break;
        case 1:
          CompleteV1();
          break;
        case 2:
          CompleteV2();
          break;
        default:
          break;
      }
    }

    /// <summary>
    /// For Range, both flags are present, so ALBELORFrom and ALBELORUntil are both added. A field
    /// that already exists with either name is left as it is.
    /// </summary>
    private void AddValidityFields()
    {
      if (Validity != Validities.None)
      {
        if (Validity.HasFlag(Validities.From))
        {
          AddValidField("ALBELORFrom", "GueltigVon");
        }
        if (Validity.HasFlag(Validities.Until))
        {
          AddValidField("ALBELORUntil", "GueltigBis");
        }
      }
    }

    /// <summary>
    /// Creates an index named "PrimaryKey" over the ID field only when no primary index exists.
    /// Callers check beforehand that IDField is not null.
    /// </summary>
    private void AddPKForIdField()
    {
      if (PrimaryKey == null)
      {
        var newIdx = NewIndex();
        newIdx.Name = "PrimaryKey";
        newIdx.Primary = true;
        newIdx.AddUnitField(IDField);
      }
    }

    /// <summary>
    /// The null constant and the validity fields are added even for units without an ID field. For
    /// a versioned unit, ALBELORVersion is added as a generated field and also joins the primary
    /// key, unless the key already contains it. A database identity together with versioning
    /// throws.
    /// </summary>
    private void CompleteV0()
    {
      BuildNullConstant();
      AddValidityFields();
      if (IDField == null)
      {
        return;
      }
      AddPKForIdField();
      if (Versioned == Versioning.None)
      {
        return;
      }
      if (HasDatabaseIdentity)
        throw new Exception("Unit " + Name + " has db generated ids and cannot be transactional at the same time.");

      var vfld = AddVersionField();
      var idx = PrimaryKey;
      if (idx != null)
      {
        if (idx[vfld.Name] == null)
        {
          idx.AddUnitField(vfld).Generated = true;
        }
      }
    }

    /// <summary>
    /// The ID field's Mode is reset to None first. Versioned units also get generated
    /// ALBELORLastUser and ALBELORLastDate fields. Unlike in level 0, the version field is not
    /// added to the primary key.
    /// </summary>
    private void CompleteV1()
    {
      var idFld = IDField;
      if (idFld != null)
      {
        idFld.Mode = Field.Modes.None;
      }
      BuildNullConstant();
      AddValidityFields();
      if (IDField == null)
      {
        return;
      }
      AddPKForIdField();
      CompleteSpecialUnits();

      if (Versioned == Versioning.None)
      {
        return;
      }
      AddVersionField();

      AddGenField("ALBELORLastUser", "ALBELORUser", Field.Modes.Define);
      AddGenField("ALBELORLastDate", "datetime", Field.Modes.Define);
    }

    /// <summary>
    /// Works like level 1. For History versioning it also adds ALBELORExpiryDate with a default of
    /// Common.DateTimeMax, written with the invariant short date pattern MM/dd/yyyy. When
    /// Model.HistoryEnabled is set, the version field joins the primary key and an index over
    /// expiry date and last date is created.
    /// </summary>
    private void CompleteV2()
    {
      var idFld = IDField;
      if (idFld != null)
      {
        idFld.Mode = Field.Modes.None;
      }
      BuildNullConstant();
      AddValidityFields();
      if (IDField == null)
      {
        return;
      }
      AddPKForIdField();
      CompleteSpecialUnits();

      if (Versioned != Versioning.None)
      {
        AddVersionField();

        AddGenField("ALBELORLastUser", "ALBELORUser", Field.Modes.Define);
        AddGenField("ALBELORLastDate", "datetime", Field.Modes.Define);

        if (Versioned == Versioning.History)
        {
          var expiryField = AddGenField("ALBELORExpiryDate", "datetime", Field.Modes.Define);
          expiryField.DefaultVal = Common.DateTimeMax.ToString("d", CultureInfo.InvariantCulture);

          if (Model.HistoryEnabled)
          {
            // PrimaryKey cannot be null here, because AddPKForIdField ran after the ID field check
            // above.
            var pkidx = PrimaryKey;

            pkidx.AddUnitField(VersionField);

            var dateidx = NewIndex();
            dateidx.Name = ALBELORDateIndex;
            dateidx.AddUnitField(ExpiryDateField);
            dateidx.AddUnitField(LastDateField);
          }
        }
      }
    }

    private void CompleteSpecialUnits()
    {
      // The comparison is case-sensitive, so only a unit named exactly ALBELORUser gets this
      // interface.
      if (Name == "ALBELORUser")
      {
        ExplicitInterface = "ALBELOR.Data.IUser";
      }
    }

    private Field AddVersionField()
    {
      return AddGenField("ALBELORVersion", "int", Field.Modes.None);
    }

    /// <summary>
    /// If a field with this name already exists (matched case-insensitively), it is returned
    /// unchanged, and its type, mode and flags are not overwritten. A new field is marked generated
    /// and required.
    /// </summary>
    private Field AddGenField(string name, string type, Field.Modes mode)
    {
      var fld = this[name];
      if (fld != null)
      {
        return fld;
      }
      fld = NewField();
      fld.Name = name;
      fld.Type = type;
      fld.Generated = true;
      fld.Required = true;
      fld.Mode = mode;
      return fld;
    }

    /// <summary>
    /// This runs only for required units that have constants. A constant counts as the null
    /// constant if its ID is "Null" or its id attribute is "0", and then both must hold. For
    /// example, ID "Null" with id "5" throws a mismatch, and two null constants throw as well. If
    /// there is none, a "Null" constant with id 0 is appended.
    /// </summary>
    private void BuildNullConstant()
    {
      if (!Required || !HasConstants)
        return;

      Constant? constOfIdZero = null;

      foreach (var ct in Constants)
      {
        if (ct.ID == "Null" || ct.Attributes[attribute_id] == "0")
        {
          if (ct.ID != "Null" || ct.Attributes[attribute_id] != "0")
            throw new Exception("const Null or id=0 define mismatch in " + Name);

          if (constOfIdZero != null)
            throw new Exception("double null constant in " + Name);

          constOfIdZero = ct; // Null 0 found.
        }
      }

      if (constOfIdZero == null)
      {
        var newNullConst = new Constant();
        newNullConst.ID = "Null";
        newNullConst.Attributes.Add(attribute_id, "0");
        Constants.Add(newNullConst);
      }
    }

    /// <summary>
    /// Validity fields are generated datetime fields with the given alias. Unlike AddGenField, they
    /// are not marked required.
    /// </summary>
    private void AddValidField(string name, string alias)
    {
      if (this[name] != null) return;

      var fld = NewField();
      fld.Name = name;
      fld.Alias = alias;
      fld.Type = "datetime";
      fld.Generated = true;
    }

    public Field this[int i]
    {
      get
      {
        return Fields[i];
      }
    }

    /// <summary>
    /// The first field whose Name, or DbName when Name is null, matches the text ignoring case is
    /// returned. For example, "albelorversion" finds ALBELORVersion.
    /// </summary>
    public Field this[string fldname]
    {
      get
      {
        foreach (var fld in Fields)
        {
          var name = fld.Name ?? fld.DbName;

          if (string.Compare(name, fldname, true) == 0)
            return fld;
        }
        return null;
      }
    }

    public Field FieldByDbName(string dbname)
    {
      foreach (var fld in Fields)
      {
        if (string.Compare(dbname, fld.DbName, true) == 0)
        {
          return fld;
        }
      }
      return null;
    }

    /// <summary>
    /// Counts case-insensitively, so CheckAndWire rejects a unit that has both "Code" and "CODE".
    /// </summary>
    internal int FieldCountWithName(string fldname)
    {
      int result = 0;
      foreach (var fld in Fields)
      {
        if (string.Compare(fldname, fld.Name, true) == 0)
        {
          result++;
        }
      }
      return result;
    }

    /// <summary>
    /// Obsolete units are skipped. The other checks throw on the first problem: an identity without
    /// an auto ID field, History on a unit that is not a table, an extension with ExtensionId 0 or
    /// an unknown base unit, a field of unknown type, duplicate names, or a reference to a table
    /// that has no ID field. Index field names are checked last.
    /// </summary>
    public void CheckAndWire()
    {
      if (Obsolete)
        return;

      if (HasDatabaseIdentity && !HasAutoId)
      {
        throw new Exception("unit " + Name + " with identity=true is missing an id-field with type auto");
      }

      if (Versioned == Versioning.History && !IsTable)
      {
        throw new Exception("unit " + Name + " cannot have a full history since it is not a table");
      }

      if (ExtendsName != null)
      {
        if (ExtensionId == 0)
        {
          throw new Exception("missing extentid for " + Name);
        }
        ExtendedUnit = Model[ExtendsName];
        if (ExtendedUnit == null)
        {
          throw new Exception("missing base unit " + ExtendsName + " for extension with " + Name);
        }
        // Registration fails if the base unit already has an extension with the same ExtensionId.
        ExtendedUnit.AddExtension(this);
      }

      int fldindex = 0;
      foreach (var fld in Fields)
      {
        ++fldindex;

        if (!fld.IsReference && TypeNameConverter.GetCSBaseTypeName(fld.Type) == null)
        {
          throw new Exception($"{fld} has unknown type");
        }

        int namecount = FieldCountWithName(fld.Name);

        if (namecount > 1)
        {
          throw new Exception($"{fld}: {namecount} fields with same name");
        }

        var reftbl = fld.RefUnit;

        if (reftbl != null && reftbl.IsTable && reftbl.IDField == null)
        {
          throw new Exception($"{fld} references the unit {reftbl} with missing id field");
        }
      }
      foreach (var idx in Indexes)
      {
        idx.CheckFieldNames();
      }
    }

    /// <summary>
    /// Extensions stays null until the first extension registers, so this reports whether any unit
    /// extends this one.
    /// </summary>
    public bool HasExtensions { get { return Extensions != null; } }

    public ArrayList Extensions;

    private void AddExtension(Unit unit)
    {
      if (Extensions == null)
      {
        Extensions = new ArrayList();
      }

      foreach (Unit xu in Extensions)
      {
        if (xu.ExtensionId == unit.ExtensionId)
        {
          throw new Exception("doubled extension id " + unit.ExtensionId + " in " + unit.Name + " and " + xu.Name);
        }
      }
      Extensions.Add(unit);
    }

    public void RemoveIndexes()
    {
      this.Indexes.Clear();
    }

    /// <summary>
    /// The lookup ignores case, and nothing happens if the field is missing. Indexes receive the
    /// old name exactly as it was passed in.
    /// </summary>
    public void Rename(string ofld, string nfld)
    {
      Field fld = this[ofld];
      if (fld == null)
      {
        return;
      }
      fld.Name = nfld;
      foreach (Index idx in this.Indexes)
      {
        idx.Rename(ofld, nfld);
      }
    }

    /// <summary>
    /// OrderBy with the element itself as key uses the default ordering of Field and Index. It is
    /// stable, and Fields and Indexes are replaced with new list instances. The cached IDFieldIndex
    /// is not recomputed.
    /// </summary>
    public void Sort()
    {
      Fields = Fields.OrderBy(f => f).ToList();
      Indexes = Indexes.OrderBy(i => i).ToList();

      foreach (var index in Indexes)
      {
        index.Sort();
      }
    }

    public int CompareTo(object obj)
    {
      if (obj is Unit)
      {
        return string.Compare(Name, ((Unit)obj).Name, false, CultureInfo.InvariantCulture);
      }
      return 0;
    }

    /// <summary>
    /// Returns the empty string when no location is known, and otherwise the location followed by
    /// ": ".
    /// </summary>
    public string LocationText
    {
      get
      {
        if (FileLocation == null) return string.Empty;
        return FileLocation?.ToString() + ": ";
      }
    }

    /// <summary>
    /// For example, a unit named "Order" with no dbname and no location gives "Order[Order]".
    /// </summary>
    public override string ToString()
    {
      return LocationText + Name + "[" + DbName + "]";
    }

    /// <summary>
    /// Returns empty when the unit has no expiry field or the workspace has history disabled. A
    /// null or empty alias adds no prefix, and "t" becomes "t.". For AsOfDate equal to DateTimeMax,
    /// only rows whose expiry is that maximum match. Otherwise the condition selects rows that
    /// expire after the date and were last changed on or before it, which are the rows valid at
    /// that date.
    /// </summary>
    public string AsOfWhere(Workspace ws, string tabalias)
    {
      var expiryField = this.ExpiryDateField;
      if (expiryField == null) return string.Empty;
      if (!ws.HistoryEnabled) return string.Empty;

      if (tabalias == null) tabalias = string.Empty; else if (tabalias != string.Empty) tabalias += ".";

      DateTime eod = ws.AsOfDate;
      Database dba = ws.Database;

      if (eod == Common.DateTimeMax)
      {
        return tabalias + dba.SQLName(expiryField) + "=" + dba.SQLDateShort(eod);
      }

      var eodtext = dba.SQLDate(eod);

      return tabalias + dba.SQLName(expiryField) + ">" + eodtext + " and " + tabalias + dba.SQLName(LastDateField) + "<=" + eodtext;
    }
  }
}
