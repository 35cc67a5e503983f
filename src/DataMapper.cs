/*
 * Maps objects of one model unit to database rows and keeps an identity map of the loaded objects,
 * keyed by id and guarded by a lock. The Workspace setter must run before the Database setter,
 * because the Database setter reads the workspace and the resolved unit to decide on history and
 * build the select, insert, update and delete statements. Loading goes through LoadObject and
 * LoadListSQL, which take cached objects from the map or create them, then fill them through the
 * subclass hook LoadFromReader. Committing picks a statement by object state, fills its parameters
 * through the SetParam hook and requires every execution to affect a row. Field writes are
 * forwarded to the workspace for streamed changes.
 */
using System;
using System.Collections;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using ALBELOR.Math;
using ALBELOR.Sys;
using FieldRef = System.Int32;

namespace ALBELOR.Data
{
	/// <summary>
	/// Subclasses supply NewObject, NewObjectList, Accepts, LoadFromReader, SetParam, ReadField and
	/// NullField. The base versions return null or false, or do nothing.
	/// </summary>
	public abstract class DataMapper
	{
		/// <summary>
		/// Static, so one switch covers every mapper. When true, loads, counter updates and result
		/// counts are written to Trace.
		/// </summary>
		public static bool DoLog = false;

		/// <summary>
		/// Raw builds a fresh, unmapped object for each row. Cache reuses mapped objects and maps
		/// new ones. Lazy reads only ids, and its list holds mapped objects or bare int ids, which
		/// IsProxy treats as proxies.
		/// </summary>
		public enum LoadModes
		{
			Raw,
			Cache,
			Lazy
		} // LoadMode

		/// <summary>
		/// When true, both per-object Commit methods return without executing anything.
		/// </summary>
		public bool ReadOnly = false;

		protected Unit _Unit = null;

		/// <summary>
		/// Pre-incremented by InitObjectIDs, so starting from 0 the first id it assigns is 1.
		/// </summary>
		internal int _LatestId = 0;

		private bool _HasVersion = false;

		protected string _UnitName;

		// UnitName + Workspace + Database form a chain
		protected Workspace _Workspace = null;
		protected Database _Database = null;

		public ParameterSQL SelectParamSQL;
		public ParameterSQL InsertParamSQL;
		public ParameterSQL UpdateParamSQL;
		public ParameterSQL DeleteParamSQL;
		public ParameterSQL DeleteAllParamSQL;
		public ParameterSQL SelectIdParamSQL;
		public ParameterSQL UpdateExpiryParamSQL;

		public short[] FieldMap;

		public Unit Unit
		{
			get { return _Unit; }
		}

		/// <summary>
		/// True only when a database is attached and the unit is a non-external table with an id
		/// field.
		/// </summary>
		public bool HasCounter
		{
			get
			{
				bool res =
					(_Database != null) &&
					 _Unit.IsTable &&
					(_Unit.IDField != null) &&
					!_Unit.External;
				return res;
			} // get
		} // HasCounter

		public bool HasVersion => _HasVersion;

		public Workspace Workspace
		{
			get { return _Workspace; }
			// Resolves _Unit from the model by _UnitName. This must happen before the Database
			// setter runs, since that setter uses both Workspace and _Unit.
			set
			{
				_Workspace = value;
				_Unit = _Workspace.Model.Unit (_UnitName); // no try/catch
			} // set
		} // Workspace

