using System;
using System.Text;
using System.Collections;
using System.Globalization;

namespace ALBELOR.Data
{
	public class XMLWriter
	{
		private StringBuilder _Builder = new StringBuilder();
		private string _CurrentIndent;

		private const string IndentChar = "\t";
		private const string ValSep = "\"";

		public void Clear()
		{
			_Builder = new StringBuilder();
		}

		private bool EndElementOnSameLine;


		private static string ReplaceEx( string text, string pattern, string replacement )
		{
			int index, previous, i;
			previous = 0;
			i = 0;
			text = text.ToUpper();
			pattern = pattern.ToUpper();
			int resLength = ( text.Length / pattern.Length ) * ( replacement.Length - pattern.Length );
			if ( resLength < 0 ) resLength = 0;
			char[] result = new char[ text.Length + resLength ];
			while (( index = text.IndexOf( pattern, previous ) ) >= 0 )
			{
				for ( int j = previous; j < index; j++ )
					result[ i++ ] = text[ j ];
				for ( int j = 0; j < replacement.Length; j++ )
					result[ i++ ] = replacement[ j ];
				previous = index + pattern.Length;
			}

			if ( previous == 0 ) return text;

			for ( int j = previous; j < text.Length; j++ )
				result[ i++ ] = text[ j ];
			return new string( result, 0, i );
		}

		public void Indent()
		{
			_CurrentIndent += IndentChar;
		}

		public void UnIndent()
		{
			int len = _CurrentIndent.Length - 1;
			if ( len < 0 ) len = 0;
			_CurrentIndent = _CurrentIndent.Substring( 0, len );
		}

#if !NO_SERIALIZE
		public void WriteElementStart( string name )
		{
			if ( _Builder.Length > 0 ) _Builder.Append( Environment.NewLine + _CurrentIndent );
			_Builder.Append( "<" );
			_Builder.Append( name );
			_Builder.Append( ">" );
			Indent();
			EndElementOnSameLine = true;
		}

		public void WriteElementEnd( string name )
		{
			UnIndent();
			if ( EndElementOnSameLine ) EndElementOnSameLine = false;
			else _Builder.Append( Environment.NewLine + _CurrentIndent );
			_Builder.Append( "</" );
			_Builder.Append( name );
			_Builder.Append( ">" );
		}


		public override string ToString()
		{
			return _Builder.ToString();
		}

		private static CultureInfo _Culture = CultureInfo.InvariantCulture;
		private static char[] specials = { '&', '<', '>', '\'', '"' };

		public void WriteElementString( string name, string text )
		{
			if ( text == null || text.Length == 0 ) return;
			WriteElementStart( name );

			int index = 0;
			int length = text.Length;

			while ( index < length )
			{
				int position = text.IndexOfAny( specials, index );
				if ( position < 0 ) position = length;
				if ( index < position ) _Builder.Append( text.Substring( index, position - index ) );
				if ( position >= length ) break;
				string escape = null;
				switch ( text[ position ]  )
				{
					case '&': escape = "&amp;"; break;
					case '<': escape = "&lt;"; break;
					case '>': escape = "&gt;"; break;
					case '\'': escape = "&apos;"; break;
					case '"': escape = "&quot;"; break;
					default: throw new Exception( "unhandled escape char " + text[ position ] );
				}
				_Builder.Append( escape );
				index = position + 1;
			}

			WriteElementEnd( name );
		}

		public void WriteElementInt( string name, int i )
		{
			if ( i == 0 ) return;
			WriteElementStart( name );
			_Builder.Append( i.ToString() );
			WriteElementEnd( name );
		}

		public void WriteElementByte( string name, byte b )
		{
			if ( b == 0 ) return;
			WriteElementStart( name );
			_Builder.Append( b.ToString() );
			WriteElementEnd( name );
		}

		public void WriteElementFloat( string name, float f )
		{
			if ( f == 0 ) return;
			WriteElementStart( name );
			_Builder.Append( f.ToString( _Culture ) );
			WriteElementEnd( name );
		}

		public void WriteElementDouble( string name, double d )
		{
			if ( d == 0 ) return;
			WriteElementStart( name );
			_Builder.Append( d.ToString( _Culture ) );
			WriteElementEnd( name );
		}

		public void WriteElementDecimal( string name, decimal d )
		{
			if ( d == decimal.Zero ) return;
			WriteElementStart( name );
			_Builder.Append( d.ToString( _Culture ) );
			WriteElementEnd( name );
		}

		public void WriteElementBool( string name, bool b )
		{
			if ( b == false ) return;
			WriteElementStart( name );
			_Builder.Append( b.ToString() );
			WriteElementEnd( name );
		}

		public void WriteElementDateTime( string name, DateTime d )
		{
			if ( d == DateTime.MinValue ) return;
			WriteElementStart( name );
			// The invariant general pattern with the fraction of the second, which is left out
			// when it is zero.
			_Builder.Append( d.ToString( "MM/dd/yyyy HH:mm:ss.FFFFFFF", _Culture ) );
			WriteElementEnd( name );
		}


		public void WriteElementObject( string name, object obj )
		{
			if ( obj == null ) return;
			WriteElementStart( name );
			DataObject idata = (DataObject)obj;
			if ( idata == null ) throw new Exception( "cannot serialize item that is no IDataObject" );
			idata.WriteXML( this );
			WriteElementEnd( name );
		}

		public void WriteObject( object obj )
		{
			if ( obj == null ) return;
			DataObject idata = (DataObject)obj;
			if ( idata == null ) throw new Exception( "cannot serialize item that is no IDataObject" );
			idata.WriteXML( this );
		}

		public void WriteElementEnum( string name, Enum e )
		{
			WriteElementStart( name );
			_Builder.Append( e.ToString() );
			WriteElementEnd( name );
		}

		public void WriteElementList( string name, IList list )
		{
			if ( list == null ) return;
			WriteElementStart( name );
			foreach ( var obj in list )
			{
				WriteObject( obj );
			}
			WriteElementEnd( name );
		}

		public void WriteElementReference( string name, object obj )
		{
			if ( obj == null ) return;
			WriteElementStart( name );
			IDataObject idata = obj as IDataObject;
			if ( idata != null )
			{
				_Builder.Append( idata.Id.ToString() );
			}
			else if ( obj is int )
			{
				_Builder.Append( obj.ToString() );
			}
			WriteElementEnd( name );
		}
#endif
	}
}
