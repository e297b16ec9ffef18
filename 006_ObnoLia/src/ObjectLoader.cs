/*
 * Hosts callable code in named application domains and runs its members on behalf of RemoteCommand
 * requests. Create builds or reuses an AppDomain for a name, constructs an ObjectLoader inside it
 * with the domain put in front of the caller's arguments, and records the loader so that Unload
 * can dispose every loader of that name before unloading the domain. A loader gets its assembly in
 * one of three ways: it imports service metadata from a WSDL address and compiles a WCF client
 * proxy, it loads a named assembly, or it compiles inline source, optionally against another
 * loader's assembly. Invoke resolves the command text to a method, property or field once per text
 * and caches it. It converts the command's values with the inbound GetValue, opens a channel when
 * a proxy is involved, and copies output and return values back through the outbound GetValue.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Collections;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Design;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security;
using System.Security.Policy;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Text;
using System.Threading;
using System.Web.Security;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Discovery;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;
using System.Xml.Serialization;
using Microsoft.VisualBasic;

namespace ObnoLia
{
	/// <summary>
	/// Provides a method loader.
	/// </summary>
	public class ObjectLoader : MarshalByRefObject, IDisposable
	{
		// Fields.
		private AppDomain m_Domain;
		/// <summary>
		/// Types that Invoke resolves come from this assembly, which is the compiled proxy, a
		/// loaded assembly or compiled source; DeserializationBinder also searches it first.
		/// </summary>
		private Assembly m_Assembly;
		/// <summary>
		/// Created by the inline and cross-reference constructors and passed as the first argument
		/// of invoked methods. When it is null, Invoke falls back to the referenced loader's
		/// instance.
		/// </summary>
		private ObnoLiaService m_ObnoLia;
		/// <summary>
		/// Set only by the cross-reference constructor; Invoke borrows this loader's service
		/// instance and, when it has a proxy type, a channel from its CreateChannel.
		/// </summary>
		private ObjectLoader m_Loader;
		/// <summary>
		/// True makes Invoke match command entries to parameters by name; false matches them by
		/// position.
		/// </summary>
		private bool m_NamedParameters;
		/// <summary>
		/// True keeps one proxy and creates channels from its ChannelFactory; false constructs a
		/// new proxy for each call. It also decides what ContractType and ChannelTypeName return.
		/// </summary>
		private bool m_UseChannelFactory;

		private ICommunicationObject m_Proxy; // The client side proxy that requires to be pooled.
		/// <summary>
		/// Kept as object because its generic type is only known from the compiled proxy;
		/// CreateProxy reads it from the proxy's ChannelFactory property and replaces it whenever
		/// the proxy is rebuilt.
		/// </summary>
		private object m_ChannelFactory; // The static channel factory of the proxy.
		/// <summary>
		/// Many threads may hold the reader lock while creating channels; CreateChannel takes the
		/// writer lock only to rebuild a failed factory. The lock is created only in
		/// channel-factory mode.
		/// </summary>
		private ReaderWriterLock m_Locker; // To protect the client side proxy if using channel factory.

		private ConstructorInfo m_Constructor; // The constructor of the proxy that creates channel instance.
		private MethodInfo m_CreateChannel; // The method that creates transient channel instance.
		private DynamicMethodDelegate m_CreateChannelDelegate; // The method that creates transient channel instance.
		private DynamicMethodDelegate m_ConstructorDelegate; // The constructor of the proxy that creates channel instance.
		private Type m_ContractType; // The service contract type.
		private Type m_ProxyType; // The client side proxy type.
		/// <summary>
		/// Chosen in the WSDL constructor from the imported endpoints. Every proxy construction
		/// passes its binding and address, and the url argument may replace the address.
		/// </summary>
		private ServiceEndpoint m_MatchingEndpoint; // Matching Endpoint.

		/// <summary>
		/// Selects the CodeDom provider through GetCodeDomProvider. The WSDL constructor defaults
		/// it to "CS", and the cross-reference constructor compiles with the referenced loader's
		/// value.
		/// </summary>
		private string m_Language; // The programming language of the given method.

		/// <summary>
		/// Cache entry for a resolved command target. MemberInfo is always set. A method also gets
		/// MethodInfo, DynamicMethod and Parameters sorted by position, while a field or property
		/// gets DynamicMember, the matching FieldInfo or PropertyInfo and an empty Parameters
		/// array.
		/// </summary>
		private class Member
		{
			public MemberInfo MemberInfo;
			public MethodInfo MethodInfo;
			public PropertyInfo PropertyInfo;
			public FieldInfo FieldInfo;
			public ParameterInfo[] Parameters;
			public DynamicMethodDelegate DynamicMethod;
			public DynamicMemberDelegate DynamicMember;
		};
		/// <summary>
		/// Keyed by the exact command text. Reads and writes are locked, but resolution runs
		/// outside the lock, so two threads missing at once both resolve the entry and the later
		/// write replaces the earlier one.
		/// </summary>
		private Dictionary<string, Member> m_MemberCache = new Dictionary<string, Member>();

		/// <summary>
		/// Column names, column types and property getters used to turn an outbound object into
		/// Serializer rows. Properties stays null when the element type has no public instance
		/// properties or is a string, primitive or value type; it then has a single column.
		/// </summary>
		private class SerializerInfo
		{
			public List<string> Columns;
			public List<Type> Types;
			public List<DynamicMemberDelegate> Properties;
		};
		/// <summary>
		/// Static, so it is shared by every loader in this AppDomain. It is keyed by the value's
		/// runtime type, not the element type, and is filled under its own lock.
		/// </summary>
		private static Dictionary<Type, SerializerInfo> m_Serializer = new Dictionary<Type, SerializerInfo>();

		/// <summary>
		/// Channels of calls in progress, keyed by command Id, so that Abort from another thread
		/// can reach them. Invoke adds an entry before the call and removes it in finally, and a
		/// duplicate Id overwrites the earlier entry.
		/// </summary>
		private Dictionary<long, ICommunicationObject> m_Channels = new Dictionary<long, ICommunicationObject>();

		/// <summary>
		/// Domains and loaders are both keyed by domain name. Create and Unload each lock m_Domains
		/// first and m_Loaders second, so the two locks are never taken in opposite orders.
		/// </summary>
		private static Dictionary<string, AppDomain> m_Domains = new Dictionary<string, AppDomain>();
		private static Dictionary<string, List<ObjectLoader>> m_Loaders = new Dictionary<string, List<ObjectLoader>>();

		/// <summary>
		/// Unloads the application domain.
		/// </summary>
		public static void Unload(string domainName)
		{
			// Both locks are held for the whole unload, so a concurrent Create for the same name
			// either finishes registering first or waits for the domain to be gone.
			lock (m_Domains)
			{
				lock (m_Loaders)
				{
					List<ObjectLoader> loaders;
					m_Loaders.TryGetValue(domainName, out loaders);
					if (loaders != null)
					{
						// The list is removed before its loaders are disposed. Each loader lives
						// inside the domain, so it is disposed through remoting before
						// AppDomain.Unload tears the domain down.
						m_Loaders.Remove(domainName);
						foreach (ObjectLoader loader in loaders)
						{
							loader.Dispose();
						}
					}
					AppDomain domain;
					m_Domains.TryGetValue(domainName
						, out domain);
					// An unknown name has no loaders and no domain, so nothing happens.
					if (domain != null)
					{
						m_Domains.Remove(domainName);
						AppDomain.Unload(domain);
					}
				}
			}
		}

		/// <summary>
		/// Invoke looks methods up on this type. In per-call mode it is the generated proxy class,
		/// such as a client derived from ClientBase; in channel-factory mode it is the contract
		/// interface that channels implement.
		/// </summary>
		public Type ContractType
		{
			get
			{
				if (!m_UseChannelFactory)
				{
					return m_ProxyType;
				}
				else
				{
					return m_ContractType;
				}
			}
		}

		public string Language
		{
			get
			{
				return m_Language;
			}
			set
			{
				m_Language = value;
			}
		}

		/// <summary>
		/// "cs" and "vb" match regardless of case and get providers pinned to compiler version
		/// v3.5. Any other name goes to CodeDomProvider.CreateProvider, which throws when no
		/// provider is configured for it. A null language fails at ToLowerInvariant.
		/// </summary>
		private static CodeDomProvider GetCodeDomProvider(string language)
		{
			switch (language.ToLowerInvariant())
			{
				case "cs":
					return new Microsoft.CSharp.CSharpCodeProvider(new Dictionary<string, string> { { "CompilerVersion", "v3.5" } });
				case "vb":
					return new VBCodeProvider(new Dictionary<string, string> { { "CompilerVersion", "v3.5" } });
				default:
					return CodeDomProvider.CreateProvider(language);
			}
		}

		/// <summary>
		/// Constructor for external location that specifies the normal values.
		/// </summary>
		/// <param name="domain">The AppDomain instantiated within.</param>
		/// <param name="wsdl">Remote URL of the WSDL.</param>
		/// <param name="url">Remote URL of the service.</param>
		/// <param name="endpointName">The name of the service endpoint.</param>
		/// <param name="proxyNamespace">The namespace of the generated proxy.</param>
		/// <param name="contractNamespace">The namespace of the service contract.</param>
		/// <param name="contractName">The name of the service contract.</param>
		/// <param name="language">The programming language of the proxy.</param>
		/// <param name="dumpProxy">The file path to dump the generated proxy; otherwise, null or empty to discard the dump.</param>
		/// <param name="formatMode">The serializer type of the proxy.</param>
		/// <param name="useChannelFactory">Value indicating whether the ChannelFactory is to be used to create a channel.</param>
		public ObjectLoader(AppDomain domain, string wsdl, string url, string endpointName, string proxyNamespace, string contractNamespace, string contractName, string language, string dumpProxy, FormatModeOptions formatMode, bool useChannelFactory)
		{
			// Validate SSL certificates of services.
			ServicePointManager.ServerCertificateValidationCallback = new System.Net.Security.RemoteCertificateValidationCallback(RemoteCertificateValidationCallback);
			// Assign properties.
			this.m_Domain = domain;
			// "CS" matches the "cs" case of GetCodeDomProvider regardless of case.
			this.m_Language = string.IsNullOrEmpty(language) ? "CS" : language;
			this.m_UseChannelFactory = useChannelFactory;
			// The check comes after the certificate callback and fields are set, so those take
			// effect even when the constructor throws.
			if (string.IsNullOrEmpty(wsdl))
			{
				throw new Exception("The given url was invalid.");
			}
			// Get metadata of the service by MetadataExchange or AppliesTo scheme.
			DiscoveryClientProtocol docs = new DiscoveryClientProtocol();
			docs.AllowAutoRedirect = true;
			docs.UseDefaultCredentials = true;
			// DiscoverAny accepts a discovery document, a WSDL or a schema address. ResolveAll
			// then follows the references, so Documents holds every related document.
			docs.DiscoverAny(wsdl);
			docs.ResolveAll();
			// Create the appropriate metadata sections.
			List<MetadataSection> metadata = new List<MetadataSection>(docs.Documents.Values.Count);
			foreach (object documentation in docs.Documents.Values)
			{
				// WSDL documents, schemas and Policy elements are wrapped in the matching section
				// kind. Anything else, including elements with another local name, falls through
				// to a raw section holding the object as Metadata.
				System.Web.Services.Description.ServiceDescription wsdlDoc = documentation as System.Web.Services.Description.ServiceDescription;
				if (wsdlDoc != null)
				{
					metadata.Add(MetadataSection.CreateFromServiceDescription(wsdlDoc));
					continue;
				}
				XmlSchema xsdDoc = documentation as XmlSchema;
				if (xsdDoc != null)
				{
					metadata.Add(MetadataSection.CreateFromSchema(xsdDoc));
					continue;
				}
				XmlElement policyDoc = documentation as XmlElement;
				if (policyDoc != null && policyDoc.LocalName == "Policy")
				{
					metadata.Add(MetadataSection.CreateFromPolicy(policyDoc, null));
					continue;
				}
				MetadataSection unresolved = new MetadataSection();
				unresolved.Metadata = documentation;
				metadata.Add(unresolved);
			}
			// Import the service contract.
			CodeCompileUnit compileUnit = new CodeCompileUnit();
			CodeDomProvider codeProvider = GetCodeDomProvider(this.m_Language);
			WsdlImporter importer = new WsdlImporter(new MetadataSet(metadata));
			XsdDataContractImporter xsdImporter = new XsdDataContractImporter(compileUnit);
			xsdImporter.Options = new System.Runtime.Serialization.ImportOptions();
			// Data-contract types are imported as XML types only in DataContractSerializer mode.
			xsdImporter.Options.ImportXmlType = formatMode == FormatModeOptions.DataContractSerializer;
			xsdImporter.Options.CodeProvider = codeProvider;
			// Registering both option objects in the importer's State makes the importer's
			// extensions use them, so every generated type lands in the one compileUnit.
			importer.State.Add(typeof(XsdDataContractImporter), xsdImporter);
			foreach (IWsdlImportExtension extension in importer.WsdlImportExtensions)
			{
				DataContractSerializerMessageContractImporter dcxsdImporter = extension as DataContractSerializerMessageContractImporter;
				if (dcxsdImporter != null)
				{
					// In XmlSerializer mode the data-contract message importer is switched off so
					// that the XmlSerializer import handles the messages; every other mode leaves
					// it on.
					dcxsdImporter.Enabled = formatMode != FormatModeOptions.XmlSerializer;
				}
			}
			XmlSerializerImportOptions xmlImporter = new XmlSerializerImportOptions(compileUnit);
			xmlImporter.CodeProvider = codeProvider;
			xmlImporter.WebReferenceOptions = new WebReferenceOptions();
			// Generated types get properties instead of public fields, with element Order
			// attributes.
			xmlImporter.WebReferenceOptions.CodeGenerationOptions = CodeGenerationOptions.GenerateProperties | CodeGenerationOptions.GenerateOrder;
			// These extensions let schemas that describe DataSets import as typed or plain DataSet
			// types.
			xmlImporter.WebReferenceOptions.SchemaImporterExtensions.Add(typeof(TypedDataSetSchemaImporterExtension).AssemblyQualifiedName);
			xmlImporter.WebReferenceOptions.SchemaImporterExtensions.Add(typeof(DataSetSchemaImporterExtension).AssemblyQualifiedName);
			importer.State.Add(typeof(XmlSerializerImportOptions), xmlImporter);
			// Bindings are imported before contracts and endpoints.
			importer.ImportAllBindings();
			Collection<ContractDescription> contracts = importer.ImportAllContracts();
			ServiceEndpointCollection endpoints = importer.ImportAllEndpoints();
			// A single non-warning error throws, and the message lists every error including
			// warnings. Warnings alone let the import continue.
			if (importer.Errors != null)
			{
				foreach (MetadataConversionError error in importer.Errors)
				{
					if (!error.IsWarning)
					{
						throw new Exception(GetErrorMessage("There was an error in importing the metadata.\n", importer.Errors));
					}
				}
			}
			// Initialize and generate the client proxy.
			ServiceContractGenerator generator = new ServiceContractGenerator(compileUnit);
			// ClientClass makes the generator emit a ClientBase-derived client class next to the
			// contract interface; the proxy-type search below depends on that class.
			generator.Options |= ServiceContractGenerationOptions.ClientClass;
			// Set the namespace that the client proxy is in. By default, the client proxy is generated without a namespace.
			if (!string.IsNullOrEmpty(proxyNamespace))
			{
				// The "*" key maps every XML namespace to the given CLR namespace.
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
			// Dump the generated proxy if requested.
			string proxyCode;
			// The same rendered text is both dumped and compiled, so a dump shows exactly the
			// source that was compiled.
			using (StringWriter sw = new StringWriter())
			{
				CodeGeneratorOptions options = new CodeGeneratorOptions();
				options.BracingStyle = "C";
				codeProvider.GenerateCodeFromCompileUnit(compileUnit, sw, options);
				sw.Flush();
				proxyCode = sw.ToString();
			}
			// File.WriteAllText overwrites any existing file at the dump path.
			if (!string.IsNullOrEmpty(dumpProxy))
			{
				File.WriteAllText(dumpProxy, proxyCode);
			}
			// Compile the client assembly from the client proxy source.
			CompilerParameters parameters = new CompilerParameters();
			// The assembly is written to a temporary file rather than kept in memory;
			// AssemblyLocation later reads its path back from CodeBase.
			parameters.GenerateInMemory = false;
			parameters.IncludeDebugInformation = false;
			parameters.CompilerOptions = "/optimize";
			// The references cover service model, web services description, data contracts, XML,
			// System and DataSet types. AddAssemblyReference skips any it already holds.
			AddAssemblyReference(typeof(ServiceContractAttribute).Assembly, parameters.ReferencedAssemblies);
			AddAssemblyReference(typeof(System.Web.Services.Description.ServiceDescription).Assembly, parameters.ReferencedAssemblies);
			AddAssemblyReference(typeof(DataContractAttribute).Assembly, parameters.ReferencedAssemblies);
			AddAssemblyReference(typeof(XmlElement).Assembly, parameters.ReferencedAssemblies);
			AddAssemblyReference(typeof(Uri).Assembly, parameters.ReferencedAssemblies);
			AddAssemblyReference(typeof(System.Data.DataSet).Assembly, parameters.ReferencedAssemblies);
			CompilerResults results = codeProvider.CompileAssemblyFromSource(parameters, proxyCode);
			if (results.Errors != null && results.Errors.HasErrors)
			{
				throw new Exception(GetErrorMessage("There was an error in compiling the proxy code.\n", results.Errors));
			}
			// Get the assembly.
			this.m_Assembly = results.CompiledAssembly;
			// Get the endpoint.
			this.m_MatchingEndpoint = null;
			// The first endpoint that matches wins. With no endpoint name and no contract name,
			// that is simply the first endpoint. Names compare without regard to case, and the
			// contract namespace is checked only when given. For example, contractName "IOrders"
			// with no namespace picks the first endpoint whose contract is named IOrders in any
			// namespace.
			foreach (ServiceEndpoint endpoint in endpoints)
			{
				if ((string.IsNullOrEmpty(endpointName) && string.IsNullOrEmpty(contractName))
					|| (!string.IsNullOrEmpty(endpointName) && string.Compare(endpointName, endpoint.Name, true) == 0)
					|| (!string.IsNullOrEmpty(contractName) && string.Compare(contractName, endpoint.Contract.Name, true) == 0
						&& (string.IsNullOrEmpty(contractNamespace) || string.Compare(contractNamespace, endpoint.Contract.Namespace, true) == 0)))
				{
					this.m_MatchingEndpoint = endpoint;
					break;
				}
			}
			if (this.m_MatchingEndpoint == null)
			{
				throw new Exception("The endpoint is not found.");
			}
			// Update the endpoint's url.
			if (!string.IsNullOrEmpty(url))
			{
				// Only the URI is replaced; the endpoint's identity and headers are carried over.
				this.m_MatchingEndpoint.Address = new EndpointAddress(new Uri(url), this.m_MatchingEndpoint.Address.Identity, this.m_MatchingEndpoint.Address.Headers);
			}
			// The contract name and namespace are reset from the chosen endpoint, so the type
			// search below also works when the endpoint was matched by endpoint name alone.
			contractName = m_MatchingEndpoint.Contract.Name;
			contractNamespace = m_MatchingEndpoint.Contract.Namespace;
			// Find the service contract type.
			this.m_ContractType = null;
			Type[] types = this.m_Assembly.GetTypes();
			foreach (Type type in types)
			{
				if (type.IsInterface)
				{
					object[] attrs = type.GetCustomAttributes(typeof(ServiceContractAttribute), false);
					if (attrs != null && attrs.Length > 0)
					{
						ServiceContractAttribute contractAttr = (ServiceContractAttribute)attrs[0];
						// GetContractName applies the same defaults that WCF uses, so an interface
						// whose attribute gives no Name or Namespace still compares equal to the
						// endpoint's contract.
						XmlQualifiedName name = GetContractName(type, contractAttr.Name, contractAttr.Namespace);
						if (string.Compare(name.Name, contractName, true) == 0 && string.Compare(name.Namespace, contractNamespace, true) == 0)
						{
							this.m_ContractType = type;
							break;
						}
					}
				}
			}
			if (this.m_ContractType == null)
			{
				throw new Exception("The specified contract is not found in the proxy assembly.");
			}
			// Find the proxy to implement the service contract.
			Type clientBase = typeof(ClientBase<>).MakeGenericType(this.m_ContractType);
			this.m_ProxyType = null;
			foreach (Type type in types)
			{
				// The first type in GetTypes order that is a class, implements the contract and
				// derives from ClientBase<contract> becomes the proxy type.
				if (type.IsClass && this.m_ContractType.IsAssignableFrom(type) && type.IsSubclassOf(clientBase))
				{
					this.m_ProxyType = type;
					break;
				}
			}
			if (this.m_ProxyType == null)
			{
				throw new Exception(string.Format("The proxy that implements the service contract {0} is not found.", this.m_ContractType.FullName));
			}
			// Find the constructor that takes a binding and endpoint address.
			this.m_Constructor = this.m_ProxyType.GetConstructor(new Type[] { typeof(System.ServiceModel.Channels.Binding), typeof(EndpointAddress) });
			if (this.m_Constructor == null)
			{
				throw new Exception("The constructor matching the specified parameter types is not found.");
			}
			// Create the proxy.
			if (this.m_UseChannelFactory)
			{
				// Channel-factory mode builds one proxy now and creates channels from its factory;
				// per-call mode only prepares a constructor delegate that builds a new proxy for
				// each call.
				this.CreateProxy();
				this.m_Locker = new ReaderWriterLock();
			}
			else
			{
				this.m_ConstructorDelegate = DynamicFactory.Create(this.m_Constructor);
			}
		}

		/// <summary>
		/// The remote certificate validation method; accepts only certificates without SSL policy errors.
		/// </summary>
		public static bool RemoteCertificateValidationCallback(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certificate, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
		{
            // The WSDL constructor installs this method on ServicePointManager, which is static,
            // so it governs HTTPS connections made through ServicePointManager in this AppDomain
            // and not just this loader's. A name mismatch, an unverifiable chain or a missing
            // certificate each make it return false, and the connection fails.
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
		}

		/// <summary>
		/// Creates the proxy.
		/// </summary>
		private void CreateProxy()
		{
			// Abort the current proxy if it is not null.
			if (this.m_Proxy != null)
			{
				// The old proxy is aborted before it is replaced; channels already created from
				// its factory are not tracked here.
				this.m_Proxy.Abort();
			}
			// Create the client side proxy using the matching endpoint's binding and address.
			this.m_Proxy = (ICommunicationObject)this.m_Constructor.Invoke(new object[2] { this.m_MatchingEndpoint.Binding, this.m_MatchingEndpoint.Address });
			// Get the ChannelFactory property.
			PropertyInfo channelFactory = this.m_ProxyType.GetProperty("ChannelFactory");
			if (channelFactory != null)
			{
				this.m_ChannelFactory = channelFactory.GetValue(this.m_Proxy, null);
			}
			// The first creation throws when the property is missing or returns null.
			if (this.m_ChannelFactory == null)
			{
				throw new Exception("The ChannelFactory property is not found.");
			}
			// Get the CreateChannel method of the static object ChannelFactory property.
			this.m_CreateChannel = this.m_ChannelFactory.GetType().GetMethod("CreateChannel", new Type[0]);
			if (this.m_CreateChannel == null)
			{
				throw new Exception("The CreateChannel method is not found.");
			}
			// Create the delegate for faster invocation of CreateChannel.
			this.m_CreateChannelDelegate = DynamicFactory.Create(this.m_CreateChannel);
		}

		/// <summary>
		/// Gets the channel type name of the method.
		/// </summary>
		public string ChannelTypeName
		{
			get
			{
				// In per-call mode this is the generated proxy class; in channel-factory mode it
				// is the contract interface returned by CreateChannel.
				if (!m_UseChannelFactory)
				{
					return m_ProxyType.FullName;
				}
				else
				{
					return m_CreateChannel.ReturnType.FullName;
				}
			}
		}

		/// <summary>
		/// Creates the channel instance of the method.
		/// </summary>
		public ICommunicationObject CreateChannel()
		{
			// Any failure is rethrown as its inner exception when it has one, so callers see the
			// underlying error instead of a wrapper.
			try
			{
				if (this.m_UseChannelFactory)
				{
					try
					{
						// A timeout of -1 waits without limit. Many readers may create channels at
						// the same time.
						this.m_Locker.AcquireReaderLock(-1);
						try
						{
							return (ICommunicationObject)this.m_CreateChannelDelegate.Invoke(this.m_ChannelFactory, null);
						}
						finally
						{
							this.m_Locker.ReleaseReaderLock();
						}
					}
					catch(Exception e) // The ChannelFactory's faulted or closed.
					{
						// The inner finally has already released this thread's reader lock, and
						// that must stay so: requesting the writer lock while still holding a
						// reader lock would wait on itself. The writer lock waits for other
						// readers to finish and blocks new ones during the rebuild.
						this.m_Locker.AcquireWriterLock(-1);
						try
						{
							// m_ChannelFactory is typed as object, so State is read through the
							// non-generic ChannelFactory base type.
							PropertyInfo stateProperty = typeof(ChannelFactory).GetProperty("State");
							CommunicationState state = (CommunicationState)(stateProperty.GetValue(this.m_ChannelFactory, null));
							// Only a faulted, closing or closed factory is rebuilt, for example
							// after a dropped connection. A factory in any other state means the
							// failure lies elsewhere, and the original exception is rethrown.
							if (state == CommunicationState.Faulted || state == CommunicationState.Closing || state == CommunicationState.Closed)
							{
								this.CreateProxy();
							}
							else
							{
								throw e;
							}
						}
						finally
						{
							this.m_Locker.ReleaseWriterLock();
						}
						// The single retry runs without any lock held; a second failure goes to
						// the outer catch.
						return (ICommunicationObject)this.m_CreateChannelDelegate.Invoke(this.m_ChannelFactory, null);
					}
				}
				else
				{
					// The constructor delegate is invoked with a null target and builds a fresh
					// proxy from the endpoint's binding and address. That proxy is itself the
					// channel, and Invoke closes it afterwards.
					return (ICommunicationObject)this.m_ConstructorDelegate.Invoke(null, new object[2] { this.m_MatchingEndpoint.Binding, this.m_MatchingEndpoint.Address });
				}
			}
			catch (Exception e)
			{
				throw e.InnerException == null? e: e.InnerException;
			}
		}

		// Constructor for internal location.
		public ObjectLoader(AppDomain domain, AssemblyName assemblyRef)
		{
			this.m_Domain = domain;
			// No proxy and no service instance are set up, so Invoke resolves static members named
			// "Type.Member" in this assembly.
			this.m_Assembly = Assembly.Load(assemblyRef);
		}

		// Constructor for inline location.
		public ObjectLoader(AppDomain domain, AppDomain obnoliaDomain, string language, string source)
		{
			this.m_Domain = domain;
			this.m_Language = language;
			// Inline source is compiled without a reference assembly, into a file assembly loaded
			// in this domain.
			this.m_Assembly = GenerateAssembly(language, source, null);
			try
			{
				// The service instance is created in obnoliaDomain and handed to invoked methods
				// as their first argument.
				this.m_ObnoLia = ObnoLiaService.Create(obnoliaDomain);
			}
			catch (Exception e)
			{
				throw e.InnerException == null ? e : e.InnerException;
			}
		}

		// Constructor for cross reference.
		public ObjectLoader(AppDomain domain, AppDomain obnoliaDomain, ObjectLoader loader, string source)
		{
			this.m_Domain = domain;
			this.m_Loader = loader;
			// The referenced loader's assembly is added as a reference, so this source can use its
			// types, such as its contract interface.
			this.m_Assembly = GenerateAssembly(loader.m_Language, source, loader.m_Assembly);
			try
			{
				// A service instance is created only when the referenced loader has none;
				// otherwise Invoke borrows that loader's instance.
				if (m_Loader == null || m_Loader.m_ObnoLia == null)
				{
					this.m_ObnoLia = ObnoLiaService.Create(obnoliaDomain);
				}
			}
			catch (Exception e)
			{
				throw e.InnerException == null ? e : e.InnerException;
			}
		}

		// A loader without code: it only carries the settings (Language, NamedParameters), as for a script connection without an assembly.
		public ObjectLoader()
		{
		}

		// Disposes the object.
		public void Dispose()
		{
			// Disconnect stops remoting from delivering further calls to this object. Then the
			// service instance is disposed and the pooled proxy aborted; channels of calls in
			// progress are left alone.
			RemotingServices.Disconnect(this);
			if (this.m_ObnoLia != null)
			{
				this.m_ObnoLia.Dispose();
			}
			if (this.m_Proxy != null)
			{
				this.m_Proxy.Abort();
			}
		}

		/// <summary>
		/// Gets the domain the object is instantiated within.
		/// </summary>
		public AppDomain Domain
		{
			get { return this.m_Domain; }
		}

		/// <summary>
		/// Gets whether to map parameters by order or name.
		/// </summary>
		public bool NamedParameters
		{
			get { return this.m_NamedParameters; }
			set { this.m_NamedParameters = value; }
		}

		/// <summary>
		/// Gets the assembly's location.
		/// </summary>
		public string AssemblyLocation
		{
			get 
			{
				if (this.m_Assembly != null)
				{
					// CodeBase is a file URI, and LocalPath turns it into a file-system path. A
					// loader without an assembly returns an empty string.
					return new Uri(this.m_Assembly.CodeBase).LocalPath;
				}
				return string.Empty;
			}
		}

		/// <summary>
		/// Makes lifetime of the object live indefinitely.
		/// </summary>
		public override object InitializeLifetimeService()
		{
			// A null lease never expires, so the object stays reachable until Dispose disconnects
			// it.
			return null;
		}

		/// <summary>
		/// Creates an object loader in specified domain context.
		/// </summary>
		public static ObjectLoader Create(string domainName, params object[] args)
		{	
			// Create the domain.
			AppDomain domain;
			// The domain is created under the lock, so two Create calls with the same name share
			// one domain.
			lock (m_Domains)
			{
				m_Domains.TryGetValue(domainName, out domain);
				if (domain == null)
				{
					// The new domain copies the current domain's setup, so it probes the same
					// application base and configuration file.
					AppDomainSetup currentSetup = AppDomain.CurrentDomain.SetupInformation;
					AppDomainSetup setup = new AppDomainSetup();
					setup.ApplicationBase = currentSetup.ApplicationBase;
					setup.ApplicationName = currentSetup.ApplicationName;
					setup.CachePath = currentSetup.CachePath;
					setup.ConfigurationFile = currentSetup.ConfigurationFile;
					setup.DisallowApplicationBaseProbing = currentSetup.DisallowApplicationBaseProbing;
					setup.DisallowBindingRedirects = currentSetup.DisallowBindingRedirects;
					setup.DisallowCodeDownload = currentSetup.DisallowCodeDownload;
					setup.DisallowPublisherPolicy = currentSetup.DisallowPublisherPolicy;
					if (currentSetup.DynamicBase != null) // Mono refuses a null DynamicBase, and any without an ApplicationName.
						setup.DynamicBase = currentSetup.DynamicBase;
					// MultiDomainHost shares only strong-named assemblies from the global assembly
					// cache across domains; the others load separately in each domain, which lets
					// Unload release them.
					setup.LoaderOptimization = LoaderOptimization.MultiDomainHost;
					setup.PrivateBinPath = currentSetup.PrivateBinPath;
					setup.PrivateBinPathProbe = currentSetup.PrivateBinPathProbe;
					PropertyInfo sandboxInterop = typeof(AppDomainSetup).GetProperty("SandboxInterop"); // Mono lacks it.
					if (sandboxInterop != null)
						sandboxInterop.SetValue(setup, sandboxInterop.GetValue(currentSetup, null), null);
					setup.ShadowCopyDirectories = currentSetup.ShadowCopyDirectories;
					// Shadow copying loads copies of the assemblies, so the files under the
					// application base stay unlocked while the domain is alive.
					setup.ShadowCopyFiles = "true";
					m_Domains[domainName] = domain = AppDomain.CreateDomain(domainName, null, setup);
				}
			}
			object[] constructorArgs = new object[args.Length + 1];
			constructorArgs[0] = domain;
			Array.Copy(args, 0, constructorArgs, 1, args.Length);
			try
			{
				// The loader is constructed inside the target domain, and the result is a remoting
				// proxy because the class is a MarshalByRefObject. A failing constructor arrives
				// wrapped, and the catch below unwraps one level.
				ObjectLoader loader = (ObjectLoader)domain.CreateInstanceAndUnwrap(Assembly.GetExecutingAssembly().FullName, typeof(ObjectLoader).FullName, true,
					BindingFlags.Instance | BindingFlags.Public | BindingFlags.CreateInstance, null, constructorArgs, null, null, null);
				// Only a loader whose constructor succeeded is registered. A domain created for a
				// failed attempt stays in m_Domains until Unload.
				lock (m_Domains)
				{
					lock (m_Loaders)
					{
						List<ObjectLoader> loaders;
						m_Loaders.TryGetValue(domainName, out loaders);
						if (loaders == null)
						{
							loaders = new List<ObjectLoader>();
							m_Loaders[domainName] = loaders;
						}
						loaders.Add(loader);
					}
				}
				return loader;
			}
			catch (Exception e)
			{
				throw e.InnerException == null ? e : e.InnerException;
			}
		}

		/// <summary>
		/// Aborts the currently opened communication.
		/// </summary>
		/// <param name="id">The identity of the channel to abort.</param>
		public void Abort(long id)
		{
			// The lookup runs under the lock and the abort runs outside it. An unknown Id does
			// nothing. Aborting makes the pending call in Invoke fail, and its finally still
			// removes the entry.
			ICommunicationObject channel;
			lock (this.m_Channels)
			{
				this.m_Channels.TryGetValue(id, out channel);
			}
			if (channel != null)
			{
				channel.Abort();
			}
		}

		/// <summary>
		/// Invokes the method with the specified arguments.
		/// </summary>
		public object[] Invoke(RemoteCommand command)
		{
			Member member;
			lock (this.m_MemberCache)
			{
				this.m_MemberCache.TryGetValue(command.Text, out member);
			}
			object returnValue = null;
			// The loader's own service instance comes first, then the referenced loader's; without
			// either, obnoLia is null and no leading service slot is assumed.
			ObnoLiaService obnoLia = this.m_ObnoLia != null ? this.m_ObnoLia : (this.m_Loader == null ? null : this.m_Loader.m_ObnoLia);
			// The command's entries, return value included, set the size of the result array.
			// Results are written at the same index as their entry, and a command with no entries
			// gets null back.
			int length = command.Names.Length;
			object[] args = length == 0 ? null : new object[length];
			// Find the method.
			if (member == null)
			{
				Type type;
				string name;
				// Find the type and the method name.
				if (this.m_ProxyType == null)
				{
					// Without a proxy, the text is "Namespace.Type.Member" and is split at the
					// last dot. For example, "Tools.Math.Add" gives the type "Tools.Math" and the
					// member "Add". Text without a dot throws, and GetType throws when the type is
					// missing.
					int index = command.Text.LastIndexOf('.');
					if (index < 0 || index == command.Text.Length)
					{
						throw new Exception("The method or operation is not implemented.");
					}
					name = command.Text.Substring(index + 1);
					type = this.m_Assembly.GetType(command.Text.Substring(0, index), true);
				}
				else
				{
					// With a proxy, the whole text is an operation name on ContractType.
					type = this.ContractType;
					name = command.Text;
				}
				if (type == null)
				{
					throw new Exception("The method or operation is not implemented.");
				}
				// To disambiguate the method with the same name, casts the argument types to match the type in the signature.
				if (length > 0)
				{
					// The exact signature starts with ObnoLiaService when a service instance
					// exists, followed by each argument's mapped type, by-ref for Output and
					// InputOutput; ReturnValue entries add nothing. For example, Input Int32,
					// Output String and ReturnValue with a service give (ObnoLiaService, int,
					// string&).
					List<Type> types = new List<Type>();
					if (obnoLia != null)
					{
						types.Add(typeof(ObnoLiaService));
					}
					for (int i = 0; i < length; i++)
					{
						switch (command.Directions[i])
						{
							case ParameterDirection.Input:
								types.Add(MapType(command.Types[i]));
								break;
							case ParameterDirection.Output:
							case ParameterDirection.InputOutput:
								types.Add(MapType(command.Types[i]).MakeByRefType());
								break;
						}
					}
					if (types.Count > 0)
					{
						// An exact signature match picks one overload among several of the same
						// name; without a match, the lookup by name below is used.
						MethodInfo method = type.GetMethod(name, types.ToArray());
						if (method != null)
						{
							member = new Member();
							member.MemberInfo = method;
						}
					}
				}
				// Find the member.
				if (member == null)
				{
					// The fallback takes the first public member with the name, static for
					// assembly loaders and instance for proxies. When several overloads share the
					// name, the one taken depends on the order reflection returns them in.
					MemberInfo[] members = type.GetMember(name, this.m_ProxyType == null ? BindingFlags.Static | BindingFlags.Public : BindingFlags.Instance | BindingFlags.Public);
					if (members == null || members.Length < 1)
					{
						throw new Exception("The method or operation is not implemented.");
					}
					member = new Member();
					member.MemberInfo = members[0];
				}
				MethodInfo methodInfo = member.MemberInfo as MethodInfo;
				if (methodInfo != null)
				{
					member.MethodInfo = methodInfo;
					member.DynamicMethod = DynamicFactory.Create(methodInfo);
					member.Parameters = methodInfo.GetParameters();
					if (member.Parameters == null)
					{
						member.Parameters = new ParameterInfo[0];
					}
					// Order the parameters by their position.
					if (member.Parameters.Length > 0)
					{
						// After sorting, Parameters[i] is the i-th argument of the call, which the
						// index arithmetic below relies on.
						Array.Sort(member.Parameters, (x, y) =>
						{
							return x.Position - y.Position;
						});
					}
				}
				else
				{
					// Fields and properties take no arguments, so Parameters is left empty and the
					// filling loops below do nothing.
					member.DynamicMember = DynamicFactory.Create(member.MemberInfo);
					member.FieldInfo = member.MemberInfo as FieldInfo;
					member.PropertyInfo = member.MemberInfo as PropertyInfo;
					if (member.Parameters == null)
					{
						member.Parameters = new ParameterInfo[0];
					}
				}
				lock (this.m_MemberCache)
				{
					this.m_MemberCache[command.Text] = member;
				}
			}
			ICommunicationObject channel = null;
			// A channel is needed when this loader is a proxy or references one. It is created per
			// call and registered under the command Id so that Abort can reach it.
			if (this.m_ProxyType != null || (this.m_Loader != null && this.m_Loader.m_ProxyType != null))
			{
				channel = this.m_ProxyType == null ? this.m_Loader.CreateChannel() : this.CreateChannel();
				lock (this.m_Channels)
				{
					this.m_Channels[command.Id] = channel;
				}
			}
			try
			{
				// Fast matching.
				int parameterCount = member.Parameters.Length;
				// start counts the leading parameters filled by the loader rather than by the
				// command. It is 0 for fields and properties. A cross-reference loader reserves 1
				// (service) or 2 (service, channel) when the referenced loader has a proxy; other
				// loaders reserve 1 when they have a service and 0 otherwise. For example,
				// Run(ObnoLiaService s, IOrders c, int x) through a proxy-referencing loader gets
				// start 2, and x is filled from the command.
				int start = member.MethodInfo == null ? 0 : (this.m_Loader != null ? (this.m_Loader.m_ProxyType == null ? 1 : 2) : (this.m_ObnoLia == null ? 0 : 1));
				object[] parameters = parameterCount > 0 ? new object[parameterCount] : null;
				// Only as many reserved slots are filled as the method has parameters.
				if (start > 0 && parameterCount > 0)
				{
					parameters[0] = obnoLia;
					if (start > 1 && parameterCount > 1)
					{
						parameters[1] = channel;
					}
				}
				// shifts counts the ReturnValue entries stepped over so far, keeping positional
				// indexes aligned with the command's entries.
				int shifts = 0;
				for (int i = start; i < parameterCount; i++)
				{
					ParameterInfo parameter = member.Parameters[i];
					// Parameters that are out-only get no inbound value; in and ref parameters do.
					if (!parameter.IsOut || parameter.IsIn)
					{
						if (this.m_NamedParameters)
						{
							// In named mode, the first Input or InputOutput entry whose name
							// equals the parameter name, with case mattering, supplies the value.
							// A parameter with no match stays null.
							for (int j = 0; j < length; j++)
							{
								ParameterDirection dir = command.Directions[j];
								if (dir == ParameterDirection.Input || dir == ParameterDirection.InputOutput)
								{
									if (command.Names[j] == parameter.Name)
									{
										parameters[i] = this.GetValue(command.Values[j], parameter.ParameterType);
										break;
									}
								}
							}
						}
						else
						{
							// In positional mode j = i - start + shifts. For example, with entries
							// [ReturnValue, Input a, Input b] and start 0: i=0 lands on the
							// ReturnValue entry, so shifts becomes 1 and a is used; i=1 then gives
							// j=2, which is b.
							int j = i - start + shifts;
							if (j < length)
							{
								ParameterDirection dir = command.Directions[j];
								// A ReturnValue entry is stepped over only when another entry
								// follows it, and only once per parameter.
								if (dir == ParameterDirection.ReturnValue && j + 1 < length)
								{
									shifts++; // The return value direction is not part of the method arguments.
									dir = command.Directions[++j];
								}
								if (dir == ParameterDirection.Input || dir == ParameterDirection.InputOutput)
								{
									parameters[i] = this.GetValue(command.Values[j], parameter.ParameterType);
								}
							}
						}
					}
				}
				if (member.DynamicMethod != null)
				{
					// The channel is the target, or null for static methods. The loop below reads
					// out and ref results from the same parameters array after the call, and the
					// return value goes through the outbound conversion.
					returnValue = this.GetValue(member.DynamicMethod.Invoke(channel, parameters));
					// shifts is reset so that the output pass maps parameters to entries exactly
					// as the input pass did, this time for Output and InputOutput entries.
					shifts = 0;
					for (int i = start; i < parameterCount; i++)
					{
						ParameterInfo parameter = member.Parameters[i];
						if (this.m_NamedParameters)
						{
							for (int j = 0; j < length; j++)
							{
								ParameterDirection dir = command.Directions[j];
								if (dir == ParameterDirection.Output || dir == ParameterDirection.InputOutput)
								{
									if (command.Names[j] == parameter.Name)
									{
										args[j] = this.GetValue(parameters[i]);
										break;
									}
								}
							}
						}
						else
						{
							int j = i - start + shifts;
							if (j < length)
							{
								ParameterDirection dir = command.Directions[j];
								if (dir == ParameterDirection.ReturnValue && j + 1 < length)
								{
									shifts++; // The return value direction is not part of the method arguments.
									dir = command.Directions[++j];
								}
								if (dir == ParameterDirection.Output || dir == ParameterDirection.InputOutput)
								{
									args[j] = this.GetValue(parameters[i]);
								}
							}
						}
					}
				}
				else if (member.DynamicMember != null)
				{
					// A field or property is read from the channel, or with a null target for
					// static members.
					returnValue = this.GetValue(member.DynamicMember.Invoke(channel));
				}
				// Assigns return value.
				for (int i = 0; i < length; i++)
				{
					// The return value goes to the first ReturnValue entry; without one, it is
					// dropped.
					if (command.Directions[i] == ParameterDirection.ReturnValue)
					{
						args[i] = returnValue;
						break;
					}
				}
			}
			catch (Exception e)
			{
				// Only the message crosses back: the exception type, stack trace and any deeper
				// inner exceptions are not kept.
				e = e.InnerException == null ? e : e.InnerException;
				throw new Exception(e.Message);
			}
			finally
			{
				// This cleanup runs for success and failure alike: the channel is unregistered
				// first, and a Close that fails, as on a faulted channel, falls back to Abort.
				if (channel != null)
				{
					lock (this.m_Channels)
					{
						this.m_Channels.Remove(command.Id);
					}
					try
					{
						channel.Close();
					}
					catch
					{
						channel.Abort();
					}
				}
			}
			// For a command with no entries, args was never allocated, so null is returned.
			return args;
		}

		/// <summary>
		/// Gets the inbound value.
		/// </summary>
		private object GetValue(object value, Type type)
		{
			// DBNull becomes null unless the parameter type is object or can hold a DBNull.
			if ((value is DBNull) && type != typeof(object) && !type.IsAssignableFrom(typeof(DBNull)))
			{
				return null;
			}
			byte[] bytes = value as byte[];
			// For reference-type parameters other than object, string and byte[], a byte array is
			// read back with BinaryFormatter. Primitives and value types never take this path.
			if (bytes != null && type != typeof(object) && type != typeof(string) && type != typeof(byte[]) && !type.IsPrimitive && !type.IsValueType)
			{
				// Deserialize the binary data.
				using (MemoryStream ms = new MemoryStream(bytes))
				{
					// The binder is built from this loader's assembly and the parameter type,
					// limiting which types the stream may name.
					return new BinaryFormatter { Binder = new DeserializationBinder(this.m_Assembly, type) }.Deserialize(ms);
				}
			}
			string text = value as string;
			// For the same kinds of parameter, a string is read as XML by an XmlSerializer for the
			// parameter type; for example, "<Order>...</Order>" for an Order parameter.
			if (text != null && type != typeof(object) && type != typeof(string) && type != typeof(byte[]) && !type.IsPrimitive && !type.IsValueType)
			{
				// Deserialize.
				using (StringReader sr = new StringReader(text))
				{
					return new XmlSerializer(type).Deserialize(sr);
				}
			}
			// Anything else, such as numbers or strings for string parameters, passes through
			// unconverted.
			return value;
		}

		/// <summary>
		/// Gets the outbound value.
		/// </summary>
		private object GetValue(object value)
		{
			// null and DBNull pass through unchanged.
			if (value != null && !(value is DBNull))
			{
				Type type = value.GetType();
				IXmlSerializable isv = value as IXmlSerializable;
				if (isv != null)
				{
					// DataSet and its subclasses, and exactly DataTable, pass through. Other
					// IXmlSerializable values, including DataTable subclasses, become an XML
					// string.
					if (value is System.Data.DataSet || type == typeof(DataTable))
					{
						return value;
					}
					using (StringWriter sw = new StringWriter())
					{
						new XmlSerializer(type).Serialize(sw, value);
						return sw.ToString();
					}
				}
				// Primitives, strings, byte arrays and value types such as DateTime, decimal and
				// enums skip this block and are returned as they are.
				if (!(type.IsPrimitive || type == typeof(string) || type == typeof(byte[]) || type.IsValueType))
				{
					IEnumerable collection = value as IEnumerable;
					// The cache key is the value's own type, captured before the element type is
					// substituted, so List<Order> and Order[] get separate entries.
					Type key = type;
					SerializerInfo info;
					lock (m_Serializer)
					{
						if (!m_Serializer.TryGetValue(key, out info))
						{
							info = new SerializerInfo();
							if (collection != null)
							{
								// Arrays use their element type. Generic collections use their
								// last generic argument, so Dictionary<string, Order> uses Order.
								// Any other enumerable keeps its own type, and its own properties
								// become columns.
								if (type.HasElementType)
								{
									type = type.GetElementType();
									if (type == null)
									{
										return null;
									}
								}
								else if (type.IsGenericType)
								{
									Type[] args = type.GetGenericArguments();
									if (args.Length > 0)
									{
										type = args[args.Length - 1];
									}
								}
							}
							// Get properties.
							PropertyInfo[] properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance);
							// Each public instance property becomes a column, in the order
							// GetProperties returns them.
							if (properties != null && properties.Length > 0 && type != typeof(string) && !type.IsPrimitive && !type.IsValueType)
							{
								info.Properties = new List<DynamicMemberDelegate>(properties.Length);
								info.Types = new List<Type>(properties.Length);
								info.Columns = new List<string>(properties.Length);
								for (int i = 0; i < properties.Length; i++)
								{
									PropertyInfo property = properties[i];
									info.Columns.Add(property.Name);
									// Unwrap nullable type.
									Type propType = property.PropertyType;
									// Nullable<T> columns are reduced to T, so int? becomes int;
									// other generic structs are kept as they are.
									if (propType.IsGenericType && propType.BaseType == typeof(ValueType))
									{
										Type[] args = propType.GetGenericArguments();
										if (args.Length > 0)
										{
											if (typeof(System.Nullable<>).MakeGenericType(args[0]) == propType)
											{
												propType = args[0];
											}
										}
									}
									info.Types.Add(propType);
									info.Properties.Add(DynamicFactory.Create(property));
								}
							}
							else
							{
								// A type with no usable properties, such as int for a List<int>,
								// becomes one column of that type named
								// Serializer.DefaultPropertyName.
								info.Types = new List<Type>(new Type[1] { type });
								info.Columns = new List<string>(new string[1] { Serializer.DefaultPropertyName });
							}
							m_Serializer[key] = info;
						}
					}
					// Get properties.
					int count = info.Properties == null ? 0 : info.Properties.Count;
					if (count > 0)
					{
						// The same row array is refilled for every item before it is passed to
						// SerializeElement.
						object[] row = new object[count];
						Serializer ser = new Serializer(info.Types, info.Columns);
						ser.StartSerialize();
						if (collection == null)
						{
							for (int i = 0; i < count; i++)
							{
								row[i] = info.Properties[i].Invoke(value);
							}
							ser.SerializeElement(row);
						}
						else
						{
							foreach (object item in collection)
							{
								for (int i = 0; i < count; i++)
								{
									row[i] = info.Properties[i].Invoke(item);
								}
								ser.SerializeElement(row);
							}
						}
						return ser.EndSerialize();
					}
					else
					{
						// Without properties, the value itself, or each collection item, fills the
						// single cell of its row.
						object[] row = new object[1];
						Serializer ser = new Serializer(info.Types, info.Columns);
						ser.StartSerialize();
						if (collection == null)
						{
							row[0] = value;
							ser.SerializeElement(row);
						}
						else
						{
							foreach (object item in collection)
							{
								row[0] = item;
								ser.SerializeElement(row);
							}
						}
						return ser.EndSerialize();
					}
				}
			}
			return value;
		}

		/// <summary>
		/// Generates the assembly.
		/// </summary>
		private static Assembly GenerateAssembly(string language, string source, Assembly refAssembly)
		{
			// Inline source can use the base library, service model, web membership, System, XML,
			// DataSet, ObnoLiaService, LINQ, LINQ to XML and DataSet extension types.
			CompilerParameters parameters = new CompilerParameters();
			parameters.GenerateInMemory = false;
			parameters.IncludeDebugInformation = false;
			parameters.CompilerOptions = "/optimize";
			AddAssemblyReference(typeof(object).Assembly, parameters.ReferencedAssemblies);
			AddAssemblyReference(typeof(ICommunicationObject).Assembly, parameters.ReferencedAssemblies);
			AddAssemblyReference(typeof(Membership).Assembly, parameters.ReferencedAssemblies);
			AddAssemblyReference(typeof(Uri).Assembly, parameters.ReferencedAssemblies);
			AddAssemblyReference(typeof(XmlDocument).Assembly, parameters.ReferencedAssemblies);
			AddAssemblyReference(typeof(System.Data.DataSet).Assembly, parameters.ReferencedAssemblies);
			AddAssemblyReference(typeof(ObnoLiaService).Assembly, parameters.ReferencedAssemblies);
			AddAssemblyReference(typeof(Enumerable).Assembly, parameters.ReferencedAssemblies);
			AddAssemblyReference(typeof(XAttribute).Assembly, parameters.ReferencedAssemblies);
			AddAssemblyReference(typeof(DataRowComparer).Assembly, parameters.ReferencedAssemblies);
			// The referenced assembly must have a file Location; compiled assemblies have one
			// because they are not generated in memory.
			if (refAssembly != null)
			{
				AddAssemblyReference(refAssembly, parameters.ReferencedAssemblies);
			}
			CodeDomProvider codeProvider = GetCodeDomProvider(language);
			CompilerResults results = codeProvider.CompileAssemblyFromSource(parameters, source);
			if (results.Errors != null && results.Errors.HasErrors)
			{
				throw new Exception(GetErrorMessage("There was an error in compiling the proxy code.\n", results.Errors));
			}
			return results.CompiledAssembly;
		}

		/// <summary>
		/// Adds the referenced assembly.
		/// </summary>
		private static void AddAssemblyReference(Assembly referencedAssembly, StringCollection refAssemblies)
		{
			// A reference counts as present when either its file name or its full path is already
			// listed. For example, a second Foo.dll from another folder is skipped.
			string filename = Path.GetFullPath(referencedAssembly.Location);
			string name = Path.GetFileName(filename);
			if (!refAssemblies.Contains(name) && !refAssemblies.Contains(filename))
			{
				refAssemblies.Add(filename);
			}
		}

		/// <summary>
		/// Gets the error messages.
		/// </summary>
		private static string GetErrorMessage(string message, IEnumerable errors)
		{
			// The message, which already ends in a newline, is followed by a blank line and then
			// one line per error from its ToString.
			StringBuilder sb = new StringBuilder(message);
			sb.AppendLine();
			foreach (object error in errors)
			{
				sb.AppendLine(error.ToString());
			}
			return sb.ToString();
		}

		/// <summary>
		/// Gets the service contract name.
		/// </summary>
		private static XmlQualifiedName GetContractName(Type contractType, string name, string ns)
		{
			if (string.IsNullOrEmpty(name))
			{
				name = contractType.Name;
			}
			// The namespace is URI-escaped before comparison; for example, "urn:my ns" becomes
			// "urn:my%20ns".
			ns = ns == null ? "http://tempuri.org/" : Uri.EscapeUriString(ns);
			return new XmlQualifiedName(name, ns);
		}

		/// <summary>
		/// Maps the type.
		/// </summary>
		public static Type MapType(System.Data.DbType type)
		{
			// Builds the signature types used to pick an overload in Invoke. Date and Time become
			// DateTime, Guid and Xml become string, and any value not listed, such as DateTime2,
			// becomes object.
			switch (type)
			{
				case System.Data.DbType.Boolean:
					return typeof(bool);
				case System.Data.DbType.SByte:
					return typeof(sbyte);
				case System.Data.DbType.Byte:
					return typeof(byte);
				case System.Data.DbType.Int16:
					return typeof(short);
				case System.Data.DbType.Int32:
					return typeof(int);
				case System.Data.DbType.Int64:
					return typeof(long);
				case System.Data.DbType.UInt16:
					return typeof(ushort);
				case System.Data.DbType.UInt32:
					return typeof(uint);
				case System.Data.DbType.UInt64:
					return typeof(ulong);
				case System.Data.DbType.Single:
					return typeof(float);
				case System.Data.DbType.Double:
					return typeof(double);
				case System.Data.DbType.Currency:
				case System.Data.DbType.Decimal:
				case System.Data.DbType.VarNumeric:
					return typeof(decimal);
				case System.Data.DbType.AnsiString:
				case System.Data.DbType.String:
				case System.Data.DbType.AnsiStringFixedLength:
				case System.Data.DbType.StringFixedLength:
					return typeof(string);
				case System.Data.DbType.Date:
				case System.Data.DbType.DateTime:
				case System.Data.DbType.Time:
					return typeof(DateTime);
				case System.Data.DbType.Object:
					return typeof(object);
				case System.Data.DbType.Binary:
					return typeof(byte[]);
				case System.Data.DbType.Guid:
					return typeof(string);
				case System.Data.DbType.Xml:
					return typeof(string);
				default:
					return typeof(object);
			}
		}

        /// <summary>
        /// Limits which types BinaryFormatter may create. Types found in the loader's assembly
        /// always bind; any other type binds only when it was reached from the parameter type while
        /// the binder was being built.
        /// </summary>
        sealed class DeserializationBinder : SerializationBinder
        {
            private Assembly m_Assembly;
            /// <summary>
            /// Holds the parameter type and every type reachable from it through element types,
            /// generic arguments and instance fields.
            /// </summary>
            private HashSet<Type> m_Types = new HashSet<Type>();
            public DeserializationBinder(Assembly assembly, Type type)
            {
                m_Assembly = assembly;
                Expect(type);
            }
            /// <summary>
            /// Expects the type, the types it is made of and the types of its fields.
            /// </summary>
            private void Expect(Type type)
            {
                // Add returns false for a type already seen, which stops the recursion on cycles
                // such as a node type with a field of its own type.
                if (type == null || !m_Types.Add(type))
                {
                    return;
                }
                // Covers the element types of arrays, pointers and by-ref types; GetElementType
                // returns null for other types, and the call then returns at once.
                Expect(type.GetElementType());
                if (type.IsGenericType)
                {
                    foreach (Type argument in type.GetGenericArguments())
                    {
                        Expect(argument);
                    }
                }
                // The walk goes up the base chain with DeclaredOnly, so private fields of base
                // classes are included and each field is visited exactly once.
                for (Type t = type; t != null; t = t.BaseType)
                {
                    foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        Expect(field.FieldType);
                    }
                }
            }
            public override Type BindToType(string assemblyName, string typeName)
            {
                // The lookup uses the type name alone and ignores the assembly name from the
                // stream, so the loader's own types bind under any assembly name.
                Type type = m_Assembly.GetType(typeName, false);
                if (type == null)
                {
                    // With throwOnError true, a name that cannot be resolved throws before the
                    // membership check. For an expected List<Order>, List<Order>, Order, the types
                    // of Order's fields and List's own private field types are all accepted.
                    type = Type.GetType(string.Format("{0}, {1}", typeName, assemblyName), true);
                    if (!m_Types.Contains(type))
                    {
                        // Only the command's own types and the types that the parameter is made of are read.
                        throw new SerializationException(string.Format("The type {0} is not expected.", type.FullName));
                    }
                }
                return type;
            }
        }
	}
}
