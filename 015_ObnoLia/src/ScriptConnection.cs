using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Reflection;
using System.Security.Principal;

namespace ObnoLia
{
   /// <summary>
   /// A connection for scripts. Its connection string may name an assembly the scripts can use
   /// (Assembly= a file relative to the service's folder or an assembly name), the Language of
   /// the scripts (CS when omitted) and NamedParameters=true to pass parameters by name instead of
   /// by position. One object loader is kept per connection string.
   /// </summary>
   public class ScriptConnection : IDbConnection
   {
      private static Dictionary<string, ObjectLoader> m_ObjectLoaderCache = new Dictionary<string, ObjectLoader>();

      private string m_ConnectionString = string.Empty;
      private ConnectionState m_State = ConnectionState.Closed;
      private ObjectLoader m_ObjectLoader;
      private WindowsIdentity m_Identity;

      /// <summary>
      /// The name of the application domain the assemblies and the compiled code are loaded into.
      /// </summary>
      public static string Domain
      {
         get { return "ObnoLia.Script"; }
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
         IDbCommand command = new ScriptCommand();
         command.Connection = this;
         return command;
      }

      public IDbTransaction BeginTransaction()
      {
         throw new NotSupportedException("Script commands do not support transactions.");
      }

      public IDbTransaction BeginTransaction(IsolationLevel il)
      {
         return BeginTransaction();
      }

      public void ChangeDatabase(string databaseName)
      {
         throw new NotSupportedException();
      }

      private static ObjectLoader CreateObjectLoader(DbConnectionStringBuilder builder)
      {
         string language = GetValue(builder, "Language") ?? "CS";
         string assembly = GetValue(builder, "Assembly");
         // Without an assembly, scripts compile on their own and the loader only carries the settings.
         ObjectLoader loader = assembly != null ? ObjectLoader.Create(Domain, GetAssemblyName(assembly)) : new ObjectLoader();
         loader.Language = language;
         loader.NamedParameters = string.Compare(GetValue(builder, "NamedParameters"), "true", true) == 0;
         return loader;
      }

      /// <summary>
      /// A file is loaded from its path, anything else by its assembly name.
      /// </summary>
      private static AssemblyName GetAssemblyName(string assembly)
      {
         string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Environment.ExpandEnvironmentVariables(assembly));
         return File.Exists(path) ? new AssemblyName { CodeBase = path } : new AssemblyName(assembly);
      }

      private static string GetValue(DbConnectionStringBuilder builder, string key)
      {
         object value;
         return builder.TryGetValue(key, out value) && value != null ? value.ToString() : null;
      }
   }
}
