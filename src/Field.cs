/*
 * Describes one column or property of a unit's schema, along with the type names it knows, and
 * converts that description to and from an XML element. Several getters derive values: OldName and
 * Alias fall back to Name, DbName adds the model's id prefix for id columns, and DbType maps type
 * names to storage types. GenXML writes only values that differ from these defaults. LoadFromXml
 * reads them back and keeps unknown attributes. Fields sort by a fixed precedence and then by
 * name.
 */
using System.Collections;
using System;
using System.Diagnostics;
using System.Xml;
using System.Globalization;

namespace ALBELOR.Data
{
	public class FieldType
	{
		public const string Int = "int";
		public const string Money = "money";
		public const string Decimal = "decimal";
		public const string Float = "float";
		public const string Double = "double";
		public const string Text = "text";
		public const string String = "string";
		public const string DateTime = "datetime";
		public const string Bool = "bool";
		public const string Byte = "byte";
		public const string Short = "short";
		public const string Bytes = "bytes";
		public const string List = "list";
		public const string Object = "object";
		public const string Id = "id";
		public const string Auto = "auto";
		public const string ABool = "abool";
		public const string OBool = "obool";
		public const string Guid = "guid";
	}
	public class Field : IComparable
	{
		public enum Kinds
		{
			None,
			Field,
			Column = Field,
			Property
		}
		[Flags]
		public enum Links
		{
			None = 0x0000,
			Add = 0x0001,
			Remove = 0x0002,
			Auto = 0x0003
		}

		/// <summary>
		/// Define and DefineAttributeOrProperty are both 0x3, and Inherit equals None, which is 0.
		/// </summary>
		public enum Modes
		{
			None						=	0x0,

			DefineAttribute		= 0x1,
			DefineProperty		= 0x2,
			OverrideProperty	= 0x4,

			Define = (DefineAttribute | DefineProperty),
			Inherit = None,
			Override = (DefineAttribute | OverrideProperty),
			DefineOrOverrideProperty = (DefineProperty | OverrideProperty),
			DefineAttributeOrProperty = (DefineAttribute | DefineProperty),
		}
		public enum Parts
		{
			None,
			Object,
			Children,
			Items = Children
		}

		public const string IdName = @"id";
		public const string XMLDbType = FieldType.Text;

		public const int DefaultPrecision = 28;
		public const int DefaultScale = 8;
		public const int DefaultSize = 250;

		public Modes Mode = Modes.Define;
		public Kinds Kind = Kinds.Field;

		private string _Name;
		private string _OldName;
		private string _Alias;
		private string _DbName;
		private string _Type;
		private string _DbType;
		public Parts Part;
		public string Comment;
		private bool _Required;
		public int Precision;
		public int Scale;
		public int Size = DefaultSize;
		public string DefaultVal;
		public bool Descriptor;
		public bool Generated;
		public bool Override;
		public Hashtable UserProperties = new Hashtable();

		private string _BaseField;


		private string _RefName;
		public Index Index;
		public bool Descending; // for indices only!!
		public bool AutoFullText = true;
		public Unit Unit;
		public Links Link;
		/// <summary>
		/// Needs a Unit or an Index and throws when there is neither. A name already used in the
		/// unit is still accepted and only traced, e.g. a count of 1 traces "[1]".
		/// </summary>
		public string Name
		{
			get { return _Name; }
			set 
			{
				int c = Unit != null ? Unit.FieldCountWithName(value) : -1;
				if(Index == null && c < 0)
				{
					throw new Exception("field setting name "
						+ value + " with no unit or index at all");
				}
				_Name = value;
				if(c>0)
				{
					Trace.WriteLine(ToString() + ": field with same name already exists ["
						+ c.ToString() + "]");
				}
			}
		}

		public string OldName
		{
			get 
			{
				if(_OldName == null)
					return Name;
				return _OldName; 
			}
			set 
			{
				_OldName = value; 
			}
		}
		public string Alias
		{
			get 
			{
				if(_Alias == null)
					return Name;
				return _Alias; 
			}
			set 
			{
				_Alias = value; 
			}
		}
		/// <summary>
		/// An explicit DbName wins. Otherwise a column whose DbType is id gets the model's
		/// IdFieldPrefix, e.g. prefix "id_" and Name "Owner" give "id_Owner". Unit must be set for
		/// that check.
		/// </summary>
		public string DbName
		{
			get 
			{
				if(_DbName == null) 
				{					
					if(DbType == IdName && Unit.Model.IdFieldPrefix != null)
					{
						return Unit.Model.IdFieldPrefix+Name;
					}
					return Name;
				}
				return _DbName; 
			}
			set { _DbName = value; }
		}
		public string Type
		{
			get 
			{ 
				return _Type; 
			}
			set 
			{ 
				_Type = value; 
			}
		}

