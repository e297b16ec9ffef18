using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
namespace  ObnoLia
{
	public class AssemblyCommand : IDbCommand
	{
		private string m_CommandText;
		private int m_CommandTimeout;
		private AssemblyConnection m_Connection;
		private IDbTransaction m_Transaction;
		private UpdateRowSource m_UpdatedRowSource;
		private CommandType m_CommandType = CommandType.StoredProcedure;
		private AssemblyParameterCollection m_Parameters = new AssemblyParameterCollection();

		private static Dictionary<string, ObjectLoader> m_ObjectLoaderCache = new Dictionary<string, ObjectLoader>();

		public void Dispose() {}

		public IDataParameterCollection Parameters
		{
			get { return m_Parameters; }
		}

		public IDbConnection Connection
		{
			get { return m_Connection; }

			set { m_Connection = value as AssemblyConnection; }
		}

		public string CommandText
		{
			get { return m_CommandText; }

			set { m_CommandText = value; }
		}

		public int CommandTimeout
		{
			get { return m_CommandTimeout; }

			set { m_CommandTimeout = value; }
		}

		public CommandType CommandType
		{
			get { return m_CommandType; }

			set { m_CommandType = value; }
		}

		public IDbTransaction Transaction
		{
			get { return m_Transaction; }

			set { m_Transaction = value; }
		}

		public UpdateRowSource UpdatedRowSource
		{
			get { return m_UpdatedRowSource; }

			set { m_UpdatedRowSource = value; }
		}

		/// <summary>
		/// Clears every cached compiled script for all connections; later executions recompile.
		/// </summary>
		public static void ClearAllPools()
		{
			lock (m_ObjectLoaderCache)
			{
				m_ObjectLoaderCache.Clear();
			}
		}

		public void Prepare() {}

		public void Cancel() {}

		public IDbDataParameter CreateParameter()
		{
			return new AssemblyParameter();
		}

		private object Execute()
		{
			if ((m_Connection == null) || (m_Connection.State != ConnectionState.Open))
			{
				throw new Exception("Invalid operation. The connection is closed.");
			}

			if (string.IsNullOrEmpty(m_CommandText))
			{
				throw new Exception("The method or operation is not implemented.");
			}

			ObjectLoader objectLoader = null;

			if (m_CommandType != CommandType.StoredProcedure)
			{
				// The cache key joins the connection string and the generated source (the script
				// text and the signature its parameters give), so the same script on two
				// connections, or with other parameters, compiles again.
				string source = GenerateSource(this, m_Connection.ObjectLoader.Language, m_CommandText);
				string key = m_Connection.ConnectionString + source;

				lock (m_ObjectLoaderCache)
				{
					m_ObjectLoaderCache.TryGetValue(key, out objectLoader);

					if (objectLoader == null)
					{
						// The whole lookup and insert sit inside the lock, so two threads with the
						// same key never both compile; the second waits and then finds the first
						// one's loader.
						m_ObjectLoaderCache[key] = objectLoader = ObjectLoader.Create(AssemblyConnection.Domain, AppDomain.CurrentDomain, m_Connection.ObjectLoader, source);
					}
				}
			}

			System.Security.Principal.WindowsImpersonationContext impersonationContext = null;

			try
			{
				System.Security.Principal.WindowsIdentity identity = m_Connection.Identity;

				// Impersonation happens only when the connection's identity differs from the
				// current thread's user; the finally block always undoes it, even if Invoke
				// throws.
				if ((identity != null) && !identity.Name.Equals(System.Security.Principal.WindowsIdentity.GetCurrent().Name))
				{
					impersonationContext = identity.Impersonate();
				}

				RemoteCommand command = new RemoteCommand();

				// A compiled script is always entered through its generated static Run method;
				// stored procedures pass their name as given and use the connection's own loader.
				command.Text = (objectLoader == null) ? m_CommandText: "ObnoLia.Script.Run";

				int parameterCount = m_Parameters.Count;

				command.Names = new string[parameterCount];
				command.Types = new System.Data.DbType[parameterCount];
				command.Values = new object[parameterCount];
				command.Directions = new ParameterDirection[parameterCount];

				// Names, types, values and directions are parallel arrays indexed by the
				// parameter's position, and the loader's returned values use the same positions.
				for (int i = parameterCount - 1; i >= 0; i--)
				{
					System.Data.Common.DbParameter parameter = m_Parameters[i];

					command.Names[i] = parameter.ParameterName;
					command.Types[i] = parameter.DbType;
					command.Values[i] = parameter.Value;
					command.Directions[i] = parameter.Direction;
				}

				if (objectLoader == null) objectLoader = m_Connection.ObjectLoader;

				object[] values = objectLoader.Invoke(command);

				// Only non-input parameters are overwritten, so input values stay as the caller
				// set them. The values array must hold at least as many entries as there are
				// parameters, or this throws.
				for (int i = parameterCount - 1; i >= 0; i--)
				{
					System.Data.Common.DbParameter parameter = m_Parameters[i];

					if (parameter.Direction != ParameterDirection.Input)
					{
						parameter.Value = values[i];
					}
				}
				// No result set or scalar is produced, so ExecuteScalar always returns null and
				// the readers return null; results come back only through output parameters.
				return null;
			}
			finally
			{
				if (impersonationContext != null) impersonationContext.Dispose();
			}
		}

