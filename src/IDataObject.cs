using System;
using System.Collections;

using ALBELOR.Math;
using System.Text;

namespace ALBELOR.Data
{
	/// <summary>
	/// interface for something that can be stored in a database by DataManager
	/// </summary>
	public interface IDataObject : IObjectWithId
	{
		void ALBELORFullText( StringBuilder sb );
		void _SetChanged();
		void _SetDeleted();
		void _SetLoaded();
		bool IsLoaded
		{
			get;
		}

		bool IsChanged
		{
			get;
		}

		bool IsCreated
		{
			get;
		}

		bool IsDeleted
		{
			get;
		}

		/// <summary>
		/// True when any of the Dirty state flags are set.
		/// </summary>
		bool IsDirty
		{
			get;
		}


		/// <summary>
		/// Revert goes back to the state held in ALBELOROriginal.
		/// </summary>
		void Revert();

		IDataObject ALBELOROriginal
		{
			get;
			set;
		}

		/// <summary>
		/// Version number of this object; a higher value means a later change.
		/// </summary>
		int ALBELORVersion
		{
			get;
			set;
		}


		DataMapper ALBELORMapper
		{
			get;
			set;
		}

		Unit ALBELORUnit
		{
			get;
		}

		string ALBELORAlias
		{
			get;
		}

		DataObjectStates ALBELORState
		{
			get;
			set;
		}

		/// <summary>
		/// Returns the fields that differ between this object and obj.
		/// </summary>
		ArrayList Difference( IDataObject obj );

		Type ALBELORType { get; }

		void _ResetAllLinks();
		void _KillAllLinks();

		// allows debugging by returning a string that descibes this object
		string dump();

		IList ALBELORHistory { get; }
		/// <summary>
		/// History entries of this object between from and to.
		/// </summary>
		IList GetALBELORHistory( DateTime from, DateTime to );
	}
}