		internal Database Database
		{
			get { return _Database; }
			set
			{
				// Returns early on the same value, so the statements are not rebuilt needlessly.
				if (value == _Database)
					return;
				if (this.Workspace == null)
					throw new Exception ("database can only be set if workspace has been connected to datamapper");
				// should it be in Workspace as well?
				HasHistory = !Workspace.External && Workspace.HistoryEnabled && (_Unit.Versioned == Unit.Versioning.History);
				// HasHistory is set just above, before the statements are built, because it
				// decides whether update and delete get statements of their own.
				_Database = value;
				if (value == null) {
					SelectParamSQL = null;
					InsertParamSQL = null;
					UpdateParamSQL = null;
					DeleteParamSQL = null;
					SelectIdParamSQL = null;
					return;
				}
				SelectParamSQL = new ParameterSQL (_Database, _Unit, ParameterSQL.Typ.Select);
				InsertParamSQL = new ParameterSQL (_Database, _Unit, ParameterSQL.Typ.Insert);
				// With history, changed and deleted objects are committed with the insert
				// statement, so each change adds a row instead of altering one.
				if (HasHistory) {
					UpdateParamSQL = InsertParamSQL;
					DeleteParamSQL = InsertParamSQL;
				} else {
					UpdateParamSQL = new ParameterSQL (_Database, _Unit, ParameterSQL.Typ.Update);
					DeleteParamSQL = new ParameterSQL (_Database, _Unit, ParameterSQL.Typ.Delete);
				} // if
				SelectIdParamSQL = new ParameterSQL (_Database, _Unit, ParameterSQL.Typ.SelectId);
				DeleteAllParamSQL = new ParameterSQL (_Database, _Unit, ParameterSQL.Typ.DeleteAll);
				UpdateExpiryParamSQL = new ParameterSQL (_Database, _Unit, ParameterSQL.Typ.UpdateExpiry);
			}
		} // Database

		public IDataObject this[object id]
		{
			get
			{
				// Hashtable returns null for a missing key. Keys match by Equals, so a boxed long
				// 5 does not find an object stored under the boxed int 5 that reader.GetInt32
				// produces.
				lock (_ObjectMap)
					return (IDataObject)_ObjectMap [id];
			} // [id]
		} // [Object]

		public object GetObjectOrProxy(object id)
		{
			// An int id of 0 stands for no reference and yields null. An unmapped id is returned
			// as itself, which IsProxy recognises.
			if (id is int && (int)id == 0)
				return null;
			IDataObject obj = this[id];
			if (obj == null)
				return id;
			return obj;
		} // GetObjectOrProxy

		public virtual IDataObject NewObject() => null;

		public IDataObject NewObject(object id)
		{
			IDataObject obj = NewObject();
			// The id is set before Add because Add only puts objects that have an id into the map.
			obj.Id = id;
			Add(obj);
			return obj;
		} // NewObject(id)

		// Adding an object makes it member of the workspace
		public void Add(IDataObject obj)
		{
			// An object belongs to one mapper at a time, so it is removed from any previous mapper
			// first.
			if (obj.ALBELORMapper == this)
				return; // already added
			if (obj.ALBELORMapper != null)
				obj.ALBELORMapper.Remove(obj); // DataMappers may not interfere
			obj.ALBELORMapper = this;
			// External workspaces keep no identity map. The object only gets its mapper reference.
			if (_Workspace.External) return;
			// Objects without an id stay unmapped here; InitObjectIDs maps them once it assigns an
			// id. Hashtable.Add throws if the id is already mapped.
			if (obj.Id != null) {
				lock (_ObjectMap)
					_ObjectMap.Add(obj.Id, obj);
			}
		} // Add

		public void Remove(object obj)
		{
			IDataObject dobj = obj as IDataObject;
			// Non-data objects and objects owned by another mapper are ignored. A removed object
			// loses its mapper, its map entry and its state.
			if (dobj == null)
				return;
			if (dobj.ALBELORMapper != this)
				return; // can only remove if member of workspace
			dobj.ALBELORMapper = null;
			object id = dobj.Id;
			if (id != null) {
				lock (_ObjectMap)
					_ObjectMap.Remove(id);
			}
			dobj.ALBELORState = DataObjectStates.None;
		} // Remove

		public IDataObject CreateObject()
		{
			return CreateObject (null);
		} // CreateObject

		public IDataObject CreateObject(object id)
		{
			Workspace ws = Workspace;
			// Tracker has its own AddEntries, forcing DataStream prevents
			// these objects from being added to the workspace
			if (id == null && ws != null && ws.DataStream != null) {
				id = (int?)null;
			}
			IDataObject obj = NewObject(id);
			// The new object joins the workspace dataset when there is one, then versioned objects
			// get the current user stamped.
			DataSet set = ws?.DataSet;
			set?.Add(obj);
			if (obj is DataObject dobj)
				dobj.SetCurrentUser();
			return obj;
		} // CreateObject

