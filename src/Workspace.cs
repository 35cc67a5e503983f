/*
 * Coordinates a data model, a database link and a list of DataMappers. Assigning Database builds
 * the model if none is set, checks or updates the database schema, deletes negative-id rows, loads
 * constant objects and seeds id and version counters, and commits run through a DataSet.
 * Separately, WriteField overloads append binary change records to an in-memory buffer under one
 * lock, a background loop flushes that buffer into the current data stream, and ImportAdf reads
 * such a stream back, remapping units and fields from the stream's own stored model to the current
 * one. Transfer, ExportXml and ExportAdf copy table units between workspaces, to XML or to a
 * binary stream. Defining TRACE keeps the many Trace.WriteLine calls compiled in.
 */
#define TRACE
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using ALBELOR.Sys;

namespace ALBELOR.Data
{
    /// <summary>
    /// Abstract: a subclass supplies object creation and lookup by unit name, and fills the model
    /// in InitModel. Mappers should be added before Database is assigned, because that setter
    /// initializes and connects only the mappers already in MapperList.
    /// </summary>
    public abstract class Workspace : IDisposable
    {
        /// <summary>
        /// Shared by all workspaces; increments go through AddItemsToCommitCount so that concurrent
        /// threads do not lose updates.
        /// </summary>
        public static int ItemsToCommit;
        public bool AsynchronousCommit;

        public bool StreamChanges;
        
        /// <summary>
        /// Result of CheckDatabaseModel. Ok needs both a structural match and equal versions;
        /// NoMatch means the updater's check failed; VersionMismatch means the structure matches
        /// but the database model is older.
        /// </summary>
        public enum ModelCheckResult
        {
            Ok,
            NoDatabaseOrModel,
            MissingModel,
            NoMatch,
            VersionMismatch
        }

        /// <summary>
        /// Program-side model. The Database setter creates and completes it only when it is still
        /// null.
        /// </summary>
        internal Model _Model;

        /// <summary>
        /// When true, assigning Database skips the model check, the negative-id cleanup, constant
        /// loading and counter setup.
        /// </summary>
        private bool _External;
        /// <summary>
        /// When set, a failed model check in the Database setter updates the schema instead of
        /// throwing. Version range errors thrown by CheckDatabaseModel are not covered by this.
        /// </summary>
        public bool AutoUpdateDatabaseModel;
        private Database _Database;

        /// <summary>
        /// Database property key that holds the highest known version. InitCounter writes it as a
        /// decimal string and Synchronize parses it.
        /// </summary>
        public const string VersionCounterName = "$$versioncounter";

        private int _LastCommitVersion = 0;

        public List< DataMapper > MapperList = new List< DataMapper >();

        private DataSet _DataSet;

        /// <summary>
        /// Keys are unit ids from the stored model of the stream being imported. Values are current
        /// mappers, or null for units that no longer exist. It is rebuilt for each import.
        /// </summary>
        private Dictionary< short, DataMapper > MapperByOriginalId = new Dictionary< short, DataMapper >();
        
        /// <summary>
        /// Compared against the stored version counter in Synchronize.
        /// </summary>
        private int _LastSyncVersion = 0;

        /// <summary>
        /// Common.DateTimeMax stands for "no as-of date", as HasAsOfDate checks.
        /// </summary>
        private DateTime _AsOfDate = Common.DateTimeMax;

        #region Binary Writing support (private buffer, writer, methods)

        /// <summary>
        /// Pending change records. It is null whenever no stream is assigned, and the DataStream
        /// setter replaces it together with BufferWriter.
        /// </summary>
        private MemoryStream MemoryBuffer;
        private BinaryWriter BufferWriter;
        private static object ItemsToCommitLock = new object();

        #endregion

        #region instance construction & removal

        /// <summary>
        /// Subclasses need a public parameterless constructor too, because OpenExternalWorkspace
        /// creates instances through Activator.CreateInstance(GetType()).
        /// </summary>
        public Workspace()
        {
        }

        /// <summary>
        /// Flushes buffered change records and ends streaming, which closes a file that CreateADF
        /// opened. If no stream exists, this creates a data file in DataDirectory.
        /// </summary>
        public void Dispose()
        {
            // Besides flushing, the null assignment ends the background flush loop on its next
            // tick, since the stream it is bound to no longer matches.
            DataStream = null;
        }

        ~Workspace()
        {
            // An exception on the finalizer thread would end the process, and the streams that
            // the flush writes to may have been finalized already.
            try
            {
                Dispose();
            }
            catch (Exception ex)
            {
                Trace.WriteLine("workspace finalizer: " + ex.Message);
            }
        }

        #endregion

        /// <summary>
        /// DoLog is reached through the DataMapper type, so setting it on one workspace changes it
        /// for every mapper of every workspace.
        /// </summary>
        public bool DoLog
        {
            get { return DataMapper.DoLog; }
            set { DataMapper.DoLog = value; }
        }

        #region abstract methods
        // implemented in connected subclass
        public abstract object CreateObject(string name);
        /// <summary>
        /// GetMapObject is used by constant loading to find an object that is already mapped under
        /// an id; a null result there makes the mapper create one.
        /// </summary>
        public abstract object GetObject(string name, object id);
        public abstract object GetMapObject(string name, object id);
        public abstract DataMapper GetMapper(string name);
        public abstract IList GetList(string name);
        #endregion

        public static bool SQLAlwaysFail = false;

        /// <summary>
        /// Static switch for all workspaces. When false, every lock method below does nothing and
        /// returns null or false.
        /// </summary>
        public static bool Locking = true;
        /// <summary>
        /// Declared as object but cast to ReaderWriterLock in every lock method. Ownership is
        /// tracked per thread by that lock.
        /// </summary>
        private object _ObjLock = new ReaderWriterLock();

        /// <summary>
        /// A ThreadStatic field's initializer runs only on the thread that initializes the class,
        /// so on other threads this table starts as null; that is why User checks for null. Keys
        /// are workspace instances, so each thread can bind its own user to the same workspace.
        /// </summary>
        [ThreadStatic()]
        static Hashtable _WorkspaceUserMap = new Hashtable();
        
        /// <summary>
        /// The lock is needed because += on a shared static field is a read-modify-write that
        /// concurrent callers could interleave.
        /// </summary>
        public static void AddItemsToCommitCount(int count)
        {
           lock (ItemsToCommitLock)
           {
              ItemsToCommit += count;
           }
        }
        /// <summary>
        /// Sets the back-reference so that the mapper can reach this workspace. A mapper added
        /// after Database is assigned misses InitProperties and the database link.
        /// </summary>
        public virtual void AddMapper(DataMapper mapper)
        {
            MapperList.Add(mapper);
            mapper.Workspace = this;
        }

        /// <summary>
        /// If a model is assigned before Database, the Database setter uses it as is and skips
        /// InitModel, Complete and the mappers' InitProperties.
        /// </summary>
        public Model Model { get { return _Model; } set { _Model = value; } }

        /// <summary>
        /// true when this instance does not manage the database itself
        /// </summary>
        public bool External
        {
            get { return _External; }
            // Fixed once a database is assigned. Turning external on also turns history off,
            // although OpenExternalWorkspace sets the backing field directly and so keeps its own
            // history setting.
            set { if (Database != null) throw new Exception("external can only be set as long as database is null"); _External = value; if (_External) HistoryEnabled = false; }
        }

