using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Reflection;
using System.Security.Principal;

namespace ObnoLia
{
	/// <summary>
	/// What the assembly and the script providers share: each creates its own connection, command
	/// and parameter; Reset is theirs.
	/// </summary>
	public abstract class ObjectLoaderProvider<TConnection, TCommand, TParameter> : IDbProvider
		where TConnection : IDbConnection, new()
		where TCommand : IDbCommand, new()
		where TParameter : ObjectLoaderParameter, new()
	{
		public abstract void Reset();

		/// <summary>
		/// A running method or script can't be stopped.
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
			return new TConnection();
		}

		public IDbCommand CreateCommand()
		{
			return new TCommand();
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
			TParameter parameter = new TParameter();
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

	/// <summary>
	/// What the assembly and the script connections share. Each connection class (one per
	/// TCommand) keeps its own object loader per connection string and creates it its own way.
	/// </summary>
	public abstract class ObjectLoaderConnection<TCommand> : IDbConnection
		where TCommand : IDbCommand, new()
	{
		private static Dictionary<string, ObjectLoader> m_ObjectLoaderCache = new Dictionary<string, ObjectLoader>();

		private string m_Kind;
		private string m_ConnectionString = string.Empty;
		private ConnectionState m_State = ConnectionState.Closed;
		private ObjectLoader m_ObjectLoader;
		private WindowsIdentity m_Identity;

		/// <summary>
		/// kind names the commands in messages ("Assembly", "Script").
		/// </summary>
		protected ObjectLoaderConnection(string kind)
		{
			m_Kind = kind;
		}

		/// <summary>
		/// Forgets the object loaders of all connection strings; the next Open creates them again.
		/// </summary>
		public static void ClearAllPools()
		{
			lock (m_ObjectLoaderCache)
			{
				m_ObjectLoaderCache.Clear();
			}
		}

		public string ConnectionString
		{
			get { return m_ConnectionString; }
			set { m_ConnectionString = value ?? string.Empty; }
		}

		public int ConnectionTimeout
		{
			get { return 0; }
		}

		public string Database
		{
			get { return string.Empty; }
		}

		public ConnectionState State
		{
			get { return m_State; }
		}

		public ObjectLoader ObjectLoader
		{
			get { return m_ObjectLoader; }
		}

		/// <summary>
		/// The identity the connection was opened with; commands run under it.
		/// </summary>
		public WindowsIdentity Identity
		{
			get { return m_Identity; }
		}

		public void Open()
		{
			lock (m_ObjectLoaderCache)
			{
				m_ObjectLoaderCache.TryGetValue(m_ConnectionString, out m_ObjectLoader);
				if (m_ObjectLoader == null)
				{
					m_ObjectLoaderCache[m_ConnectionString] = m_ObjectLoader = CreateObjectLoader(new DbConnectionStringBuilder { ConnectionString = m_ConnectionString });
				}
			}
			m_Identity = WindowsIdentity.GetCurrent();
			m_State = ConnectionState.Open;
		}

		public void Close()
		{
			m_State = ConnectionState.Closed;
		}

		public void Dispose()
		{
			Close();
		}

		public IDbCommand CreateCommand()
		{
			IDbCommand command = new TCommand();
			command.Connection = this;
			return command;
		}

		public IDbTransaction BeginTransaction()
		{
			throw new NotSupportedException(m_Kind + " commands do not support transactions.");
		}

		public IDbTransaction BeginTransaction(IsolationLevel il)
		{
			return BeginTransaction();
		}

		public void ChangeDatabase(string databaseName)
		{
			throw new NotSupportedException();
		}

		protected abstract ObjectLoader CreateObjectLoader(DbConnectionStringBuilder builder);

		/// <summary>
		/// A file is loaded from its path, anything else by its assembly name.
		/// </summary>
		protected static AssemblyName GetAssemblyName(string assembly)
		{
			string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Environment.ExpandEnvironmentVariables(assembly));
			return File.Exists(path) ? new AssemblyName { CodeBase = path } : new AssemblyName(assembly);
		}

		protected static string GetValue(DbConnectionStringBuilder builder, string key)
		{
			object value;
			return builder.TryGetValue(key, out value) && value != null ? value.ToString() : null;
		}
	}

