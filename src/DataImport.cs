/*
 * Wraps a database reader opened from a table name or SQL statement, and its typed getters turn
 * database nulls into default values. It also generates C# source for record classes that load
 * rows through those getters. The constructor picks the statement from the mode and opens the
 * reader and command, and Dispose hands both back to the database. GenerateImportClassCode opens
 * one structure-only import per accepted table, view or statement. GenerateClass turns each schema
 * into properties, a SELECT constant and a loading constructor. All classes are wrapped in a
 * namespace with a Workspace class whose ImportDatabase method runs each generated SELECT.
 */
using System;
using System.Data;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Diagnostics;

namespace ALBELOR.Data
{
    /// <summary>
    /// Holds one open reader per instance; Read must return true before the getters are used, and
    /// the instance must be disposed so the reader and command are given back.
    /// </summary>
    public class DataImport : IDisposable
    {
        /// <summary>
        /// Flags combine: Tables|Views reads both lists, and Persistable switches the generated
        /// code to the workspace-bound form.
        /// </summary>
        [Flags]
        public enum GenerateMode { Tables = 1, Views = 2, Persistable = 4 }

        /// <summary>
        /// Table and TableStructure take a table name, while SQL and SQLStructure take a full
        /// statement; the constructor turns each into the query.
        /// </summary>
        public enum Modes { Table, SQL, TableStructure, SQLStructure };

        Database _Database;

        /// <summary>
        /// Command and reader are obtained together from GetReader and released together in
        /// Dispose.
        /// </summary>
        IDbCommand _Command;
        IDataReader _Reader;

        public IDataReader Reader => _Reader;

        /// <summary>
        /// Column filter called as (source, column); the constructor replaces null with an
        /// accept-all lambda, so it is never null afterwards.
        /// </summary>
        Func<string, string, bool> _Filter;

        public void Dispose()
        {
            // A second Dispose does nothing because both fields are cleared after the release.
            if ( _Reader != null )
            {
                _Database.ReleaseReader( _Reader, _Command );
                _Reader = null;
                _Command = null;
            }
        }

        public DataImport
            (
            Database database,
            Modes mode,
            string name,
            Func<string, string, bool> filter = null,
            params IDbDataParameter[] parameters
            )
        {
            _Database = database;
            if ( filter == null )
                filter = ( string t, string c ) => true;
            _Filter = filter;

            string statement = null;
            switch ( mode )
            {
            case Modes.Table:
                statement = database.SQLSelectAll( name );
                break;
            case Modes.TableStructure:
                // The always-false condition returns no rows but still yields the schema that
                // GetFields reads for class generation.
                statement = database.SQLSelectAll( name ) + " where 1=0";
                break;
            case Modes.SQL:
                statement = name;
                break;
            // SQLStructure runs the statement unchanged, exactly like SQL.
            case Modes.SQLStructure:
                statement = name;
                break;
            }
            _Reader = database.GetReader( statement, out _Command, parameters );
        }

        public bool Read()
        {
            return _Reader.Read();
        }

        /// <summary>
        /// Schema of the current result, one row per column; GenerateFieldForRow reads its
        /// ColumnName and DataType values.
        /// </summary>
        public DataTable GetFields()
        {
            return _Reader.GetSchemaTable();
        }

        // basic types

        public sbyte GetSByte( string field ) => GetSByte( _Reader.GetOrdinal( field ) );
        /// <summary>
        /// Reads the column as a byte and casts it, so a stored 200 comes back as -56; a null gives
        /// 0.
        /// </summary>
        public sbyte GetSByte( int idx ) { return _Reader.IsDBNull( idx ) ? (sbyte)0 : (sbyte)_Reader.GetByte( idx ); }