        private bool _HistoryEnabled;
        public bool HistoryEnabled
        {
            get { return _HistoryEnabled; }
            // Must be decided before Database is assigned, because the setter copies it into a
            // newly created model.
            set { if (Database != null) throw new Exception("historyenabled can only be set as long as database is null"); _HistoryEnabled = value; }
        }

        #region InitModel (virtual)

        /// <summary>
        /// init model data via model.AddType
        /// as this is dependent on the coding language
        /// its implementation is done at the app module level
        /// </summary>
        public virtual void InitModel()
        {
        }

        #endregion
        #region DataBase (link, property)

        /// <summary>
        /// Assigning runs the whole setup in a fixed order: build the model, check it, connect the
        /// mappers, create the DataSet, load constants, init counters, then call OnDataBaseChanged.
        /// </summary>
        public Database Database
        {
            get { return _Database; }
            set
            {
                _Database = value;
                if (_Database != null)
                {
                    // Connections are cleared before the model check and again at the end, so
                    // setup starts and ends without cached connections.
                    _Database.ClearConnections();
                }

                // Runs only while no model exists, usually on the first assignment. InitModel
                // fills the model, Complete finishes it, and only then can the mappers derive
                // their properties from it.
                if (_Model == null)
                {
                    _Model = new Model();
                    _Model.HistoryEnabled = this.HistoryEnabled;
                    InitModel();
                    _Model.Complete();
                    foreach (DataMapper mapper in MapperList)
                    {
                        mapper.InitProperties();
                    }
                }

                // Only a non-null database that this workspace manages itself gets checked,
                // cleaned and counted.
                bool useDataBase = _Database != null && !_External;
                if (useDataBase)
                {
                    ModelCheckResult checkresult = CheckDatabaseModel();
                    if (checkresult != ModelCheckResult.Ok)
                    {
                        if (AutoUpdateDatabaseModel)
                        {
                            // Passing true also stores the program model in the database, so the
                            // next check compares against it.
                            UpdateDatabaseModel(true);
                        }
                        else
                        {
                            throw new Exception("Database model not matching or missing (" + checkresult.ToString() + ")");
                        }
                    }
                    // Runs after a successful check or update and deletes rows whose ids are
                    // negative.
                    CheckDatabaseIntegrity();
                }
                // Mappers receive null as well when the database is removed.
                foreach (DataMapper m in MapperList) m.Database = _Database;
                if (_Database != null)
                {
                    // A non-null database always gets a fresh DataSet; with null the previous
                    // DataSet stays assigned.
                    _DataSet = new DataSet(this);
                }

                // Constants are loaded for a managed database and also when the database is null,
                // but not for external ones. LoadConstants ends with a commit.
                if (_Database == null || !_External)
                {
                    LoadConstants();
                }

                if (useDataBase)
                {
                    // Counters are read only after constants are loaded and committed.
                    InitCounter();
                }

                if (_Database != null)
                {
                    _Database.ClearConnections();
                }

                OnDataBaseChanged();

            }
        }

        /// <summary>
        /// Reads the stored version and seeds each counting mapper's _LatestId, all within one
        /// transaction that is rolled back and rethrown on any failure. Example: stored version 10
        /// and mapper maxima 7 and 12 give 12, which is written back; a stored 15 is left as is.
        /// With nothing stored (-1) and maxima below zero, the value is clamped to 0 and "0" is
        /// written.
        /// </summary>
        public void InitCounter()
        {
            if (_Database == null)
            {
                return;
            }

            IDbTransaction tran = _Database.BeginTransaction();

            try
            {
                int version = _Database.GetLastUpdateVersionProp(tran);
                // Int32.MinValue is the "no property stored" result, and it is treated as -1 so
                // that any real version counts as higher.
                if (version == Int32.MinValue)
                {
                    version = -1;
                }

                int highestversion = version;

                foreach (DataMapper mapper in MapperList)
                {
                    if (!mapper.HasCounter) continue;

                    // Returns the mapper's last assigned id, which becomes the base for new ids.
                    int lastid = mapper.CreateCounterProp(tran);

                    int maxversion = mapper.GetMaxVersionField(tran);

                    if (maxversion > highestversion) highestversion = maxversion;
                    Trace.WriteLine("initcounter " + mapper.Unit.Name + " id:" + lastid + " version:" + maxversion);

                    mapper._LatestId = lastid;
                }

                if (highestversion < 0) highestversion = 0;
                if (highestversion > version)
                {
                    _Database.SetProp(VersionCounterName, highestversion.ToString(), null, tran);
                }
                else
                {
                    highestversion = version;
                }

                _Database.CommitTransaction(tran);
            }
            catch
            {
                _Database.RollbackTransaction(tran);
                throw;
            }
        }

        /// <summary>
        /// Walks the units of the model stored in the database, not the program model.
        /// </summary>
        private void CheckDatabaseIntegrity()
        {
            if (_Database == null)
            {
                return;
            }

            foreach (Unit u in _Database.Model.Units)
            {
                CheckUnitIntegrity(u);
            }
        }

        /// <summary>
        /// Only table units that have an id field are cleaned. Rows with an id below zero are
        /// deleted by SQL, and the count is traced only when it is positive.
        /// </summary>
        private void CheckUnitIntegrity(Unit unit)
        {
            if (!unit.IsTable)
            {
                return;
            }

            Field field = unit.IDField;
            if (field == null)
            {
                return;
            }

            string sql = "delete from " + _Database.SQLName(unit) + " where " +
                    _Database.SQLFullName(field) + " < 0 ";

            int removed = _Database.ExecSQL(sql);
            if (removed > 0)
            {
                Trace.WriteLine(unit.Name + " " + removed + " archived entries removed");
            }
        }

        protected virtual void OnDataBaseChanged()
        {
        }

        /// <summary>
        /// The checks run in order, and the first that applies decides the result. Example with
        /// MinVersion 3 and Version 5: a database version of 2 or 6 throws, 4 with a matching
        /// structure gives VersionMismatch, and 5 gives Ok. A structural mismatch is reported as
        /// NoMatch before any version difference.
        /// </summary>
        public ModelCheckResult CheckDatabaseModel()
        {
            // The level check comes before the null checks, so a wrong model level throws even
            // without a database.
            if (_Model != null && _Model.ALBELORLevel != 2)
            {
                throw new Exception("ALBELORLevel attribute for model " + _Model.Name + " has to be " + 2);
            }

            if (_Database == null || _Model == null)
            {
                return ModelCheckResult.NoDatabaseOrModel;
            }

            if (_Database.Model == null)
            {
                return ModelCheckResult.MissingModel;
            }

            int dbVersion = _Database.Model.Version;
            if (dbVersion < _Model.MinVersion)
            {
                throw new Exception("minimum required version " + _Model.MinVersion + " is not met by database model with version " +
                    _Database.Model.Version + " - please upgrade via an older program version first");
            }

            if (dbVersion > _Model.Version)
            {
                throw new Exception("model version " + dbVersion + " in database is higher than model version " +
                    _Model.Version + " in program - please use a newer version of the program");
            }

            ModelUpdater updater = new ModelUpdater(_Database, _Model);
            bool ok = updater.Execute(ModelUpdater.Modes.Check);
            if (!ok)
            {
                return ModelCheckResult.NoMatch;
            }

            if (dbVersion < _Model.Version)
            {
                return ModelCheckResult.VersionMismatch;
            }

            return ModelCheckResult.Ok;
        }


