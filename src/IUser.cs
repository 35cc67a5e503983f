namespace ALBELOR.Data
{
	/// <summary>
	/// for data objects that are attached to a User
	/// </summary>
	public interface IUser
	{
		/// <summary>
		/// Name of the user this data object is attached to.
		/// </summary>
		string UserName
		{
			get;
			set;
		}
	}
}