        public int GetInt( string field ) => GetInt( _Reader.GetOrdinal( field ) );
        /// <summary>
        /// Each getter in this group returns zero, false or the type's default for a database null
        /// instead of throwing; the string overloads look up the ordinal by name on every call.
        /// </summary>
        public int GetInt( int idx ) { return _Reader.IsDBNull( idx ) ? 0 : _Reader.GetInt32( idx ); }
        public short GetInt16( string field ) => GetInt16( _Reader.GetOrdinal( field ) );
        public short GetInt16( int idx ) { return _Reader.IsDBNull( idx ) ? (short)0 : _Reader.GetInt16( idx ); }
        public ushort GetUInt16( string field ) => GetUInt16( _Reader.GetOrdinal( field ) );
        /// <summary>
        /// Reads a signed 16-bit value and casts it, so -1 comes back as 65535.
        /// </summary>
        public ushort GetUInt16( int idx ) { return _Reader.IsDBNull( idx ) ? (ushort)0 : (ushort)_Reader.GetInt16( idx ); }

        public int GetInt32( string field ) => GetInt32( _Reader.GetOrdinal( field ) );
        public int GetInt32( int idx ) { return _Reader.IsDBNull( idx ) ? 0 : _Reader.GetInt32( idx ); }
        public uint GetUInt32( string field ) => GetUInt32( _Reader.GetOrdinal( field ) );
        /// <summary>
        /// Reads a signed 32-bit value and casts it, so -1 comes back as 4294967295.
        /// </summary>
        public uint GetUInt32( int idx ) { return _Reader.IsDBNull( idx ) ? 0U : (uint)_Reader.GetInt32( idx ); }

        public long GetInt64( string field ) => GetInt64( _Reader.GetOrdinal( field ) );
        public long GetInt64( int idx ) { return _Reader.IsDBNull( idx ) ? 0L : _Reader.GetInt64( idx ); }

        public decimal GetDecimal( string field ) => GetDecimal( _Reader.GetOrdinal( field ) );
        public decimal GetDecimal( int idx ) { return _Reader.IsDBNull( idx ) ? Decimal.Zero : _Reader.GetDecimal( idx ); }

        public float GetFloat( string field ) => GetFloat( _Reader.GetOrdinal( field ) );
        public float GetFloat( int idx ) { return _Reader.IsDBNull( idx ) ? 0.0f : _Reader.GetFloat( idx ); }

        public float GetSingle( string field ) => GetSingle( _Reader.GetOrdinal( field ) );
        /// <summary>
        /// Same read as GetFloat; generated code calls Get plus the .NET type name, and for float
        /// columns that name is Single.
        /// </summary>
        public float GetSingle( int idx ) { return _Reader.IsDBNull( idx ) ? 0.0f : _Reader.GetFloat( idx ); }

        public double GetDouble( string field ) => GetDouble( _Reader.GetOrdinal( field ) );
        public double GetDouble( int idx ) { return _Reader.IsDBNull( idx ) ? 0.0 : _Reader.GetDouble( idx ); }

        public string GetString( string field ) => GetString( _Reader.GetOrdinal( field ) );
        /// <summary>
        /// A null column gives null here, not an empty string.
        /// </summary>
        public string GetString( int idx ) { return _Reader.IsDBNull( idx ) ? null : _Reader.GetString( idx ); }

        public byte GetByte( string field ) => GetByte( _Reader.GetOrdinal( field ) );
        public byte GetByte( int idx ) { return _Reader.IsDBNull( idx ) ? (byte)0 : _Reader.GetByte( idx ); }

        public short GetShort( string field ) => GetShort( _Reader.GetOrdinal( field ) );
        public short GetShort( int idx ) { return _Reader.IsDBNull( idx ) ? (short)0 : _Reader.GetInt16( idx ); }
        public bool GetBoolean( string field ) => GetBoolean( _Reader.GetOrdinal( field ) );
        public bool GetBoolean( int idx ) { return _Reader.IsDBNull( idx ) ? false : _Reader.GetBoolean( idx ); }

        public Guid GetGuid( string field ) => GetGuid( _Reader.GetOrdinal( field ) );
        public Guid GetGuid( int idx ) { return _Reader.IsDBNull( idx ) ? Guid.Empty : _Reader.GetGuid( idx ); }

        // SQL types

