namespace ALBELOR.Data
{
  using System;
  using System.Collections.Generic;
  using System.Xml;
  using System.Diagnostics;
  using System.Reflection;
  using System.IO;
  using System.Linq;
  using ALBELOR.Sys;

  /// <summary>
  /// Definiert ein Datenmodell. Im Zusammenhang auch
  /// Xml-spezifische Methoden.
  /// </summary>
  public class Model
  {
    public string Name;

    /// <summary>
    /// Model Version
    /// </summary>
    public int Version;

    /// <summary>
    /// Minimum Model Version
    /// </summary>
    public int MinVersion;

    public const int CurrentALBELORLevel = 2;

    /// <summary>
    /// ALBELOR Implementation Level:
    /// 0 - V3.0
    /// 1 - V3.1
    /// 2 - V3.2
    /// </summary>
    public int ALBELORLevel = CurrentALBELORLevel;

    /// <summary>
    /// Prefix for the Systemfields "Id" in this Model
    /// </summary>
    public string IdFieldPrefix;

    /// <summary>
    /// Enable or Disable History of all Tables in this Namespace
    /// </summary>
    public bool HistoryEnabled = true;

    public List<Unit> Units = new List<Unit>();

    private const string idfieldprefixname = "idfieldprefix";

    public Model() { }

    public Unit Unit(string s) { return this[s]; }

    public Unit this[int i]
    { get { return Units[i]; } }

    /// <summary>
    /// Lookup is by name, case-insensitive, and returns the first match, or null if none matches.
    /// </summary>
    public Unit this[string cls]
    {
      get
      {
        // die Klassen in Listen und Reader referenzieren sich
        // nicht über ihre Ordnungsziffer im Model sondern über
        // ihren Namen
        foreach (Unit unit in Units)
          if (string.Compare(unit.Name, cls, true) == 0)
            return unit;
        return null;
      }
    }

    public Unit UnitByDbName(string dbname)
    {
      foreach (Unit unit in Units)
      {
        if (string.Compare(unit.DbName, dbname, true) == 0)
          return unit;
      }
      return null;
    }

    public void LoadFromRes(string modres)
    {
      Assembly asm = Assembly.GetCallingAssembly();
      Stream str = null;
      string[] names = asm.GetManifestResourceNames();
      // Only the lowercased suffix is compared, so the first resource whose name ends with it
      // wins.
      modres = modres.ToLower();
      foreach (string name in names)
      {
        if (name.ToLower().EndsWith(modres))
        {
          str = asm.GetManifestResourceStream(name);
          break;
        }
      }
      if (str == null) 
        throw new Exception("Model " + modres + " cannot be loaded from resource.");
      XmlDocument doc = new XmlDocument();
      doc.Load(str);
      str.Close();
      LoadFromXml(doc);
    }

    public Unit NewUnit()
    {
      Unit unit = new Unit();
      unit.Model = this;
      Units.Add(unit);
      return unit;
    }

    /// <summary>
    /// Units are reordered by their own comparison, then numbered from 1 in that order, so Ids
    /// depend on the sort and change when units are added.
    /// </summary>
    public void Sort()
    {
      Units = Units.OrderBy(u => u).ToList();
      short i = 0;
      foreach (Unit unit in Units)
      {
        unit.Id = ++i;
        unit.Sort();
      }
    }

    public string OriginalXML
    {
      get
      {
        return _OriginalXML;
      }
    }

    string _OriginalXML;

