/*
 * Defines the data contracts exchanged with a database service over WCF, plus a client proxy that
 * forwards each call to that service's channel. A caller describes a connection with
 * MetaConnection or DbConnection and a statement with MetaCommand or DbCommand, whose parameters
 * are MetaParameter or DbParameter objects. DbServiceClient.Open returns a long id, and Execute,
 * GetState, Read, Cancel and Close take that id; OpenExecute takes a connection and a command
 * together. Results come back as a DbResult carrying the id, a state, a DataSet or ResultSet
 * string, a scalar Value, the returned parameters and any error as a DbException. The KnownType
 * and XmlInclude attributes let derived classes and DBNull values travel in fields declared as the
 * base class or as object.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml.Serialization;

namespace ObnoLia
{
  /// <summary>
  /// Plain data holder, not a System.Exception subclass, so it cannot be thrown; it reaches callers
  /// as the DbResult.Exception field.
  /// </summary>
  [Serializable]
  [DataContract]
  public class DbException
  {
    [DataMember]
    public string Message;
    [DataMember]
    public string ExtendedErrorMessage;
    
    /// <summary>
    /// Public parameterless constructor required by XmlSerializer; the two-argument constructor
    /// below is internal, so code outside the assembly can only fill the fields directly.
    /// </summary>
    public DbException()
    { }

    internal DbException(string message, string extendedErrorMessage)
    { 
      Message = message;
      ExtendedErrorMessage = extendedErrorMessage;
    }
  }
  
  /// <summary>
  /// Subclass of System.Data.DataSet that fixes the DataSetName and keeps the serialization
  /// constructors used when a DataSet is rebuilt from SerializationInfo.
  /// </summary>
  [Serializable]
  [DataContract]
  [XmlInclude(typeof(DBNull))]
  [KnownType(typeof(DBNull))]
  public class DataSet : System.Data.DataSet
  {
    /// <summary>
    /// Passing "DataSet" sets DataSetName, which names the root element when the set is written as
    /// XML.
    /// </summary>
    public DataSet() : base("DataSet")
    { }

    public DataSet(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
    { }

    public DataSet(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context, bool schema) : base(info, context, schema)
    { }
  }

  [Serializable]
  [DataContract]
  [XmlInclude(typeof(DBNull))]
  [XmlInclude(typeof(DbParameter))]
  [KnownType(typeof(DBNull))]
  [KnownType(typeof(DbParameter))]
  public class DbResult
  {
    [DataMember]
    public long Id;
    /// <summary>
    /// Stays Closed unless the producer of the result sets another state.
    /// </summary>
    [DataMember]
    public DbState State = DbState.Closed;
    [DataMember]
    public bool HasRows;
    [DataMember]
    public DbException Exception;
    [DataMember]
    public DataSet DataSet;
    [DataMember]
    public string ResultSet;
    [DataMember]
    public object Value;
    [DataMember]
    public MetaParameter[] Parameters;

    public DbResult()
    { }

    internal DbResult(long id)
    {
      Id = id;
    }

    public object this[string index]
    {
      get 
      {
        if(Parameters != null && index != null)
        {
          foreach(MetaParameter param in Parameters)
          {
            if(string.Compare(param.Name, index, false) == 0)
              return param.Value;
          }
        }
        return null;
      }
    }

    public DataTable Table
    {
      get
      {
        // Returns only the first table, and null when there is no DataSet or it holds no tables.
        return (DataSet != null && DataSet.Tables.Count > 0) ? DataSet.Tables[0] : null;
      }
    }
    
    /// <summary>
    /// Gives string.Empty for a missing or null parameter, and DBNull.Value.ToString() is also
    /// empty, so a database NULL output reads as "".
    /// </summary>
    internal string AsString(string name)
    {
      object value = this[name];
      return (value != null) ? value.ToString() : string.Empty;
    }
  }

  [Serializable]
  [DataContract]
  [XmlInclude(typeof(DBNull))]
  [XmlInclude(typeof(DbParameter))]
  [KnownType(typeof(DBNull))]
  [KnownType(typeof(DbParameter))]
  [XmlType(Namespace = "ObnoLia")]
  public class MetaParameter
  {
    [DataMember]
    public string Name;
    [DataMember]
    public object Value;

    public MetaParameter()
    { }

    public MetaParameter(string name, object value)
    { 
      Name = name; 
      Value = value;
    }
  }

  /// <summary>
  /// Adds the provider-level typing (DbType, Direction, Size, Scale, Precision) to a name/value
  /// pair; Size, Scale and Precision default to 0.
  /// </summary>
  [Serializable]
  [DataContract]
  [XmlInclude(typeof(DBNull))]
  [KnownType(typeof(DBNull))]
  [XmlType(Namespace = "ObnoLia")]
  public class DbParameter : MetaParameter
  {
    [DataMember]
    public int Size = 0;
    [DataMember]
    public byte Scale = 0;
    [DataMember]
    public byte Precision = 0;
    [DataMember]
    public DbType DbType;
    [DataMember]
    public ParameterDirection Direction;
    
    public DbParameter()
    { }
    
    /// <summary>
    /// Assumes DbType.String and Input whatever the runtime type of value is, so a numeric value
    /// passed here is still typed as a string.
    /// </summary>
    public DbParameter(string name, object value) : this(name, DbType.String, ParameterDirection.Input, value, 0, 0, 0)
    { }

    public DbParameter(string name, DbType type, object value) : this(name, type, ParameterDirection.Input, value, 0, 0, 0)
    { }
    
    public DbParameter(string name, DbType type, ParameterDirection direction) : this(name, type, direction, null, 0, 0, 0)
    { }

    public DbParameter(string name, DbType type, ParameterDirection direction, object value) : this(name, type, direction, value, 0, 0, 0)
    { }

    /// <summary>
    /// All the public overloads funnel into this constructor, passing 0 for size, scale and
    /// precision.
    /// </summary>
    internal DbParameter(string name, DbType type, ParameterDirection direction, object value, int size, byte scale, byte precision) : base(name, value)
    {
      DbType = type;
      Direction = direction;
      Size = size;
      Scale = scale;
      Precision = precision;
    }
  }

  [Serializable]
  [DataContract]
  [XmlInclude(typeof(DbConnection))]
  [KnownType(typeof(DbConnection))]
  [XmlType(Namespace = "ObnoLia")]
  public class MetaConnection
  {
    [DataMember]
    public string Provider;
    [DataMember]
    public string Connection;
    [DataMember]
    public int Lifetime;
    [DataMember]
    public int AccessTimeout;
    /// <summary>
    /// ReadCommitted is set both here and in the four-argument constructor, so every constructor
    /// leaves it at ReadCommitted.
    /// </summary>
    [DataMember]
    public IsolationLevel IsolationLevel = IsolationLevel.ReadCommitted;

    public MetaConnection()
    { }

    /// <summary>
    /// These constructors take (connection, provider), while DbConnection's take (provider,
    /// connection); swapping them silently stores each string in the other field.
    /// </summary>
    public MetaConnection(string connection) : this(connection, null, 0, 0)
    { }
    
    public MetaConnection(string connection, string provider) : this(connection, provider, 0, 0)
    { }

    public MetaConnection(string connection, string provider, int lifetime, int accessTimeout)
    {
      Connection = connection;
      Provider = provider;
      Lifetime = lifetime;
      AccessTimeout = accessTimeout;
      IsolationLevel = IsolationLevel.ReadCommitted;
    }
  }

  [Serializable]
  [DataContract]
  [XmlType(Namespace = "ObnoLia")]
  public class DbConnection : MetaConnection
  {
    [DataMember]
    public bool Impersonate;

    public DbConnection()
    { }

    /// <summary>
    /// Does not chain to a base constructor with arguments, so Lifetime and AccessTimeout stay 0,
    /// Impersonate stays false and IsolationLevel keeps its ReadCommitted initializer.
    /// </summary>
    public DbConnection(string provider, string connection)
    {
      Provider = provider;
      Connection = connection;
    }

    public DbConnection(string provider, string connection, bool impersonate) : this(provider, connection, impersonate, 0, 0)
    { }

    /// <summary>
    /// Reorders its arguments into the base class's (connection, provider) order.
    /// </summary>
    public DbConnection(string provider, string connection, bool impersonate, int lifetime, int accessTimeout) : base(connection, provider, lifetime, accessTimeout)
    { 
      Impersonate = impersonate;
    }
  }

  [Serializable]
  [DataContract]
  [XmlInclude(typeof(DbCommand))]
  [XmlInclude(typeof(DbParameter))]
  [KnownType(typeof(DbCommand))]
  [KnownType(typeof(DbParameter))]
  [XmlType(Namespace = "ObnoLia")]
  public class MetaCommand
  {
    [DataMember]
    public string Text;
    [DataMember]
    public DbOperation Operation;
    [DataMember]
    public MetaParameter[] Parameters;
    [DataMember]
    public DbBehavior Behavior;
    [DataMember]
    public DbTransaction Transaction;
    [DataMember]
    public int Timeout;
    [DataMember]
    public int ReaderTimeout;
    [DataMember]
    public int StartRecord;
    [DataMember]
    public int MaxRecordsPerCall;
    [DataMember]
    public int MaxRecords;

    public MetaCommand()
    { }

    /// <summary>
    /// Same lookup rules as the DbResult indexer: first case-sensitive name match, with null for a
    /// missing index, missing parameters or no match.
    /// </summary>
    public object this[string index]
    {
      get 
      {
        if(Parameters != null && index != null)
        {
          foreach(MetaParameter param in Parameters)
          {
            if(string.Compare(param.Name, index, false) == 0)
              return param.Value;
          }
        }
        return null;
      }
    }

    /// <summary>
    /// Defaults to ExecuteNonQuery with DbTransaction.None; Behavior becomes DbBehavior.Default,
    /// and Timeout, ReaderTimeout, StartRecord, MaxRecordsPerCall and MaxRecords stay 0.
    /// </summary>
    public MetaCommand(string text, params MetaParameter[] parameters) : this(text, DbOperation.ExecuteNonQuery, parameters)
    { }

    public MetaCommand(string text, DbOperation operation, params MetaParameter[] parameters) : this(text, operation, DbTransaction.None, parameters)
    { }

    public MetaCommand(string text, DbOperation operation, DbTransaction transaction, params MetaParameter[] parameters)
    {
      Text = text;
      Operation = operation;
      Parameters = parameters;
      Behavior = DbBehavior.Default;
      Transaction = transaction;
    }
  }

  /// <summary>
  /// Adds a System.Data.CommandType to MetaCommand; every public overload that omits the type uses
  /// CommandType.StoredProcedure, so plain SQL text needs CommandType.Text passed explicitly.
  /// </summary>
  [Serializable]
  [DataContract]
  [XmlInclude(typeof(DbParameter))]
  [KnownType(typeof(DbParameter))]
  [XmlType(Namespace = "ObnoLia")]
  public class DbCommand : MetaCommand
  {
    [DataMember]
    public CommandType Type;

    public DbCommand()
    { }

    public DbCommand(string text, params DbParameter[] parameters) : this(text, CommandType.StoredProcedure, DbOperation.ExecuteNonQuery, DbTransaction.None, parameters)
    { }

    public DbCommand(string text, CommandType type, params DbParameter[] parameters) : this(text, type, DbOperation.ExecuteNonQuery, DbTransaction.None, parameters)
    { }

    public DbCommand(string text, DbOperation operation, params DbParameter[] parameters) : this(text, CommandType.StoredProcedure, operation, DbTransaction.None, parameters)
    { }

    public DbCommand(string text, CommandType type, DbOperation operation, params DbParameter[] parameters) : this(text, type, operation, DbTransaction.None, parameters)
    { }

    public DbCommand(string text, CommandType type, DbOperation operation, DbTransaction transaction, params DbParameter[] parameters) : base(text, operation, transaction, parameters)
    { 
      Type = type;
    }

    /// <summary>
    /// Internal overload that accepts plain MetaParameter values and sets the fields itself instead
    /// of chaining, with the same defaults of Default behavior and no transaction.
    /// </summary>
    internal DbCommand(string text, CommandType type, DbOperation operation, params MetaParameter[] parameters)
    {
      Text = text;
      Type = type;
      Operation = operation;
      Parameters = parameters;
      Behavior = DbBehavior.Default;
      Transaction = DbTransaction.None;
    }
  }

  /// <summary>
  /// Every operation is a one-line pass-through to ClientBase.Channel, so channel faults and
  /// communication exceptions reach the caller unchanged.
  /// </summary>
  public class DbServiceClient : ClientBase<IDbService>, IDbService
  {
    public DbServiceClient()
    { }

    public DbServiceClient(string endpointConfigurationName) : base(endpointConfigurationName)
    { }

    public DbServiceClient(string endpointConfigurationName, string remoteAddress) : base(endpointConfigurationName, remoteAddress)
    { }

    public DbServiceClient(string endpointConfigurationName, EndpointAddress remoteAddress) : base(endpointConfigurationName, remoteAddress)
    { }

    public DbServiceClient(Binding binding, EndpointAddress remoteAddress) : base(binding, remoteAddress)
    { }

    public bool CheckAccess(string command)
    {
      return Channel.CheckAccess(command);
    }

    public long Open(MetaConnection connection)
    {
      return Channel.Open(connection);
    }

    public DbState GetState(long id)
    {
      return Channel.GetState(id);
    }

    public DbResult Execute(long id, MetaCommand command)
    {
      return Channel.Execute(id, command);
    }

    public DbResult OpenExecute(MetaConnection connection, MetaCommand command)
    {
      return Channel.OpenExecute(connection, command);
    }

    public DbResult Read(long id)
    {
      return Channel.Read(id);
    }

    /// <summary>
    /// Cancel and Close forward the returnData flag as given; any effect it has is decided by the
    /// service.
    /// </summary>
    public void Cancel(long id, bool returnData)
    {
      Channel.Cancel(id, returnData);
    }

    public void Close(long id, bool returnData)
    {
      Channel.Close(id, returnData);
    }

    public string[] GetProviders()
    {
      return Channel.GetProviders();
    }

    public string[] GetRoles()
    {
      return Channel.GetRoles();
    }
  }
}