        public DateTime GetDateTime( string field ) => GetDateTime( _Reader.GetOrdinal( field ) );
        /// <summary>
        /// A null column gives Common.DateTimeNull rather than default(DateTime).
        /// </summary>
        public DateTime GetDateTime( int idx )
        { return _Reader.IsDBNull( idx ) ? Common.DateTimeNull : _Reader.GetDateTime( idx ); }
        /// <summary>
        /// Non-null values are converted by the database object rather than the reader; there is no
        /// by-name overload.
        /// </summary>
        public TimeSpan GetTimeSpan( int idx )
        { return _Reader.IsDBNull( idx ) ? default( TimeSpan ) : _Database.GetTimeSpan( _Reader, idx ); }

        public byte[] GetBytes( int idx )
        {
            if ( _Reader.IsDBNull( idx ) )
                return null;
            // A null buffer makes GetBytes return the field length, which sizes the array before
            // the second call copies the data; a zero length gives an empty array, not null.
            int len = (int)_Reader.GetBytes( idx, 0L, null, 0, 0 );
            byte[] bytes = new byte[ len ];
            if ( len > 0 )
                _Reader.GetBytes( idx, 0L, bytes, 0, len );
            return bytes;
        }

        /// <summary>
        /// Stripped from names such as Byte[] so generated code calls GetBytes.
        /// </summary>
        const string ArraySuffix = "[]";

        /// <summary>
        /// The import is created lazily on the first MoveNext and disposed only when the
        /// enumeration ends or the enumerator is disposed. A partly consumed enumerator keeps the
        /// reader open. With Modes.SQL, tableName is the statement to read.
        /// </summary>
        public static IEnumerable<T> ImportList<T>( Database db, string tableName, Func<DataImport, T> loadFunc, Modes mode = Modes.Table )
        {
            using ( DataImport import = new DataImport( db, mode, tableName ) )
                while ( import.Read() )
                    yield return loadFunc( import );
        }