		/// <summary>
		/// Unlike GetObject, this never queries the database. A missing id yields a new created
		/// object.
		/// </summary>
		public IDataObject GetFromMapOrCreateObject(object id)
		{
			IDataObject obj = this[id];
			if (obj == null)
				obj = CreateObject(id);
			return obj;
		} // GetFromMapOrCreateObject

		public virtual bool Accepts(object obj) => false;

		public virtual IDataList NewObjectList() => null;

		// Gets the object from the ObjectMap or if it's not there LoadObject
		// this can return null if the object does not exist.
		public IDataObject GetObject(object id)
		{
			// The map is tried first, then the database. The result is null if no row exists.
			IDataObject obj = this[id];
			if (obj == null) {
				obj = LoadObject(id);
			}
			return obj;
		} // GetObject

		/// <summary>
		/// Accepts an object or an id. Example: LoadObject(5) with 5 unmapped builds a select
		/// ending in "where &lt;id&gt;=5", plus the as-of filter under history, reads the first
		/// row, creates and maps NewObject(5), and fills it. With no row the result is null.
		/// Without a database, whatever the map held is returned.
		/// </summary>
		public virtual IDataObject LoadObject(object idorobj)
		{
			IDataObject obj = idorobj as IDataObject;
			object id = idorobj;
			if (obj == null) {
				// id could be not unique: if NewObjectList was used, the object-map could be incomplete
				obj = this[id];
			}
			if (obj != null) {
				id = obj.Id; // just in case we only know the obj
			}
			// could be out of sync now (e.g. bug in NewObjectList)
			// but if we find it now, we should trust it
			if (_Database == null) { return obj; }

			string sql = SelectParamSQL.SQL;
			sql += " where " + _Database.SQLName(_Unit.IDField) + "=" + SQLId(id);

			if (HasHistory)
				sql += " and " + AsOfWhere;
			if (DoLog)
				Trace.WriteLine("LoadObject " + _Unit.IDField.DbName + " " + id);
			IDbCommand cmd = null;
			IDataReader reader = null;
			// The workspace writer lock is held for the whole read. The token it returns must be
			// passed back in the finally block.
			object useless = Workspace.AcquireWriterLock();
			try {
				// For a bare id, the map is checked again under the lock, so an object mapped
				// meanwhile is returned instead of being loaded twice.
				if (IsProxy(idorobj)) {
					obj = this[id];
					if (obj != null) {
						return obj;
					}
				}
				reader = _Database.GetReader(sql, out cmd);
				// Only the first row is read; an existing object passed in is refilled rather than
				// replaced.
				if (reader.Read()) {
					if (obj == null) {
						obj = NewObject(id);
					}
					LoadFromReader(obj, reader);
				} else
					obj = null;
			} catch {
				throw;
			} finally {
				// The reader and the lock are released even when the read throws.
				_Database.ReleaseReader(reader, cmd);
				Workspace.ReleaseWriterLock(useless);
			}
			return obj;
		} // LoadObject

		protected virtual void LoadFromReader(IDataObject obj, IDataReader reader)
		{
		} // LoadFromReader

		private static string SQLId(object id)
		{
			// Renders the id as an invariant integer, so 42 becomes "42". Ids that Convert cannot
			// turn into an Int64 throw.
			return Convert.ToInt64(id, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture);
		} // SQLId

		// AcquireReader? Only used inside LoadFromReader it seems
		public byte[] GetReaderBuffer(IDataReader reader, int index)
		{
			// Calling GetBytes with a null buffer returns the field length. A 1000-byte blob
			// therefore allocates 1000 bytes, which the second call fills in one read.
			long buflen = reader.GetBytes(index, 0, null, 0, Int32.MaxValue);
			if (buflen > Int32.MaxValue)
				throw new Exception("Datareader buffer element too big (" + buflen + ")");
			byte[] buffer = new byte[buflen];
			reader.GetBytes(index, 0, buffer, 0, (int)buflen);
			return buffer;
		} // GetReaderBuffer

