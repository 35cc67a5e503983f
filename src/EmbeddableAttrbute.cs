/*
 * Marker attribute with no members or constructor arguments.
 */
namespace ALBELOR.Data;
public class EmbeddableAttrbute : System.Attribute
{
	public EmbeddableAttrbute ()
	{
	}
}