        /// <summary>
        /// The filter is asked twice per source: with a null column to decide whether a class is
        /// generated at all, then once per column inside the DataImport.
        /// </summary>
        public static string GenerateImportClassCode(
            string nameSpace,
            Database db,
            Func<string, string, bool> filter,
            GenerateMode generateMode = GenerateMode.Tables | GenerateMode.Persistable,
            IEnumerable<string> selectSQL = null
            )
        {
            StringBuilder code = new StringBuilder();
            StringBuilder importCode = new StringBuilder();
            StringBuilder declCode = new StringBuilder();

            // ImportDatabase is built as text, with one block appended per generated class.
            importCode.Append(
@"
public void ImportDatabase( Database db, Func<Type, bool> filter = null )
{
    if ( filter == null )
        filter = ( Type type ) => true;
" );
            if ( filter == null )
                filter = ( string x, string y ) => true;

            // Tables and views are opened only for structure, so generation fetches no rows.
            Modes mode = Modes.TableStructure;

            var tableList = new List<string>();
            if ( generateMode.HasFlag( GenerateMode.Tables ) )
                tableList.AddRange( db.TableList );
            if ( generateMode.HasFlag( GenerateMode.Views ) )
                tableList.AddRange( db.ViewList );
            // The default mode includes Tables, so callers passing selectSQL must clear the Tables
            // and Views flags, unless the database has no tables or views; otherwise this throws.
            if ( selectSQL != null )
            {
                if ( tableList.Count > 0 )
                    throw new Exception( "cannot mix explicit sources and implicit generatemodes for tables/views" );
                tableList.AddRange( selectSQL );
                // In SQL mode each statement is executed as given to read its schema, and its text
                // also becomes the class's SQLSelect.
                mode = Modes.SQL;
            }
            bool persistable = ( generateMode & GenerateMode.Persistable ) != 0;
            foreach ( string tableName in tableList )
            {
                if ( !filter( tableName, null ) )
                    continue;
                string classCode = null;
                // For example dbo.Customer becomes dbo__Customer, and a listed keyword such as
                // class becomes @class.
                string className = SafeCSharpName(tableName.Replace(".", "__"));
                try
                {
                    // Each source gets its own import, so its reader is released before the next
                    // one opens.
                    using ( DataImport import = new DataImport( db, mode, tableName, filter ) )
                    {
                        classCode = Environment.NewLine +
                            import.GenerateClass( tableName, className, persistable, mode );
                        // Every line of the class is indented one tab so it nests inside the
                        // namespace.
                        classCode = classCode.Replace( Environment.NewLine, Environment.NewLine + "\t" );
                    }
                }
                catch ( Exception x )
                {
                    // A failing source is reported to Trace and as a block comment in the output,
                    // and generation moves on; no import block or array field is emitted for it.
                    var msg = "cannot generate import class for table " + tableName + ": " + x.Message;
                    Trace.WriteLine( msg );
                    code.AppendLine( $"/* {msg} */" );
                }
                if ( classCode != null )
                {
                    // Placeholders are replaced in the order tablename, classname, namespace.
                    // Persistable rows are built through the constructor that takes the workspace;
                    // otherwise rows are collected into the array field named after the class.
                    string impCode =
                        (persistable
                        ?
@"#region __classname__
if ( filter( typeof( __classname__ ) ) )
{
    Trace.WriteLine(""import __tablename__"");
    using ( DataImport import = new ALBELOR.Data.DataImport( db, DataImport.Modes.SQL, global::__namespace__.__classname__.SQLSelect ) )
        while ( import.Read() )
            new __classname__( this, import );
}
#endregion
"
                        :
@"#region __classname__
if ( filter( typeof( __classname__ ) ) )
{
    Trace.WriteLine(""import __tablename__"");
    __classname__ = ALBELOR.Data.DataImport.ImportList( db, global::__namespace__.__classname__.SQLSelect, imp => new __classname__(imp), DataImport.Modes.SQL ).ToArray();
}
#endregion
"
                        ).Replace( "__tablename__", tableName ).Replace( "__classname__", className ).Replace( "__namespace__", nameSpace );

                    importCode.Append( impCode );

                    if ( !persistable )
                        declCode.AppendLine( $"\tpublic {className}[] {className};" );
                    code.Append( classCode );
                }
            }
            // Closes the namespace that workspaceSource opens.
            code.Append( "}\n" );
            importCode.AppendLine( "}" );

            // Indents the method two tabs so it sits inside the Workspace class.
            var importMethod = importCode.ToString().Replace( Environment.NewLine, Environment.NewLine + "\t\t" );

            var workspaceSource = new StringBuilder();

            // Output order is the namespace header, then the Workspace class with ImportDatabase,
            // then the record classes and the closing brace from code.
            workspaceSource.Append( @"namespace " + nameSpace + @"
{
    using System;
    using System.Diagnostics;
    using System.Linq;
    using ALBELOR.Data;
" );
            if ( persistable )
            {
                workspaceSource.Append( @"
    using ALBELOR.Persist;

    public partial class Workspace : ALBELOR.Persist.Workspace
    {
        public Workspace( string file, bool readOnly )
            : base(file, null, readOnly)
        {
        }

        protected override void Init()
        {
            base.Init();
        }

" + importMethod + @"

    }
" );
            }
            else
            {
                workspaceSource.Append( @"
    public partial class Workspace
    {
" + declCode.ToString() +

importMethod + @"
    }
" );
            }
            workspaceSource.Append( code );

            return workspaceSource.ToString();
        }

        /// <summary>
        /// Moves the file to the first free numbered name, such as data.db.1.bak, or data.db.2.bak
        /// if that exists; nothing happens when the file is absent.
        /// </summary>
        static void MakeBackup( string filename )
        {
            if ( File.Exists( filename ) )
            {
                int no = 0;
                string bakFile;
                do
                    bakFile = filename + "." + ( ++no ).ToString() + ".bak";
                while ( File.Exists( bakFile ) );
                File.Move( filename, bakFile );
            }
        }

        /// <summary>
        /// Adds the @ prefix only to the keywords listed and returns any other name as it is.
        /// </summary>
        static string SafeCSharpName( string name )
        {
            switch ( name )
            {
            case "event":
            case "class":
            case "record":
            case "public":
            case "struct":
            case "protected":
            case "private":
            case "virtual":
            case "void":
            case "enum":
            case "override":
                return "@" + name;
            }
            return name;
        }

        /// <summary>
        /// The reader must already be open on sqlSource, since the properties come from its schema.
        /// The mode only decides whether sqlSource itself becomes the SELECT text.
        /// </summary>
        public string GenerateClass( string sqlSource, string className = null, bool persistable = true, Modes mode = Modes.Table )
        {
            if ( className == null )
                className = SafeCSharpName( sqlSource.Replace( ".", "__" ) );

            StringBuilder code = new StringBuilder();
            code.AppendLine( "#region " + className );
            if ( persistable )
                code.AppendLine( "[Persistable]" );
            code.AppendLine( $"public partial record {className}{{" );

            StringBuilder loadCode = new StringBuilder();
            if ( persistable )
            {
                // The import constructor chains through this(ws), so the workspace-bound base
                // constructor runs before the fields are loaded.
                loadCode.AppendLine( $"\tpublic {className}( Workspace ws ) : base( ws ) {{}}" );
                loadCode.AppendLine( $"\tpublic {className}( Workspace ws, DataImport import ) : this( ws ){Environment.NewLine}\t{{" );
            }
            else {
                loadCode.AppendLine( $"\tpublic {className}() {{}}" );
                loadCode.AppendLine( $"\tpublic {className}( DataImport import ){Environment.NewLine}\t{{" );
            }
            
            DataTable fields = GetFields();

            StringBuilder select = new StringBuilder();
            // Counts only the columns the filter accepts, so each generated Get call uses that
            // column's position within the generated column list.
            int effectiveIndex = 0;
            foreach ( DataRow row in fields.Rows )
            {
                if ( GenerateFieldForRow( sqlSource, className, code, loadCode, select, row, effectiveIndex ) )
                    effectiveIndex++;
            }
            loadCode.AppendLine( "\t}" );

            string selectStatement;
            // For SQL and SQLStructure the original statement is kept; otherwise a column list is
            // built from the filtered columns.
            if ( mode == Modes.SQL || mode == Modes.SQLStructure )
                selectStatement = sqlSource;
            else
                selectStatement = $"SELECT {select} FROM { _Database.SQLName( sqlSource ) }";
            code.AppendLine( $"public const string SQLSelect=\"{selectStatement}\";" );

            code.Append( loadCode.ToString() );

            code.AppendLine( "}" );
            code.AppendLine( "#endregion" );
            return code.ToString();
        }

        /// <summary>
        /// Appends one property, one load line and one select-list entry for the column; when the
        /// filter rejects it, nothing is appended and false is returned.
        /// </summary>
        bool GenerateFieldForRow(
            string sqlSource,
            string className,
            StringBuilder defCode,
            StringBuilder loadCode,
            StringBuilder selectCode,
            DataRow row,
            int effectiveIndex
            )
        {
            string name = (string)row[ "ColumnName" ];
            if ( !_Filter( sqlSource, name ) )
                return false;
            if ( selectCode.Length > 0 )
                selectCode.Append( ", " );
            // The select list uses the column name before any renaming, so it still matches the
            // database column.
            selectCode.Append( _Database.SQLName( name ) );
            // A column named like the class or named ID gets a trailing underscore, so ID becomes
            // ID_.
            if ( name == className || name == "ID" )
                name = name + "_";
            else name = SafeCSharpName( name );

            var dotNetType = (Type)row[ "DataType" ];
            var type = dotNetType.FullName;
            // The MySQL provider's own types are replaced by the .NET types that the getters
            // return.
            if ( type == "MySql.Data.Types.MySqlDateTime" )
                dotNetType = typeof( DateTime );
            if ( type == "MySql.Data.Types.MySqlDecimal" )
                dotNetType = typeof( Decimal );
            type = dotNetType.ToString();
            // System.Int32 becomes Int32 for the property type; types in other namespaces stay
            // fully qualified.
            if ( type.StartsWith( "System." ) )
                type = type.Substring( "System.".Length );

            // Name carries no namespace, so Int32 yields a call to GetInt32 and Byte[] yields
            // GetBytes.
            var typeName = dotNetType.Name;
            if ( typeName.EndsWith( ArraySuffix ) )
                typeName = typeName.Substring( 0, typeName.Length-ArraySuffix.Length ) + "s";

            defCode.Append( $"\tpublic {type} {name} {{ get; set; }}\n" );
            loadCode.Append( $"\t\t{name} = import.Get{typeName}({effectiveIndex});\n" );

            return true;
        }
    }
}
