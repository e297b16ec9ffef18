/*
 * Runs script code as an ADO.NET command: CommandText is either inline code or, when CommandType
 * is StoredProcedure, a path to a script file. The code is wrapped by GenerateSource into a static
 * Script.Run method whose parameters come from the command's parameters, and the ObjectLoader
 * built from that source is invoked with a RemoteCommand naming that method. Loaders live in a
 * process-wide cache keyed by connection string plus command text. For file scripts, one
 * FileSystemWatcher per lowercased path records which cache keys came from that file and evicts
 * them when the file is written, created or deleted. ClearAllPools empties both static maps.
 */
using System;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Security.Principal;
using System.Collections.Generic;
using Microsoft.CSharp;

namespace ObnoLia
{
   #region ScriptCommand
   public class ScriptCommand :
      IDbCommand
   {
      #region Fields
      /// <summary>
      /// Shared by every command in the process and guarded by locking the dictionary itself; a
      /// missing key means the loader is rebuilt on the next Execute.
      /// </summary>
      private static Dictionary<String, ObjectLoader> m_ObjectLoaderCache = new Dictionary<String, ObjectLoader>();
      /// <summary>
      /// Keyed by lowercased full path; each entry's Keys lists the loader cache keys built from
      /// that file, so one file event evicts all of them.
      /// </summary>
      private static Dictionary<String, FileWatcher> m_Watchers = new Dictionary<string, FileWatcher>();

      private String m_CommandText;
      private int m_CommandTimeout;
      /// <summary>
      /// With this default, CommandText is read as a file path unless the caller switches to Text
      /// or TableDirect.
      /// </summary>
      private CommandType m_CommandType = CommandType.StoredProcedure;
      private ScriptConnection m_Connection;
      private ScriptParameterCollection m_Parameters = new ScriptParameterCollection();
      private IDbTransaction m_Transaction;
      private UpdateRowSource m_UpdatedRowSource;
      #endregion

      #region Constructors
      public ScriptCommand()
      {
      }
      #endregion

      #region Methods
      public void Dispose()
      {
      }

      /// <summary>
      /// Loaders are only held locally inside Execute, so after this call every command rebuilds
      /// its loader on next use.
      /// </summary>
      public static void ClearAllPools()
      {
         lock (m_ObjectLoaderCache)
         {
            m_ObjectLoaderCache.Clear();
         }
         List<FileWatcher> watchers;
         lock (m_Watchers)
         {
            watchers = new List<FileWatcher>(m_Watchers.Values);
            m_Watchers.Clear();
         }

         // dispose watchers after locks are released because it can fire (WatcherChanged) 
         // and try to obtain the lock from another thread
         for (int i = watchers.Count - 1; i >= 0; i--)
         {
            watchers[i].Watcher.Dispose();
         }
      }
      #endregion

      #region IDbCommand Members
      public IDataParameterCollection Parameters
      {
         get { return m_Parameters; }
      }

      public IDbConnection Connection
      {
         get { return m_Connection; }
         // A connection of another type is stored as null, and Execute then fails with the
         // closed-connection error.
         set { m_Connection = value as ScriptConnection; }
      }

      public String CommandText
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

      public void Prepare()
      {
      }

      public void Cancel()
      {
      }

      public IDbDataParameter CreateParameter()
      {
         return new ScriptParameter();
      }

      /// <summary>
      /// Always returns null; output values come back only through the parameters.
      /// </summary>
      private Object Execute()
      {
         if (m_Connection == null || m_Connection.State != ConnectionState.Open)
            throw new Exception("Invalid operation. The connection is closed.");
         if (String.IsNullOrEmpty(m_CommandText))
            throw new Exception("The method or operation is not implemented.");

         // No separator is used: connection string "A" and text "run.cs" give the key "Arun.cs".
         String key = m_Connection.ConnectionString + m_CommandText;
         ObjectLoader loader;

         lock (m_ObjectLoaderCache)
         {
            m_ObjectLoaderCache.TryGetValue(key, out loader);
            if (loader == null)
            {
               // Only StoredProcedure treats CommandText as a path; every other type uses it as
               // the code itself.
               bool isFile = (m_CommandType == CommandType.StoredProcedure);
               String fullPath = String.Empty;
               if (isFile)
               {
                  // Expands references such as %TEMP% so the watcher and the file read use the
                  // resolved path.
                  fullPath = Environment.ExpandEnvironmentVariables(m_CommandText);
               }
               // The indexer assignment runs only after both arguments are built, so a failed file
               // read or source generation leaves nothing cached. With a Domain set, the
               // connection's loader is passed; otherwise only its language.
               m_ObjectLoaderCache[key] = loader = m_Connection.ObjectLoader.Domain != null
                  ? ObjectLoader.Create(
                     ScriptConnection.Domain,
                     new Object[] { 
                        AppDomain.CurrentDomain, 
                        m_Connection.ObjectLoader, 
                        GenerateSource(this, m_Connection.ObjectLoader.Language, isFile ? File.ReadAllText(fullPath) : m_CommandText) 
                     })
                  : ObjectLoader.Create(
                     ScriptConnection.Domain,
                     new Object[] { 
                        AppDomain.CurrentDomain, 
                        m_Connection.ObjectLoader.Language, 
                        GenerateSource(this, m_Connection.ObjectLoader.Language, isFile ? File.ReadAllText(fullPath) : m_CommandText) 
                     });
               // Copied from the connection's loader, so a later change there does not reach
               // loaders already cached.
               loader.NamedParameters = m_Connection.ObjectLoader.NamedParameters;
               if (isFile)
               {
                  // Lowercased so that paths differing only in case share one watcher, matching
                  // the lowercasing in WatcherChanged.
                  String lowerPath = fullPath.ToLower();
                  lock (m_Watchers)
                  {
                     FileWatcher fwatcher;
                     if (!m_Watchers.TryGetValue(lowerPath, out fwatcher))
                     {
                        fwatcher = new FileWatcher();
                        fwatcher.Watcher = new FileSystemWatcher();
                        // Watches just this one file in its directory, reacting to last-write
                        // changes.
                        fwatcher.Watcher.NotifyFilter = NotifyFilters.LastWrite;
                        fwatcher.Watcher.IncludeSubdirectories = false;
                        fwatcher.Watcher.Path = Path.GetDirectoryName(fullPath);
                        fwatcher.Watcher.Filter = Path.GetFileName(fullPath);
                        fwatcher.Watcher.Changed += new FileSystemEventHandler(WatcherChanged);
                        fwatcher.Watcher.Deleted += new FileSystemEventHandler(WatcherChanged);
                        fwatcher.Watcher.Created += new FileSystemEventHandler(WatcherChanged);
                        fwatcher.Keys = new List<String>();
                        m_Watchers[lowerPath] = fwatcher;
                        // Enabled only after the entry is stored, so a quick event already finds
                        // its entry.
                        fwatcher.Watcher.EnableRaisingEvents = true;
                     }
                     // Runs once per new key, because this block is reached only when the key was
                     // missing from the cache.
                     fwatcher.Keys.Add(key);
                  }
               }
            }
         }

         WindowsImpersonationContext impersonationContext = null;
         try
         {
            WindowsIdentity newId = m_Connection.Identity;
            // Impersonates only when the connection's identity differs by name from the current
            // one.
            if (newId != null && !newId.Name.Equals(WindowsIdentity.GetCurrent().Name))
               impersonationContext = newId.Impersonate();

            RemoteCommand command = new RemoteCommand();
            // Matches the namespace, type and method names that GenerateSource emits.
            command.Text = "ObnoLia.Script.Run";
            int paramLen = m_Parameters.Count;
            command.Names = new String[paramLen];
            command.Types = new System.Data.DbType[paramLen];
            command.Values = new Object[paramLen];
            command.Directions = new ParameterDirection[paramLen];
            // The four arrays are parallel: slot i describes parameter i in collection order, and
            // results are read back by the same index.
            for (int i = paramLen - 1; i >= 0; i--)
            {
               var p = m_Parameters[i];
               command.Names[i] = p.ParameterName;
               command.Types[i] = p.DbType;
               command.Values[i] = p.Value;
               command.Directions[i] = p.Direction;
            }
            Object[] results = loader.Invoke(command);
            for (int i = paramLen - 1; i >= 0; i--)
            {
               var p = m_Parameters[i];
               // Output, InputOutput and ReturnValue parameters all take the value found at their
               // index.
               if (p.Direction != ParameterDirection.Input)
                  p.Value = results[i];
            }
            return null;
         }
         finally
         {
            // Reverts the impersonation even when Invoke throws.
            if (impersonationContext != null)
               impersonationContext.Dispose();
         }
      }

      /// <summary>
      /// Each watcher fires once: it is disposed here, and the next Execute of that file creates a
      /// new one.
      /// </summary>
      private static void WatcherChanged(object sender, FileSystemEventArgs e)
      {
         FileSystemWatcher watcher = (FileSystemWatcher)sender;
         watcher.Dispose();

         FileWatcher fwatcher;
         // Lowercased the same way as the key stored in Execute.
         String lowerPath = e.FullPath.ToLower();

         lock (m_Watchers)
         {
            // A late event of an earlier watcher leaves the entry of the newer one in place; the
            // loaders are dropped all the same, since the file may have changed after they were built.
            if (m_Watchers.TryGetValue(lowerPath, out fwatcher) && fwatcher.Watcher == watcher)
               m_Watchers.Remove(lowerPath);
         }

         // Null when no entry existed for the path, in which case nothing is evicted.
         if (fwatcher != null)
         {
            lock (m_ObjectLoaderCache)
            {
               foreach (String keyInCache in fwatcher.Keys)
                  m_ObjectLoaderCache.Remove(keyInCache);
            }
         }
      }

      public int ExecuteNonQuery()
      {
         Execute();
         // No row count is reported.
         return -1;
      }

      public IDataReader ExecuteReader()
      {
         Execute();
         // No reader is produced; callers get null.
         return null;
      }

      public IDataReader ExecuteReader(CommandBehavior behavior)
      {
         Execute();
         return null;
      }

      public Object ExecuteScalar()
      {
         return Execute();
      }
      #endregion

      /// <summary>
      /// Wraps the code in namespace ObnoLia with common imports, as the body of the static method
      /// Script.Run. Run takes the ObnoLiaService first, then one parameter per non-return command
      /// parameter, typed via ObjectLoader.MapType. For example, an Input parameter "x" and a
      /// ReturnValue parameter give Run(obnolia, x) returning the mapped return type.
      /// </summary>
      private static String GenerateSource(IDbCommand command, String language, String code)
      {
         CodeDomProvider prov = CodeDomProvider.CreateProvider(language);
         TextWriter textWriter = new StringWriter();
         ICodeGenerator gen = prov.CreateGenerator(textWriter);

         CodeCompileUnit ccu = new CodeCompileUnit();
         CodeNamespace ns = new CodeNamespace("ObnoLia");
         ns.Imports.Add(new CodeNamespaceImport("System"));
         ns.Imports.Add(new CodeNamespaceImport("System.Data"));
         ns.Imports.Add(new CodeNamespaceImport("System.Net"));
         ns.Imports.Add(new CodeNamespaceImport("System.Xml"));
         ns.Imports.Add(new CodeNamespaceImport("System.Text"));
         ns.Imports.Add(new CodeNamespaceImport("System.IO"));
         ns.Imports.Add(new CodeNamespaceImport("System.Collections"));
         ns.Imports.Add(new CodeNamespaceImport("System.Collections.Specialized"));
         ns.Imports.Add(new CodeNamespaceImport("System.Collections.Generic"));
         ns.Imports.Add(new CodeNamespaceImport("System.Linq"));
         ccu.Namespaces.Add(ns);

         CodeTypeDeclaration type = new CodeTypeDeclaration("Script");
         type.Attributes = MemberAttributes.Abstract | MemberAttributes.Public | MemberAttributes.Static;
         ns.Types.Add(type);

         CodeMemberMethod method = new CodeMemberMethod();
         method.Name = "Run";
         method.Attributes = MemberAttributes.Static | MemberAttributes.Public | MemberAttributes.Final;

         CodeParameterDeclarationExpression param = new CodeParameterDeclarationExpression(
               new CodeTypeReference(typeof(ObnoLiaService), CodeTypeReferenceOptions.GlobalReference), "obnolia");
         param.Direction = FieldDirection.In;
         method.Parameters.Add(param);

         foreach (IDataParameter p in command.Parameters)
         {
            // A ReturnValue parameter only sets the return type and adds no argument; with
            // several, the last one wins, and with none the method returns void.
            if (p.Direction == ParameterDirection.ReturnValue)
            {
               method.ReturnType = new CodeTypeReference(ObjectLoader.MapType(p.DbType));
               continue;
            }

            param = new CodeParameterDeclarationExpression(
               new CodeTypeReference(ObjectLoader.MapType(p.DbType)),
               p.ParameterName);
            // Input maps to a plain parameter, InputOutput to ref and Output to out.
            switch (p.Direction)
            {
               case ParameterDirection.Input: param.Direction = FieldDirection.In; break;
               case ParameterDirection.InputOutput: param.Direction = FieldDirection.Ref; break;
               case ParameterDirection.Output: param.Direction = FieldDirection.Out; break;
            }
            method.Parameters.Add(param);
         }

         // Inserted verbatim, so the script must be valid statements in the connection's language
         // and must assign out parameters and return a value where the signature needs one.
         method.Statements.Add(new CodeSnippetStatement(code));
         type.Members.Add(method);

         CodeGeneratorOptions opts = new CodeGeneratorOptions();
         // The C style puts opening braces on their own lines.
         opts.BracingStyle = "C";
         gen.GenerateCodeFromCompileUnit(ccu, textWriter, opts);
         textWriter.Flush();
         return textWriter.ToString();
      }
   }
   #endregion
}
