/*
 * Turns method source from the server into a compiled type and runs it. CompileMethod finds the
 * method type in an XML method config, picks a CodeDom provider, wraps the source in a named
 * template, compiles it and caches the assembly through the server connection under a key built
 * from the checksum and method type. RunMethod then creates an instance and invokes its FNC_method
 * with the input and output documents, the connection and its server context. DoEval does both in
 * that order, DoCompile only compiles, and DoReCompile skips the cache lookup. The config document
 * is cached the same way, and both cache entries are stored against the config file path.
 */
using System;
using System.Xml;
using System.Reflection;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Web;
using System.Web.Hosting;
using System.Runtime.CompilerServices;
using Microsoft.CSharp;

namespace Aras.IOME
{
	public class Evaluator
	{
		/// <summary>
		/// Supplies operating parameters, cache access and the server context passed to each method
		/// run.
		/// </summary>
		Aras.IOM.IServerConnection InnovatorServerConnection;

		/// <summary>
		/// Resolves against the current web request, so it needs HttpContext.Current; the bin
		/// folder and relative config paths are resolved this way.
		/// </summary>
		private static string MapPath(string path)
		{
			return HttpContext.Current.Server.MapPath(path);
		}

		public Evaluator(Aras.IOM.IServerConnection serverConnection)
		{
			this.InnovatorServerConnection = serverConnection;
		}

		public object DoEval(string MethodID,
			string MethodCode, DateTime MethodDateTimeStamp,
			string MethodType, string MethodChecksum, object inDom, object outDom)
		{
			Type restype = (Type)this.CompileMethod(MethodID, MethodCode, MethodDateTimeStamp,
				MethodType, MethodChecksum, true);
			return this.RunMethod(inDom, outDom, restype);
		}

		public object DoCompile(string MethodID,
			string MethodCode, DateTime MethodDateTimeStamp,
			string MethodType, string MethodChecksum)
		{
			return this.CompileMethod(MethodID, MethodCode, MethodDateTimeStamp,
				MethodType, MethodChecksum, true);
		}

		public object DoReCompile(string MethodID,
			string MethodCode, DateTime MethodDateTimeStamp,
			string MethodType, string MethodChecksum)
		{
			// Passing false forces a fresh compile whose assembly then replaces any cached one
			// under the same key.
			return this.CompileMethod(MethodID, MethodCode, MethodDateTimeStamp,
				MethodType, MethodChecksum, false);
		}

