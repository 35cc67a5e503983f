/*
 * Keeps a list whose entries may be stored either as objects or as int ids. Reading through the
 * indexer resolves an id to its object through the mapper, while GetObjectOrId returns the stored
 * entry unchanged. The mapper can be assigned only once, and dump writes the count and every
 * entry.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using ALBELOR.Sys;

namespace ALBELOR.Data
{
    public class DataList : ArrayList, IDataList
    {
        private DataMapper _Mapper;

        public DataMapper Mapper
        {
            get
            {
                return _Mapper;
            }
            set
            {
                // Assigning the same mapper again is ignored; assigning a different one after the
                // first throws.
                if ( value == _Mapper )
                    return;
                if ( _Mapper != null )
                    throw new Exception( "mapper cannot be set twice on list" );
                _Mapper = value;
            }
        }

        public DataList()
            : base()
        {
        }

        public object GetObjectOrId( int index )
        {
            return base[ index ];
        }

        public override object this[ int index ]
        {
            set
            {
                base[ index ] = value;
            }

            get
            {
                object value = base[ index ];
                // Only boxed int values count as ids; any other entry, including null, is returned
                // as stored. An id with no mapper, or one the mapper cannot resolve, throws.
                if ( !( value is int ) )
                    return value;
                if ( _Mapper == null )
                    throw new Exception( "missing mapper for object #" + value + " from " + this.GetType().FullName );
                IDataObject result = _Mapper.GetObject( value );
                if ( result == null )
                    throw new Exception( "error getting object #" + value + " from " + _Mapper.GetType().FullName );
                return result;
            }
        }

        public string dump()
        {
            return dump( this );
        }

        static public string dump( IList list )
        {
            StringBuilder builder = new StringBuilder();
            builder.Append( "count: " + list.Count );
            foreach ( object current in list )
            {
                // DataObject entries are written through their own dump and the others directly,
                // each followed by a line break; the count and the first entry share one line.
                if ( current is DataObject )
                    builder.Append( Tools.ObjString( ( (DataObject)current ).dump() ) );
                else
                    builder.Append( Tools.ObjString( current ) );
                builder.Append( Environment.NewLine );
            }
            return builder.ToString();
        }
    }
}
