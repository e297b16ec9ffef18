using System;
using System.Data.Common;

namespace ObnoLia
{
	/// <summary>
	/// A connection to the methods of a .NET assembly or of a web service. Its connection string
	/// names the assembly (Assembly= a file relative to the service's folder or an assembly name)
	/// or the web service (Wsdl=, Url=, EndpointName=, ProxyNamespace=, ContractNamespace=,
	/// ContractName=, DumpProxy=, FormatMode=, UseChannelFactory=), the Language of inline code
	/// (CS when omitted) and NamedParameters=true to pass parameters by name instead of by position.
	/// One object loader is kept per connection string.
	/// </summary>
	public class AssemblyConnection : ObjectLoaderConnection<AssemblyCommand>
	{
		public AssemblyConnection()
			: base("Assembly")
		{
		}

		/// <summary>
		/// The name of the application domain the assemblies and the compiled code are loaded into.
		/// </summary>
		public static string Domain
		{
			get { return "ObnoLia.Assembly"; }
		}

		protected override ObjectLoader CreateObjectLoader(DbConnectionStringBuilder builder)
		{
			string language = GetValue(builder, "Language") ?? "CS";
			string wsdl = GetValue(builder, "Wsdl");
			ObjectLoader loader = wsdl != null
				? ObjectLoader.Create(Domain, wsdl, GetValue(builder, "Url"), GetValue(builder, "EndpointName"), GetValue(builder, "ProxyNamespace"), GetValue(builder, "ContractNamespace"), GetValue(builder, "ContractName"), language, GetValue(builder, "DumpProxy"),
					(FormatModeOptions)Enum.Parse(typeof(FormatModeOptions), GetValue(builder, "FormatMode") ?? "Auto", true), string.Compare(GetValue(builder, "UseChannelFactory"), "true", true) == 0)
				: ObjectLoader.Create(Domain, GetAssemblyName(GetValue(builder, "Assembly")));
			loader.Language = language;
			loader.NamedParameters = string.Compare(GetValue(builder, "NamedParameters"), "true", true) == 0;
			return loader;
		}
	}
}