		private object CompileMethod(string MethodID,
			string MethodCode, DateTime MethodDateTimeStamp,
			string MethodType, string MethodChecksum, bool check_cachep)
		{
			CompilerParameters icp;
			CompilerResults compiler_results;

			Assembly a = null;

			XmlDocument mc = this.get_method_config();

			string MethodRuntimeDir = MapPath("./bin");

			// Makes the checksum usable in identifiers: for example ab+c/d== becomes ab_Pc_Sd_E_E,
			// giving package PKG_ab_Pc_Sd_E_E and class CLS_ab_Pc_Sd_E_E.
			string name = MethodChecksum.Replace("=", "_E");
			name = name.Replace("+", "_P");
			name = name.Replace("/", "_S");

			string pkgname = "PKG_" + name;
			string clsname = "CLS_" + name;
			string fncname = "FNC_method";
			string class_to_instantiate = pkgname + "." + clsname;
			string key = "ASSEMBLY#" + class_to_instantiate + "#" + MethodType; // fully qualify by MethodType - the native type

			if(check_cachep) a = (Assembly)InnovatorServerConnection.GetFromCache(key);

			if (a == null)
			{
				// Verify that the method-type (dialect) is supported
				XmlElement dialect_element = (XmlElement)mc.SelectSingleNode(MethodSupportPath(MethodType));
				// CallSendErrorAndStop always throws an ApplicationException, so the code below
				// never runs with a null dialect element.
				if(dialect_element == null) CallSendErrorAndStop("Method type not supported: " + MethodType);

				string compiler_name = dialect_element.GetAttribute("compiler");
				// The two built-in provider class names map to CodeDom language names; any other
				// name is resolved by searching loaded assemblies or by loading one named in the
				// config.
				CodeDomProvider compiler;
				
				// allow a known set of compilers to be named by a primitive get/set value
				//
				switch(compiler_name) {
						// Microsoft supplied primitive name
					case "Microsoft.VisualBasic.VBCodeProvider":
						compiler = CodeDomProvider.CreateProvider("VisualBasic");
						break;
					case "Microsoft.CSharp.CSharpCodeProvider":
						compiler = CodeDomProvider.CreateProvider("CSharp");
						break;
					default:
						Assembly ass;
						// Find a suitable assembly for hosting the CodeDom compiler either from type-name(this is a rare.)
						//
						//
						ass = find_assembly_by_typename(compiler_name);
						// When no loaded assembly defines the compiler type, the config's
						// AssemblyName is loaded, by full name unless AssemblyNameType is partial.
						if(ass == null) {
							// Find a suitable assembly for hosting the CodeDom compiler from the name.  This is a common approach.
							//
							string asm_name = dialect_element.GetAttribute("AssemblyName");
							string asm_name_type = dialect_element.GetAttribute("AssemblyNameType");
							switch(asm_name_type) {
								case "full":
									ass = Assembly.Load(asm_name);
									break;
								case "partial":
									ass = Assembly.LoadWithPartialName(asm_name);
									break;
								default:
									ass = Assembly.Load(asm_name);
									break;
							}			
						}

						// a valid assembly should now be set
						if(ass != null) compiler = (CodeDomProvider)ass.CreateInstance(compiler_name);
						else {
							// Assigned so the variable is definitely assigned for the compiler;
							// the call below throws.
							compiler = null;
							CallSendErrorAndStop("Method type compiler not supported: " + MethodType + " " + compiler_name);
						}
							
						break;
				}

				// Compose the Class defination from the method code and CodeDom template
				string template_name = dialect_element.GetAttribute("template");
			
				string methodtemplatename_prefix = "MethodTemplateName=";
				// A method can pick its own template: text such as MethodTemplateName=CSharpInOut;
				// in the code overrides the dialect's template. Only the first occurrence counts,
				// and the semicolon must come 1 to 99 characters after the prefix, so an empty
				// name or one without a nearby semicolon is ignored.
				int i1 = MethodCode.IndexOf(methodtemplatename_prefix);
				if(i1 >= 0)
				{
					string rest = MethodCode.Substring(i1 + methodtemplatename_prefix.Length);
					int i2 = rest.IndexOf(";");
					if(i2 > 0 && i2 < 100)
					{
						rest = rest.Substring(0, i2);
						rest = rest.Trim();
						template_name = rest;
					}
				}

				string path = "/MethodConfig/Template[@name='" + template_name + "']";
				XmlElement template_element = (XmlElement)mc.SelectSingleNode(path);
				if(template_element == null) CallSendErrorAndStop("Unable to find " + path);

				string template = template_element.InnerText;

				string s_line_number_offset = template_element.GetAttribute("line_number_offset");
				int line_number_offset;

				// Number of template lines before the method code, subtracted from compiler line
				// numbers so errors point into the method source.
				if(s_line_number_offset.Length > 0) line_number_offset = Convert.ToInt32(s_line_number_offset);
				else line_number_offset = 0;

				// $(MethodCode) is replaced last, so placeholder text inside the method code is
				// left as written.
				template = template.Replace("$(pkgname)", pkgname);
				template = template.Replace("$(clsname)", clsname);
				template = template.Replace("$(fncname)", fncname);
				template = template.Replace("$(MethodCode)", MethodCode);

				// Prepare the compiler for code DOM compilation
				icp = new CompilerParameters();

				// Operating parameters are compared as strings; only exactly true enables
				// debugging, and true is the default.
				string debug = (string)operating_parameter("DebugServerMethod", "true");
				string method_cache_dir = (string)operating_parameter("ServerMethodTempDir", "");
				if(method_cache_dir.Length>0)
				{
					icp.TempFiles = new TempFileCollection(method_cache_dir);
				}
				
				// In debug mode the assembly is written to disk with debug information and the
				// temporary source and output files are kept; otherwise the assembly is generated
				// in memory.
				if(debug == "true")
				{
					// give some debugging information
					icp.IncludeDebugInformation = true; 

					icp.GenerateInMemory = false;

					// writes out the assembly and source files to the temporary files location
					icp.TempFiles.KeepFiles = true;
				}
				else
				{
					icp.IncludeDebugInformation = false; 
					icp.GenerateInMemory = true;
				}

				bool treat_method_warnings_as_errors = 
					((string)operating_parameter("TreatMethodWarningsAsErrors", "false")) == "true";
				icp.TreatWarningsAsErrors = treat_method_warnings_as_errors;

				path = "/MethodConfig/ReferencedAssemblies/name";

				foreach(XmlNode n in mc.SelectNodes(path))
				{
					// $(binpath) lets config entries point to assemblies in the application's bin
					// folder.
					icp.ReferencedAssemblies.Add(n.InnerText.Replace("$(binpath)", MethodRuntimeDir));	
				}

				// Compile the template
				compiler_results = compiler.CompileAssemblyFromSource(icp, new string[] {template});

				// With warnings treated as errors any diagnostic fails the compile; otherwise only
				// errors do, and warnings are left out of the message.
				if(compiler_results.Errors.HasErrors || (treat_method_warnings_as_errors && compiler_results.Errors.Count > 0)) 
				{
					string sAllErrors = "";
					TempFileCollection tempFiles = compiler_results.TempFiles;
					if((tempFiles != null) && (tempFiles.Count > 0))
						sAllErrors += "Details in " + tempFiles.Count.ToString() + " temporary files\n" + tempFiles.BasePath + "\n";

					foreach(CompilerError ce in compiler_results.Errors)
					{
						if(!treat_method_warnings_as_errors && ce.IsWarning) continue; // these are numerous and are asuming to be ignored.

						sAllErrors += "Line number " + (ce.Line -line_number_offset) +
							", Error Number: " + ce.ErrorNumber +
							", " + ce.ErrorText + "\n";
					}
				
					CallSendErrorAndStop(sAllErrors);

					return null;
				}


				a = compiler_results.CompiledAssembly;
			
				string cache_assemblies = (string)operating_parameter("MethodCacheAssembly", "true");
				// Only the string true caches; otherwise every compile request builds the assembly
				// again.
				if(cache_assemblies == "true") {
					cache_dependent_on_method_config(key, a);
				}

			} // if a == null

			// Returns null when the template does not define a class with this package and class
			// name.
			return a.GetType(class_to_instantiate);
		}

