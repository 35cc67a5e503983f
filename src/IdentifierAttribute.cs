/*
 * Marks a key field; loading sets IsId, and BuildAttributes re-adds it.
 */
namespace ALBELOR.Data;
public class IdentifierAttribute : System.Attribute
{
	public IdentifierAttribute()
	{
	}
}
