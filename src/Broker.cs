/*
 * Broker has only an empty constructor and holds no state.
 */
namespace ALBELOR.Data
{
	public class Broker
	{
		public Broker()
		{
		}
	}
}