		public IDataList GetList()
		{
			IDataList list = NewObjectList();
			lock (_ObjectMap)
				list.AddRange(_ObjectMap.Values);
			return list;
		} // GetList

		bool _CompleteLoadNeeded = true;
		/// <summary>
		/// The first call loads every row in Cache mode, which fills the map, and later calls
		/// return the map. For external workspaces the flag stays set, so each call reloads from
		/// the database. ClearCache sets the flag again.
		/// </summary>
		public IDataList GetFullList()
		{ // returns all the rows for this mapper. for obvious reasons
		  //  performance is an issue for large tables.
			if (_CompleteLoadNeeded) {
				IDataList all = LoadList();
				if (Workspace.External)
					return all;
				_CompleteLoadNeeded = false;
			} // first time
			return GetList();
		}
		public IDataList LoadList() => LoadList(LoadModes.Cache);

		public virtual IDataList LoadList(LoadModes mode)
		{
			// Without a database the mapped objects are returned; otherwise the as-of filter
			// limits rows to the workspace's view.
			if (_Database == null)
				return GetList();
			return LoadListWhere(AsOfWhere, null, mode);
		} // LoadList

		public IDataList LoadList(Expression where) => LoadList(where, null, LoadModes.Cache);

		public IDataList LoadList(Expression where, LoadModes mode) => LoadList(where, null, mode);

		public IDataList LoadList(Expression where, Expression orderby) => LoadList(where, orderby, LoadModes.Cache);

		public IDataList LoadList(Expression where, Expression orderby, LoadModes mode)
		{
			if (_Database == null)
				throw new Exception("no list can be loaded via query without database");
			// External workspaces always load Raw, which matches Add keeping no map for them.
			if (_Workspace.External)
				mode = LoadModes.Raw;
			QueryBuilder qb = new QueryBuilder(_Workspace);
			string sql = qb.Build(where, orderby, mode == LoadModes.Lazy);
			// not a good user message
			if (qb.TableCount != 1)
				throw new Exception(GetType().FullName + ".LoadList only accepts queries based on one source table");
			if (_Unit.DbName != qb.FirstTableName)
				throw new Exception(GetType().FullName + ".LoadList for query failed: Query has primary table " +
					qb.FirstTableName + " but mapper requires " + _Unit.DbName + " for unit " + _Unit.Name);
			return LoadListSQL(sql, mode);
		}

		// we try GetObject before which tries GetOject from the map and then LoadObject
		// LoadObject does not check for existence, so to prevent this here.
		public IDataList LoadListWhere(string where) => LoadListWhere(where, null, LoadModes.Cache);

		public IDataList LoadListWhere(string where, LoadModes mode) => LoadListWhere(where, null, mode);

		public IDataList LoadListWhere(string where, string orderby) => LoadListWhere(where, orderby, LoadModes.Cache);

		private IDataList LoadListWhere(string where, string orderby, LoadModes mode)
		{
			if (_Database == null)
				return NewObjectList();

			// Lazy selects only ids. The where and order-by strings are appended verbatim; null or
			// empty strings add no clause.
			string sql = mode == LoadModes.Lazy ? SelectIdParamSQL.SQL : SelectParamSQL.SQL;
			// No id in the Q
			if (where != null && where != String.Empty)
				sql += " where " + where;
			if (orderby != null && orderby != String.Empty)
				sql += " order by " + orderby;
			return LoadListSQL(sql, mode);
		}

