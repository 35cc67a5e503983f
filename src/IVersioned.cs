using System;

namespace ALBELOR.Data
{
	/// <summary>
	///  this interface is for objects that are versioned. defines a user, a date of when the object was last changed and the expiry date of the object.
	/// </summary>
	public interface IVersioned
	{
		IUser User
		{
			get;
			set;
		}
		DateTime Date
		{
			get;
			set;
		}
		/// <summary>
		/// Date after which this version of the object is no longer current.
		/// </summary>
		DateTime Expiry
		{
			get;
			set;
		}
	}
}
