/*
 * Maps one XML element to an ID, which is the element name, and a string attribute dictionary, in
 * both directions. LoadFromXml skips comment nodes, and GenXML writes the stored entries back as
 * attributes. Ordering and equality compare ID alone.
 */
using System.Xml;
using System.Collections.Specialized;
using System;

namespace ALBELOR.Data;

	public class Constant: IComparable
	{
		public string ID;
		public StringDictionary Attributes = new StringDictionary();
		public XmlNode GenXML (XmlDocument doc)
		{
			XmlElement elem = doc.CreateElement (ID);
			foreach (System.Collections.DictionaryEntry entry in Attributes) {
				elem.SetAttribute ((string)entry.Key, (string)entry.Value);
			}
			return elem;
		}
		public bool LoadFromXml (XmlNode nod)
		{
			if (nod is XmlComment)
				return false;
			ID = nod.Name;
			foreach (XmlAttribute at in nod.Attributes) {
				string argtype = at.Name.ToLower ();
				// Keys are lower-cased, so attributes Name and name on one element collide and Add
				// throws.
				Attributes.Add (argtype, at.Value);
			}
			return true;
		}
		public void Sort ()
		{
		}
		public int CompareTo (object obj)
		{
			if (obj is Constant) {
				return this.ID.CompareTo (((Constant)obj).ID);
			}
			// A non-Constant argument compares as equal.
			return 0;
		}
		public override bool Equals (object obj)
		{
			if (obj is Constant) {
				Constant c = (Constant)obj;
				return ID == c.ID;
			}
			return base.Equals (obj);
		}
		public override int GetHashCode ()
		{
			return base.GetHashCode ();
		}
	}
