/*
 * Marker attribute with no members or constructor arguments.
 */
using System;
namespace ALBELOR.Data;

	public class TransientAttribute : Attribute
	{
		public TransientAttribute()
		{
		}
	}
