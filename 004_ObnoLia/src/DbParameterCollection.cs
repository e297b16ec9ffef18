/*
 * Narrows the base indexers to DbParameter by casting, so an item of another MetaParameter type
 * throws InvalidCastException and a missing name still returns null.
 */
namespace ObnoLia
{
	public class DbParameterCollection : MetaParameterCollection
	{
		public DbParameterCollection()
		{
		}

		public new DbParameter this[string parameterName]
		{
			get { return (DbParameter)base[parameterName]; }
			set { base[parameterName] = value; }
		}

		public new DbParameter this[int index]
		{
			get { return (DbParameter)base[index]; }
			set { base[index] = value; }
		}
	}
}
