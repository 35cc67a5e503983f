/*
 * Holds one field of a modeled class and rewrites its name and type for generation. MapType must
 * run only after the field is added to a class, since it reads the owning class's name and
 * siblings. BuildAttributes then re-adds an identifier marker and, when the name changed, records
 * the original read name.
 */
using System;
using System.Collections.Generic;

namespace ALBELOR.Data;
public class CodeField
{
	public string ReadName;
	public string Name;
	public string Type;
	public bool IsId;
	public CodeClass CodeClass;
	private CodeClass _FieldClass;
	public override string ToString ()
	{
		return CodeClass.Name + "." + Name;
	}
	/// <summary>
	/// Resolves Type lazily through the owning namespace and caches the result; a lookup failure is
	/// rethrown with the field's Class.Field name.
	/// </summary>
	public CodeClass FieldClass {
		get {
			if (_FieldClass == null) {
				try {
					_FieldClass = this.CodeClass.NameSpace.GetClass (Type);
				} catch (Exception e) {
					throw new Exception ("error getting type on field " + this.ToString () + ": " + e.Message);
				}
			}
			return _FieldClass;
		}
	}
	public List <Attribute> Attributes = new List<Attribute>();
	static string[] StringSuffixes = new[] {
		"Text", "Name", "Ident", "1", "2", "3"
	};
	static string[] DecimalSuffixes = new[] {
		"Value",
	};
	public CodeField (string name, string typename)
	{
		this.Name = name;
		this.ReadName = name;
		this.Type = typename;
	}
	internal void BuildAttributes ()
	{
		if (IsId)
			Attributes.Add (new IdentifierAttribute ());
		if (ReadName != Name)
			Attributes.Add (new ReadFromAttribute (ReadName));
	}
	internal void MapType (CodeNamespace codens)
	{
		// A field named like its class takes the first free suffix: string field Customer in class
		// Customer becomes CustomerText, or CustomerName if CustomerText exists.
		if (Name == this.CodeClass.Name) {
			switch (Type) {
			case "string":
				AppendSuffix(StringSuffixes);
				break;
			case "decimal":
				AppendSuffix(DecimalSuffixes);
				break;
			}
		}
		if (Type == "int") {
			// An int named Id plus a name refers to that class: IdOrder becomes field Order of
			// type Order, while IdCustomer inside class Customer becomes the key field Id.
			if (Name.StartsWith ("Id")) {
				Name = Name.Substring ("Id".Length);
				if (Name == this.CodeClass.Name) {
					Name = "Id";
					return;
				}
				Type = Name;
			}
			string newtype;
			// A class-qualified TypeMap key wins over the "*." wildcard; a value of "-" leaves
			// Type as already set. TypeMap is null until LoadMaps runs.
			codens.TypeMap.TryGetValue (this.CodeClass.Name + "." + Name, out newtype);
			if (newtype == null)
				codens.TypeMap.TryGetValue ("*." + Name, out newtype);
			if (newtype == "-")
				return;
			if (newtype != null) {
				Type = newtype;
			}
		}
	}
	/// <summary>
	/// If every suffixed name already exists, Name stays unchanged.
	/// </summary>
	void AppendSuffix (string[] suffixes)
	{
		foreach (var suffix in suffixes) {
			var suffixname = Name + suffix;
			if (!CodeClass.FieldExists (suffixname)) {
				Name = suffixname;
				return;
			}
			
		}
	}
	
	
}