		private object RunMethod(object inDom, object outDom, Type restype)
		{
			// Needs a public parameterless constructor; FNC_method is found by name only and must
			// accept the four arguments passed below.
			object o = Activator.CreateInstance(restype);
			MethodInfo mi = restype.GetMethod("FNC_method");
			object result = mi.Invoke(o, new object[] { inDom, outDom,
					InnovatorServerConnection,
					InnovatorServerConnection.GetSrvContext()
				});

			return result;
		}

		public void CallSendErrorAndStop(string msg)
		{
			// Always throws, so no caller continues past it.
			throw new ApplicationException(msg);
		}

		public string get_method_config_filename() {

			string mcf = (string)InnovatorServerConnection.GetOperatingParameter("method_config", "./method-config.xml");
			// Names starting with a dot, like the default ./method-config.xml, are mapped relative
			// to the web application; others are used as given.
			if(mcf[0] == '.') {
				mcf = MapPath(mcf);
			}
			return mcf;
		}

		public XmlDocument get_method_config() {
			string xkey = "METHOD_CONFIG";
			// A cached copy is returned without reading the file.
			XmlDocument mc = (XmlDocument)InnovatorServerConnection.GetFromCache(xkey);
			if(mc != null) return mc;

			string fmc = get_method_config_filename();

			mc = new XmlDocument();
			mc.PreserveWhitespace=true;
			mc.Load(fmc);
			// Cached only when MethodCacheConfig is exactly true, which is the default.
			string cache_mconfig = (string)operating_parameter("MethodCacheConfig", "true");
			if(cache_mconfig == "true") {
				cache_dependent_on_method_config(xkey, mc);
			}
			return mc;
		}

