using System.Data.Common;

namespace ObnoLia
{
   /// <summary>
   /// A connection for scripts. Its connection string may name an assembly the scripts can use
   /// (Assembly= a file relative to the service's folder or an assembly name), the Language of
   /// the scripts (CS when omitted) and NamedParameters=true to pass parameters by name instead of
   /// by position. One object loader is kept per connection string.
   /// </summary>
   public class ScriptConnection : ObjectLoaderConnection<ScriptCommand>
   {
      public ScriptConnection()
         : base("Script")
      {
      }

      /// <summary>
      /// The name of the application domain the assemblies and the compiled code are loaded into.
      /// </summary>
      public static string Domain
      {
         get { return "ObnoLia.Script"; }
      }

      protected override ObjectLoader CreateObjectLoader(DbConnectionStringBuilder builder)
      {
         string language = GetValue(builder, "Language") ?? "CS";
         string assembly = GetValue(builder, "Assembly");
         // Without an assembly, scripts compile on their own and the loader only carries the settings.
         ObjectLoader loader = assembly != null ? ObjectLoader.Create(Domain, GetAssemblyName(assembly)) : new ObjectLoader();
         loader.Language = language;
         loader.NamedParameters = string.Compare(GetValue(builder, "NamedParameters"), "true", true) == 0;
         return loader;
      }
   }
}
