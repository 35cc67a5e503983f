/*
 * Carries a field's source name; loading copies it into CodeField.ReadName.
 */
using System;

namespace ALBELOR.Data;
public class ReadFromAttribute : Attribute
{
	public string Name;
	public ReadFromAttribute(string name)
	{
		this.Name = name;
	}
}
