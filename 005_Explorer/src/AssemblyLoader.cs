/*
 * Loads either a compiled assembly from a file or a client proxy built from web service metadata
 * inside a separate AppDomain, then lists its callable members as classes of commands with
 * parameter tables. The static Create methods make a new domain named "Assembly" and run the
 * matching constructor inside it through CreateInstanceAndUnwrap. Because the class derives from
 * MarshalByRefObject, callers receive a proxy to the loader in that domain. The service
 * constructor discovers metadata, imports it into one CodeDOM compile unit, keeps the generated
 * source in ProxyCode and compiles it. GetCommands then reflects over m_Assembly, and MapType
 * fills each parameter's TYPE column.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using System.Reflection;
using System.Web.Services.Discovery;
using System.ServiceModel.Description;
using System.Xml;
using System.Xml.Schema;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.CodeDom.Compiler;
using System.CodeDom;
using System.Web.Services.Description;
using System.ServiceModel.Channels;
using System.IO;
using System.Net.Security;
using ObnoLia;

namespace Explorer
{
	/// <summary>
	/// Holds the loaded or compiled assembly and lives in the domain passed to its constructor, so
	/// reflection in GetCommands runs there.
	/// </summary>
	public class AssemblyLoader : MarshalByRefObject
	{
		/// <summary>
		/// The domain created by Create and handed to the constructor; returned by Domain.
		/// </summary>
		private AppDomain m_Domain;
        private Assembly m_Assembly;
		/// <summary>
		/// True only after the service constructor; GetCommands uses it to pick the type filter and
		/// static or instance members.
		/// </summary>
		private bool m_Service;
		/// <summary>
		/// Generated proxy source, set only by the service constructor and otherwise left null.
		/// </summary>
		public string ProxyCode
		{
			get;
			private set;
		}

        /// <summary>
        /// The argument array {domain, fileName} selects the two-parameter constructor, so
        /// Assembly.Load runs inside the new domain rather than the caller's.
        /// </summary>
        public static AssemblyLoader Create(string fileName)
        {
			AppDomain domain = AppDomain.CreateDomain("Assembly");
			try
			{
                return (AssemblyLoader)domain.CreateInstanceAndUnwrap(Assembly.GetExecutingAssembly().FullName, typeof(AssemblyLoader).FullName, true, BindingFlags.Public | BindingFlags.Instance | BindingFlags.CreateInstance, null, new object[] { domain, fileName }, null, null, null);
			}
			catch (Exception ex)
			{
				// Unloads the new domain so a failed construction does not leave it loaded, then
				// rethrows.
				AppDomain.Unload(domain);
				throw ex;
			}
		}

		/// <summary>
		/// The six-element argument array selects the service constructor; the three nulls give no
		/// namespace mapping, the default C# language and no dump file.
		/// </summary>
		public static AssemblyLoader Create(string wsdl, FormatModeOptions formatMode)
		{
			AppDomain domain = AppDomain.CreateDomain("Assembly");
			try
			{
				return (AssemblyLoader)domain.CreateInstanceAndUnwrap(Assembly.GetExecutingAssembly().FullName, typeof(AssemblyLoader).FullName, true, BindingFlags.Public | BindingFlags.Instance | BindingFlags.CreateInstance, null, new object[] { domain, wsdl, null, null, null, formatMode }, null, null, null);
			}
			catch (Exception ex)
			{
				AppDomain.Unload(domain);
				throw ex;
			}
		}

        public AssemblyLoader(AppDomain domain, string fileName)
        {
            m_Domain = domain;
            // With only CodeBase set, Assembly.Load loads the assembly from that path.
            AssemblyName assemblyName = new AssemblyName();
            assemblyName.CodeBase = fileName;
            m_Assembly = Assembly.Load(assemblyName);
        }

		public AssemblyLoader(AppDomain domain, string wsdl, string proxyNamespace, string language, string dumpProxy, FormatModeOptions formatMode)
		{
			// ServicePointManager is static, so this callback applies to every HTTPS request made
			// in this domain, not only to discovery.
			System.Net.ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(Explorer.Meta.RemoteCertificateValidationCallback);
			m_Service = true;
            m_Domain = domain;
			language = String.IsNullOrEmpty(language) ? "CS" : language;
			if (String.IsNullOrEmpty(wsdl))
			{
				throw new Exception("The given url was invalid.");
			}
			// DiscoverAny reads the url as a discovery document, WSDL or schema. ResolveAll then
			// fetches the documents it references, so Documents holds the full set.
			DiscoveryClientProtocol mexDiscoveryClient = new DiscoveryClientProtocol();
			mexDiscoveryClient.AllowAutoRedirect = true;
			mexDiscoveryClient.UseDefaultCredentials = true;
			mexDiscoveryClient.DiscoverAny(wsdl);
			mexDiscoveryClient.ResolveAll();
			List<MetadataSection> metadata = new List<MetadataSection>(mexDiscoveryClient.Documents.Values.Count);
			// Each document is wrapped in a MetadataSection by kind: WSDL, XML schema or an
			// element named Policy, with anything else stored as raw Metadata.
			foreach (object entry in mexDiscoveryClient.Documents.Values)
			{
				System.Web.Services.Description.ServiceDescription description = entry as System.Web.Services.Description.ServiceDescription;
				if (description != null)
				{
					metadata.Add(MetadataSection.CreateFromServiceDescription(description));
				}
				else
				{
					XmlSchema schema = entry as XmlSchema;
					if (schema != null)
					{
						metadata.Add(MetadataSection.CreateFromSchema(schema));
					}
					else
					{
						XmlElement policy = entry as XmlElement;
						if (policy != null && policy.LocalName == "Policy")
						{
							metadata.Add(MetadataSection.CreateFromPolicy(policy, null));
						}
						else
						{
							MetadataSection item = new MetadataSection();
							item.Metadata = entry;
							metadata.Add(item);
						}
					}
				}
			}
			// One compile unit is shared by both importers and the contract generator, so every
			// generated type ends up in the same source.
			CodeCompileUnit compileUnit = new CodeCompileUnit();
			CodeDomProvider codeDomProvider = GetCodeDomProvider(language);
			WsdlImporter importer = new WsdlImporter(new MetadataSet(metadata));
			XsdDataContractImporter xsdImporter = new XsdDataContractImporter(compileUnit);
			xsdImporter.Options = new ImportOptions();
			// XML types are imported as data contracts only in DataContractSerializer mode.
			xsdImporter.Options.ImportXmlType = (formatMode == FormatModeOptions.DataContractSerializer);
			xsdImporter.Options.CodeProvider = codeDomProvider;
			importer.State.Add(typeof(XsdDataContractImporter), xsdImporter);
			// In XmlSerializer mode the data contract message importer is switched off, leaving
			// message formats to the XmlSerializer import options below.
			foreach (IWsdlImportExtension importExtension in importer.WsdlImportExtensions)
			{
				DataContractSerializerMessageContractImporter wcfSerializerExtension = importExtension as DataContractSerializerMessageContractImporter;
				if (wcfSerializerExtension != null)
				{
					wcfSerializerExtension.Enabled = (formatMode != FormatModeOptions.XmlSerializer);
				}
			}
			XmlSerializerImportOptions xmlSerializerImportOptions = new XmlSerializerImportOptions(compileUnit);
			xmlSerializerImportOptions.CodeProvider = codeDomProvider;
			xmlSerializerImportOptions.WebReferenceOptions = new WebReferenceOptions();
			// Generated schema types get properties instead of public fields, with element order
			// recorded.
			xmlSerializerImportOptions.WebReferenceOptions.CodeGenerationOptions = System.Xml.Serialization.CodeGenerationOptions.GenerateProperties | System.Xml.Serialization.CodeGenerationOptions.GenerateOrder;
			// These schema importer extensions let schemas describing DataSets map to DataSet
			// types in the generated code.
			xmlSerializerImportOptions.WebReferenceOptions.SchemaImporterExtensions.Add(typeof(System.Data.Design.TypedDataSetSchemaImporterExtension).AssemblyQualifiedName);
			xmlSerializerImportOptions.WebReferenceOptions.SchemaImporterExtensions.Add(typeof(System.Data.DataSetSchemaImporterExtension).AssemblyQualifiedName);
			importer.State.Add(typeof(XmlSerializerImportOptions), xmlSerializerImportOptions);
			// Bindings, contracts and endpoints are imported in this order; only the returned
			// contract collection is used afterwards.
			importer.ImportAllBindings();
			Collection<ContractDescription> contracts = importer.ImportAllContracts();
			importer.ImportAllEndpoints();
			// Warnings are ignored. The first real error throws, and the message lists every
			// entry, including warnings.
			if ((importer.Errors != null))
			{
				foreach (MetadataConversionError error in importer.Errors)
				{
					if (!error.IsWarning)
					{
						throw new Exception(GetErrorMessage("There was an error in importing the metadata.\n", importer.Errors));
					}
				}
			}
			ServiceContractGenerator generator = new ServiceContractGenerator(compileUnit);
            // ClientClass adds a client class per contract deriving from ClientBase of that
            // contract interface, which is the shape GetCommands looks for.
            generator.Options |= ServiceContractGenerationOptions.ClientClass;
			if (!String.IsNullOrEmpty(proxyNamespace))
			{
                // The "*" key maps every target namespace to the requested CLR namespace.
                generator.NamespaceMappings["*"] = proxyNamespace;
			}
			foreach (ContractDescription contract in contracts)
			{
                generator.GenerateServiceContractType(contract);
			}
            if (generator.Errors != null)
			{
                foreach (MetadataConversionError error in generator.Errors)
				{
					if (!error.IsWarning)
					{
						throw new Exception(GetErrorMessage("There was an error in generating the proxy code.\n", generator.Errors));
					}
				}
			}
			string proxySource;
			using (StringWriter writer = new StringWriter())
			{
				CodeGeneratorOptions options = new CodeGeneratorOptions();
				// The "C" style puts opening braces on their own lines.
				options.BracingStyle = "C";
                codeDomProvider.GenerateCodeFromCompileUnit(compileUnit, writer, options);
				writer.Flush();
				ProxyCode = proxySource = writer.ToString();
			}
			if (!String.IsNullOrEmpty(dumpProxy))
			{
				// The source is written to the dump path before compiling, so it is saved even
				// when compilation fails.
				File.WriteAllText(dumpProxy, proxySource);
			}
			CompilerParameters compileParameters = new CompilerParameters();
			// The assembly is written to a file and CompiledAssembly loads it from there into this
			// domain.
			compileParameters.GenerateInMemory = false;
			compileParameters.IncludeDebugInformation = false;
			compileParameters.CompilerOptions = "/optimize";
			// AddAssemblyReference skips duplicates, so the six references are WCF, web services,
			// serialization, XML, System and System.Data, each added once.
			AddAssemblyReference(typeof(ServiceContractAttribute).Assembly, compileParameters.ReferencedAssemblies);
			AddAssemblyReference(typeof(System.Web.Services.Description.ServiceDescription).Assembly, compileParameters.ReferencedAssemblies);
			AddAssemblyReference(typeof(DataContractAttribute).Assembly, compileParameters.ReferencedAssemblies);
			AddAssemblyReference(typeof(XmlElement).Assembly, compileParameters.ReferencedAssemblies);
			AddAssemblyReference(typeof(Uri).Assembly, compileParameters.ReferencedAssemblies);
			AddAssemblyReference(typeof(System.Data.DataSet).Assembly, compileParameters.ReferencedAssemblies);
			CompilerResults results = codeDomProvider.CompileAssemblyFromSource(compileParameters, proxySource);
			// Any compiler error throws with all compiler messages, warnings included.
			if (results.Errors != null && results.Errors.HasErrors)
			{
				throw new Exception(GetErrorMessage("There was an error in compiling the proxy code.\n", results.Errors));
			}
			m_Assembly = results.CompiledAssembly;
		}

		/// <summary>
		/// Matches "cs" and "vb" in any case and pins them to compiler version v3.5; any other name
		/// is resolved through CodeDomProvider.CreateProvider.
		/// </summary>
		private static CodeDomProvider GetCodeDomProvider(string language)
		{
			switch (language.ToLowerInvariant())
			{
				case "cs":
					return new Microsoft.CSharp.CSharpCodeProvider(new Dictionary<string, string>() { { "CompilerVersion", "v3.5" } });
				case "vb":
					return new Microsoft.VisualBasic.VBCodeProvider(new Dictionary<string, string>() { { "CompilerVersion", "v3.5" } });
			}
			return CodeDomProvider.CreateProvider(language);
		}
		/// <summary>
		/// A reference is skipped if the list holds either its full path or its bare file name, for
		/// example "System.dll".
		/// </summary>
		private static void AddAssemblyReference(Assembly referencedAssembly, System.Collections.Specialized.StringCollection refAssemblies)
		{
			string item = Path.GetFullPath(referencedAssembly.Location);
			string itemFileName = Path.GetFileName(item);
			if (!refAssemblies.Contains(itemFileName) && !refAssemblies.Contains(item))
			{
				refAssemblies.Add(item);
			}
		}
		/// <summary>
		/// Builds the heading, a blank line, then one line per error using its ToString text.
		/// </summary>
		private static string GetErrorMessage(string message, System.Collections.IEnumerable errors)
		{
			StringBuilder builder = new StringBuilder(message);
			builder.AppendLine();
			foreach (object error in errors)
			{
				builder.AppendLine(error.ToString());
			}
			return builder.ToString();
		}
		private static XmlQualifiedName GetContractName(Type contractType, string name, string ns)
		{
			if (string.IsNullOrEmpty(name))
			{
				name = contractType.Name;
			}
			ns = ns == null ? "http://tempuri.org/" : System.Uri.EscapeUriString(ns);
			return new XmlQualifiedName(name, ns);
		}

		public AppDomain Domain
		{
			get
			{
				return m_Domain;
			}
		}
		/// <summary>
		/// Returns classes sorted by full name, each with its members sorted by name; types with no
		/// usable member are left out.
		/// </summary>
		public AssemblyClass[] GetCommands()
		{
			Type[] types = m_Assembly.GetTypes();
			Array.Sort(types, delegate(Type x, Type y)
			{
				return String.Compare(x.FullName, y.FullName);
			});
			List<AssemblyClass> classList = new List<AssemblyClass>();
			foreach (Type type in types)
			{
				// A library offers public concrete or static (abstract and sealed) non-enum classes;
				// a service offers any public type that passes the contract checks below.
				if ((!m_Service && type.IsPublic && !type.IsInterface && (!type.IsAbstract || type.IsSealed) && !type.IsEnum)
						|| (m_Service && type.IsPublic))
				{
					if (m_Service)
					{
						// Service interfaces are kept only if they carry ServiceContractAttribute
						// directly.
						if (type.IsInterface)
						{
							object[] typeAttributes = type.GetCustomAttributes(typeof(ServiceContractAttribute), false);
							if (typeAttributes == null || typeAttributes.Length == 0)
							{
								continue;
							}
						}
						else if (type.IsAbstract || type.IsEnum || (type.BaseType == null) || !type.BaseType.IsGenericType)
						{
							continue;
						}
						else
						{
							// A concrete class is kept only if its generic base has exactly one
							// type argument marked ServiceContract. A generated client deriving
							// from ClientBase of IFoo passes this check.
							Type[] typeArguments = type.BaseType.GetGenericArguments();
							if (typeArguments.Length != 1)
							{
								continue;
							}
							object[] genericAttributes = typeArguments[0].GetCustomAttributes(typeof(ServiceContractAttribute), false);
							if (genericAttributes == null || genericAttributes.Length == 0)
							{
								continue;
							}
						}
					}
					// Services list public instance members, because they are called on a client
					// object. Libraries list only public static members.
					MemberInfo[] memberInfos = m_Service ? type.GetMembers(BindingFlags.Instance | BindingFlags.Public) : type.GetMembers(BindingFlags.Static | BindingFlags.Public);
					Array.Sort(memberInfos, delegate(MemberInfo x, MemberInfo y)
					{
						return String.Compare(x.Name, y.Name);
					});
					if (memberInfos.Length > 0)
					{
						AssemblyClass classEntry = new AssemblyClass();
						classEntry.Class = type.FullName;
						classEntry.Commands = new AssemblyCommand[memberInfos.Length];
						List<AssemblyCommand> commandList = new List<AssemblyCommand>();
						foreach (MemberInfo memberInfo in memberInfos)
						{
							if (memberInfo.MemberType == MemberTypes.Method || memberInfo.MemberType == MemberTypes.Property || memberInfo.MemberType == MemberTypes.Field)
							{
								// For services, members inherited from a base such as ClientBase
								// are dropped, leaving the members the type declares itself.
								if (m_Service && memberInfo.DeclaringType != type)
								{
									continue;
								}
								AssemblyCommand commandEntry = new AssemblyCommand();
								commandEntry.Method = memberInfo.Name;
								MethodInfo methodInfo = memberInfo as MethodInfo;
								// Special-name methods such as property accessors and operators
								// are excluded, so a property appears once, as its Property
								// member.
								if (methodInfo == null || (methodInfo.Attributes & MethodAttributes.SpecialName) != MethodAttributes.SpecialName)
								{
									// Each row holds NAME and SERVERNAME (set to the same name),
									// empty NOTE and VALUE, a ParameterDirection, BEHAVIOR
									// "Normal", and a DbType in TYPE.
									System.Data.DataTable dt = new System.Data.DataTable();
									dt.Columns.Add("NAME");
									dt.Columns.Add("SERVERNAME");
									dt.Columns.Add("NOTE");
									dt.Columns.Add("VALUE");
									dt.Columns.Add("DIRECTION");
									dt.Columns.Add("BEHAVIOR");
									dt.Columns.Add("TYPE");
									commandEntry.Parameters = dt;
									if (methodInfo != null)
									{
										if (methodInfo.ReturnType != typeof(void))
										{
											// A non-void method gets a "result" row with direction
											// ReturnValue ahead of its parameters.
											dt.LoadDataRow(new object[]{ "result", "result", DBNull.Value, DBNull.Value, System.Data.ParameterDirection.ReturnValue, "Normal", MapType(methodInfo.ReturnType) }, true);
										}
										ParameterInfo[] parameters = methodInfo.GetParameters();
										if (parameters.Length > 0)
										{
											Array.Sort(parameters, delegate(ParameterInfo x, ParameterInfo y)
											{
												return x.Position - y.Position;
											});
											// BeginLoadData suspends notifications and constraints
											// while rows are added, and the finally block restores
											// them even if a row fails.
											dt.BeginLoadData();
											try
											{
												int n = 1;
												foreach (ParameterInfo parameterInfo in parameters)
												{
													string name = parameterInfo.Name;
													// An unnamed parameter is named from a 1-based
													// counter, so an unnamed third parameter becomes
													// "parameter3".
													if (String.IsNullOrEmpty(parameterInfo.Name))
													{
														name = "parameter" + n;
													}
													// An out flag together with an in flag gives
													// InputOutput, an out flag alone gives Output, and
													// every other parameter is Input.
													dt.LoadDataRow(new object[]{ name, name, DBNull.Value, DBNull.Value, parameterInfo.IsOut ? (parameterInfo.IsIn ? System.Data.ParameterDirection.InputOutput : System.Data.ParameterDirection.Output) : System.Data.ParameterDirection.Input, "Normal", MapType(parameterInfo.ParameterType) }, true);
													++n;
												}
											}
											finally
											{
												dt.EndLoadData();
											}
										}
									}
									else
									{
										PropertyInfo propertyInfo = memberInfo as PropertyInfo;
										// Properties and fields get a single "result" row typed
										// from the member, with Object as the fallback.
										ObnoLia.DbType resultType = ObnoLia.DbType.Object;
										if (propertyInfo != null)
										{
											resultType = MapType(propertyInfo.PropertyType);
										}
										else
										{
											FieldInfo fieldInfo = memberInfo as FieldInfo;
											if (fieldInfo != null)
											{
												resultType = MapType(fieldInfo.FieldType);
											}
										}
										dt.LoadDataRow(new object[]{ "result", "result", DBNull.Value, DBNull.Value, System.Data.ParameterDirection.ReturnValue, "Normal", resultType }, true);
									}
									commandList.Add(commandEntry);
								}
							}
						}
						// A class whose members were all filtered out is not added.
						if (commandList.Count > 0)
						{
							classEntry.Commands = commandList.ToArray();
							classList.Add(classEntry);
						}
					}
				}
			}
			return classList.ToArray();
		}

		private static ObnoLia.DbType MapType(Type type)
		{
			// By-reference types are unwrapped first, so a ref int maps as Int32.
			if (type.IsByRef)
			{
				type = type.GetElementType();
			}
			// Char, DBNull and Empty map to Object. Types with code Object map to ByteArray for
			// byte[] and otherwise to Object, so an int? or any class also becomes Object.
			switch (Type.GetTypeCode(type))
			{
				case TypeCode.Boolean:
					return ObnoLia.DbType.Boolean;
				case TypeCode.Byte:
					return ObnoLia.DbType.Byte;
				case TypeCode.Char:
					return ObnoLia.DbType.Object;
				case TypeCode.DateTime:
					return ObnoLia.DbType.DateTime;
				case TypeCode.DBNull:
					return ObnoLia.DbType.Object;
				case TypeCode.Decimal:
					return ObnoLia.DbType.Decimal;
				case TypeCode.Double:
					return ObnoLia.DbType.Double;
				case TypeCode.Empty:
					return ObnoLia.DbType.Object;
				case TypeCode.Int16:
					return ObnoLia.DbType.Int16;
				case TypeCode.Int32:
					return ObnoLia.DbType.Int32;
				case TypeCode.Int64:
					return ObnoLia.DbType.Int64;
				case TypeCode.SByte:
					return ObnoLia.DbType.SByte;
				case TypeCode.Single:
					return ObnoLia.DbType.Single;
				case TypeCode.String:
					return ObnoLia.DbType.String;
				case TypeCode.UInt16:
					return ObnoLia.DbType.UInt16;
				case TypeCode.UInt32:
					return ObnoLia.DbType.UInt32;
				case TypeCode.UInt64:
					return ObnoLia.DbType.UInt64;
				default:
                    if (type == typeof(byte[]))
                    {
                        return ObnoLia.DbType.ByteArray;
                    }
					return ObnoLia.DbType.Object;
			}
		}
	}
}