		public void cache_dependent_on_method_config(string key, object value) {
			// Passes the config file path with the value, so the config and the compiled
			// assemblies are all stored against that one path.
			InnovatorServerConnection.InsertIntoCache(key, value, get_method_config_filename());
		}

		private object operating_parameter(string key, object default_value) {
			return InnovatorServerConnection.GetOperatingParameter(key, default_value);
		}


		private static string MethodSupportPath(string name)
		{
			// Selects the Support element whose dialect attribute equals the method type;
			// MethodTypeSupported, GetCompilerName and CompilerCanBeLoaded reuse it.
			return "/MethodConfig/Support[@dialect='" + name + "']";
		}

		public bool MethodTypeSupported(string name)
		{
			if(this.get_method_config().SelectSingleNode(MethodSupportPath(name)) != null) return true;
			else return false;
		}

		public Type find_type_by_typename(Assembly ass, string name)
		{
			// Linear scan comparing full names exactly; null when nothing matches.
			Type[] all_types = ass.GetTypes();
			for(int i=0; i< all_types.Length; i++) {
				Type t = all_types[i];
				if(t.FullName == name) return t;
			}

			// indicate failure
			return null;
		}

		public Assembly find_assembly_by_typename(string name)
		{
			// Returns the first loaded assembly in the app domain that defines the type;
			// assemblies not yet loaded are not searched.
			Assembly[] all_asms = AppDomain.CurrentDomain.GetAssemblies();
			
			for(int i=0; i< all_asms.Length; i++) 
			{
				Assembly a = all_asms[i];
				Type t = find_type_by_typename(a, name);
				if(t != null)
				{
					return a;
				}
			}

			// indicate failure
			return null;

		}


		public string GetCompilerName(string methodType)
		{
			XmlDocument mc = this.get_method_config();
			// Expects the method type to be configured; a missing Support element makes the next
			// line throw, so MethodTypeSupported can be checked first.
			XmlElement dialect_element = (XmlElement)mc.SelectSingleNode(MethodSupportPath(methodType));			
			return (dialect_element.GetAttribute("compiler"));
		}


		public bool CompilerCanBeLoaded(string methodType)
		{
			XmlDocument mc = this.get_method_config();
			XmlElement dialect_element = (XmlElement)mc.SelectSingleNode(MethodSupportPath(methodType));			

			string compiler_name = dialect_element.GetAttribute("compiler");
			Assembly ass;

			// Same lookup as CompileMethod, but load failures are reported as false instead of
			// thrown, and no provider instance is created.
			ass = find_assembly_by_typename(compiler_name);
			if(ass == null) {
				// all compilers don't have implementation types embeded in an .Net Assembly with types, so this is not the prefered approach...

				try
				{
					string asm_name = dialect_element.GetAttribute("AssemblyName");
					string asm_name_type = dialect_element.GetAttribute("AssemblyNameType");
					switch(asm_name_type) {
						case "full":
							ass = Assembly.Load(asm_name);
							break;
						case "partial":
							ass = Assembly.LoadWithPartialName(asm_name);
							break;
						default:
							ass = Assembly.Load(asm_name);
							break;
					}			
				}
				catch (Exception)
				{
					return false;
				}
			}

			if(ass == null) return false;
			return true;
		}

	}
}