		public int ExecuteNonQuery()
		{
			Execute();
			// -1 is returned because no affected-row count is known.
			return -1;
		}

		public IDataReader ExecuteReader()
		{
			Execute();
			return null;
		}

		public IDataReader ExecuteReader(CommandBehavior behavior)
		{
			Execute();
			return null;
		}

		public object ExecuteScalar()
		{
			return Execute();
		}

		private static string GenerateSource(IDbCommand command, string language,string code)
		{
			System.CodeDom.Compiler.CodeDomProvider codeDomProvider = System.CodeDom.Compiler.CodeDomProvider.CreateProvider(language);
			System.IO.TextWriter textWriter = new System.IO.StringWriter();
			System.CodeDom.Compiler.ICodeGenerator codeGenerator = codeDomProvider.CreateGenerator(textWriter);
			System.CodeDom.CodeCompileUnit codeCompileUnit = new System.CodeDom.CodeCompileUnit();
			System.CodeDom.CodeNamespace codeNamespace = new System.CodeDom.CodeNamespace("ObnoLia");

			#region --------Imports--------
			codeNamespace.Imports.Add(new System.CodeDom.CodeNamespaceImport("System"));
			codeNamespace.Imports.Add(new System.CodeDom.CodeNamespaceImport("System.Data"));
			codeNamespace.Imports.Add(new System.CodeDom.CodeNamespaceImport("System.Net"));
			codeNamespace.Imports.Add(new System.CodeDom.CodeNamespaceImport("System.Xml"));
			codeNamespace.Imports.Add(new System.CodeDom.CodeNamespaceImport("System.Text"));
			codeNamespace.Imports.Add(new System.CodeDom.CodeNamespaceImport("System.IO"));
			codeNamespace.Imports.Add(new System.CodeDom.CodeNamespaceImport("System.Collections"));
			codeNamespace.Imports.Add(new System.CodeDom.CodeNamespaceImport("System.Collections.Specialized"));
			codeNamespace.Imports.Add(new System.CodeDom.CodeNamespaceImport("System.Collections.Generic"));
			codeNamespace.Imports.Add(new System.CodeDom.CodeNamespaceImport("System.Linq"));
			codeCompileUnit.Namespaces.Add(codeNamespace);
			#endregion

			System.CodeDom.CodeTypeDeclaration type = new System.CodeDom.CodeTypeDeclaration("Script");
			type.Attributes =
				 System.CodeDom.MemberAttributes.Public |
				 System.CodeDom.MemberAttributes.Static;
			codeNamespace.Types.Add(type);

			System.CodeDom.CodeMemberMethod method = new System.CodeDom.CodeMemberMethod();
			method.Name = "Run";
			method.Attributes =
				System.CodeDom.MemberAttributes.Public |
				System.CodeDom.MemberAttributes.Static;
			// The first argument is always the service object, emitted as a global reference so a
			// user type with the same name can't shadow it.
			System.CodeDom.CodeParameterDeclarationExpression parameter= new System.CodeDom.CodeParameterDeclarationExpression(new System.CodeDom.CodeTypeReference(typeof(ObnoLiaService), System.CodeDom.CodeTypeReferenceOptions.GlobalReference), "obnolia");
			parameter.Direction = System.CodeDom.FieldDirection.In;
			method.Parameters.Add(parameter);


			// Arguments follow the collection order, so reordering the parameters changes the
			// generated signature and, with it, the cache key.
			foreach (IDataParameter commandParameter in command.Parameters)
			{
				// A ReturnValue parameter sets the method's return type rather than adding an
				// argument; if several are given, the last one wins.
				if (commandParameter.Direction == ParameterDirection.ReturnValue)
				{
					method.ReturnType = new System.CodeDom.CodeTypeReference(ObjectLoader.MapType(commandParameter.DbType));
				}
				else
				{
					parameter = new System.CodeDom.CodeParameterDeclarationExpression(new System.CodeDom.CodeTypeReference(ObjectLoader.MapType(commandParameter.DbType)), commandParameter.ParameterName);

					// Any other direction leaves the argument at the default CodeDOM direction.
					switch (commandParameter.Direction)
					{
						case ParameterDirection.Input:
							parameter.Direction = System.CodeDom.FieldDirection.In;
							break;
						case ParameterDirection.InputOutput:
							parameter.Direction = System.CodeDom.FieldDirection.Ref;
							break;
						case ParameterDirection.Output:
							parameter.Direction = System.CodeDom.FieldDirection.Out;
							break;
					}

					method.Parameters.Add(parameter);
				}
			}

				// The script text becomes the literal body of Run, so it must be valid code in the
				// connection loader's language.
				method.Statements.Add(new System.CodeDom.CodeSnippetStatement(code));
				type.Members.Add(method);

				System.CodeDom.Compiler.CodeGeneratorOptions options= new System.CodeDom.Compiler.CodeGeneratorOptions();
				options.BracingStyle = "C";
				codeGenerator.GenerateCodeFromCompileUnit(codeCompileUnit, textWriter, options);
				textWriter.Flush();
			return textWriter.ToString();
		}
	}
}