        /// <summary>
        /// Runs the updater in update mode and throws if it reports failure. With setmodel false
        /// the schema is adjusted but the database's stored model is left unchanged, as
        /// OpenExternalWorkspace does.
        /// </summary>
        public void UpdateDatabaseModel(bool setmodel)
        {
            ModelUpdater updater = new ModelUpdater(_Database, _Model);
            {
                if (!updater.Execute(ModelUpdater.Modes.Update))
                {
                    throw new Exception("Fehler beim Angleichen der Datenbank.");
                }
            }
            if (setmodel)
            {
                _Database.Model = _Model;
            }
        }

        #endregion
        #region LastCommitVersion

        /// <summary>
        /// internal comnmitversion access
        /// returns the version in which the commit has been done
        /// this access is used for sql oriented asynchronous
        /// reload checking
        /// </summary>
        public int LastCommitVersion
        {
            get { return _LastCommitVersion; }
            // Only ever grows: setting 5 and then 3 leaves 5.
            set { if (_LastCommitVersion < value) _LastCommitVersion = value; }
        }

        #endregion
        #region type dependand methods


        /// <summary>
        /// Returns null when no mapper exists for the unit name.
        /// </summary>
        private IList GetHistoryList(string unit, DateTime from, DateTime to)
        {
            DataMapper mapper = this.GetMapper(unit);
            if (mapper == null)
            {
                return null;
            }

            return mapper.GetALBELORHistory(from, to);
        }

        /// <summary>
        /// Drops every mapper's cache; AsOfDate uses this before reloading constants.
        /// </summary>
        private void ClearCache()
        {

            foreach (DataMapper mapper in MapperList)
            {
                mapper.ClearCache();
            }
        }

        /// <summary>
        /// For each unit with constants, resolves the member path "Constants.&lt;unit name&gt;" on
        /// this workspace; for a unit named Color that is "Constants.Color". A missing holder
        /// throws. Pass 0 binds objects and sets value and string attributes, and pass 1 sets
        /// reference attributes, which need the other units' constants bound in pass 0. Everything
        /// is committed at the end, and a failed commit throws.
        /// </summary>
        public void LoadConstants()
        {
            // First pass for defining non referencing values
            // Seconds pass required to get references fine
            for (int pass = 0; pass < 2; pass++)
            {
                foreach (Unit unit in Model.Units)
                {
                    if (!unit.HasConstants)
                    {
                        continue;
                    }
                    string name = "Constants." + unit.Name;
                    object constants = Latebound.GetResolvedValue(this, name);
                    if (constants == null)
                    {
                        throw new Exception("constants not defined/initialized for " + GetType().FullName + "." + name);
                    }
                    LoadUnitConstants(unit, constants, pass == 1);
                }
            }
            if (!Commit())
                throw new Exception("error commiting constants for workspace");
        }

        /// <summary>
        /// Binds each declared constant to an object with its id, creating the object through the
        /// mapper if no mapped one exists, and stores it in the holder field named after the
        /// constant's ID.
        /// </summary>
        private void LoadUnitConstants(Unit unit, object constants, bool SetRefConst)
        {
            if (!unit.HasConstants)
            {
                return;
            }
            if (!SetRefConst)
            {
                // Called only for its effect ahead of the GetMapObject lookups below; the returned
                // list is discarded.
                GetList(unit.Name);
            }

            // Duplicate ids are checked only in pass 0: a second constant with id 4 throws and
            // names the first one.
            Hashtable idHash = null;
            if (!SetRefConst)
            {
                idHash = new Hashtable();
            }
            foreach (ALBELOR.Data.Constant cnst in unit.Constants)
            {
                FieldInfo fi = Latebound.GetFieldInfo(constants.GetType(), cnst.ID);

                if (fi == null)
                {
                    throw new Exception("missing constant declaration " + constants.GetType().FullName + "." + cnst.ID);
                }
                string idname = "id";
                // A missing id attribute gives null, which Convert.ToInt32 turns into 0. Boxing
                // the int lets the Hashtable compare keys by value.
                object id = Convert.ToInt32(cnst.Attributes[idname]);
                if (idHash != null)
                {
                    Constant doubleconst = (Constant)idHash[id];
                    if (doubleconst != null)
                    {
                        throw new Exception("const id #" + id + " " + unit.Name + "." + cnst.ID + " already defined for " + doubleconst.ID);
                    }
                    idHash[id] = cnst;
                }

                object ido = GetMapObject(unit.Name, id) as IDataObject;
                if (ido == null)
                {
                    ido = GetMapper(unit.Name).CreateObject(id);
                }
                if (ido == null)
                {
                    throw new Exception("got no object on create for " + unit.Name);
                }
                // Pass 1 assigns the field again; it gets the same object, because the lookup by
                // id now finds the mapped one.
                fi.SetValue(constants, ido);

                LoadConstAttributes(cnst, ido, SetRefConst);
            }
        }

        /// <summary>
        /// Copies every attribute except "id" onto the matching property; the key is lower-cased
        /// before lookup, and a missing property throws. Value types and strings are converted in
        /// both passes. Reference-typed properties are filled only in pass 1 from another unit's
        /// constants holder: a property of interface type IColor resolves "Constants.Color", then
        /// the holder field named by the attribute value.
        /// </summary>
        private void LoadConstAttributes(ALBELOR.Data.Constant c, object constobject, bool setRefConst)
        {
            foreach (DictionaryEntry de in c.Attributes)
            {
                object value = de.Value;
                string name = ((string)de.Key).ToLower();
                if (name == "id")
                    continue;

                PropertyInfo pi = Latebound.GetPropertyInfo(constobject.GetType(), name);

                if (pi == null)
                {
                    throw new Exception("const field " + constobject.GetType()?.ToString() + "." + name + " not found");
                }

                object v = null;
                Type t = pi.PropertyType;
                if (t.IsValueType || t == typeof(System.String))
                {
                    v = Convert.ChangeType(value, t);
                }
                else
                {
                    // Reference values are skipped in pass 0, because their target constants may
                    // not exist yet.
                    if (!setRefConst) continue;

                    string hn = t.Name;
                    // Only interface names lose a leading "I"; class names are used as they are.
                    if (t.IsInterface && hn.StartsWith("I"))
                    {
                        hn = hn.Substring(1);
                    }

                    v = Latebound.GetFieldValue(Latebound.GetResolvedValue(this, "Constants." + hn), (string)value);
                    if (v == null)
                    {
                        throw new Exception("Error loading referenced constant " + name + "." + value + " for " + c.ID);
                    }
                }

                pi.SetValue(constobject, v, null);
            }
        }