    public XmlDocument GenXML()
    {
      // GenXML sorts first, so calling it renumbers unit Ids as a side effect.
      Sort();
      XmlDocument doc = new XmlDocument();
      XmlDeclaration declaration = doc.CreateXmlDeclaration("1.0", "utf-8", null);
      doc.InsertBefore(declaration, doc.DocumentElement);

      XmlElement model = doc.CreateElement("model");

      if (Name != null)
        model.SetAttribute("id", Name);
      if (Version != 0)
        model.SetAttribute("version", Version.ToString());
      if (MinVersion != 0)
        model.SetAttribute("minversion", MinVersion.ToString());
      // Level 0 is not written, and loading resets the level to 0 before reading attributes, so a
      // file with no acllevel loads as level 0.
      if (ALBELORLevel != 0)
        model.SetAttribute("acllevel", ALBELORLevel.ToString());
      if (IdFieldPrefix != null)
        model.SetAttribute(idfieldprefixname, IdFieldPrefix);
      doc.AppendChild(model);

      foreach (Unit unit in Units)
      {
        // Obsolete units are left out, so a generated file reloaded no longer contains them.
        if (unit.Obsolete) continue;
        model.AppendChild(unit.GenXML(doc));
      }

      return doc;
    }

    public void LoadFromXMLString(string s)
    {
      XmlDocument doc = new XmlDocument();
      doc.LoadXml(s);
      LoadFromXml(doc);
    }

    public void LoadFromXml(string docname)
    {
      XmlPosDocument doc = new XmlPosDocument();
      try
      {
        doc.LoadFromFile(docname);
      }
      catch (Exception ex)
      {
        System.Diagnostics.Trace.WriteLine(ex.ToString());
        throw;
      }
      // A failed file load is traced and rethrown, so no model is filled from an empty document.
      LoadFromXml(doc);
    }

    public void LoadFromXml(XmlDocument doc)
    {
      _OriginalXML = doc.OuterXml;
      // A model whose XML lacks acllevel counts as level 0, which makes the updater run every
      // level step.
      ALBELORLevel = 0;
      foreach (XmlNode node in doc.ChildNodes)
      {
        if (node.Name.ToLower() != "model") continue;
        foreach (XmlAttribute xa in node.Attributes)
        {
          switch (xa.Name.ToLower())
          {
            case "id":
            case "name":
              Name = xa.Value;
              break;

            case "version":
              // ignore 000 versions
              if (xa.Value == "1.0.0.0000") xa.Value = "0";
              Version = int.Parse(xa.Value);
              break;

            case "minversion":
              MinVersion = int.Parse(xa.Value);
              break;

            case idfieldprefixname:               
              IdFieldPrefix = xa.Value;
              break;

            case "acllevel":
              ALBELORLevel = int.Parse(xa.Value);
              break;
          }
        }
        if (Name == null) Name = "Model";
        foreach (XmlNode unode in node.ChildNodes)
        {
          if (unode is XmlComment) continue;
          Unit.Kinds kind = ALBELOR.Data.Unit.ParseKind(unode.Name);
          // Child elements with no recognised kind are skipped without error.
          if (kind == ALBELOR.Data.Unit.Kinds.None) continue;
          Unit unit = NewUnit();
          unit.Kind = kind;
          if (unit != null) unit.LoadFromXml(unode);
        }
      }
      // Ordnungszahlen initialisieren; Units umsortieren
      Sort();
      CheckAndWire();
    }

    public override string ToString()
    {
      return GenXML().OuterXml;
    }

    /// <summary>
    /// Entfernt Indexdefinitionen aus dem Datenmodell.
    /// Sinnvoll, bevor Obsolete-Flags erkannt werden sollen
    /// oder im Unittest beim Map Test.
    /// </summary>
    public void RemoveIndexes()
    {
      foreach (Unit u in Units)
      {
        u.RemoveIndexes();
      }
    }

    /// <summary>
    /// OnLoad Handler für Units und Structs aufrufen,
    /// Verlogungsinformationen erzeugen und Typenüberprüfung durchführen
    /// </summary>
    public void CheckAndWire()
    {
      foreach (Unit u in Units)
      {
        u.CheckAndWire();
      }
    }

    public void Complete()
    {
      foreach (Unit u in Units) u.Complete();
      // Completing units can add units, so sorting afterwards gives them Ids.
      Sort();
    }
  }
}
