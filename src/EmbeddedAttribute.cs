/*
 * Marker attribute with no members or constructor arguments.
 */
namespace ALBELOR.Data;

	public class EmbeddedAttribute : System.Attribute
	{
		public EmbeddedAttribute ()
		{
		}
	}
