using System;
using System.Data;

namespace ObnoLia
{
   /// <summary>
   /// Lets the service run script commands: named by a Provider element whose Assembly attribute
   /// names this library.
   /// </summary>
   public class ScriptProvider : IDbProvider
   {
      /// <summary>
      /// Drops the compiled code and the loaders and unloads their application domain, so that
      /// changed assemblies are loaded again.
      /// </summary>
      public void Reset()
      {
         ScriptCommand.ClearAllPools();
         ScriptConnection.ClearAllPools();
         ObjectLoader.Unload(ScriptConnection.Domain);
      }

      /// <summary>
      /// A running script can't be stopped.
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
         return new ScriptConnection();
      }

      public IDbCommand CreateCommand()
      {
         return new ScriptCommand();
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
         ScriptParameter parameter = new ScriptParameter();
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