		/// <summary>
		/// An explicit DbType wins, and a null Type gives null. Known type names come back
		/// lower-cased, and list and object are stored as text. Any other type must name a unit of
		/// the model: a table unit is stored as id, any other as text. Otherwise it throws.
		/// </summary>
		public string DbType
		{
			get 
			{
				if(_DbType != null)
					return _DbType; 
				if(Type == null)
					return null;
				string st = _Type.ToLower();
				switch(st)
				{
					case Field.IdName: return st;
					case FieldType.Auto: return st;
					case FieldType.Bool: return st;
					case FieldType.Byte: return st;
					case Field.XMLDbType: return st;
					case FieldType.Decimal: return st;
					case FieldType.Money: return st;
					case FieldType.Float: return st;
					case FieldType.Short: return st;
					case FieldType.Bytes: return st;
					case FieldType.DateTime: return st;
					case FieldType.Double: return st;
					case FieldType.String: return st;
					case FieldType.Int: return st;
					case FieldType.ABool: return st;
					case FieldType.OBool: return st;
					case FieldType.Guid: return st;
					case FieldType.List: // *
					case FieldType.Object: // *
						return Field.XMLDbType;
					default:
						if(IsReference)
						{
							if(RefUnit.IsTable)
								return FieldType.Id;
							else
								return Field.XMLDbType;
						}
						throw new Exception(@"unknown type " + st);
				}
			}
			set 
			{ 
				_DbType = value; 
			}
		}
		static string[] KindNames = Enum.GetNames(typeof(Kinds));
		/// <summary>
		/// Matches the Kinds names without regard to case. Null or unknown text gives None.
		/// "column" gives Field, since both share a value.
		/// </summary>
		public static Kinds ParseKind(string kind)
		{
			try
			{
				foreach(string n in KindNames)
				{
					if (string.Compare(kind, n, true) == 0)
						return (Kinds)Enum.Parse(typeof(Kinds), kind, true);
				}
				return Kinds.None;
			}
			catch
			{
				return Kinds.None;
			}
		}

		public bool IsColumn
		{
			get { return Kind == Kinds.Field; }
		}
		public bool IsField
		{
			get { return Kind  == Kinds.Field; }
		}
		public bool IsProperty
		{
			get { return Kind  == Kinds.Property; }
		}

		/// <summary>
		/// An explicit true wins. Otherwise a reference field takes its target unit's Required, and
		/// any other field is false.
		/// </summary>
		public bool Required
		{
			get	{ return (_Required || !IsReference) ? _Required : RefUnit.Required; }
			set { _Required = value; }
		}

		public string BaseField
		{
			get { return _BaseField; }
			set { _BaseField = value;}
		}
		public bool HasBaseField
		{
			get { return _BaseField != null; }
		}
		/// <summary>
		/// Looks Type up in the model, so IsReference holds only when Type names a unit. Unit must
		/// be set.
		/// </summary>
		public Unit RefUnit
		{
			get { return Unit.Model[Type]; }
		}

		public bool HasLink
		{
			get { return Link != Links.None; }
		}
		/// <summary>
		/// Covers auto counters as well as the id type, comparing Type case-sensitively.
		/// </summary>
		public bool IsIdField
		{
			get
			{
				return this.IsAutoCounter || Type == FieldType.Id;
			}
		}
		public bool IsVersionField
		{
			get { return Name == @"ALBELORVersion"; }
		}
		public bool IsAutoCounter
		{
			get { return Type == FieldType.Auto; }
		}
		public bool IsReference
		{
			get { return RefUnit != null; }
		}
		/// <summary>
		/// Computed once and cached. A field named like its target unit takes the owning unit's
		/// name; otherwise it is Name plus that name, e.g. field Owner in unit Car gives OwnerCar.
		/// </summary>
		public string RefName
		{
			get 
			{ 
				if(_RefName == null)
				{
					if(RefUnit.Name == Name)
						_RefName = Unit.Name;
					else
						_RefName = Name+Unit.Name;
				}
				return _RefName; 
			}
		}

		/// <summary>
		/// The element is named after Kind, lower-cased, and the name goes in the id attribute.
		/// Size is written only when it is nonzero and not 250. Scale is written only together with
		/// a nonzero precision.
		/// </summary>
		public XmlNode GenXML(XmlDocument doc)
		{
			XmlElement nel = doc.CreateElement(Kind.ToString().ToLower());
			nel.SetAttribute(IdName, Name);
			if(Type != null) nel.SetAttribute(@"type", Type);
			if(_OldName != null && _OldName != Name)
				nel.SetAttribute(@"oldname", _OldName);
			if(_Alias != null && _Alias != Name)
				nel.SetAttribute(@"alias", _Alias);
			if(_DbName != null && Name != _DbName)
				nel.SetAttribute(@"dbname", _DbName);
			if(_DbType != null && Type != _DbType)
				nel.SetAttribute(@"dbtype", _DbType);
			if(_Required)
				nel.SetAttribute(@"required", @"true");
			if(Size != 0 && Size != DefaultSize) nel.SetAttribute(@"size", Size.ToString());
			if(Precision != 0)
			{
				nel.SetAttribute(@"precision", Precision.ToString());
				nel.SetAttribute(@"scale", Scale.ToString());
			}
			if(DefaultVal != null)
				nel.SetAttribute(@"defaultval", DefaultVal);
			if(Descending)
				nel.SetAttribute(@"descending", Descending.ToString());
			if(Link != Links.None)
				nel.SetAttribute(@"link", Link.ToString().ToLower());
			if(BaseField != null)
				nel.SetAttribute(@"base", BaseField);
			if(this.Descriptor)
				nel.SetAttribute(@"descriptor", Descriptor.ToString());
			if(Part != Parts.None)
				nel.SetAttribute(@"part", Part.ToString());
			if(Mode != Modes.Define)
				nel.SetAttribute(@"mode", Mode.ToString().ToLower());
			if(AutoFullText != true)
				nel.SetAttribute(@"autofulltext", AutoFullText.ToString().ToLower());
			return nel;
		}

