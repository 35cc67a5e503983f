using System.Collections;

namespace ALBELOR.Data
{
	/// <summary>
	/// give a list that contains IDataObjects 
	/// </summary>
	public interface IDataSource
	{
		/// <summary>
		/// Each entry of the list is expected to be an IDataObject.
		/// </summary>
		IList List { get; }
	}
}