		private IDataList LoadListSQL(string sql, LoadModes mode)
		{
			if (_Database == null)
				return null;
			// Cache and Lazy read the id from column 0, so units without an id field fall back to
			// Raw.
			if (_Unit.IDField == null)
				mode = LoadModes.Raw; // id's needed for other modes.
			if (sql == null)
				throw new Exception(GetType().FullName + ".LoadListSQL cannot accept null strings");
			if (DoLog)
				Trace.WriteLine("LoadList " + sql);
			IDataList res = NewObjectList();
			if (mode == LoadModes.Lazy)
				res.Mapper = this;
			IDbCommand cmd = null;
			IDataReader reader = null;
			try {
				reader = _Database.GetReader(sql, out cmd);
				while (reader.Read()) {
					IDataObject obj;
					bool doload = false;
					// Raw objects get the mapper but stay out of the map, so duplicate rows, such
					// as history versions, become separate objects.
					if (mode == LoadModes.Raw) {
						obj = NewObject();
						obj.ALBELORMapper = this;
						doload = true;
					} else {
						int id = reader.GetInt32(0);
						obj = this[id];
						if (mode == LoadModes.Lazy) {
							// Lazy adds the mapped object when one exists, otherwise the boxed int
							// id, and reads no further columns.
							res.Add(obj == null ? (object)id : obj);
							continue;
						} else {
							// A new id is created, mapped and loaded. A mapped object is reloaded
							// from the row only when it is not dirty, so unsaved in-memory edits
							// are kept as they are and the object is still added.
							if (obj == null) {
								obj = NewObject(id);
								doload = true;
							} else {
								if (!obj.IsDirty)
									doload = true;
							}
						}
					}
					if (doload) {
						LoadFromReader(obj, reader);
					}
					res.Add(obj);
				}
			} catch (Exception e) {
				Trace.WriteLine(e.ToString());
				throw;
			} finally {
				_Database.ReleaseReader(reader, cmd);
			}
			if (DoLog)
				Trace.WriteLine("return list " + res.GetType().ToString() + " with " + res.Count + " entries");
			return res;
		} // LoadListSQL

		/// <summary>
		/// Only boxed ints count as proxies; an id of any other type is not one.
		/// </summary>
		public static bool IsProxy(object obj) => obj is int;

		protected virtual void SetParam(IDataParameter parameter, IDataObject obj, FieldRef index)
		{
		} // SetParam

		protected void SetParams(IDataObject obj, IDbCommand cmd, FieldRef[] setflds)
		{
			IDataParameterCollection par = cmd.Parameters;
			// Parameter n receives field setflds[n], so the command's parameter order must match
			// the FieldRef array.
			for (int n = 0; n < setflds.Length; n++) {
				FieldRef fr = setflds[n];
				SetParam((IDataParameter)par[n], obj, fr);
			} // for
		} // SetParam

		private void TraceCmd(IDbCommand cmd, ParameterSQL par)
		{
			if (!DoLog) return;
			Trace.WriteLine(cmd.CommandText);
			IDataParameterCollection reqpar = cmd.Parameters;
			for (int i = 0; i < reqpar.Count; i++) {
				IDataParameter dbpar = (IDataParameter)reqpar[i];
				// Parameters are named by their ParameterSQL field when one is given, else by a
				// two-digit index, padded to 32 characters.
				string name = i.ToString("00");
				if (par != null)
					name = par.Field(i).DbName;
				name = String.Format("{0,-32}", name);
				Trace.WriteLine(name + " = " + Tools.ObjString(dbpar.Value));
			}
		}

		private string GetCounterName()
		{
			string prop = _Unit.DbName;
			// A unit whose table is named Item gets the counter property "#Item".
			prop = '#' + prop;
			return prop;
		}

		// this sucks
		public int CreateCounterProp(IDbTransaction trans)
		{
			Field field = _Unit.IDField;
			if (field == null)
				return -1;
			const int UNDEF = Int32.MinValue;
			string prop = GetCounterName();
			int counter = _Database.GetPropInt(prop, trans); // read backup from Prop table
			int max = GetMaxFieldVal(trans, field);
			if (counter == UNDEF || counter < max) {
				string cmd = (counter == UNDEF) ? "create" : "update";
				if (DoLog)
					Trace.WriteLine(cmd + " counter " + prop + " " + counter + "->" + max);
				counter = max;
				_Database.SetPropInt(prop, counter, trans);
			}
			return counter;
		}

