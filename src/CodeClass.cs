/*
 * Models one class to generate: its name, its fields and a Simple flag for built-in types. Add
 * links each field back to this class, which MapTypes needs, because each field's retyping reads
 * the owning class's name and sibling fields before its attributes are built.
 */
using System;
using System.Collections.Generic;

namespace ALBELOR.Data;
public class CodeClass
{
	public CodeNamespace NameSpace;
	public bool Simple;
	public List<Attribute> Attributes;
	public string Name;
	public override string ToString ()
	{
		return Name;
	}
	public bool FieldExists (string name)
	{
		return Fields.Exists (fld => fld.Name == name);
	}
	public static CodeClass SimpleClass (Type type)
	{
		var cstype = TypeNameConverter.GetCSBaseTypeName (type.Name);
		return new CodeClass (type.Name);
	}
	public bool Primary = true;
	public List<CodeField> Fields = new List<CodeField> ();
	public CodeClass (string name)
	{
		Name = name;
	}
	public void MapTypes (CodeNamespace codens)
	{
		foreach (var fld in Fields) {
			fld.MapType (codens);
			fld.BuildAttributes ();
		}
	}
	public void Add (CodeField field)
	{
		Fields.Add (field);
		field.CodeClass = this;
	}
}
