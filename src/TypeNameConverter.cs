/*
 * Converts between type names: CLR full names to C# keywords, and schema names such as money or
 * text to C# names and Type objects. Any of these can also become the text of a data reader getter
 * call.
 */
using System;

namespace ALBELOR.Data {

	public class TypeNameConverter {
		
		public static string TypeName(Type typ) {
			return TypeName(typ.ToString());
		}
		
		public static string TypeName(string typ) {
			string s = String.Empty;
			switch (typ) {
				case "System.Boolean" : s = "bool"; break;
				case "System.Byte" : s = "byte"; break;
				case "System.Char" : s = "char"; break;
				case "System.Decimal" : s = "decimal"; break;
				case "System.Double" : s = "double"; break;
				case "System.Single" : s = "float"; break;
				case "System.Int32" : s = "int"; break;
				case "System.Int64" : s = "long"; break;
				case "System.Object" : s = "object"; break;
				case "System.Int16" : s = "short"; break;
				case "System.String" : s = "string"; break;
				case "System.SByte" : s = "sbyte"; break;
				case "System.UInt16" : s = "ushort"; break;
				case "System.UInt32" : s = "uint"; break;
				case "System.UInt64" : s = "ulong"; break;
			}
			// Names outside System are cut to their last segment, so "Sales.Model.Item" becomes
			// "Item". Unmapped System names such as "System.DateTime" are returned unchanged.
			if (!typ.StartsWith("System.")) {
				int ret = typ.LastIndexOf(".");
				if (ret >= 0)
					s = typ.Substring(ret+1);
			}

			if (s.Length == 0)
				s = typ;
			return s;
		}
		
		public static string GetFunc(Type typ) {
			return GetFunc(typ.ToString());
		}
		/// <summary>
		/// Produces getter call text on "dr". Schema bool is read as a 16-bit integer compared with
		/// zero, and listed System names become dr.Get plus the short name, so "System.Int32" gives
		/// "dr.GetInt32". Unknown names give "_Unknown_" followed by the name.
		/// </summary>
		public static string GetFunc(string typ) {
			string s = null;
			switch (typ) {
				case "abool" : s = "dr.GetBoolean"; break;
				case "obool" : s = "(bool) dr.GetValue"; break;
				case "bool" : s = "0 != dr.GetInt16"; break;
				case "byte" : s = "dr.GetByte"; break;
				case "money":
				case "decimal" : s = "dr.GetDecimal"; break;
				case "int":s = "dr.GetInt32"; break;
				case "short" : s = "dr.GetInt16"; break;
				case "datetime" : s = "dr.GetDateTime"; break;
				case "text":
				case "string" : s = "dr.GetString"; break;
				case "double" : s = "dr.GetDouble"; break;
				case "float" : s = "dr.GetFloat"; break;
				case "auto":
				case "id" : s = "dr.GetInt32"; break;
				case "bytes" : s = "dr.GetBytes"; break;
				case "System.Boolean" : 
				case "System.Decimal" :
				case "System.Byte" :
				case "System.Guid" :
				case "System.Double" : 
				case "System.String" :
				case "System.Int32" :
				case "System.Int64" :
				case "System.Int16" :
				case "System.DateTime" : 
					s = "dr.Get" + typ.Substring(typ.IndexOf(".")+1); break;
				case "System.Single" : s = "dr.GetFloat"; break;
				default: s = "_Unknown_" + typ; break;
			}
			return s;
		}

		/// <summary>
		/// IsValueType is wrong (should use Type, but for  
		/// GP purposes this is ok)
		/// </summary>
		public static bool IsValueType(string typ) {
			// Names without a base type mapping give null here and end as false.
			string typname = GetCSBaseTypeName(typ);
			switch (typname) {
				case "bool" :
				case "byte" :
				case "short" :
				case "float" :
				case "int" :
				case "double" :				
				case "decimal" :
				case "Guid" :
				case "DateTime": return true;
				default: break;
			}
			return false;
		}
		
		public static Type GetCSBaseType(string typarg) {
			// A name without a schema mapping goes into the switch unchanged.
			string typname = GetCSBaseTypeName(typarg) ?? typarg;
			// The name is lowercased here, so "DateTime" maps to System.DateTime. An unknown type
			// name is looked up as it is and throws below when no such type exists.
			switch (typname.ToLower()) {
				case "byte" : typname = "System.Byte"; break;
				case "int" : typname = "System.Int32"; break;
				case "short" : typname = "System.Int16"; break;
				case "bool" : typname = "System.Boolean"; break;
				case "string":typname = "System.String"; break;
				case "datetime" : typname = "System.DateTime"; break;
				case "decimal" : typname = "System.Decimal"; break;
				case "float" : typname = "System.Single"; break;
				case "double" : typname = "System.Double"; break;
				case "guid" : typname = "System.Guid"; break;
				case "object" : typname = "System.Object"; break;
				case "ilist" : typname = "System.Collections.IList"; break;
				case "bytes":
				case "byte[]": typname = "System.Byte[]"; break;
				default: break;
			}
			// An array suffix is stripped for the lookup and restored with MakeArrayType. For
			// example, "bytes" becomes "byte[]", then "System.Byte[]", is looked up as System.Byte
			// and turned back into byte[].
			bool isarray = typname.EndsWith("[]");
			
			if (isarray)
				typname = typname.Substring(0, typname.Length - "[]".Length);
				
			Type typ = Type.GetType(typname);
			
			if (isarray && typ != null)				
				typ = typ.MakeArrayType();

			if (typ == null)
				throw new Exception("cannot find type for " + typname + "/" + typarg);
				
			return typ;
		}
		
		/// <summary>
		/// Folds aliases such as auto and id to int, text to string and money to decimal. Names not
		/// listed give null.
		/// </summary>
		public static string GetCSBaseTypeName(string typ) {
			string s = null;
			
			switch (typ) {
				case "bool":
				case "abool":
				case "obool": s = "bool"; break;
				
				case "byte" : s = "byte"; break;
				case "short" :s = "short"; break;
				case "auto":
				case "id":
				case "int" : s = "int"; break;
				case "text":
				case "string" : s = "string"; break; 
				case "float" : s = "float"; break;
				case "double" : s = "double"; break;
				case "money":
				case "decimal" : s = "decimal"; break;
				case "datetime" : s = "DateTime"; break;
				case "bytes" : s = "byte[]"; break;				
				case "guid" : s = "Guid"; break;		
				case "object" : s = "object"; break;
				case "list" : s = "IList"; break;
				
				default:
					break;
			}
			
			return s;
		}
	}
}