	/// <summary>
	/// A parameter of an assembly or script command: a value passed to the called method by
	/// position (or by name), and for output directions the value the method gave back.
	/// </summary>
	public abstract class ObjectLoaderParameter : System.Data.Common.DbParameter
	{
		protected ObjectLoaderParameter()
		{
			ResetDbType();
			Direction = ParameterDirection.Input;
		}

		public override System.Data.DbType DbType { get; set; }

		public override ParameterDirection Direction { get; set; }

		public override bool IsNullable { get; set; }

		public override string ParameterName { get; set; }

		public override int Size { get; set; }

		public override string SourceColumn { get; set; }

		public override bool SourceColumnNullMapping { get; set; }

		public override DataRowVersion SourceVersion { get; set; }

		public override object Value { get; set; }

		public override void ResetDbType()
		{
			DbType = System.Data.DbType.String;
		}
	}

	/// <summary>
	/// The parameters of an assembly or script command, in the order they are passed to the called
	/// method; only TParameter may be added.
	/// </summary>
	public abstract class ObjectLoaderParameterCollection<TParameter> : DbParameterCollection
		where TParameter : ObjectLoaderParameter
	{
		private List<System.Data.Common.DbParameter> m_Items = new List<System.Data.Common.DbParameter>();

		public override int Count
		{
			get { return m_Items.Count; }
		}

		public override object SyncRoot
		{
			get { return ((ICollection)m_Items).SyncRoot; }
		}

		public override int Add(object value)
		{
			m_Items.Add((TParameter)value);
			return m_Items.Count - 1;
		}

		public override void AddRange(Array values)
		{
			foreach (object value in values)
			{
				Add(value);
			}
		}

		public override void Clear()
		{
			m_Items.Clear();
		}

		public override bool Contains(object value)
		{
			return m_Items.Contains((System.Data.Common.DbParameter)value);
		}

		public override bool Contains(string value)
		{
			return IndexOf(value) >= 0;
		}

		public override void CopyTo(Array array, int index)
		{
			((ICollection)m_Items).CopyTo(array, index);
		}

		public override IEnumerator GetEnumerator()
		{
			return m_Items.GetEnumerator();
		}

		public override int IndexOf(object value)
		{
			return m_Items.IndexOf((System.Data.Common.DbParameter)value);
		}

		public override int IndexOf(string parameterName)
		{
			return m_Items.FindIndex(item => item.ParameterName == parameterName);
		}

		public override void Insert(int index, object value)
		{
			m_Items.Insert(index, (TParameter)value);
		}

		public override void Remove(object value)
		{
			m_Items.Remove((System.Data.Common.DbParameter)value);
		}

		public override void RemoveAt(int index)
		{
			m_Items.RemoveAt(index);
		}

		public override void RemoveAt(string parameterName)
		{
			m_Items.RemoveAt(GetIndex(parameterName));
		}

		protected override System.Data.Common.DbParameter GetParameter(int index)
		{
			return m_Items[index];
		}

		protected override System.Data.Common.DbParameter GetParameter(string parameterName)
		{
			return m_Items[GetIndex(parameterName)];
		}

		protected override void SetParameter(int index, System.Data.Common.DbParameter value)
		{
			m_Items[index] = (TParameter)value;
		}

		protected override void SetParameter(string parameterName, System.Data.Common.DbParameter value)
		{
			m_Items[GetIndex(parameterName)] = (TParameter)value;
		}

		private int GetIndex(string parameterName)
		{
			int index = IndexOf(parameterName);
			if (index < 0)
			{
				throw new IndexOutOfRangeException("The parameter " + parameterName + " is not in the collection.");
			}
			return index;
		}
	}
}
