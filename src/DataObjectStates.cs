using System;
using System.Data.Common;

using ALBELOR.Math;

namespace ALBELOR.Data
{
	/// <summary>
	/// the states a data object can be in
	/// </summary>
	[System.Flags]
	public enum DataObjectStates
	{
		/// <summary>
		/// Flags may be combined, so test single states with a bitwise and.
		/// </summary>
		None				= 0,		// unkown or invalid
		Constructed			= 1,		// the raw enity has been constructed
		Loaded				= 2,		// this obejct has been loaded
		Created				= 4,		// object has just been created
		Changed				= 8,		// some fields of the object just went dirty
		Deleted				= 16,		// object has just been delete
		Archived			= 32,		// object has been archeived
		RawCreated			= 64,		// object has to be or has been created on data base

		/// <summary>
		/// Combines the three flags that mark a pending change.
		/// </summary>
		CreatedChangedDeleted = Created | Changed | Deleted,
		/// <summary>
		/// Dirty also includes RawCreated, so an object still to be created on the database counts
		/// as dirty.
		/// </summary>
		Dirty = Created | Changed | Deleted | RawCreated,
	}
}