		internal int GetMaxVersionField(IDbTransaction trans)
		{
			Field field = _Unit.VersionField;
			if (field != null)
				return GetMaxFieldVal(trans, field);
			return 0;
		}

		private int GetMaxFieldVal(IDbTransaction trans, Field field)
		{
			string sql = "select max(" + _Database.SQLName(field) + ") from " + _Database.SQLName(_Unit);
			object obj = _Database.ExecSQLScalar(sql, trans);
			int counter = 0;
			// Non-int results, such as DBNull from an empty table, give 0, and negative maxima are
			// clamped to 0.
			if (obj is int)
				counter = (int)obj;
			if (counter < 0)
				counter = 0;
			return counter;
		}

		public void Commit(DbCommandContext context)
		{
			// All items share the context's single command, re-parameterised for each item. The
			// workspace commit count then drops by the item count.
			foreach (IDataObject obj in context.Items)
				Commit(context, obj);
			Workspace.AddItemsToCommitCount(-context.Items.Count);
		}

		private void Commit(DbCommandContext context, IDataObject obj)
		{
			if (ReadOnly)
				return;
			IDbCommand cmd = context.Command;
			ParameterSQL par = context.ParamSQL;
			if (par == null || cmd == null)
				return;
			SetParams(obj, cmd, par.FieldRef);
			try {
				// Every execution must affect a row. A count of 0 is traced and thrown, and every
				// failure is wrapped with the object and command details.
				int rowcount = _Database.ExecCommand(cmd);
				if (rowcount == 0) {
					Trace.WriteLine(MapperSQLException.ObjectInfo(obj));
					Trace.WriteLine(MapperSQLException.CommandInfo(cmd));
					throw new Exception("no row affected");
				}
			} catch (Exception e) {
				throw new MapperSQLException("Commit", obj, cmd, e);
			}
		}

		// Archivals must be committed first, otherwise the newly inserted objects will be archived in part
		public void Commit(DbMultiCommandContext context)
		{
			// Archived originals exist only under history, so the first pass runs only then.
			if (HasHistory) {
				foreach (IDataObject obj in context.Items) {
					if (obj.ALBELOROriginal != null)
						Commit(context, obj.ALBELOROriginal);
				}
			}
			foreach (IDataObject obj in context.Items) {
				Commit(context, obj);
			}
		}

		public void Commit(DbMultiCommandContext context, IDataObject obj)
		{
			if (ReadOnly)
				return;
			IDbCommand cmd;
			ParameterSQL par;
			DataObjectStates state = obj.ALBELORState;
			// States other than the four below, such as Loaded, commit nothing.
			switch (state) {
				case DataObjectStates.Archived:
					cmd = context.UpdateExpiry;
					par = UpdateExpiryParamSQL;
					break;
				case DataObjectStates.Created:
				case DataObjectStates.RawCreated:
					cmd = context.Insert;
					par = InsertParamSQL;
					break;
				case DataObjectStates.Changed:
					cmd = context.Update;
					par = UpdateParamSQL;
					break;
				case DataObjectStates.Deleted:
					cmd = context.Delete;
					par = DeleteParamSQL;
					break;
				default:
					return;
			}
			// Commands are built on first use for each state and cached in the context. Three
			// changed objects therefore build one update command and execute it three times with
			// new parameters.
			if (cmd == null) {
				cmd = par.GetCommand(context.Transaction);
				switch (state) {
					case DataObjectStates.Archived:
						context.UpdateExpiry = cmd;
						break;
					case DataObjectStates.Created:
					case DataObjectStates.RawCreated:
						context.Insert = cmd;
						break;
					case DataObjectStates.Changed:
						context.Update = cmd;
						break;
					case DataObjectStates.Deleted:
						context.Delete = cmd;
						break;
				}
			}
			SetParams(obj, cmd, par.FieldRef);
			try {
				int rowcount = _Database.ExecCommand(cmd);
				if (rowcount == 0) {
					Trace.WriteLine(MapperSQLException.ObjectInfo(obj));
					Trace.WriteLine(MapperSQLException.CommandInfo(cmd));
					throw new Exception("no row affected");
				}
			} catch (Exception e) {
				throw new MapperSQLException("Commit", obj, cmd, e);
			}
		}

