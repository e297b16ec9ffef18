namespace ObnoLia
{
	/// <summary>
	/// Lets the service run assembly commands: named by a Provider element whose Assembly attribute
	/// names this library.
	/// </summary>
	public class AssemblyProvider : ObjectLoaderProvider<AssemblyConnection, AssemblyCommand, AssemblyParameter>
	{
		/// <summary>
		/// Drops the compiled code and the loaders and unloads their application domain, so that
		/// changed assemblies are loaded again.
		/// </summary>
		public override void Reset()
		{
			AssemblyCommand.ClearAllPools();
			AssemblyConnection.ClearAllPools();
			ObjectLoader.Unload(AssemblyConnection.Domain);
		}
	}
}
