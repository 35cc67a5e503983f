/*
 * Collects the classes to generate in ClassMap under lower-cased names, starting with built-in
 * simple types and their aliases. Load reads an assembly in reflection-only mode and turns each
 * EntityAttribute type with public instance fields into a CodeClass. LoadMaps reads the TypeMap
 * and NameMap text files that CodeField.MapType consults, so it has to run before MapTypes.
 * GetClass resolves any type name or alias through ClassMap.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;

namespace ALBELOR.Data;
	public class CodeNamespace
	{
		public string Name;
		public Dictionary<string,string>TypeMap; 
		public Dictionary<string,string>NameMap; 
		public List<CodeClass> Classes = new List<CodeClass>();
		public Dictionary<string,CodeClass> ClassMap = new Dictionary<string, CodeClass>();
		public CodeNamespace (string name)
		{
			Name = name;
			// Aliases are stored lower-cased, so GetClass("Int32") and GetClass("system.int32")
			// both return the int class; a repeated alias would make Dictionary.Add throw.
			AddSimpleClass ("bool", "Boolean", "System.Boolean");
			AddSimpleClass ("byte", "System.Byte");
			AddSimpleClass ("int", "Int32", "System.Int32");
			AddSimpleClass ("short", "Int16", "System.Int16");
			AddSimpleClass ("DateTime", "Date", "System.DateTime");
			AddSimpleClass ("decimal", "Money", "System.Decimal");
			AddSimpleClass ("float", "System.Float");
			AddSimpleClass ("double", "System.Double");
			AddSimpleClass ("string", "System.String", "Text");
		}
		CodeClass AddSimpleClass (string primaryname, params string[] names)
		{
			var cscls = new CodeClass (primaryname);
			cscls.Simple = true;
			AddClass (cscls);
			foreach (var name in names) {
				ClassMap.Add (name.ToLower(), cscls);
			}
			return cscls;
		}
		void AddClass (CodeClass codeClass)
		{
			Classes.Add (codeClass);
			codeClass.NameSpace = this;
			ClassMap.Add (codeClass.Name.ToLower(), codeClass);
		}
		public void LoadMaps (string dir)
		{
			TypeMap = LoadMap (dir, "TypeMap.txt");
			NameMap = LoadMap (dir, "NameMap.txt");
		}
		Dictionary <string,string> LoadMap (string dir, string name)
		{
			var filename = Path.Combine(dir, name);
			var dict = new Dictionary <string,string>();
			System.Diagnostics.Trace.WriteLine ("trying to load " + filename);
			// A missing file yields an empty map rather than an error.
			if (File.Exists(filename)) {
				foreach (var line in File.ReadAllLines (filename)) {
					// Splitting on space and '=' keeps "Order.Customer=Customer" as two parts, but
					// "a = b" gives four parts, with empty strings between, and is skipped. A
					// repeated key makes Add throw.
					var parts = line.Split (new char[] {' ', '='});
					if (parts.Length == 2) {
						dict.Add (parts [0], parts [1]);
					}
				}
			}
			return dict;
		}
		public void Load (string assemblypath)
		{
			// The handler lets reflection-only loading find referenced assemblies by name while
			// GetTypes runs; it is detached afterwards.
			AppDomain.CurrentDomain.ReflectionOnlyAssemblyResolve +=
				new ResolveEventHandler (CurrentDomain_ReflectionOnlyAssemblyResolve);
			var assembly = System.Reflection.Assembly.ReflectionOnlyLoadFrom (assemblypath);
			foreach (var type in assembly.GetTypes()) {
				// Without a name given, the namespace takes the first enumerated type's namespace.
				if (Name == null)
					Name = type.Namespace;
				LoadType (type);
			}
			AppDomain.CurrentDomain.ReflectionOnlyAssemblyResolve -=
				new ResolveEventHandler (CurrentDomain_ReflectionOnlyAssemblyResolve);
		}
		bool IsEntity (Type type)
		{
			return GetCustomAttribute (type, typeof(EntityAttribute)) != null;
		}
		private System.Reflection.Assembly
		CurrentDomain_ReflectionOnlyAssemblyResolve(object sender, ResolveEventArgs args)
		{
			return System.Reflection.Assembly.ReflectionOnlyLoad (args.Name);
		}
		void LoadType (Type type)
		{
			if (!IsEntity (type))
				return;
			var fields = type
				.GetFields (System.Reflection.BindingFlags.Instance 
				| System.Reflection.BindingFlags.Public);
			var cscls = new CodeClass (type.Name);
			foreach (var field in fields) {
				var cstype = TypeNameConverter.TypeName (field.FieldType);
				var csfld = new CodeField (field.Name, cstype);
				cscls.Add (csfld);
				var attrs = CustomAttributeData.GetCustomAttributes (field);
				foreach (var attr in attrs) {
					// Field attributes match by short type name, and ReadFromAttribute's first
					// constructor argument becomes ReadName.
					var name = attr.Constructor.DeclaringType.Name;
					if (name == typeof(IdentifierAttribute).Name)
						csfld.IsId = true;
					else  if (name == typeof(ReadFromAttribute).Name)
						csfld.ReadName = (string)attr.ConstructorArguments [0].Value;
				}
			}
			// Entity types without public instance fields are not registered.
			if (cscls.Fields.Count > 0) {
				AddClass (cscls);
			}
		}
		CustomAttributeData GetCustomAttribute (System.Reflection.MemberInfo memberinfo, Type attrtype)
		{
			// Types in a reflection-only assembly cannot be instantiated, so attributes are read
			// as CustomAttributeData and matched by full type name.
			var attrname = attrtype.FullName;
			foreach (var attr in CustomAttributeData.GetCustomAttributes(memberinfo)) {
				var declaringtype = attr.Constructor.DeclaringType;
				var name = declaringtype.Name;
				var fullname = declaringtype.FullName;
				if (fullname == attrname)
					return attr;
			}
			return null;
		}
		#region mapping
		internal CodeClass GetClass (string type)
		{
			CodeClass cscls;
			// Lower-casing the name matches how AddClass and AddSimpleClass store keys.
			if (!ClassMap.TryGetValue (type.ToLower(), out cscls))
				throw new Exception ("cannot find class for type name " + type);
			return cscls;
		}
		#endregion
	}
