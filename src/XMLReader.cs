using System;
using System.Text;
using System.Collections;
using System.Globalization;

namespace ALBELOR.Data
{
	public class XMLReader
	{
		private Workspace _Workspace;
		private string _XML;
		private int _Pos;

		public static object ReadObject( Workspace workspace, string xml )
		{
			XMLReader r = new XMLReader( xml, workspace );
			return r.ReadObject();
		}

		private char OpenToken = '<';
		private char CloseToken = '>';

		public XMLReader( string xml, Workspace workspace )
		{
			_XML = xml;
			_Workspace = workspace;
		}

#if !NO_SERIALIZE
		public string PeekToken()
		{
			int open = _XML.IndexOf( OpenToken, _Pos );
			if ( open < 0 ) return null;
			int close = _XML.IndexOf( CloseToken, open );
			if ( close < 0 ) ErrorException( "missing " + CloseToken );
			if ( close <= open ) return null;
			open++;
			return _XML.Substring( open, close - open );
		}

		private string ReadToken()
		{
			int open = _XML.IndexOf( OpenToken, _Pos );
			if ( open < 0 ) return null;
			int close = _XML.IndexOf( CloseToken, open );
			if ( close < 0 ) return null;
			_Pos = close + 1;
			open++;
			return _XML.Substring( open, close - open );
		}

		public string ElementName
		{
			get
			{
				string elementName = PeekToken();
				if ( elementName == null ) return null;
				if ( elementName[ 0 ] == '/' ) return null;
				return elementName;
			}
		}

		public void ReadElementStart( string name )
		{
			string s = ReadToken();
			if ( s != name ) ErrorException( "missing element start for " + name );
		}

		public void ReadElementEnd( string name )
		{
			string s = ReadToken();
			if ( s != "/" + name ) ErrorException( "missing element end for " + name );
		}

		public void SkipElement()
		{
			string elementName = ElementName;
			if ( elementName == null ) return;
			ReadToken();
			while ( true )
			{
				string s = PeekToken();
				if ( s == null ) throw new Exception( "unexpected end looking for end of " + elementName );
				if ( s[ 0 ] == '/' )
				{
					if ( s.Substring( 1 ) != elementName ) throw new Exception( "end of " + elementName + " expected, but got " + s );
					ReadToken();
					return;
				}
				else
				{
					SkipElement();
				}
			}
		}


		private int Line
		{
			get
			{
				int lines = 0;
				int prev = 0;
				for ( ; lines < _Pos; lines++ )
				{
					prev = _XML.IndexOf( Environment.NewLine, prev );
					if ( prev >= _Pos || prev < 0 ) break;
					prev += Environment.NewLine.Length;
				}
				return lines;
			}
		}

		private void ErrorException( string msg )
		{
			throw new Exception( "error at line " + Line.ToString() + ": " + msg );
		}

		private string ReadContent()
		{
			ReadToken();
			int start = _Pos;
			int end = _XML.IndexOf( OpenToken, _Pos );
			if ( end < 0 ) ErrorException( "cannot find " + OpenToken + " after content" );
			_Pos = end;
			ReadToken();
			return _XML.Substring( start, end - start );
		}

		public string ReadString()
		{
			string s = ReadContent();
			if ( s.Length == 0 ) return null;
			if ( s.IndexOf( '&') < 0 ) return s;

			int index = 0;
			int length = s.Length;
			StringBuilder builder = new StringBuilder( length );
			while ( index < length )
			{
				int position = s.IndexOf( '&', index );
				if ( position < 0 ) position = length;
				if ( index < position ) builder.Append( s.Substring( index, position - index ) );
				if ( position >= length ) break;
				position++;
				int semicolon = s.IndexOf( ';', position );
				if ( semicolon < 0 ) ErrorException( "error reading ; after & escape" );
				string escape = s.Substring( position, semicolon - position );
				switch ( escape )
				{
					case "amp": escape = "&"; break;
					case "lt": escape = "<"; break;
					case "gt": escape = ">"; break;
					case "apos": escape = "'"; break;
					case "quot":
					case "quote": escape = "\""; break;
					default: throw new Exception( "unhandled special " + escape );
				}
				builder.Append( escape );
				index = semicolon + 1;
			}
			return builder.ToString();
		}

		public int ReadInt()
		{
			string s = ReadContent();
			if ( s == null ) return 0;
			return int.Parse( s );
		}

		public byte ReadByte()
		{
			string s = ReadContent();
			if ( s == null ) return 0;
			return byte.Parse( s );
		}

		private static CultureInfo _Culture = CultureInfo.InvariantCulture;

		public float ReadFloat()
		{
			string s = ReadContent();
			if ( s == null ) return 0;
			return float.Parse( s, _Culture );
		}

		public double ReadDouble()
		{
			string s = ReadContent();
			if ( s == null ) return 0;
			return double.Parse( s, _Culture );
		}

		public decimal ReadDecimal()
		{
			string s = ReadContent();
			if ( s == null ) return 0;
			return decimal.Parse( s, _Culture );
		}

		public bool ReadBool()
		{
			return bool.Parse( ReadContent() );
		}

		public DateTime ReadDateTime()
		{
			string s = ReadContent();
			if ( s == null ) return DateTime.MinValue;
			return DateTime.Parse( s, _Culture );
		}

		public object ReadObject()
		{
			string elementName = ElementName;
			if ( elementName == null ) return null;
			ReadToken();
			DataObject obj = (DataObject)_Workspace.CreateObject( elementName );
			if ( obj == null ) throw new Exception( "problem reading object with elementname " + elementName + "; cannot be created in workspace" );
			obj.ReadXML( this );
			// Entered in its mapper under the id it read, unless an object holds that id already,
			// so that references read later resolve to it; Add skips an object of its own mapper.
			DataMapper mapper = obj.ALBELORMapper;
			if ( mapper != null && obj.Id != null && mapper[ obj.Id ] == null )
			{
				obj.ALBELORMapper = null;
				mapper.Add( obj );
			}
			ReadElementEnd( elementName );
			return obj;
		}

		public object ReadReference()
		{
			string s = ReadString();
			if ( s == null ) return null;
			return int.Parse( s );
		}

		public IList ReadList()
		{
			string elementName = ElementName;
			if ( elementName == null ) return null;
			ReadToken();
			ArrayList list = new ArrayList();
			while ( true )
			{
				object o = ReadObject();
				if ( o == null ) break;
				list.Add( o );
			}
			ReadElementEnd( elementName );
			return list;
		}
#endif
	}
}
