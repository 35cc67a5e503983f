/*
 * Marker that LoadType requires before turning a type into a CodeClass.
 */
using System;

namespace ALBELOR.Data;

	public class EntityAttribute : Attribute
	{
		public EntityAttribute()
		{
		}

		public enum Kind
		{
			Primary, Child, Reference
		}
	}
