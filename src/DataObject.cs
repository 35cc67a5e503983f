using System;
using System.Collections;
using System.Text;
using ALBELOR.Math;
using ALBELOR.Sys;

namespace ALBELOR.Data
{
	public class DataObject : IDataObject, IObjectWithId
	{
		public System.Type ALBELORType => GetType();

		public bool IsLoaded => _State == DataObjectStates.Loaded;

		public bool IsChanged => _State == DataObjectStates.Changed;

		public bool IsCreated => _State == DataObjectStates.Created;

		public bool IsDeleted => _State == DataObjectStates.Deleted;

		public DataObjectStates ALBELORState
		{
			get { return _State; }
			set { _State = value; }
		}

		protected DataMapper _Mapper = null;
		public DataMapper ALBELORMapper
		{
			get { return _Mapper; }
			set { _Mapper = value; }
		}

		public DataObjectStates _State = DataObjectStates.Created;
		public void _SetLoaded()
		{
			_State = DataObjectStates.Loaded;
		}

		public bool IsDirty
		{   // AND against collection of DataObjectStates
			// The mask 92 is tested as a set of flags; the meaning of each bit comes from the
			// numeric values of DataObjectStates.
			get { return ((int)_State & 92) > 0; }
		}

		public void Revert()
		{
			// Reverting only changes the state flag; field values stay as they are.
			if (IsCreated) {
				_State = DataObjectStates.Constructed;
				return;
			}
			if (IsChanged) {
				_State = DataObjectStates.Loaded;
				return;
			}
		}

		public object _Id = null;
		public object Id
		{
			get { return _Id; }
			set
			{
				// This compares references, so an equal id that is boxed separately still goes
				// through the Created check.
				if (_Id == value)
					return;
				if (!IsCreated)
					throw new Exception("Id can only be forced on newly created objects");
				_Id = value;
			}
		}

		//--

		IDataObject _ALBELOROriginal;
		public IDataObject ALBELOROriginal
		{
			get { return _ALBELOROriginal; }
			set { _ALBELOROriginal = value; }
		}
		public IList ALBELORHistory => GetALBELORHistory(Common.DateTimeMin, Common.DateTimeMax);

		public IList GetALBELORHistory(DateTime from, DateTime to)
		{
			return _Mapper.GetALBELORHistory(Id, from, to);
		}

		//--

		public int _ALBELORVersion = 1;
		public int ALBELORVersion
		{
			get { return _ALBELORVersion; }
			set { _ALBELORVersion = value; }
		}

		public DataObject() { }

		public virtual void CopyTo(IDataObject obj)
		{
			(obj as DataObject)._Id = _Id;
			(obj as DataObject)._ALBELORVersion = _ALBELORVersion;
		}

		// is this used?
		public bool ObjectIdIsEqual(object obj)
		{
			if (!(obj is IDataObject dobj))
				return false;
			if (!Equals(_Id, dobj.Id))
				return false;
			if (dobj.GetType() != GetType())
				return false;
			return true;
		}

		// Clones are always in the constructed state, like fresh ones
		public IDataObject Clone()
		{
			// The clone comes from NewObject and is never added to the mapper, so it is not in the
			// id map.
			IDataObject obj = _Mapper.NewObject();
			CopyTo(obj);
			return obj;
		}

		//--
		// Set the object to be in changed state. This is a state where we have an clean instance
		public void _SetChanged()
		{
			AcquireWorkspaceWriterLock();
			// The original is saved only on the first change from Loaded, so later edits keep the
			// first snapshot.
			if (this._State == DataObjectStates.Loaded) {
				// most likely called from ALBELORSetField
				SaveOriginal();
				AddToWorkspaceDataSet();
				this._State = DataObjectStates.Changed;
			} else
				if (this._State == DataObjectStates.Constructed) {
				// called from collection to set new target
				this._State = DataObjectStates.Created;
				AddToWorkspaceDataSet();
			}
			SetCurrentUser();
		} // _SetChanged

		private void AcquireWorkspaceWriterLock()
		{
			if (_Mapper == null)
				return;
			_Mapper.Workspace.AcquireWriterLock();
		}

		// Sets the object to be in deleted state.
		public void _SetDeleted()
		{
			AcquireWorkspaceWriterLock();
			if (this._State == DataObjectStates.Loaded) {
				// most likely called from ALBELORSetField
				SaveOriginal();
				AddToWorkspaceDataSet();
			}
			// all have to be there, move from Changed (rather than Constructed) to here
			this._State = DataObjectStates.Deleted;
			SetCurrentUser();
		} // _SetDeleted

