namespace ObnoLia
{
	/// <summary>
	/// The parameters of a assembly command, in the order they are passed to the called method.
	/// </summary>
	public class AssemblyParameterCollection : ObjectLoaderParameterCollection<AssemblyParameter>
	{
	}
}
