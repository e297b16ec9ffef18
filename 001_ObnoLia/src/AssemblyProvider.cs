using System;
using System.Data;

namespace ObnoLia
{
	/// <summary>
	/// Lets the service run assembly commands: named by a Provider element whose Assembly attribute
	/// names this library.
	/// </summary>
	public class AssemblyProvider : IDbProvider
	{
		/// <summary>
		/// Drops the compiled code and the loaders and unloads their application domain, so that
		/// changed assemblies are loaded again.
		/// </summary>
		public void Reset()
		{
			AssemblyCommand.ClearAllPools();
			AssemblyConnection.ClearAllPools();
			ObjectLoader.Unload(AssemblyConnection.Domain);
		}

		/// <summary>
		/// A running method can't be stopped.
		/// </summary>
		public bool CanCancel
		{
			get { return false; }
		}

		public bool HandleException(Exception exception, ref string message)
		{
			return false;
		}

		public IDbConnection CreateConnection()
		{
			return new AssemblyConnection();
		}

		public IDbCommand CreateCommand()
		{
			return new AssemblyCommand();
		}

		/// <summary>
		/// Like DbProvider, a cursor gets no parameter.
		/// </summary>
		public IDbDataParameter CreateParameter(DbType type, object value)
		{
			if (type == DbType.Cursor)
			{
				return null;
			}
			AssemblyParameter parameter = new AssemblyParameter();
			parameter.DbType = DbProvider.MapDbType(type);
			parameter.Value = value;
			return parameter;
		}

		public bool MapValue(IDbDataParameter parameter, out object result)
		{
			result = parameter.Value;
			return true;
		}
	}
}