		class MapperSQLException : Exception
		{
			/// <summary>
			/// The message joins the label, object info, the command text with every parameter, and
			/// the inner exception text.
			/// </summary>
			public MapperSQLException(string msg, IDataObject obj, IDbCommand cmd, Exception ex)
				: base(msg + Environment.NewLine + ObjectInfo(obj) + Environment.NewLine +
					CommandInfo(cmd) + Environment.NewLine + ex.ToString()) { }

			/// <summary>
			/// Gives "table#id: ", for example "Item#7: ".
			/// </summary>
			public static string ObjectInfo(IDataObject obj) => obj.ALBELORMapper._Unit.DbName + "#" + obj.Id + ": ";

			public static string CommandInfo(IDbCommand cmd)
			{
				System.Text.StringBuilder sb = new System.Text.StringBuilder();
				sb.Append(cmd.CommandText);
				sb.Append(Environment.NewLine);
				foreach (IDataParameter param in cmd.Parameters) {
					sb.Append("\t" + param.ParameterName + ": " +
						Tools.ObjString(param.Value) + Environment.NewLine);
				}
				return sb.ToString();
			} // CommandInfo

		} // MapperSQLException

		//--

		internal void DeleteAll(IDbTransaction trans)
		{ // implicit AcquireReadWriteLock?
			// Runs the delete-all statement inside the given transaction, then releases the
			// command.
			IDbCommand cmd = DeleteAllParamSQL.GetCommand(trans);
			Database.ExecAndReleaseCommand(cmd);
		}

		/// <summary>
		/// Loads, lazily, the rows of this unit whose field fldname holds obj's id, filtered by the
		/// as-of clause. Created objects have no stored rows, so they get an empty list; a field
		/// without RefUnit gives null.
		/// </summary>
		public IDataList LoadRefList(IDataObject obj, string fldname)
		{
			if (obj.IsCreated)
				return NewObjectList(); // should be IsCreated or ObjectDoesNotExist
			Field fld = _Unit[fldname];
			if (fld.RefUnit == null)
				return null;

			string where = Database.SQLName(fld) + " = " + SQLId(obj.Id);
			string aow = AsOfWhere;
			if (aow != String.Empty)
				where += " and " + aow;
			return LoadListWhere(where, null, LoadModes.Lazy);
		} // LoadRefList

		internal void DeleteListSQL()
		{
			throw new Exception("The method or operation is not implemented.");
		}

		// this assumes that the database will not be written to in the meantime - dangerous
		internal void ClearCache()
		{   // implicit AcquireReadWriteLock?
			// Empties the map and marks AsOfWhere and the full list for recomputation on next use.
			lock (_ObjectMap) {
				_ObjectMap.Clear();
			}
			_AsOfWhere = null;
			_CompleteLoadNeeded = true;
		} // ClearCache

		/// <summary>
		/// Identity map from id to object. Every access locks it.
		/// </summary>
		protected Hashtable _ObjectMap = new Hashtable();
		//--- History Support

		public bool HasHistory; // DB tracks all changes in one table

		/* Where clause to log changes for a given workspace or created new via workspace.getnew.
		has no effect if the database does not support history, i.e. unitHasHistory 
		uses string concatenation rather than parameters because the string is likely
		to be stable for the entire workspace's lifetime */
		private string _AsOfWhere = null; // null signifies need to be calculated

		public string AsOfWhere { // SqlServer can't deal with parameters in the predicate / condition
			get {
				// Computed from the unit and workspace on first use and cached until ClearCache.
				if (_AsOfWhere == null)
					_AsOfWhere = _Unit.AsOfWhere(Workspace, null);
				return _AsOfWhere;
			}
		} // AsOfWhere