		/// <summary>
		/// Attribute names match regardless of case, and both name and id set Name, so Unit or
		/// Index must already be assigned. Numeric and boolean values go through Convert and throw
		/// on bad text.
		/// </summary>
		public void LoadFromXml(XmlNode nod)
		{
			foreach(XmlAttribute att in nod.Attributes)
			{
				string name = att.Name.ToLower();
				switch(name)
				{
					case @"name":
					case IdName:
						Name = att.Value;
						break;
					case @"oldname":
						OldName = att.Value;
						break;
					case @"alias":
						Alias = att.Value;
						break;
					case @"type":
						Type = att.Value;
						break;
					case @"dbtype":
						DbType = att.Value;
						break;
					// Within an index, dbname points at a unit column. The index field takes that
					// column's Name, and loading throws when no column has that database name.
					case @"dbname":
// !!DataIndex -> setting dbname whereas Name should have been set:
						if(Index != null)
						{
							Field f = Index.Unit.FieldByDbName(att.Value);
							if(f == null)
							{
								throw new Exception("cannot find field " 
									+ att.Value + " in " + Index.Unit.Name);
							}
							Name = f.Name;
							break;
						}
						DbName = att.Value;
						break;
					case @"required":
						_Required = Convert.ToBoolean(att.Value);
						break;
					case @"size":
						Size = Convert.ToInt32(att.Value);
						break;
					case @"precision":
						Precision = Convert.ToInt32(att.Value);
						break;
					case @"scale":
						Scale = Convert.ToInt32(att.Value);
						break;
					case @"descriptor":
						Descriptor = Convert.ToBoolean(att.Value);
						break;
					case @"defaultval":
						DefaultVal = att.Value;
						break;
					case @"descending":
						Descending = Convert.ToBoolean(att.Value);
						break;
					case @"link":
						Link = (Links)Enum.Parse(typeof(Links), att.Value, true);
						break;
					case @"base":
						BaseField = att.Value;
						break;
					case @"mode":
						Mode = (Modes)Enum.Parse(typeof(Modes), att.Value, true);
						break;
					case @"part":
						Part = (Parts)Enum.Parse(typeof(Parts), att.Value, true);
						break;
					case @"autofulltext":
						AutoFullText = Convert.ToBoolean(att.Value);
						break;
					default:
						UserProperties.Add(att.Name.ToLower(), att.Value);
						break;
						// unknown xml attribute
				}
			}

			// Numeric types end up Required whatever the required attribute said. The match is
			// case-sensitive, so "Int" is not forced.
			switch(Type)
			{
				case FieldType.Int: 
				case FieldType.Float: 
				case FieldType.Double: 
				case FieldType.Money: 
				case FieldType.Decimal:
					Required = true;
					break;
			}

			foreach(XmlNode subnod in nod.ChildNodes)
			{
				if(subnod is XmlComment)
					continue;
				string name = subnod.Name.ToLower();
				if(name == @"comment")
				{
					Comment = subnod.InnerText;
				}
			}
		}
		/// <summary>
		/// Non-Field arguments compare equal. Otherwise lower precedence sorts first, then names in
		/// case-sensitive invariant order, e.g. an id field precedes the version field.
		/// </summary>
		public int CompareTo(object obj)
		{
			if(!(obj is Field)) return 0;
			Field f = obj as Field;
			int c = ComparePrecedence.CompareTo(f.ComparePrecedence);
			if(c == 0)
			{
				c = string.Compare(Name, f.Name, false, CultureInfo.InvariantCulture);
			}
			return c;
		}
		/// <summary>
		/// Ranks id fields 1; the unit's version, last-user, last-date and expiry fields 2 to 5;
		/// and all others 6. Unit must be set for non-id fields.
		/// </summary>
		public int ComparePrecedence
		{
			get
			{
				if(IsIdField) return 1;
				if(this == Unit.VersionField) return 2;
				if(this == Unit.LastUserField) return 3;
				if(this == Unit.LastDateField) return 4;
				if(this == Unit.ExpiryDateField) return 5;
				return 6;
			}
		}
		public override string ToString()
		{
			return Unit.LocationText+Unit.Name+"."+Name+@" ["+Type+@"]";
		}

		public static Field Unknown = new Field();

		/// <summary>
		/// Parses DefaultVal with invariant culture, so a null or malformed default throws.
		/// </summary>
		public DateTime DefaultValDateTime
		{
			get 
			{
				return DateTime.Parse(DefaultVal, CultureInfo.InvariantCulture);
			}
		}
	}
}
