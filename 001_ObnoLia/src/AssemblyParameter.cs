namespace ObnoLia
{
	/// <summary>
	/// A parameter of an assembly command: a value passed to the called method by position (or by
	/// name), and for output directions the value the method gave back.
	/// </summary>
	public class AssemblyParameter : ObjectLoaderParameter
	{
	}
}