		private void SaveOriginal()
		{
			if (_Mapper == null)
				return;
			Workspace ws = _Mapper.Workspace;
			if (ws == null)
				return;
			if (ws.External)
				return;
			// The copy is marked Archived so that commit closes its old row by updating the
			// expiry.
			this.ALBELOROriginal = Clone();
			this.ALBELOROriginal.ALBELORState = DataObjectStates.Archived;
		}

		//-- for externally produced workspaces (where changes are streamed), these must not be added

		// Locking Dataset breaks the TreeNode controller and possibly causes other evil :/
		public void LockWorkspaceDataset()
		{
			// Monitor.Enter and Exit must be balanced; this pair only works if Workspace.Locking
			// does not change in between.
			if (!Workspace.Locking) {
				DataSet set = WorkspaceDataset;
				if (set != null)
					System.Threading.Monitor.Enter(set);
			}
		}

		public void UnlockWorkspaceDataset()
		{
			if (!Workspace.Locking) {
				DataSet set = WorkspaceDataset;
				if (set != null)
					System.Threading.Monitor.Exit(set);
			}
		}

		private Workspace Workspace
		{
			get
			{
				if (_Mapper == null)
					return null;
				return _Mapper.Workspace;
			}
		}

		private DataSet WorkspaceDataset
		{ // get ReadWrite
			get
			{
				Workspace ws = this.Workspace;
				if (ws == null) {
					//	_SetChanged / _SetDeleted	when we create the object in the wrong workspace
					// this was not a problem before adding Database.CreateTable to PTSModel.SetDatabase
					return null;
				}
				return ws.DataSet;
			}
		}

		// only called when we set the state to changed/deleted
		private void AddToWorkspaceDataSet()
		{
			// when streaming changes there is no dataset and no problem.
			DataSet set = WorkspaceDataset;
			if (set == null) { // null for streamed workspace - no tracking (all set here)
				return;  // (workspace.datastream != null)
			}
			set.Add(this);
		}

		public void SetCurrentUser()
		{
			if (!(this is IVersioned obj))
				return;
			if (_Mapper == null)
				return;
			Workspace ws = _Mapper.Workspace;
			if (ws == null)
				return;
			// Reading User before writing it lets any side effects of the getter run first.
			_ = obj.User;
			obj.User = ws.User;
			if (ws.StreamChanges) {
				// timestamp already set , can it be that happens some e.g. tracker-related milliseconds late? 
				// lets just remove ms- this breaks old copies but cleans up the code
				DateTime now = DateTime.Now;
				// The milliseconds are cut off, e.g. 12:00:01.734 becomes 12:00:01.000, so
				// timestamps stay at whole seconds.
				now = now.AddTicks(-(now.Ticks % TimeSpan.TicksPerSecond)); // Remove milliseconds part
				obj.Date = now;
			}
		} // SetCurrentUser

		//--
		public virtual void _ResetAllLinks()
		{
		}

		public virtual void _KillAllLinks()
		{
		}

		//--

		public virtual ArrayList Difference(IDataObject obj)
		{
			if (obj == null)
				return null;
			ArrayList modifiedFields = new ArrayList();
			if (!Equals(Id, obj.Id))
				modifiedFields.Add("Id");
			return modifiedFields;
		}

		public override string ToString()
		{
			return dump();
		}

		public string dump()
		{
			string str = GetType().Name + "#" + Id;
			// A version of 0 is left out of the text, e.g. "Order#12" instead of "Order#12@3".
			if (ALBELORVersion != 0)
				str += "@" + ALBELORVersion;
			return str;
		}

		public virtual void WriteObject()
		{
		}

		public virtual void WriteXML(XMLWriter writer)
		{

		}

		public virtual void ReadXML(XMLReader reader)
		{
			while (true) {
				string name = reader.ElementName;
				// The loop ends only when ElementName returns null, so ReadXMLAttribute must move
				// the reader forward each time.
				if (name == null)
					break;
				ReadXMLAttribute(reader, name);
			}
		}

		public virtual void ReadXMLAttribute(XMLReader reader, string name)
		{
		}

		public virtual void ALBELORFullText(StringBuilder sb)
		{
		}

		public Unit ALBELORUnit => ALBELORMapper == null ? null : ALBELORMapper.Unit;

		// Used by Method.ResolveUnit
		public virtual string ALBELORAlias => ALBELORUnit == null ? ALBELORType.ToString() : ALBELORUnit.Alias;

	} // DataObject
} // namespace
