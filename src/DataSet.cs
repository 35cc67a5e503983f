/*
 * Holds the data objects touched in a workspace, keyed by the objects themselves, and writes them
 * to the database in one transaction. With asynchronous commit, Commit only assigns object ids,
 * and a background thread calls CommitMulti every CommitInterval milliseconds. A commit takes the
 * workspace reader lock and this object's monitor, then groups entries by mapper and stamps
 * version and date. It then runs each mapper's context and finally marks the objects loaded and
 * empties the set. DataSourceName parses and builds semicolon-separated name=value connection
 * strings.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Data;
using System.Diagnostics;
using System.Text;

using ALBELOR.Sys;
using System.Threading;

namespace ALBELOR.Data
{
	public class DataSet
	{
		private Workspace _Workspace;
		private DateTime _Date;
		private int _Version;
		public bool DebugCommits;
		private Database Database
		{
			get { return _Workspace.Database; }
		}
		/// <summary>
		/// Read on each loop of the writer thread, so a change applies from the next pause.
		/// </summary>
		public static int CommitInterval = 5000;
		public enum CommitModes
		{
			Normal,
			Raw
		}
		public DateTime Date
		{
			get { return _Date; }
			set { _Date = value; }
		}

		public int Version
		{
			get { return _Version; }
			set { _Version = value; }
		}

		Hashtable _Map = new Hashtable();

		public DataSet(Workspace workspace)
		{
			_Workspace = workspace;
			if(_Workspace.AsynchronousCommit)
			{
				Tools.StartBackgroundThread("datasetwriter", 
					new System.Action(CommitThread));
			}
		}

		/// <summary>
		/// Loops forever, committing every CommitInterval milliseconds; an exception from CommitMulti
		/// ends the thread.
		/// </summary>
		private void CommitThread()
		{
			while(true)
			{
				CommitMulti(CommitModes.Normal);
				Thread.Sleep(CommitInterval);
			}
		}

		/// <summary>
		/// Stores obj under itself as key while holding this object's monitor. Adding an object
		/// already present returns without change. A different value found under an equal key is
		/// traced and then replaced.
		/// </summary>
		public void Add(Object obj)
		{
			Monitor.Enter(this);
			try
			{
				Object o = _Map[obj];
				if(o != null && o != obj)
				{
					Trace.WriteLine(@"changing hash table entry!!");
				}
				if (o != null && o == obj)
				{
					// reloading same object when changed again
					return;  // already in data set
				}
				_Map[obj] = obj;
				return;
			}
			catch 
			{
				throw;
			}
			finally
			{
				Monitor.Exit(this);
			}
		}


		public void Remove(Object obj)
		{
			Monitor.Enter(this);
			try
			{
				_Map.Remove(obj);
				return;
			}
			catch 
			{
				throw;
			}
			finally
			{
				Monitor.Exit(this);
			}
		}
		public bool IsDirty
		{
			get
			{
				// Add and Remove change the map under the same lock.
				lock (this)
				foreach (Object obj in Entries)
				{
					IDataObject dobj = obj as IDataObject;
					if ( dobj != null)
					{
						if (dobj.IsDirty) 
							return true;
					}
				}
				return false;
			}
		}



		public ICollection Entries
		{
			get 	{ return _Map.Values;	}
		}

		public void dump()
		{
			int count = 0;
			foreach (Object obj in Entries)
			{
				count++;
				IDataObject dobj = obj as IDataObject;
				if ( dobj != null)
				{
					if (dobj.IsDirty) 
						Trace.Write("*");
					else 
						Trace.Write(" ");
					Trace.WriteLine(dobj.ToString());
				}
			}
			Trace.WriteLine("total: " + count.ToString());
		}

		public void Clear()
		{
			_Map.Clear();
		}

		public void Close()
		{
			this.Clear();
		}

		/// <summary>
		/// An object only created in memory is dropped from the set and from its mapper. An object
		/// already stored is added, so the next commit handles its deletion. In both cases it is
		/// then marked deleted and its links are reset.
		/// </summary>
		public void Delete(Object obj)
		{
			IDataObject dobj = obj as IDataObject;
			if (dobj == null) return;
			if (dobj.IsCreated)
			{
				this.Remove(dobj);
				if (dobj.ALBELORMapper != null)	dobj.ALBELORMapper.Remove(dobj); // object not committed. remove it from mapper
			}
			else
			{
				this.Add(dobj); 
			}
			dobj._SetDeleted();
			dobj._ResetAllLinks();
		}

		/// <summary>
		/// For every created, changed or deleted object, writes Version and, for IVersioned
		/// objects, Date. When the object has an original, that original's Expiry is set to the
		/// same date. A deleted object with an original also gets its own Expiry set to its Date.
		/// </summary>
		internal void SetDate()
		{
			DateTime d = Date;
			foreach (Object obj in Entries)
			{
				IDataObject dobj = obj as IDataObject;
				if (dobj != null)
				{
					if	((dobj.ALBELORState & DataObjectStates.CreatedChangedDeleted) != 0)
					{
						dobj.ALBELORVersion = Version;
						IVersioned v = obj as IVersioned;
						if (v != null)
						{
							v.Date = d;
						}
						if (dobj.ALBELOROriginal != null)
						{
							if (dobj != null && v != null && dobj.ALBELORState == DataObjectStates.Deleted) 
								v.Expiry = v.Date;
							IVersioned v2 = dobj.ALBELOROriginal as IVersioned;
							if (v2 !=  null) 
							{
								v2.Expiry = d;
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// With asynchronous commit, this returns true after assigning ids only, before anything is
		/// written. Otherwise it commits synchronously through CommitMulti.
		/// </summary>
		internal bool Commit()
		{
			if (_Workspace.AsynchronousCommit)
			{
				InitObjectIDs();
				return true;
			}
			else
				return CommitMulti(CommitModes.Normal);
		}

		/// <summary>
		/// Groups entries by mapper and state through CommandContextMap and adds the entry count to
		/// the workspace commit count. Its lock, transaction and cleanup steps match CommitMulti.
		/// </summary>
		internal bool Commit(CommitModes mode)
		{
			if (!IsDirty)
				return true;
			if (_Workspace.HasAsOfDate)
				return true;
			bool theBoolean = true;
			Database db = _Workspace.Database;
			bool readerlock = _Workspace.AcquireReaderLock();
			Object lockObj = this;
			Monitor.Enter(lockObj);
			bool lockheld = true;
			try
			{
				IDbTransaction trans = null;
				CommandContextMap cmap = BuildContextMap();
				foreach (DbCommandContext ctx in cmap)
				{
					ctx.InitObjectIDs();
				}
				if (db != null)
				{
					trans = db.BeginTransaction();
				}
				try
				{
					if (Workspace.SQLAlwaysFail) throw new Exception("sql failed");
					this.InitTransaction(mode, trans);
					if (_Workspace.AsynchronousCommit)
					{
						ObjectsCommitted();
						Clear();
						ReleaseCommitLocks(readerlock, lockheld);
						lockheld = false;
						readerlock = false;
					}
					try
					{
						foreach (DbCommandContext ctx in cmap)
						{
							ctx.Commit(trans);
						}
					}
					catch 
					{
						throw;
					}
					finally
					{
						foreach (DbCommandContext ctx in cmap)
						{
							ctx.Release(db);
						}
					}
					this.CloseTransaction(mode, trans);
					if (db != null)
					{
						db.CommitTransaction(trans);
					}
					if (_Workspace.AsynchronousCommit == false)
					{
						ObjectsCommitted();
					}
					if (_Workspace.LastCommitVersion < Version)
						_Workspace.LastCommitVersion = Version;
					if (_Workspace.AsynchronousCommit == false)
					{
						Clear();
					}
				}
				catch(Exception e)
				{
					theBoolean = false;
					// rollback trans...
					try
					{
						if(db != null) db.RollbackTransaction(trans);
					}
					catch(Exception ee)
					{
						Trace.WriteLine(@"# trans rollback exception: " + ee);
					}
					Trace.WriteLine(e.ToString());
					throw;
				}
			}
			catch 
			{
				throw;
			}
			finally
			{
				if (lockheld)
					ReleaseCommitLocks(readerlock, lockheld);
			}
			return theBoolean;
		}

		internal bool CommitMulti(CommitModes mode)
		{
			if (!IsDirty)
				return true;
			if (_Workspace.HasAsOfDate)
				return true;
			bool theBoolean = true;
			Database db = _Workspace.Database;
			// The result decides in ReleaseCommitLocks whether the reader lock or all workspace
			// locks are released. lockheld tracks the monitor taken next.
			bool readerlock = _Workspace.AcquireReaderLock();
			Object lockObj = this;
			Monitor.Enter(lockObj);
			bool lockheld = true;
			try
			{
				IDbTransaction trans = null;
				// Grouping and id assignment run before BeginTransaction, so a failure there
				// leaves no transaction to roll back.
				Hashtable contextmap = BuildMultiContextMapAndInitIds();
				if (db != null)
				{
					trans = db.BeginTransaction();
				}
				try
				{
					if (Workspace.SQLAlwaysFail) throw new Exception("sql failed");
					this.InitTransaction(mode, trans);
					// In asynchronous mode, the objects are marked committed, the set is emptied
					// and the locks are released before the writes run. Other threads can then use
					// the set while this batch is written from contextmap.
					if (_Workspace.AsynchronousCommit)
					{
						ObjectsCommitted();
						Clear();
						ReleaseCommitLocks(readerlock, lockheld);
						lockheld = false;
						readerlock = false;
					}
					this.CommitObjects(trans, contextmap);
					this.CloseTransaction(mode, trans);
					if (db != null)
					{
						db.CommitTransaction(trans);
					}
					if (_Workspace.AsynchronousCommit == false)
					{
						ObjectsCommitted();
					}
					// LastCommitVersion only moves forward. For example, at 12 with a Version of
					// 10, it stays 12.
					if (_Workspace.LastCommitVersion < Version)
						_Workspace.LastCommitVersion = Version;
					if (_Workspace.AsynchronousCommit == false)
					{
						Clear();
					}
				}
				catch(Exception e)
				{
					theBoolean = false;
					// rollback trans...
					try
					{
						if(db != null) db.RollbackTransaction(trans);
					}
					catch(Exception ee)
					{
						Trace.WriteLine(@"# trans rollback exception: " + ee);
					}
					Trace.WriteLine(e.ToString());
					throw;
				}
			}
			catch 
			{
				throw;
			}
			finally
			{
				if (lockheld)
					ReleaseCommitLocks(readerlock, lockheld);
			}
			return theBoolean;
		}

		/// <summary>
		/// Exits the monitor only when it is still held. It then releases the reader lock, or, when
		/// AcquireReaderLock returned false, the workspace locks through ReleaseLocks.
		/// </summary>
		private void ReleaseCommitLocks(bool readerlock, bool lockHeld)
		{
			if (lockHeld)
			{
				Monitor.Exit(this);
			}
			if (readerlock)
				_Workspace.ReleaseReaderLock();
			else
				_Workspace.ReleaseLocks();
		}

		private void CloseTransaction(CommitModes mode, IDbTransaction trans)
		{
		}

		/// <summary>
		/// Does nothing for external workspaces or Raw mode, which keep the current version and
		/// date. Without a transaction, Date becomes local time and Version is unchanged. With one,
		/// the version counter is incremented inside the transaction and the database clock
		/// supplies the date. SetDate then stamps the pending objects.
		/// </summary>
		private void InitTransaction(CommitModes mode, IDbTransaction trans)
		{
			if (_Workspace.External || mode != CommitModes.Normal)
				return;

			if (trans == null)
			{
				Date = DateTime.Now;
			}
			else
			{
				Version = this.Database.IncProp("$$versioncounter", trans);
				Date = this.Database.GetCurrentDateTime();
			}
			SetDate();
		}


		private void CommitObjects(IDbTransaction trans, Hashtable contextmap)
		{
			try
			{
				foreach (DbMultiCommandContext ctx in contextmap.Values)
				{
					ctx.Commit(trans);
				}
			}
			catch 
			{
				throw;
			}
			finally
			{
				foreach (DbMultiCommandContext ctx in contextmap.Values)
				{
					ctx.Release(Database);
				}
			}
		}

		/// <summary>
		/// Builds one DbMultiCommandContext per mapper, skipping entries that are not data objects
		/// or have no mapper. Each context then assigns object ids. On first sight, a mapper is set
		/// ReadOnly when there is no database or its unit is not a table.
		/// </summary>
		private Hashtable BuildMultiContextMapAndInitIds()
		{
			Hashtable contextmap = new Hashtable();
			foreach (Object obj in this.Entries)
			{
				IDataObject o = obj as IDataObject;
				if (o != null)
				{
					DataMapper mapper = o.ALBELORMapper;
					if (mapper != null)
					{
						DbMultiCommandContext ctx = (DbMultiCommandContext)contextmap[mapper];
						if (ctx == null)
						{
							ctx = new DbMultiCommandContext(mapper);
							contextmap.Add(mapper, ctx);
							if (this.Database == null || mapper.Unit.IsTable == false) mapper.ReadOnly = true;
						}
						ctx.Items.Add(o);
					}
				}
			}
			foreach (DbMultiCommandContext ctx in contextmap.Values)
			{
				ctx.InitObjectIDs();
			}
			return contextmap;
		}
		private CommandContextMap BuildContextMap()
		{
			CommandContextMap map = new CommandContextMap();
			int count = 0;
			foreach (Object obj in this.Entries)
			{
				IDataObject o = obj as IDataObject;
				map.Add(o);
				count++;
			}
			Workspace.AddItemsToCommitCount(count);
			return map;
		}



		/// <summary>
		/// Created and changed objects become loaded, deleted ones are removed from their mapper,
		/// and every object drops its original. Entries are iterated as DataObject, so each entry
		/// must be one.
		/// </summary>
		private void ObjectsCommitted()
		{
			foreach (DataObject o in Entries)
			{
				switch (o.ALBELORState)
				{
					case DataObjectStates.Created:
					case DataObjectStates.Changed:
						o._SetLoaded();
						break;
					case DataObjectStates.Deleted:
						DataMapper mapper = o.ALBELORMapper;
						if (mapper != null) mapper.Remove(o);
						break;
				}
				o.ALBELOROriginal = null; // might be a problem when passing objects around dataobject domains...
			}
		}


		/// <summary>
		/// Holds the workspace writer lock and this object's monitor while grouping entries, only
		/// for the id assignment that the grouping performs.
		/// </summary>
		public void InitObjectIDs()
		{
			object w = _Workspace.AcquireWriterLock();
			try
			{
				lock(this)
				{
					Hashtable contextmap = BuildMultiContextMapAndInitIds();
				}
			}
			catch 
			{
				throw;
			}
			finally
			{
				_Workspace.ReleaseWriterLock(w);
			}
		}

	}
	/// <summary>
	/// Holds a connection string as text, as lower-cased name/value pairs, or both. Setting DSN
	/// drops the pairs. Text is built from the pairs only when none was set, e.g. new
	/// DataSourceName()["Data Source"]="x" makes DSN "data source=x".
	/// </summary>
	public class DataSourceName
	{
		const char PropSeparator = ';';
		const char NameValueSeparator = '=';

		NameValueCollection _Properties;

		string _DSN;

		public DataSourceName()
		{
		}
		public static bool IsDSN(string dsn)
		{
			return dsn.Contains("=");
		}

		public DataSourceName(string dsn)
		{
			_DSN = dsn;
		}
		public string DSN
		{
			get 
			{
				// Keys are written in collection order, and a key with an empty value is written
				// bare. For example, a=1 and b= give "a=1;b".
				if(_DSN == null && _Properties != null)
				{
					StringBuilder sb = new StringBuilder();
					foreach(string key in _Properties.Keys)
					{
						if(sb.Length > 0) sb.Append(PropSeparator);
						sb.Append(key);
						string val = _Properties[key];
						if(val != null && val != string.Empty)
						{
							sb.Append(NameValueSeparator);
							sb.Append(val);
						}
					}
					_DSN = sb.ToString();
				}
				return _DSN;
			}
			set
			{
				_DSN = value;
				_Properties = null; // invalidate the changes
			}
		}
		public string this[string name]
		{
			get
			{
				BuildProperties();
				return _Properties[name.ToLower()];
			}
			set
			{
				BuildProperties();
				_Properties[name.ToLower()] = value;
			}
		}
		/// <summary>
		/// Returns Data Source with a leading |DataDirectory| in any case removed, e.g.
		/// "|DataDirectory|x.mdb" gives "x.mdb". A missing Data Source makes ToLower throw.
		/// </summary>
		public string FilePath
		{
			get
			{
				string val = this["Data Source"];
				if(val.ToLower().StartsWith(_DataDictPrefix))
				{
					val = val.Substring(_DataDictPrefix.Length);
				}
				return val;
			}
		}
		/// <summary>
		/// Parses only once. Each ';' part splits at its first '=', so "a=b=c" gives name a and
		/// value "b=c". A part without '=' gets an empty value, and an empty part, such as after a
		/// trailing ';', adds an empty name.
		/// </summary>
		private void BuildProperties()
		{
			if(_Properties != null) return; // already built
			_Properties = new NameValueCollection();
				if(_DSN == null) return;

			foreach(string prop in _DSN.Split(PropSeparator))
			{
				string name = prop;
				string val = string.Empty;
				int i = prop.IndexOf(NameValueSeparator);
				if(i >= 0)
				{
					name = prop.Substring(0, i);
					val = prop.Substring(i+1);
				}
				_Properties.Add(name.ToLower(), val);
			}
		}
		static string _DataDictPrefix = "|DataDirectory|".ToLower();



		public static string JetDsn(string mdb)
		{
			return JetDsn(mdb, true);
		}

		public static string JetDsn(string mdb, bool connpool)
		{
			return @"Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" 
				  + mdb 
				  + @";Jet OLEDB:Database Locking Mode=1"
				;
		}
	}

}