        /// <summary>
        /// Add a DataObject to the workspace
        /// normally there is no need for this, as objects
        /// are added to workspaces automatically when they
        /// are read in using a workspace object.
        /// This methos is provided to allocate unworked objects to a
        /// workspace
        /// </summary>
        /// <param name="obj"></param>
        public void Register(object obj)
        {
            // Objects that are not IDataObject and objects that already have a mapper are left
            // alone.
            IDataObject ido = obj as IDataObject;
            if (ido == null)
            {
                return;
            }

            if (ido.ALBELORMapper != null)
            {
                return;
            }

            // The first mapper in MapperList order that accepts the object wins; when none accepts
            // it, an exception is thrown.
            DataMapper mapper = GetObjectMapper(ido);
            if (mapper == null)
            {
                throw new Exception("object of type " + obj.GetType()?.ToString() + " cannot be registered - no mapper available");
            }

            mapper.Add(ido);
            // Only dirty objects are queued in the DataSet, so that the next Commit writes them.
            if (ido.IsDirty && _DataSet != null)
            {
                _DataSet.Add(ido);
            }
        }

        /// <summary>
        /// Returns the first accepting mapper, or null; the order of MapperList decides when
        /// several mappers accept.
        /// </summary>
        private DataMapper GetObjectMapper(IDataObject ido)
        {
            foreach (DataMapper mapper in MapperList)
            {
                if (mapper.Accepts(ido))
                {
                    return mapper;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns null for an unknown unit name. Otherwise the mapper returns its mapped object
        /// for the id or creates one.
        /// </summary>
        public object CreateOrGetMapObject(string name, object id)
        {
            DataMapper mapper = this.GetMapper(name);
            if (mapper == null)
            {
                return null;
            }
            return mapper.GetFromMapOrCreateObject(id);
        }

        /**************************************************
        * DataSet                                        *
        **************************************************/

        #region DataSet

        public DataSet DataSet { get { return _DataSet; } set { _DataSet = value; } }

        public void InitObjectIDs()
        {
            if (_DataSet != null)
            {
                _DataSet.InitObjectIDs();
            }
        }

        /// <summary>
        /// Looks through all ALBELORUser objects, comparing names case-insensitively, and takes the
        /// first match. If none matches, a user is created and Commit() runs, which commits the
        /// whole workspace DataSet, so other pending changes are written too; its result is not
        /// checked. Either way the user is bound to this workspace for the calling thread only.
        /// </summary>
        public IUser LoginUser(string username)
        {
            IUser user = null;
            foreach (IUser u in this.GetList("ALBELORUser"))
            {
                if (String.Compare(u.UserName, username, true) == 0)
                {
                    user = u;
                    break;
                }
            }
            if (user == null)
            {
                user = (IUser)CreateObject("ALBELORUser");
                user.UserName = username;
                Commit();
            }
            User = user;
            return user;
        }
        /// <summary>
        /// Without a DataSet there is nothing to write, and the result is true.
        /// </summary>
        public bool Commit()
        {
            if (_DataSet == null)
            {
                return true;
            }

            return _DataSet.Commit();
        }

        /// <summary>
        /// Builds a separate DataSet that holds only the listed objects and commits that one; the
        /// workspace's own DataSet is not committed by this call.
        /// </summary>
        public bool Commit(IList list)
        {
            DataSet datset = new DataSet(this);
            foreach (object o in list)
            {
                datset.Add(o);
            }

            return datset.Commit();
        }

        /// <summary>
        /// Same as Commit() but with a commit mode; Transfer uses the Raw mode.
        /// </summary>
        public bool Commit(DataSet.CommitModes mode)
        {
            if (_DataSet == null)
            {
                return true;
            }

            return _DataSet.CommitMulti(mode);
        }

        /// <summary>
        /// On a thread whose table is still null, reading throws unless IgnoreMissingUser is set.
        /// On a thread that has a table but no entry for this workspace, the Hashtable returns null
        /// without any error.
        /// </summary>
        public IUser User
        {
            get
            {
                if (_WorkspaceUserMap == null)
                {
                    string msg = "missing user for workspace " + GetHashCode() + " in thread " + Thread.CurrentThread.GetHashCode();
                    Trace.WriteLine(msg);
                    if (!IgnoreMissingUser)
                    {
                        throw new Exception(msg);
                    }
                    return null;
                }
                return (IUser)_WorkspaceUserMap[this];
            }
            set
            {
                if (_WorkspaceUserMap == null)
                {
                    _WorkspaceUserMap = new Hashtable();
                }
                _WorkspaceUserMap[this] = value;
            }
        }

        /// <summary>
        /// Static: turns the missing-table exception in User into a traced message and a null
        /// result.
        /// </summary>
        public static bool IgnoreMissingUser = false;

        #endregion
        #region Delete

        /// <summary>
        /// virtual delete method.
        /// refernce and own implementation is in the data registrar class
        /// </summary>
        public virtual void Delete(IDataObject obj)
        {
            // Without a DataSet, deleting does nothing.
            if (_DataSet != null)
            {
                _DataSet.Delete(obj);
            }
        }

        #endregion
        #region Synchronize

        /// <summary>
        /// Reads the stored version counter. It returns early when there is no database, when the
        /// property is missing, or when the value equals _LastSyncVersion; int.Parse throws on a
        /// value that is not numeric.
        /// </summary>
        public void Synchronize()
        {
            if (_Database == null)
            {
                return;
            }

            string cv = _Database.GetProp(VersionCounterName, null);

            if (cv == null)
                return;

            int version = int.Parse(cv);

            if (version == _LastSyncVersion)
            {
                return;
            }
        }

        #endregion
        #region Transfer

        public static void Transfer(Workspace sourcews, Workspace destws)
        {
            Transfer(sourcews, destws, null);
        }

        /// <summary>
        /// For each selected table unit that is neither obsolete nor external, in the source's
        /// MapperList order: loads all rows raw, deletes every destination row of the unit with the
        /// same name, then hands the loaded objects to the destination mapper and commits them raw,
        /// one unit at a time. The destination unit is emptied even when the source has no rows.
        /// The loaded instances themselves are moved, because their mapper and state are changed.
        /// </summary>
        public static void Transfer(Workspace sourcews, Workspace destws, Predicate<DataMapper> selectfunc)
        {
            foreach (DataMapper srcmapper in sourcews.MapperList)
            {
                Unit unit = srcmapper.Unit;
                if (!unit.IsTable || unit.Obsolete || unit.External) continue;
                if (selectfunc != null)
                {
                    if (!selectfunc(srcmapper))
                        continue;
                }

                string unitname = unit.Name;
                Trace.WriteLine("load " + unitname);

                
                IList list = srcmapper.LoadListWhere(null, DataMapper.LoadModes.Raw);

                DataMapper destmapper = destws.GetMapper(unitname);
                Trace.WriteLine("delete dest data in " + unitname);
                destmapper.DeleteAll(null);
                int count = list.Count;
                if (count > 0)
                {
                    Trace.WriteLine("copy " + unitname + " " + count);
                    DataSet dest = destws.DataSet;
                    foreach (DataObject obj in list)
                    {
                        obj.ALBELORMapper = destmapper;
                        // RawCreated together with the Raw commit mode makes the destination
                        // insert the objects as new rows.
                        obj.ALBELORState = DataObjectStates.RawCreated;
                        dest.Add(obj);
                    }
                    Trace.WriteLine("commit " + unitname);
                    destws.Commit(DataSet.CommitModes.Raw);
                }
            }
            // The copied ids are taken into the destination's counters.
            destws.InitCounter();
            // Connections of both sides are cleared only after all units are done.
            destws.Database.ClearConnections();
            sourcews.Database.ClearConnections();
            Trace.WriteLine("transfer done");
        }

        /// <summary>
        /// For each selected table unit, writes one WriteLine holding the XML of all its rows,
        /// built by a fresh XMLWriter; units with no rows write nothing. The caller keeps ownership
        /// of the writer, which is not closed here.
        /// </summary>
        public static void ExportXml(Workspace sourcews, StreamWriter streamWriter, Predicate<DataMapper> selectfunc)
        {
            foreach (DataMapper srcmapper in sourcews.MapperList)
            {
                Unit unit = srcmapper.Unit;
                if (!unit.IsTable || unit.Obsolete || unit.External) continue;
                if (selectfunc != null)
                {
                    if (!selectfunc(srcmapper))
                        continue;
                }

                string unitname = unit.Name;
                Trace.WriteLine("load " + unitname);


                IList list = srcmapper.LoadListWhere(null, DataMapper.LoadModes.Raw);

                int count = list.Count;
                if (count > 0)
                {
                    Trace.WriteLine("export " + unitname + " " + count);
                    XMLWriter writer = new XMLWriter();
                    foreach (DataObject obj in list)
                    {
                        obj.WriteXML(writer);
                    }
                    streamWriter.WriteLine(writer.ToString());
                }
            }
            sourcews.Database.ClearConnections();
            Trace.WriteLine("export done");
        }


        /// <summary>
        /// Assigning the caller's stream starts the buffer with the model header and starts the
        /// flush loop. Pass 1 loads every selected unit and keeps all the lists in memory at once;
        /// pass 2 writes the objects unit by unit. Both passes trace the elapsed seconds and rows
        /// per second for each unit with rows.
        /// </summary>
        public static void ExportAdf(Workspace sourcews, Stream stream, Predicate<DataMapper> selectfunc)
        {
            sourcews.DataStream = stream;

            Hashtable unitToValuesMap = new Hashtable();
            for (int pass = 1; pass < 3; pass++)
            {
                DateTime passStart = DateTime.UtcNow;
                foreach (DataMapper srcmapper in sourcews.MapperList)
                {
                    Unit unit = srcmapper.Unit;
                    if (!unit.IsTable || unit.Obsolete || unit.External) continue;
                    if (selectfunc != null)
                    {
                        if (!selectfunc(srcmapper))
                            continue;
                    }

                    string unitname = unit.Name;

                    DateTime start = DateTime.UtcNow;
                    IList list = null;
                    if (pass == 1)
                    {
                        Trace.WriteLine("load " + unitname);
                        list = srcmapper.LoadListWhere(null, DataMapper.LoadModes.Raw);
                        unitToValuesMap[unit] = list;
                    }
                    else if (pass == 2)
                    {
                        list = (IList)unitToValuesMap[unit];
                    }

                    int count = list.Count;

                    if (count > 0)
                    {
                        if (pass == 2)
                        {
                            Trace.WriteLine("export " + unitname + " " + count);
                            foreach (DataObject obj in list)
                            {
                                obj.WriteObject();
                            }
                        }

                        double time = (DateTime.UtcNow - start).TotalSeconds;
                        Trace.WriteLine("  " + time + " " + (((double)count) / time));
                    }
                }
                double passtime = (DateTime.UtcNow - passStart).TotalSeconds;
                Trace.WriteLine("pass " + pass + " in " + passtime + "s");
            }
            sourcews.Database.ClearConnections();
            // Setting null flushes the remaining records into the caller's stream. The caller's
            // stream is not disposed, because _AdfFile was cleared when the stream was assigned.
            sourcews.DataStream = null;
            Trace.WriteLine("export done");
        }

        /// <summary>
        /// A background thread traces progress every 5 seconds until the stream field no longer
        /// holds the input. Only the field is set, so nothing is written into the input.
        /// ReadAllFromStream disposes the stream through its BinaryReader.
        /// </summary>
        public static void ImportAdf(Workspace sourcews, Stream stream)
        {
            sourcews._DataStream = stream;
            DateTime start = DateTime.UtcNow;
            Tools.StartBackgroundThread("importer", () => sourcews.ImportInfo(stream));
            // The stream must begin with a length-prefixed model string, as the DataStream setter
            // writes it, and then hold only records. The workspace model must already be set.
            sourcews.ReadAllFromStream();
            double time = (DateTime.UtcNow - start).TotalSeconds;
            Trace.WriteLine("read in " + time + "s");
            sourcews.Database.ClearConnections();
            sourcews._DataStream = null;
            Trace.WriteLine("import done");
        }

        /// <summary>
        /// Traces the position and percentage every 5 seconds. Example: position 2500 of 10000
        /// traces "2500/10000 25%".
        /// </summary>
        void ImportInfo(Stream stream)
        {
            // The import can end before this thread runs: a closed stream ends it at once. The
            // thread follows only the stream it was started for.
            if (!stream.CanSeek)
                return;
            var length = stream.Length;
            while (_DataStream == stream)
            {
                var pos = stream.Position;
                var msg = $"{pos}/{length} {pos * 100 / length}%";
                Trace.WriteLine(msg);
                Thread.Sleep(5000);
            }
        }

        /// <summary>
        /// Needs a seekable stream, because it reads Length once and then stops at that position.
        /// The model header is read first and sets up the unit and field mapping before any record
        /// is read.
        /// </summary>
        private void ReadAllFromStream()
        {
            var strm = _DataStream;
            using (BinaryReader reader = new BinaryReader(strm))
            {
                long length = strm.Length;
                LoadAndAdjustModelFromStream(reader);
                while (strm.Position < length)
                {
                    ReadField(reader);
                }
            }
        }

        /// <summary>
        /// Units from the stored model are matched to current ones first by a current unit whose
        /// OldName equals the stored name, ignoring case, which covers renames, and then by the
        /// same name. A unit that still exists but has no mapper throws. A unit that is gone gets a
        /// null entry and a trace. A stored model that repeats a unit id throws in Dictionary.Add.
        /// </summary>
        private void LoadAndAdjustModelFromStream(BinaryReader reader)
        {
            if (_Model == null)
            {
                throw new Exception("workspace model has not yet been set");
            }

            string xmlmodel = reader.ReadString();
            Model oldmodel = new Model();
            oldmodel.LoadFromXMLString(xmlmodel);
            // Kept for SkipFieldValue, which needs the stored field types.
            StreamModel = oldmodel;

            MapperByOriginalId = new Dictionary<short, DataMapper>();
            foreach (Unit oldUnit in oldmodel.Units)
            {
                Unit newUnit = _Model.Units.FirstOrDefault(u => string.Compare(u.OldName, oldUnit.Name, true) == 0);
                if (newUnit == null) newUnit = _Model[oldUnit.Name];
                DataMapper mapper = MapperList.FirstOrDefault(m => m.Unit == newUnit);
                if (mapper == null)
                {
                    if (newUnit != null) throw new Exception("cannot find mapper for " + oldUnit);
                    Trace.WriteLine("deleted unit " + oldUnit);
                }
                MapperByOriginalId.Add(oldUnit.Id, mapper);
                if (mapper != null)
                {
                    AddFieldMappings(oldUnit, newUnit);
                }
            }
        }

        /// <summary>
        /// Builds the mapper's FieldMap, where slot i is the 1-based stored field position and slot
        /// 0 stays unused. Each stored field is matched by OldName, then by name, and IndexOf on a
        /// missing field gives -1, which becomes 0. Example: stored fields A, B, C against current
        /// A, C give map[1]=1, map[2]=0, map[3]=2.
        /// </summary>
        private void AddFieldMappings(Unit oldUnit, Unit newUnit)
        {
            DataMapper mapper = MapperByOriginalId[oldUnit.Id];
            mapper.FieldMap = new short[oldUnit.Fields.Count + 1];
            int idx = 0;
            foreach (Field oldField in oldUnit.Fields)
            {
                idx++;
                Field newField = newUnit.Fields.FirstOrDefault(f => string.Compare(f.OldName, oldField.Name, true) == 0);
                if (newField == null) newField = newUnit[oldField.Name];
                if (newField == null) Trace.WriteLine("  deleted field " + oldField.Name);
                short ofid = (short)(newUnit.Fields.IndexOf(newField) + 1);
                mapper.FieldMap[idx] = ofid;
            }
        }

        /// <summary>
        /// Path.GetTempFileName creates an empty file and returns its name; the callers delete it
        /// again. Other paths come back unchanged.
        /// </summary>
        private string GetTempPathIfZip(string path)
        {
           if (string.Compare(System.IO.Path.GetExtension(path),".zip",true)==0)
              return System.IO.Path.GetTempFileName();
           return path;
        }
        public void ExportTo(string path)
        {
           ExportTo(path, null);
        }
        /// <summary>
        /// Zip paths are refused after the temp file is deleted. An existing target file is
        /// deleted, then a file database is opened or created at the path, a workspace of this same
        /// type is opened on it as external with this history setting, and all units are
        /// transferred into it. The file database is disposed even if the transfer fails.
        /// </summary>
        public void ExportTo(string path, string password)
        {
           var filepath=GetTempPathIfZip(path);
           if (filepath!=path)
           {
              File.Delete(filepath);
              throw new NotSupportedException("zip not supported: " + path);
           }

           if (File.Exists(filepath))
              File.Delete(filepath);
           var dbase=Database.OpenOrCreateFileDatabase(filepath);
           Trace.WriteLine("export to "+filepath+" "+dbase.GetType().Name);
           try
           {
              var destws=this.OpenExternalWorkspace(dbase,HistoryEnabled);
              Transfer(this,destws);
           }
           finally
           {
              dbase.Dispose();
           }
           if (filepath!=path)
           {
              Trace.WriteLine("zip not supported!");
           }
        }
      
        public void ImportFrom(string path)
        {
           ImportFrom(path,null);
        }
        /// <summary>
        /// The file must exist. A workspace of this type is opened on the file as external, and its
        /// units are transferred into this workspace, which first deletes its own rows in each
        /// transferred unit.
        /// </summary>
        public void ImportFrom(string path, string password)
        {
           if (!File.Exists(path))
              throw new Exception("database file not found for import: " + path);
           var filepath= GetTempPathIfZip(path);
           if (filepath!=path)
           {
              File.Delete(filepath);
              throw new NotSupportedException("zip not supported: " + path);
           }
           var dbase=Database.OpenOrCreateFileDatabase(filepath);
           Trace.WriteLine("import from "+filepath+" "+dbase.GetType().Name);
           try
           {
              Transfer(OpenExternalWorkspace(dbase, HistoryEnabled),this);
           }
           finally
           {
              dbase.Dispose();
           }
           if (filepath!=path)
              File.Delete(filepath);
        }

        // this allows to open external databases and "clone"
        // this workspace esp. with respect to the containing classes and attributes
        public Workspace OpenExternalWorkspace(Database db, bool historyenabled)
        {
           var ws = (Workspace)Activator.CreateInstance(GetType());
           {
              ws._External = true;
              ws.HistoryEnabled = historyenabled;
              ws.Database = db;

              // check to see if model ok:
              ws.UpdateDatabaseModel(false);
           }
           return ws;
        }

        #endregion
        #endregion

        #region AsOfDate (property)
        /// <summary>
        /// Assigning the current value does nothing. Any other value clears every mapper's cache
        /// and reloads the constants, which also commits.
        /// </summary>
        public DateTime AsOfDate
        {
            get { return _AsOfDate; }
            set
            {
                if (_AsOfDate == value)
                {
                    return;
                }
                _AsOfDate = value;

                ClearCache();
                LoadConstants();
            }
        }

        public bool HasAsOfDate
        {
            get { return _AsOfDate != Common.DateTimeMax; }
        }

        #endregion
        #region locking

        /// <summary>
        /// Acquire writer lock
        /// </summary>
        /// <returns>returns null if writelock got before call - a non null object
        /// must be passed to the ReleaseWriterLock function - if a writelock was
        /// upgraded to a writerlock the release will not do a real
        /// release so another release has to be done when all operations done</returns>
        public object AcquireWriterLock()
        {
            if (!Locking) return null;

            var objlock= (ReaderWriterLock)_ObjLock;
            {
                if (objlock.IsWriterLockHeld)
                {
                   return null;
                }
                return objlock.UpgradeToWriterLock(-1);
            }
        }

        public void ReleaseWriterLock(object objcookie)
        {
            if (!Locking) return;

            var objlock= (ReaderWriterLock)_ObjLock;
            {
                if (objcookie == null)
                {
                    return;
                }
                LockCookie cookie = (LockCookie)objcookie;
                // The cookie carries the lock state from before the upgrade, and downgrading
                // returns the thread to that state.
                objlock.DowngradeFromWriterLock(ref cookie);
            }
        }

        /// <summary>
        /// Returns true only when this call took the reader lock; false when locking is off or when
        /// this thread already holds a reader or writer lock. Callers release only after true, so
        /// nested reads on one thread do not stack lock counts.
        /// </summary>
        internal bool AcquireReaderLock()
        {
            if (!Locking) return false;

            var objlock= (ReaderWriterLock)_ObjLock;
            {
                if (objlock.IsReaderLockHeld || objlock.IsWriterLockHeld)
                    return false;
                objlock.AcquireReaderLock(-1);
                return true;
            }
        }

        internal void ReleaseReaderLock()
        {
            if (!Locking) return;

            // If the thread holds only the writer lock, nothing is released here.
            var objlock= (ReaderWriterLock)_ObjLock;
            {
                if (objlock.IsReaderLockHeld)
                {
                    objlock.ReleaseReaderLock();
                }
                else
                {
                    ThreadInfo("warning: releasing non existing reader lock");
                }
            }
        }

        private void ThreadInfo(string msg)
        {
        }

        /// <summary>
        /// Release all locks if our thread is holding any locks currently
        /// </summary>
        public void ReleaseLocks()
        {
            if (!Locking) return;

            var objlock= (ReaderWriterLock)_ObjLock;
            if (IsLockHeld())
            {
                // ReaderWriterLock.ReleaseLock releases every reader and writer count the thread
                // holds at once.
                objlock.ReleaseLock();
            }
        }

        /// <summary>
        /// Is this thread the holder of any lock on this data workspace?
        /// </summary>
        /// <returns>if a lock should be held and this thread does currently hold it, true;
        /// false otherwise</returns>
        public bool IsLockHeld()
        {
            // With locking off, this and the two queries below always report false.
            if (!Locking) return false;

            var objlock= (ReaderWriterLock)_ObjLock;
            return (objlock.IsReaderLockHeld || objlock.IsWriterLockHeld);
        }

        public bool IsReaderLockHeld()
        {
            if (!Locking) return false;

            var objlock= (ReaderWriterLock)_ObjLock;
            return (objlock.IsReaderLockHeld);
        }

        public bool IsWriterLockHeld()
        {
            if (!Locking) return false;

            var objlock= (ReaderWriterLock)_ObjLock;
            return (objlock.IsWriterLockHeld);
        }

        #endregion

        #region Writing support

        // Write changes to data stream
        internal void WriteField(Unit Unit, object objectId, short fieldId, int val)
        {
            if (BufferWriter != null)
            {
                lock (Lock)
                {
                    BufferWriter.Write(Unit.Id);
                    BufferWriter.Write(fieldId);
                    BufferWriter.Write((int)objectId);
                    BufferWriter.Write(val);
                }
            }
        }

        /// <summary>
        /// Guards the buffer, its writer and _DataStream across writer threads, the flush loop and
        /// the DataStream setter. C# locks are reentrant, so the setter can call FlushWriteBuffer
        /// while it holds this lock.
        /// </summary>
        private object Lock = new object();

        /// <summary>
        /// The value takes 8 bytes.
        /// </summary>
        internal void WriteField(Unit Unit, object objectId, short fieldId, long val)
        {
            if (BufferWriter != null)
            {
                lock (Lock)
                {
                    BufferWriter.Write(Unit.Id);
                    BufferWriter.Write(fieldId);
                    BufferWriter.Write((int)objectId);
                    BufferWriter.Write(val);
                }
            }
        }

        /// <summary>
        /// The value takes 2 bytes.
        /// </summary>
        internal void WriteField(Unit Unit, object objectId, short fieldId, short val)
        {
            if (BufferWriter != null)
            {
                lock (Lock)
                {
                    BufferWriter.Write(Unit.Id);
                    BufferWriter.Write(fieldId);
                    BufferWriter.Write((int)objectId);
                    BufferWriter.Write(val);
                }
            }
        }

        /// <summary>
        /// The value takes 1 byte.
        /// </summary>
        internal void WriteField(Unit Unit, object objectId, short fieldId, byte val)
        {
            if (BufferWriter != null)
            {
                lock (Lock)
                {
                    BufferWriter.Write(Unit.Id);
                    BufferWriter.Write(fieldId);
                    BufferWriter.Write((int)objectId);
                    BufferWriter.Write(val);
                }
            }
        }

        /// <summary>
        /// The value takes 8 bytes.
        /// </summary>
        internal void WriteField(Unit Unit, object objectId, short fieldId, double val)
        {
            if (BufferWriter != null)
            {
                lock (Lock)
                {
                    BufferWriter.Write(Unit.Id);
                    BufferWriter.Write(fieldId);
                    BufferWriter.Write((int)objectId);
                    BufferWriter.Write(val);
                }
            }
        }

        /// <summary>
        /// The value takes 4 bytes.
        /// </summary>
        internal void WriteField(Unit Unit, object objectId, short fieldId, float val)
        {
            if (BufferWriter != null)
            {
                lock (Lock)
                {
                    BufferWriter.Write(Unit.Id);
                    BufferWriter.Write(fieldId);
                    BufferWriter.Write((int)objectId);
                    BufferWriter.Write(val);
                }
            }
        }

        /// <summary>
        /// The value takes 16 bytes.
        /// </summary>
        internal void WriteField(Unit Unit, object objectId, short fieldId, decimal val)
        {
            if (BufferWriter != null)
            {
                lock (Lock)
                {
                    BufferWriter.Write(Unit.Id);
                    BufferWriter.Write(fieldId);
                    BufferWriter.Write((int)objectId);
                    BufferWriter.Write(val);
                }
            }
        }

        /// <summary>
        /// Written as the 8-byte tick count; reading back uses ReadInt64.
        /// </summary>
        internal void WriteField(Unit Unit, object objectId, short fieldId, DateTime val)
        {
            if (BufferWriter != null)
            {
                lock (Lock)
                {
                    BufferWriter.Write(Unit.Id);
                    BufferWriter.Write(fieldId);
                    BufferWriter.Write((int)objectId);
                    BufferWriter.Write(val.Ticks);
                }
            }
        }

        /// <summary>
        /// BinaryWriter writes a bool as a single byte, which SkipFieldValue reads past as a byte.
        /// </summary>
        internal void WriteField(Unit Unit, object objectId, short fieldId, bool val)
        {
            if (BufferWriter != null)
            {
                lock (Lock)
                {
                    BufferWriter.Write(Unit.Id);
                    BufferWriter.Write(fieldId);
                    BufferWriter.Write((int)objectId);
                    BufferWriter.Write(val);
                }
            }
        }

        /// <summary>
        /// Strings are length-prefixed. A null string writes the negated field id and no value: a
        /// null in field 3 is written as -3.
        /// </summary>
        internal void WriteField(Unit Unit, object objectId, short fieldId, string val)
        {
            if (BufferWriter != null)
            {
                lock (Lock)
                {
                    BufferWriter.Write(Unit.Id);
                    if (val == null) // nulllfields may remain undefined...
                    {
                        BufferWriter.Write((short)-fieldId);
                        BufferWriter.Write((int)objectId);
                        return;
                    }
                    BufferWriter.Write(fieldId);
                    BufferWriter.Write((int)objectId);
                    BufferWriter.Write(val);
                }
            }
        }

        #endregion

        #region Binary Reading Support

        private const string FieldSeparator = "\t";
        
        /// <summary>
        /// Consecutive records for the same unit and object reuse the cached mapper and object, so
        /// only the first record of an object pays for the lookup.
        /// </summary>
        private void ReadField(BinaryReader reader)
        {
            short UnitId = reader.ReadInt16();
            short FieldId = reader.ReadInt16();
            int objId = reader.ReadInt32();

            DataMapper mapper;
            IDataObject obj;

            if (UnitId == LastReadIdUnit && objId == LastReadIdObject)
            {
                mapper = LastReadMapper;
                obj = LastReadObject;
            }
            else
            {
                // The entry is null for units that no longer exist in the current model. Such
                // records end at the null check below, where their value is read past.
                mapper = MapperByOriginalId[UnitId];
                if (mapper != null)
                {
                    obj=mapper[objId];
                    // Unknown ids create the object under the id from the stream.
                    if (obj == null)
                    {
                        obj=mapper.NewObject(objId);
                        // New objects of this workspace get ids after the largest one read.
                        if (objId > mapper._LatestId) mapper._LatestId = objId;
                    }
                }
                else
                {
                    obj=null;
                }
                LastReadIdObject = objId;
                LastReadObject = obj;
                LastReadIdUnit = UnitId;
                LastReadMapper = mapper;
            }

            if (obj == null)
            {
                SkipFieldValue(reader, UnitId, FieldId);
                return;
            }

            // FieldMap is indexed by the 1-based field position in the stored model, and it holds
            // a 1-based position in the current model. A mapped value of 0 means the field was
            // deleted, and its value is read past. The sign of a null marker is kept through the
            // mapping: stored -3 maps to -FieldMap[3].
            short streamFieldId = FieldId;
            // Without a FieldMap, the stream's field ids are used as they are.
            if (mapper.FieldMap != null)
            {
                if (FieldId < 0)
                {
                    FieldId = (short)(-mapper.FieldMap[-FieldId]);
                }
                else
                {
                    FieldId = mapper.FieldMap[FieldId];
                }
            }
            // Positive ids read the value into the object, negative ids clear the field, and 0, a
            // deleted field, reads past the value by its stored type.
            if (FieldId > 0)
            {
                mapper.ReadField(obj, FieldId, reader);
            }
            else
            if (FieldId < 0)
            {
                mapper.NullField(obj, (short)-FieldId);
            }
            else
            {
                SkipFieldValue(reader, UnitId, streamFieldId);
            }
        }

        /// <summary>
        /// Reads past the value of a record that the current model has no place for, by the type
        /// of its field in the stream's own model, as WriteField wrote it: a reference as its int
        /// id, a date as its ticks. A null marker (a negative field id) carries no value.
        /// </summary>
        private void SkipFieldValue(BinaryReader reader, short unitId, short fieldId)
        {
            if (fieldId < 0)
            {
                return;
            }
            Field field = StreamModel.Units.First(u => u.Id == unitId).Fields[fieldId - 1];
            // References are stored as int ids, so they are read past as Int32. The default case
            // covers plain ints and every type not listed.
            switch (field.IsReference ? FieldType.Int : field.DbType)
            {
                case FieldType.String:
                case FieldType.Text: reader.ReadString(); break;
                case FieldType.Decimal:
                case FieldType.Money: reader.ReadDecimal(); break;
                case FieldType.DateTime: reader.ReadInt64(); break;
                case FieldType.Double: reader.ReadDouble(); break;
                case FieldType.Float: reader.ReadSingle(); break;
                case FieldType.Bool:
                case FieldType.Byte: reader.ReadByte(); break;
                case FieldType.Short: reader.ReadInt16(); break;
                default: reader.ReadInt32(); break;
            }
        }

        /// <summary>
        /// The current target of change records. The flush loop and the import progress thread
        /// compare it by reference.
        /// </summary>
        private Stream _DataStream = null;

        /// <summary>
        /// Names the file from local time down to the second, in the pattern yyyyMMdd-HHmmss plus
        /// ".adf", inside DataDirectory.
        /// </summary>
        private void CreateADF()
        {
            if(_DataDirectory==null)
            {
                throw new Exception("missing data directory for creation of data file");
            }
            string fileName = DateTime.Now.ToString("yyyyMMdd-HHmmss") + DataFileExtension;
            string filePath = Path.Combine(_DataDirectory,fileName);
            CreateADF(filePath);
        }

        /// <summary>
        /// Background loop that moves buffered change records to the data stream. It is bound to
        /// the stream whose assignment started it, and it exits on the first tick after
        /// DataStream points elsewhere. Each non-null stream assignment starts a new loop, so at
        /// most one loop keeps working per stream.
        /// </summary>
        private void WriterFlushThread(Stream currentStream)
        {
            int count = 0;
            while (true)
            {
                lock (Lock)
                {
                    if (_DataStream != currentStream)
                    {
                        Trace.WriteLine("finish writerflushthread");
                        break;
                    }
                    // MemoryBuffer cannot be null here, because the setter replaces the buffer and
                    // the stream together under this lock. A flush happens after 3 sleeps (15 s
                    // with the default delay) or when the buffer has grown past FlushWriterAmount
                    // bytes, which is checked once per tick.
                    if (count >= 3 || MemoryBuffer.Length > FlushWriterAmount)
                    {
                        FlushWriteBuffer();
                        count = 0;
                    }
                }
                Thread.Sleep(FlushWriterDelay);
                count++;
            }
        }

        public const string DataFileExtension = ".adf";
        private string _DataDirectory = null;
        /// <summary>
        /// Used only when a flush finds buffered records but no stream.
        /// </summary>
        public string DataDirectory
        {
            get { return _DataDirectory; }
            set { _DataDirectory = value; }
        }

        private void FlushWriteBuffer()
        {
            lock (Lock)
            {
                if (MemoryBuffer == null)
                {
                    return;
                }
                long len = MemoryBuffer.Length;
                if (len <= 0)
                {
                    return;
                }
                if (_DataStream == null)
                {
                    // The setter that CreateADF calls must neither flush this buffer again nor
                    // replace it, so it is set aside while the file is opened.
                    var buffer = MemoryBuffer;
                    var writer = BufferWriter;
                    MemoryBuffer = null;
                    CreateADF();
                    MemoryBuffer = buffer;
                    BufferWriter = writer;
                }
                Trace.WriteLine("write adf " + len);
                // GetBuffer returns the underlying array, which can be longer than Length, so only
                // len bytes are written. The buffer is then emptied and its capacity reused.
                _DataStream.Write(MemoryBuffer.GetBuffer(), 0, (int)len);
                _DataStream.Flush();
                MemoryBuffer.Position = 0;
                MemoryBuffer.SetLength(0);
            }
        }

        /// <summary>
        /// Sleep between flush-loop ticks in milliseconds, read on every tick. FlushWriterAmount is
        /// the buffer size in bytes that triggers an early flush.
        /// </summary>
        public int FlushWriterDelay = 5000;
        public int FlushWriterAmount = 10000;

        /// <summary>
        /// The DataStream assignment flushes into the old stream and disposes the previous file.
        /// _AdfFile is recorded only afterwards, since setting it first would make the setter close
        /// the new file. FileShare.Read lets other readers open the file while it is written.
        /// </summary>
        public void CreateADF(string filePath)
        {
            DataStream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.Read);
            _AdfFile = _DataStream;
        }

        // The file that CreateADF opened; it is closed when the stream moves on.
        private Stream _AdfFile;

        internal Stream DataStream
        {
            get { return _DataStream; }
            // Order matters here. Pending bytes are first flushed into the old stream. Setting
            // null then stops streaming. Otherwise a fresh buffer is created, and it always
            // begins with the completed model's XML, so every stream opens with the model whose
            // field positions it was written against. Readers depend on that header in
            // LoadAndAdjustModelFromStream.
            set
            {
                lock (Lock)
                {
                    FlushWriteBuffer();
                    _AdfFile?.Dispose();
                    _AdfFile = null;
                    _DataStream = value;
                    if (value == null)
                    {
                        MemoryBuffer = null;
                        BufferWriter = null;
                        return;
                    }
                    MemoryBuffer = new MemoryStream();
                    BufferWriter = new BinaryWriter(MemoryBuffer);
                    // The header is written as a length-prefixed string, which
                    // LoadAndAdjustModelFromStream reads with ReadString. _Model must be set
                    // before any stream is assigned.
                    BufferWriter.Write(_Model.ToString());
                    // The lambda captures the value assigned here, so the flush loop compares
                    // against this stream whenever the thread starts.
                    Tools.StartBackgroundThread("WorkspaceWriter", () => WriterFlushThread(value));
                }
            }
        }

        #region fields

        /// <summary>
        /// Model read from the header of the last imported stream.
        /// </summary>
        private Model StreamModel;
        /// <summary>
        /// Cache for the record just read: stored unit id, object id, mapper and object.
        /// </summary>
        private short LastReadIdUnit;
        private int LastReadIdObject;
        private DataMapper LastReadMapper;
        private IDataObject LastReadObject;
        #endregion

        #endregion
    }
}
