namespace ObnoLia
{
   /// <summary>
   /// Lets the service run script commands: named by a Provider element whose Assembly attribute
   /// names this library.
   /// </summary>
   public class ScriptProvider : ObjectLoaderProvider<ScriptConnection, ScriptCommand, ScriptParameter>
   {
      /// <summary>
      /// Drops the compiled code and the loaders and unloads their application domain, so that
      /// changed assemblies are loaded again.
      /// </summary>
      public override void Reset()
      {
         ScriptCommand.ClearAllPools();
         ScriptConnection.ClearAllPools();
         ObjectLoader.Unload(ScriptConnection.Domain);
      }
   }
}
