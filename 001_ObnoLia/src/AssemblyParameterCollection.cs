namespace ObnoLia
{
	/// <summary>
	/// The parameters of an assembly command, in the order they are passed to the called method.
	/// </summary>
	public class AssemblyParameterCollection : ObjectLoaderParameterCollection<AssemblyParameter>
	{
	}
}