		public IList GetALBELORHistory(object idobj, DateTime from, DateTime to)
		{
			// A null id spans all objects. The range is inclusive at from and exclusive at to on
			// the expiry date, and DateTimeMin or DateTimeMax leave that side open.
			string where = (idobj == null) ? String.Empty : Database.SQLName(_Unit.IDField) + "=" + SQLId(idobj);
			Field f = _Unit.ExpiryDateField;
			// Units without an expiry-date field have no history, so null is returned.
			if (f == null)
				return null;
			string edate = Database.SQLName(f);
			if (from != Common.DateTimeMin) {
				if (where != string.Empty)
					where += " and ";
				where += edate + ">=" + Database.SQLDate(from);
			}
			if (to != Common.DateTimeMax) {
				if (where != string.Empty)
					where += " and ";
				where += edate + "<" + Database.SQLDate(to);
			}
			// Raw mode keeps each version row as a separate, unmapped object.
			return LoadListWhere(where, LoadModes.Raw);
		} // GetALBELORHistory(id,from,to)

		public IList GetALBELORHistory(DateTime from, DateTime to)
		{
			return GetALBELORHistory(null, from, to);
		} // GetALBELORHistory(from,to)


		internal void InitProperties()
		{
			// Must run after the unit is resolved, since it reads the unit's version field.
			_HasVersion = _Unit.VersionField != null;
		}

		internal void InitObjectIDs(IList list)
		{
			lock (_ObjectMap)
				foreach (IDataObject obj in list) {
					// Only created objects without an id are numbered and mapped. Example: with
					// _LatestId at 10, two such objects get 11 and 12.
					if (obj.Id == null && obj.IsCreated) {
						obj.Id = ++_LatestId;
						_ObjectMap.Add(obj.Id, obj);
					}
				}
		}

		public void WriteFieldObject(IDataObject obj, short fieldId, object fieldObject)
		{
			// Does nothing unless the workspace streams changes. Object references are written as
			// their int id, a null as 0, and both ids must exist.
			if (!_Workspace.StreamChanges)
				return;
			if (fieldObject is IDataObject) {
				if (obj.Id == null || ((IDataObject)fieldObject).Id == null)
					throw new Exception("cannot write object without id");
				_Workspace.WriteField(Unit, obj.Id, fieldId, (int)(((IDataObject)fieldObject).Id));
			} else {
				_Workspace.WriteField(Unit, obj.Id, fieldId, fieldObject == null ? 0 : (int)fieldObject);
			}
		}

		public void WriteFieldValue(IDataObject obj, short fieldId, string val)
		{
			// The overloads below pass the typed value straight to the workspace, keyed by unit,
			// object id and field id.
			_Workspace.WriteField(Unit, obj.Id, fieldId, val);
		}
		public void WriteFieldValue(IDataObject obj, short fieldId, int val)
		{
			_Workspace.WriteField(Unit, obj.Id, fieldId, val);
		}
		public void WriteFieldValue(IDataObject obj, short fieldId, long val)
		{
			_Workspace.WriteField(Unit, obj.Id, fieldId, val);
		}
		public void WriteFieldValue(IDataObject obj, short fieldId, decimal val)
		{
			_Workspace.WriteField(Unit, obj.Id, fieldId, val);
		}
		public void WriteFieldValue(IDataObject obj, short fieldId, double val)
		{
			_Workspace.WriteField(Unit, obj.Id, fieldId, val);
		}
		public void WriteFieldValue(IDataObject obj, short fieldId, float val)
		{
			_Workspace.WriteField(Unit, obj.Id, fieldId, val);
		}
		public void WriteFieldValue(IDataObject obj, short fieldId, bool val)
		{
			_Workspace.WriteField(Unit, obj.Id, fieldId, val);
		}
		public void WriteFieldValue(IDataObject obj, short fieldId, DateTime val)
		{
			_Workspace.WriteField(Unit, obj.Id, fieldId, val);
		}

		/// <summary>
		/// Subclass hooks for reading a field value, or setting it to null, from a binary stream;
		/// the base versions do nothing.
		/// </summary>
		public virtual void ReadField(IDataObject obj, short idField, System.IO.BinaryReader reader)
		{
		}
		public virtual void NullField(IDataObject obj, short idField)
		{
		}

	} // DataMapper
} // namespace 
