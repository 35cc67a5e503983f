/*
 * Describes a unit's index as an ordered list of fields. Each field is created through NewField,
 * so it knows this index. The index converts to and from an XML index element. Indexes sort by
 * name and are equal when their fields share names in the same order.
 */
using System;
using System.Collections;
using System.Xml;
using System.Globalization;

namespace ALBELOR.Data
{
	public class Index : IComparable
	{
		public ArrayList Fields = new ArrayList();
		public string Name;
		public bool Primary;
		public bool Unique;
	
		public Unit Unit;
		public Field NewField()
		{
			Field fld = new Field();
			fld.Index = this;
			Fields.Add(fld);
			return fld;
		}
		public Field AddUnitField(Field ufld)
		{
			Field fld = NewField();
			fld.Name = ufld.Name;
			return fld;
		}
		/// <summary>
		/// Matches each field's name, or its DbName when the name is unset, without regard to case.
		/// The first match wins, and no match gives null.
		/// </summary>
		public Field this[string fldname]
		{
			get
			{
				foreach(Field ifld in this.Fields)
				{
					string s = ifld.Name;
					if(s == null) s = ifld.DbName;
					if(string.Compare(s, fldname, true) == 0) return ifld;
				}
				return null;
			}
		}
		public XmlNode GenXML(XmlDocument doc)
		{
			XmlElement nel = doc.CreateElement(@"index");
			nel.SetAttribute(@"id", Name);
			// A primary index writes only primary; unique is written only for non-primary indexes.
			if(Primary)
				nel.SetAttribute("primary", Primary.ToString());
			if(Unique && !Primary) 
				nel.SetAttribute("unique", Unique.ToString());
			foreach(Field infld in this.Fields)
			{
				XmlNode n = infld.GenXML(doc);
				if(n != null)
					nel.AppendChild(n);
			}
			return nel;
		}
		
		public void LoadFromXml(XmlNode nod)
		{
			foreach(XmlAttribute att in nod.Attributes)
			{
				string name = att.Name.ToLower();
				switch(name)
				{
					case "name":
					case "id":
						Name = att.Value;
						break;
					case "primary":
						Primary = Convert.ToBoolean(att.Value);
						break;
					case "unique":
						Unique = Convert.ToBoolean(att.Value);
						break;
				}
			}
			foreach(XmlNode subnod in nod.ChildNodes)
			{
				if(subnod is XmlComment)
					continue;
				string name = subnod.Name.ToLower();
				if(name == @"field" || name == @"column")
				{
					NewField().LoadFromXml(subnod);
				}
			}
		}

		public void Sort()
		{
		}

	/// <summary>
	/// Orders by Name with invariant culture. It throws when either name is null, and non-Index
	/// arguments compare equal.
	/// </summary>
	public int CompareTo(object obj)
	{
		Index i = obj as Index;
		if(i != null) 
		{
			if(i.Name == null || Name == null)
				throw new Exception("some indices have no names");
			return string.Compare(Name, ((Index)obj).Name, false, CultureInfo.InvariantCulture);
		}
		return 0;
	}

		/// <summary>
		/// Looks only at field names in order, not at Name, Primary or Unique. For example, (a,b)
		/// equals (a,b) but not (b,a).
		/// </summary>
		public override bool Equals(object obj) 
		{
			if(obj is Index)
			{
				Index idx = ((Index)obj);
				int c = Fields.Count;
				if(c != idx.Fields.Count)
					return false;
				for(int i=0; i<c; i++)
				{
					Field f1 = (Field)Fields[i];
					Field f2 = (Field)idx.Fields[i];
					if(f1.Name != f2.Name)	return false;
				}
				return true;
			}
			return base.Equals (obj);
		}
		public override int GetHashCode() 
		{
			return base.GetHashCode();
		}

	public void Rename(string ofld, string nfld)
	{
		Field f = this[ofld];
		if(f != null)
			f.Name = nfld;
	}
	/// <summary>
	/// Throws on the first index field whose name the unit does not resolve.
	/// </summary>
	public void CheckFieldNames()
	{
		foreach(Field fld in Fields)
		{
			if(Unit[fld.Name] == null)
			{
				throw new Exception("Missing index field " 
					+ Unit.Name + "." + fld.Name);
			}
		}
	}
	}

}
