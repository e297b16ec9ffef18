using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ServiceModel;
using System.Threading;

namespace ObnoLia
{
  /// <summary>
  /// Represents a request to the api or to a data source through the api.
  /// </summary>
  public class MetaRequest : IDisposable, INotifyPropertyChanged
  {
    #region Construction

    /// <summary>
    /// Initializes a new instance of the MetaRequest class.
    /// </summary>
    public MetaRequest() : this(null, string.Empty) { }

    /// <summary>
    /// Initializes a new instance of the MetaRequest class with the specified
    /// command text.
    /// </summary>
    /// <param name="text">The text of the command.</param>
    public MetaRequest(string text) : this(null, text) { }

    /// <summary>
    /// Initializes a new instance of the MetaRequest class with the specified
    /// connection.
    /// </summary>
    /// <param name="connection">The connection.</param>
    public MetaRequest(MetaConnection connection) : this(connection, string.Empty) { }

    /// <summary>
    /// Initializes a new instance of the MetaRequest class with the specified
    /// connection and command text.
    /// </summary>
    /// <param name="connection">The connection.</param>
    /// <param name="text">The text of the command.</param>
    public MetaRequest(MetaConnection connection, string text) : this(connection, text, null) { }

    /// <summary>
    /// Initializes a new instance of the MetaRequest class given the specified
    /// connection, command text and list of parameters.
    /// </summary>
    /// <param name="connection">The data source.</param>
    /// <param name="text">The text of the command.</param>
    /// <param name="parameters">The list of parameters for the command.</param>
    protected MetaRequest(MetaConnection connection, string text, MetaParameterCollection parameters)
    {
      this.InitDelegates();
      m_Connection = connection;
      m_Text = text;
      // Parameters is never null.
      m_Parameters = parameters == null ? new MetaParameterCollection() : parameters;
    }

    #endregion

    #region ExecuteProgress Event

    /// <summary>
    /// Occurs when a part of a resultset is returned and ready for processing.
    /// </summary>
    public event ExecuteProgressChangedEventHandler ExecuteProgress;

    #endregion

    #region ExecuteCompleted Event

    /// <summary>
    /// Occurs when the execute of a command is completed or canceled.
    /// </summary>
    public event ExecuteCompletedEventHandler ExecuteCompleted;

    #endregion

    #region Client Property

    /// <summary>
    /// Gets or sets the client object used to connect to the remote data service.
    /// </summary>
    /// <value>The client object used to connect to the remote data service.</value>
    public DbServiceClient Client
    {
      get { return m_Client; }
      set { m_Client = value; }
    }

    #endregion

    #region Id Property

    /// <summary>
    /// Gets the request id given to this instance by the service.
    /// </summary>
    /// <value>The request id.</value>
    public ulong Id
    {
      get { return m_Id; }
      private set
      {
        // The id can only be assigned while this request is neither executing nor open. Any
        // nonzero id marks the request open.
        lock (this)
        {
          if (m_IsExecuting || m_IsOpen)
          {
            throw new InvalidOperationException("Cannot change property 'Id' while connection is open.");
          }

          if ((m_Id = value) != 0)
          {
            this.IsOpen = true;
          }
        }
      }
    }

    #endregion

    /// <summary>
    /// When true, an error that no handler caught is rethrown at the end of Completion.
    /// </summary>
    public bool ThrowException
    {
      get { return m_ThrowException; }
      set { m_ThrowException = value; }
    }

    #region Connection Property

    /// <summary>
    /// Gets or sets the <see cref="MetaConnection"/> that is used to connect to the remote data service.
    /// </summary>
    /// <value>The <see cref="MetaConnection"/> that is used to connect to the remote data service.</value>
    public MetaConnection Connection
    {
      get { return m_Connection; }
      set { m_Connection = value; }
    }

    #endregion

    #region Error Property

    /// <summary>
    /// Gets any exception thrown during the request execution.
    /// </summary>
    /// <value>The exception thrown during the request execution.</value>
    public Exception Error
    {
      get { return m_Error; }
      private set
      {
        if (m_Error != value)
        {
          m_Error = value;

          this.NotifyPropertyChanged("Error");
        }
      }
    }

    #endregion

    #region Parameters Property

    /// <summary>
    /// Gets the list of parameters.
    /// </summary>
    /// <value>The list of parameters.</value>
    public MetaParameterCollection Parameters
    {
      get { return m_Parameters; }
    }

    #endregion

    #region IsAccessible Property

    /// <summary>
    /// Gets whether the user has permissions to execute the command text associated with this request.
    /// </summary>
    /// <value>Whether the user has permissions to execute the command text associated with this request.</value>
    public bool? IsAccessible
    {
      get { return m_IsAccessible; }
      private set
      {
        if (m_IsAccessible != value)
        {
          m_IsAccessible = value;

          this.NotifyPropertyChanged("IsAccessible");
        }
      }
    }

    #endregion

    #region IsOpen Property

    /// <summary>
    /// Gets the status of the connection.
    /// </summary>
    /// <value>True when the connection is open, otherwise false.</value>
    public bool IsOpen
    {
      get { return m_IsOpen; }
      private set
      {
        if (m_IsOpen != value)
        {
          m_IsOpen = value;

          this.NotifyPropertyChanged("IsOpen");

          // Closing always ends the transaction state.
          if (!value)
          {
            this.IsInTransaction = false;
          }
        }
      }
    }

    #endregion

    #region IsInTransaction Property

    public bool IsInTransaction
    {
      get { return m_IsInTransaction; }
      private set
      {
        if (m_IsInTransaction != value)
        {
          m_IsInTransaction = value;

          this.NotifyPropertyChanged("IsInTransaction");
        }
      }
    }

    #endregion

    #region IsExecuting Property

    /// <summary>
    /// Gets the status of the request.
    /// </summary>
    /// <value>True when the request is executing, otherwise false.</value>
    public bool IsExecuting
    {
      get { return m_IsExecuting; }
      private set
      {
        if (m_IsExecuting != value)
        {
          m_IsExecuting = value;

          this.NotifyPropertyChanged("IsExecuting");
        }
      }
    }

    #endregion

    #region IsCanceled Property

    /// <summary>
    /// Gets whether the request has been canceled.
    /// </summary>
    /// <value>True when the associated command has been canceled, otherwise false.</value>
    public bool IsCanceled
    {
      get { return m_IsCanceled; }
      private set
      {
        if (m_IsCanceled != value)
        {
          m_IsCanceled = value;

          this.NotifyPropertyChanged("IsCanceled");
        }
      }
    }

    #endregion

    #region Result Property

    /// <summary>
    /// Gets the value returned by the command.
    /// </summary>
    /// <value>The value returned by the command.</value>
    public object Result
    {
      get { return m_Result; }
      private set
      {
        if (m_Result != value)
        {
          m_Result = value;

          this.NotifyPropertyChanged("Result");
        }
      }
    }

    /// <summary>
    /// Gets the table a reader run filled; its DataSet holds the further tables of the result.
    /// </summary>
    public System.Data.DataTable Table
    {
      get { return m_Table; }
    }

    #endregion

    #region Data Property

    /// <summary>
    /// Gets or sets the data object to which this instance is attached.
    /// </summary>
    /// <value>The data object to which this instance is attached.</value>
    public object Data
    {
      get { return m_Data; }
      set
      {
        lock (this)
        {
          // Data keys the request tracking table during a run, so changing it then would leave a
          // stale entry.
          if (m_IsExecuting)
          {
            throw new InvalidOperationException("Cannot change property 'Data' while request is executing.");
          }

          m_Data = value;
        }
      }
    }

    #endregion

    #region Owner Property

    /// <summary>
    /// Gets or sets the owner of this instance.
    /// </summary>
    /// <value>The owner of this instance.</value>
    public object Owner
    {
      get { return m_Owner; }
      set
      {
        lock (this)
        {
          // Owner keys the owner table during a run, so changing it then would leave this request
          // listed under the old owner.
          if (m_IsExecuting)
          {
            throw new InvalidOperationException("Cannot change property 'Owner' while request is executing.");
          }

          m_Owner = value;
        }
      }
    }

    #endregion

    #region Tag Property

    /// <summary>
    /// Gets or sets the user-defined data associated with this instance.
    /// </summary>
    /// <value>The user-defined data associated with this instance.</value>
    public object Tag
    {
      get { return m_Tag; }
      set { m_Tag = value; }
    }

    #endregion

    #region Indexer

    /// <summary>
    /// Gets or sets the value of the parameter with the given name.
    /// </summary>
    public virtual object this[string parameterName]
    {
      get
      {
        MetaParameter p = m_Parameters[parameterName];
        if (p != null)
        {
          return p.Value;
        }
        else
        {
          return null;
        }
      }
      set
      {
        // A null or empty name is ignored, and an unknown name adds a new parameter. The getter
        // returns null both for a missing parameter and for a null value.
        if (!string.IsNullOrEmpty(parameterName))
        {
          MetaParameter p = m_Parameters[parameterName];

          if (p == null)
          {
            m_Parameters.Add(new MetaParameter(parameterName, value));
          }
          else
          {
            p.Value = value;
          }
        }
      }
    }

    #endregion

    #region Text Property

    /// <summary>
    /// Gets or sets the text to execute against the api or the data source.
    /// </summary>
    /// <value>The text to be executed against the api or data source.</value>
    public string Text
    {
      get { return m_Text; }
      set { m_Text = value; }
    }

    #endregion

    #region Timeout Property

    /// <summary>
    /// Gets or sets the time in milliseconds to wait for a command, resultset or statement 
    /// to complete before terminating the attempt.
    /// </summary>
    /// <value>The time in milliseconds to wait for a command, resultset or statement to complete before terminating the attempt.</value>
    public int Timeout
    {
      // This timeout is sent with every command built by GetCommand and with rollback.
      get { return m_Timeout; }
      set { m_Timeout = value; }
    }

    #endregion

    #region IDisposable Members

    /// <summary>
    /// Public implementation of Dispose pattern callable by consumers.
    /// </summary>
    public void Dispose()
    {
      // Close comes first, so a running request is aborted before EndExecute waits for it.
      this.Close();
      this.EndExecute();

      this.Result = null;

      this.Clear();

      // The wait handle is released under the lock EndExecute waits in; a later run makes a new
      // one.
      lock (this)
      {
        if (m_ResetEvent != null)
        {
          m_ResetEvent.Close();
          m_ResetEvent = null;
        }
      }
    }

    #endregion

    #region PropertyChanged Event

    /// <summary>
    /// Occurs when the value of this instance changes.
    /// </summary>
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// Raises the PropertyChanged event with a specified property name.
    /// This is done during the synchronization context of this instance
    /// when one is active.
    /// </summary>
    /// <param name="property">The name of the property that has changed.</param>
    protected void NotifyPropertyChanged(string property)
    {
      PropertyChangedEventHandler changed = this.PropertyChanged;
      if (changed != null)
      {
        // m_Context is set only for the duration of a run. Notices are posted to it then, and
        // raised inline otherwise, where handler exceptions are ignored.
        SynchronizationContext context = m_Context;
        if (context != null)
        {
          context.Post(delegate(object arg)
          {
            changed(this, new PropertyChangedEventArgs(property));
          }, null);
        }
        else
        {
          try
          {
            changed(this, new PropertyChangedEventArgs(property));
          }
          catch { }
        }
      }
    }

    #endregion

    #region Private Members

    private void InitDelegates()
    {
      m_ProgressMethod = new SendOrPostCallback(this.Progress);
      m_CompletionMethod = new SendOrPostCallback(this.Completion);
    }

    #region Synchronization Context Members

    /// <summary>
    /// Gets the synchronization context of the current thread
    /// or a new instance of a synchronization context if the
    /// current thread isn't set up for synchronization support.
    /// </summary>
    internal SynchronizationContext SynchronizationContext
    {
      get
      {
        // A plain SynchronizationContext runs posted callbacks on the thread pool, not on the
        // caller's thread.
        SynchronizationContext context = SynchronizationContext.Current;
        if (context == null)
        {
          context = new SynchronizationContext();
        }

        return context;
      }
    }

    #endregion

    /// <summary>
    /// Gets a channel of its own from the client set on this instance, or from the default client
    /// if none has been set.
    /// </summary>
    private IDbService CreateChannel()
    {
      // Whatever this returns is closed at the end of the run that used it, or aborted by Cancel
      // and Close; the client stays open for later runs and for their cancels.
      if (m_Client == null)
      {
        return MetaRequest.DefaultClient.ChannelFactory.CreateChannel();
      }

      return m_Client.ChannelFactory.CreateChannel();
    }

    /// <summary>
    /// Gets the MetaCommand used to pass information between
    /// the local request object and the remote consumer.
    /// </summary>
    protected virtual MetaCommand GetCommand(DbTransaction transaction, DbOperation operation,
      DbBehavior behavior, int readerTimeout, int startRecord, int maxRecordsPerCall, int maxRecords)
    {
      return new MetaCommand(m_Text, operation, behavior, transaction, m_Timeout, readerTimeout,
        startRecord, maxRecordsPerCall, maxRecords, m_Parameters.GetParameters());
    }

    /// <summary>
    /// Gets the output parameters returned from the server and updates
    /// the local request object parameters.
    /// </summary>
    private void GetParameters(DbResult result)
    {
      // Server parameters unknown locally are added and marked as output. Known ones only take the
      // new value.
      foreach (MetaParameter sparam in result.Parameters)
      {
        MetaParameter dparam = m_Parameters[sparam.Name];
        if (dparam == null)
        {
          sparam.Output = true;
          m_Parameters.Add(sparam);
        }
        else
        {
          dparam.Value = sparam.Value;
        }
      }
    }

    /// <summary>
    /// Provides the queried resultset to a more specific request object.
    /// </summary>
    internal virtual void Fill(DbResult result)
    {
      // The first chunk's table; later chunks are merged into it by Progress.
      m_Table = result.Table;
    }

    /// <summary>
    /// Resets a more specific request object.
    /// </summary>
    internal virtual void Clear()
    {
      m_Table = null;
    }

    /// <summary>
    /// Notifies a more specific request object that a fill is complete.
    /// </summary>
    internal virtual void NotifyFill()
    {
      this.NotifyPropertyChanged("Table");
    }

    #region Asynchronous 

    /// <summary>
    /// Runs asynchronously against the consumer service given the request criteria.
    /// </summary>
    private IAsyncResult RunAsync(AsyncResult asyncResult, RunBehavior runBehavior,
      DbTransaction transaction, DbOperation operation, DbBehavior behavior, bool fill,
      int startRecord, int maxRecords, int maxRecordsPerCall, int readerTimeout,
      AsyncCallback callback, object state, SynchronizationContext context)
    {
      // async is true while a service call is outstanding whose callback will call Finalize. The
      // finally at the end of this method calls Finalize only when it is false, so one path, not
      // both, finishes the run and raises completion.
      bool async = false;
      ulong id = m_Id;

      try
      {
        // Cancellation is checked before and after creating the channel. The finally still
        // finalizes, so completion is raised even for a run that never reached the service.
        if (m_CancellationPending)
        {
          asyncResult.CompletedSynchronously = true;

          return asyncResult;
        }

        // If asked to test for permissions of a DbRequest/DbQRequest,
        //  ignore the request, but set as accessible.
        if (runBehavior == RunBehavior.CheckAccess)
        {
          // DbRequest and any DbQRequest<T> are reported accessible without a service call.
          // GetType() is the runtime type, so a class derived from either does not match.
          if (this is DbRequest || this.GetType().IsGenericType &&
            this.GetType().GetGenericTypeDefinition() == typeof(DbQRequest<object>).GetGenericTypeDefinition())
          {
            asyncResult.CompletedSynchronously = true;

            this.IsAccessible = true;

            return asyncResult;
          }
        }

        // Obtain access to the service.
        m_Channel = this.CreateChannel();

        if (m_CancellationPending)
        {
          asyncResult.CompletedSynchronously = true;

          return asyncResult;
        }

        // Run command.
        switch (runBehavior)
        {
          case RunBehavior.CheckAccess:
            // The access string joins connection and text with a dot, for example "Sales" and
            // "GetOrders" give "Sales.GetOrders". An empty part is left out together with its dot.
            string cmdstring = string.Empty;
            if (m_Connection != null && !string.IsNullOrEmpty(m_Connection.Connection))
            {
              cmdstring = m_Connection.Connection;
            }
            if (!string.IsNullOrEmpty(m_Text))
            {
              if (cmdstring.Length > 0)
              {
                cmdstring += ".";
              }
              cmdstring += m_Text;
            }
            async = true;
            m_Channel.BeginCheckAccess(cmdstring,
              new AsyncCallback(delegate(IAsyncResult ar)
              {
                try
                {
                  this.IsAccessible = m_Channel.EndCheckAccess(ar);
                }
                catch (Exception ex)
                {
                  this.IsCanceled = m_IsCanceled || m_CancellationPending;
                  if (!m_IsCanceled)
                  {
                    m_Error = ex;
                  }
                }
                finally
                {
                  this.Finalize(asyncResult, id, runBehavior, behavior,
                    fill, callback, state, context);
                }
              }), null);
            return asyncResult;
          case RunBehavior.Open:
            if (!m_IsOpen)
            {
              async = true;
              m_Channel.BeginOpen(m_Connection,
                new AsyncCallback(delegate(IAsyncResult ar)
                {
                  try
                  {
                    // EndOpen returns the server id, and an id of 0 means the connection did not
                    // open, which is reported as canceled. The transaction flag is set only when
                    // the open succeeded and asked for DbTransaction.Begin.
                    this.IsOpen = (m_Id = id = m_Channel.EndOpen(ar)) != 0;
                    this.IsCanceled = !m_IsOpen || m_CancellationPending;
                    if (m_IsOpen && transaction == DbTransaction.Begin)
                    {
                      this.IsInTransaction = true;
                    }
                  }
                  catch (Exception ex)
                  {
                    this.IsCanceled = m_IsCanceled || m_CancellationPending;
                    if (!m_IsCanceled)
                    {
                      m_Error = ex;
                    }
                  }
                  finally
                  {
                    this.Finalize(asyncResult, id, runBehavior, behavior,
                      fill, callback, state, context);
                  }
                }), null);
            }
            else
            {
              // Opening an already open request completes at once. The finally still finalizes and
              // raises completion.
              asyncResult.CompletedSynchronously = true;
            }
            return asyncResult;
          case RunBehavior.Commit:
          case RunBehavior.Rollback:
            async = true;
            // Commit sends a null command to the open id. Rollback sends a textless non-query
            // command that carries DbTransaction.Rollback and the request timeout.
            m_Channel.BeginExecute(m_Id,
              runBehavior == RunBehavior.Commit ? null :
                new MetaCommand(null, DbOperation.ExecuteNonQuery,
                behavior, DbTransaction.Rollback, m_Timeout, 0, 0, 0, 0, null),
              new AsyncCallback(delegate(IAsyncResult ar)
              {
                try
                {
                  DbResult result = m_Channel.EndExecute(ar);

                  this.IsOpen = (result.State & DbState.Open) == DbState.Open;
                  this.IsCanceled = m_CancellationPending ||
                    (result.State & DbState.Canceled) == DbState.Canceled;
                  if (result.Exception != null)
                  {
                    m_Error = new ExecuteException(result.Exception.Message, result.Exception.ExtendedErrorMessage);
                  }
                }
                catch (Exception ex)
                {
                  this.IsCanceled = m_IsCanceled || m_CancellationPending;
                  if (!m_IsCanceled)
                  {
                    m_Error = ex;
                  }
                }
                finally
                {
                  this.Finalize(asyncResult, id, runBehavior, behavior,
                    fill, callback, state, context);
                }
              }), null);
            return asyncResult;
          default:
            // While a transaction is open, every command is sent with DbTransaction.Begin.
            MetaCommand command = this.GetCommand(
              m_IsInTransaction ? DbTransaction.Begin : DbTransaction.None,
              operation, behavior, readerTimeout, startRecord, maxRecordsPerCall, maxRecords);

            // The read callback refers to itself to start the next BeginRead for each chunk. A
            // lambda cannot capture a variable that is not yet assigned, so readCallback is set
            // to null first and then given the delegate.
            AsyncCallback readCallback = null;
            readCallback = new AsyncCallback(delegate(IAsyncResult ar)
            {
              // Each callback has its own flag, set only when it issues another read; the shared
              // async belongs to the issuing frame, whose finally may still be to come. A callback
              // that issues no further read therefore finalizes the run in its finally.
              bool reading = false;
              try
              {
                DbResult result = m_Channel.EndRead(ar);

                // open stays false once the request was closed locally, even when the server still
                // reports the connection open. This lets Close stop the read chain.
                bool open = m_IsOpen && (result.State & DbState.Open) == DbState.Open;
                bool canceled = m_CancellationPending ||
                  (result.State & DbState.Canceled) == DbState.Canceled;

                this.IsOpen = m_IsOpen && open;
                this.Result = result.Value;
                if (result.Parameters != null)
                {
                  this.GetParameters(result);
                }
                this.IsCanceled = m_CancellationPending || canceled;
                if (result.Exception != null)
                {
                  m_Error = new ExecuteException(result.Exception.Message, result.Exception.ExtendedErrorMessage);
                }

                if (result.ResultSet != null || result.DataSet != null)
                {
                  if (fill || this.ExecuteProgress != null)
                  {
                    object argument = this.GetProgressState(fill, result, state);
                    if (context == null)
                    {
                      this.Progress(argument);
                    }
                    else
                    {
                      context.Post(m_ProgressMethod, argument);
                    }
                  }

                  // A chunk without rows ends the chain. Returning here still runs the finally,
                  // which finalizes because reading is false.
                  if (!result.HasRows)
                  {
                    return;
                  }

                  // Cancellation is re-read after progress because a progress handler may have
                  // called Cancel.
                  this.IsCanceled = canceled = m_CancellationPending || m_IsCanceled;
                  if (result.HasRows && !canceled && open)
                  {
                    reading = true;
                    ar = m_Channel.BeginRead(m_Id, readCallback, null);
                  }
                }
              }
              catch (Exception ex)
              {
                this.IsCanceled = m_IsCanceled || m_CancellationPending;
                if (!m_IsCanceled)
                {
                  m_Error = ex;
                }
              }
              finally
              {
                if (!reading)
                {
                  this.Finalize(asyncResult, id, runBehavior, behavior,
                    fill, callback, state, context);
                }
              }
            });

            AsyncCallback executeCallback = new AsyncCallback(delegate(IAsyncResult ar)
            {
              bool reading = false;
              try
              {
                // The End call must match the Begin call chosen at the end of this case:
                // EndExecute for an open id, EndOpenExecute otherwise.
                DbResult result = m_IsOpen ? m_Channel.EndExecute(ar) : m_Channel.EndOpenExecute(ar);

                // The service returns the id with the first result. Later reads, Cancel and Close
                // all address it.
                m_Id = id = result.Id;
                bool open = (result.State & DbState.Open) == DbState.Open;
                bool canceled = m_CancellationPending ||
                  (result.State & DbState.Canceled) == DbState.Canceled;

                this.IsOpen = open;
                this.Result = result.Value;
                if (result.Parameters != null)
                {
                  this.GetParameters(result);
                }
                if (result.Exception != null)
                {
                  m_Error = new ExecuteException(result.Exception.Message, result.Exception.ExtendedErrorMessage);
                }

                // Fill receives the first chunk directly, so the progress notice for that chunk
                // passes fill as false. Chunks read later pass the real fill flag to
                // GetProgressState.
                if (fill)
                {
                  this.Fill(result);
                }

                this.IsCanceled = canceled = m_CancellationPending || canceled;

                if ((result.ResultSet != null || result.DataSet != null) && this.ExecuteProgress != null)
                {
                  object argument = this.GetProgressState(false, result, state);
                  if (context == null)
                  {
                    this.Progress(argument);
                  }
                  else
                  {
                    context.Post(m_ProgressMethod, argument);
                  }

                  this.IsCanceled = canceled = m_IsCanceled || m_CancellationPending;
                }

                // The next chunk is read only while the server reports rows, nothing is canceled
                // and the connection is still open.
                if (result.HasRows && !canceled && open)
                {
                  reading = true;
                  ar = m_Channel.BeginRead(m_Id, readCallback, null);
                }
              }
              catch (Exception ex)
              {
                this.IsCanceled = m_IsCanceled || m_CancellationPending;
                if (!m_IsCanceled)
                {
                  m_Error = ex;
                }
              }
              finally
              {
                if (!reading)
                {
                  this.Finalize(asyncResult, id, runBehavior, behavior,
                    fill, callback, state, context);
                }
              }
            });

            // This is set before the Begin call so that the finally below leaves Finalize to
            // executeCallback. Only that callback then finishes the run.
            async = true;
            if (m_IsOpen)
            {
              m_Channel.BeginExecute(m_Id, command, executeCallback, null);
            }
            else
            {
              m_Channel.BeginOpenExecute(m_Connection, command, executeCallback, null);
            }

            return asyncResult;
        }
      }
      catch (Exception ex)
      {
        // This rule holds on every path: an exception is recorded as Error only when the run is
        // not canceled. Failures caused by Cancel or Close aborting the channel surface as
        // IsCanceled instead.
        this.IsCanceled = m_IsCanceled || m_CancellationPending;
        if (!m_IsCanceled)
        {
          m_Error = ex;
        }

        asyncResult.CompletedSynchronously = true;

        return asyncResult;
      }
      finally
      {
        if (!async)
        {
          this.Finalize(asyncResult, id, runBehavior, behavior,
            fill, callback, state, context);
        }
      }
    }

    /// <summary>
    /// Finalizes the asynchronous operation after it is complete.
    /// </summary>
    private void Finalize(AsyncResult asyncResult, ulong id,
      RunBehavior runBehavior, DbBehavior behavior, bool fill,
      AsyncCallback callback, object state, SynchronizationContext context)
    {
      try
      {
        if (fill)
        {
          this.NotifyFill();
        }

        object channel = m_Channel;
        // With CloseOnCancel or CloseOnFault in behavior, the server connection is closed when the
        // run ended canceled or with an error. Otherwise the connection stays open for later
        // commands.
        if (m_IsOpen && ((this.IsCanceled && (behavior & DbBehavior.CloseOnCancel) == DbBehavior.CloseOnCancel)
          || (m_Error != null && (behavior & DbBehavior.CloseOnFault) == DbBehavior.CloseOnFault)))
        {
          this.IsOpen = false;
          if (m_Id != 0)
          {
            this.Close(m_Id);

            m_Id = 0;
          }
        }

        // The id is zeroed whenever the request is not open, so a closed request never keeps a
        // server id.
        if (!m_IsOpen)
        {
          m_Id = 0;
        }

        // Close the service.
        if (channel != null)
        {
          try
          {
            ((ICommunicationObject)channel).Close();
          }
          catch
          {
            ((ICommunicationObject)channel).Abort();
          }
        }

        CompletionState completionState = new CompletionState(id, runBehavior, state);
        if (context != null)
        {
          context.Post(m_CompletionMethod, completionState);
          // OperationCompleted balances the OperationStarted in BeginExecute.
          context.OperationCompleted();
        }
        else
        {
          this.Completion(completionState);
        }
      }
      finally
      {
        // Notify the async result waiting for completion.
        m_ResetEvent.Set();
        asyncResult.IsCompleted = true;

        // Notify the optionally passed-in callback, now that it's done.
        if (callback != null)
        {
          callback(asyncResult);
        }
      }
    }

    #endregion

    #region Execute member (synchronous)

    private delegate SynchronizationContext ExecuteHandler(
      RunBehavior runBehavior, DbTransaction transaction, DbOperation operation,
      DbBehavior behavior, bool fill, int startRecord, int maxRecords,
      int maxRecordsPerCall, int readerTimeout, object state, SynchronizationContext context);

    /// <summary>
    /// Runs against the consumer service given the request criteria.
    /// </summary>
    private SynchronizationContext Run(RunBehavior runBehavior, DbTransaction transaction,
      DbOperation operation, DbBehavior behavior, bool fill,
      int startRecord, int maxRecords, int maxRecordsPerCall, int readerTimeout,
      object state, SynchronizationContext context)
    {
      ulong id = m_Id;

      try
      {
        if (m_CancellationPending)
        {
          return context;
        }

        // If asked to test for permissions of a DbRequest/DbQRequest,
        //  ignore the request, but set as accessible.
        if (runBehavior == RunBehavior.CheckAccess)
        {
          if (this is DbRequest || this.GetType().IsGenericType &&
            this.GetType().GetGenericTypeDefinition() == typeof(DbQRequest<object>).GetGenericTypeDefinition())
          {
            this.IsAccessible = true;

            return context;
          }
        }

        // Obtain access to the service.
        m_Channel = this.CreateChannel();

        if (m_CancellationPending)
        {
          return context;
        }

        // Run command.
        switch (runBehavior)
        {
          case RunBehavior.CheckAccess:
            string cmdstring = string.Empty;
            if (m_Connection != null && !string.IsNullOrEmpty(m_Connection.Connection))
            {
              cmdstring = m_Connection.Connection;
            }
            if (!string.IsNullOrEmpty(m_Text))
            {
              if (cmdstring.Length > 0)
              {
                cmdstring += ".";
              }
              cmdstring += m_Text;
            }
            this.IsAccessible = m_Channel.EndCheckAccess(
              m_Channel.BeginCheckAccess(cmdstring, null, null));
            return context;
          case RunBehavior.Open:
            if (!m_IsOpen)
            {
              m_Id = id = this.m_Channel.EndOpen(
                this.m_Channel.BeginOpen(m_Connection, null, null));
              this.IsOpen = (id != 0);
              this.IsCanceled = !m_IsOpen || m_CancellationPending;
              if (m_IsOpen && transaction == DbTransaction.Begin)
              {
                this.IsInTransaction = true;
              }
            }
            return context;
          case RunBehavior.Commit:
          case RunBehavior.Rollback:
            DbResult commitResult = this.m_Channel.EndExecute(
                this.m_Channel.BeginExecute(m_Id, runBehavior == RunBehavior.Commit ?
                  null : new MetaCommand(null, DbOperation.ExecuteNonQuery,
                    behavior, DbTransaction.Rollback, m_Timeout, 0, 0, 0, 0, null)
                  , null, null));

            this.IsOpen = (commitResult.State & DbState.Open) == DbState.Open;
            this.IsCanceled = m_CancellationPending ||
              (commitResult.State & DbState.Canceled) == DbState.Canceled;
            if (commitResult.Exception != null)
            {
              m_Error = new ExecuteException(commitResult.Exception.Message, commitResult.Exception.ExtendedErrorMessage);
            }

            return context;
          default:
            IAsyncResult ar = null;
            MetaCommand command = this.GetCommand(
              m_IsInTransaction ? DbTransaction.Begin : DbTransaction.None,
              operation, behavior, readerTimeout, startRecord, maxRecordsPerCall, maxRecords);

            DbResult result = m_IsOpen ?
                m_Channel.EndExecute(m_Channel.BeginExecute(m_Id, command, null, null)) :
                m_Channel.EndOpenExecute(m_Channel.BeginOpenExecute(m_Connection, command, null, null));

            id = m_Id = result.Id;
            bool open = (result.State & DbState.Open) == DbState.Open;
            bool canceled = m_CancellationPending ||
              (result.State & DbState.Canceled) == DbState.Canceled;

            // The next read is started before the current chunk is filled and reported, so the
            // fetch overlaps local processing. EndRead in the loop below completes it.
            if (result.HasRows && !canceled && open)
            {
              ar = m_Channel.BeginRead(m_Id, null, null);
            }

            this.IsOpen = open;
            this.Result = result.Value;
            if (result.Parameters != null)
            {
              this.GetParameters(result);
            }
            if (result.Exception != null)
            {
              m_Error = new ExecuteException(result.Exception.Message, result.Exception.ExtendedErrorMessage);
            }

            if (fill)
            {
              this.Fill(result);
            }

            this.IsCanceled = m_CancellationPending || canceled;

            if (result.ResultSet != null || result.DataSet != null)
            {
              if (this.ExecuteProgress != null)
              {
                object argument = this.GetProgressState(false, result, state);
                if (context == null)
                {
                  this.Progress(argument);
                }
                else
                {
                  context.Post(m_ProgressMethod, argument);
                }

                this.IsCanceled = m_IsCanceled || m_CancellationPending;
              }

              if (result.HasRows)
              {
                // Continue reading resultsets and notify progress.
                while (!m_IsCanceled && m_IsOpen)
                {
                  result = m_Channel.EndRead(ar);

                  open = m_IsOpen && (result.State & DbState.Open) == DbState.Open;
                  canceled = m_CancellationPending ||
                    (result.State & DbState.Canceled) == DbState.Canceled;

                  if (result.HasRows && !canceled && open)
                  {
                    ar = m_Channel.BeginRead(m_Id, null, null);
                  }

                  this.IsOpen = m_IsOpen && open;
                  this.Result = result.Value;
                  if (result.Parameters != null)
                  {
                    this.GetParameters(result);
                  }
                  this.IsCanceled = m_CancellationPending || canceled;
                  if (result.Exception != null)
                  {
                    m_Error = new ExecuteException(result.Exception.Message, result.Exception.ExtendedErrorMessage);
                  }

                  if (result.ResultSet == null && result.DataSet == null)
                  {
                    break;
                  }

                  if (fill || this.ExecuteProgress != null)
                  {
                    object argument = this.GetProgressState(fill, result, state);
                    if (context == null)
                    {
                      this.Progress(argument);
                    }
                    else
                    {
                      context.Post(m_ProgressMethod, argument);
                    }
                  }

                  if (!result.HasRows)
                  {
                    break;
                  }

                  this.IsCanceled = m_CancellationPending || m_IsCanceled;
                }
              }
            }
            return context;
        }
      }
      catch (Exception ex)
      {
        this.IsCanceled = m_IsCanceled || m_CancellationPending;
        if (!m_IsCanceled)
        {
          m_Error = ex;
        }
      }
      finally
      {
        if (fill)
        {
          this.NotifyFill();
        }

        object channel = m_Channel;
        if (m_IsOpen && ((this.IsCanceled && (behavior & DbBehavior.CloseOnCancel) == DbBehavior.CloseOnCancel)
          || (m_Error != null && (behavior & DbBehavior.CloseOnFault) == DbBehavior.CloseOnFault)))
        {
          this.IsOpen = false;
          if (m_Id != 0)
          {
            this.Close(m_Id);
            m_Id = 0;
          }
        }
        if (!m_IsOpen)
        {
          m_Id = 0;
        }

        // Close the service.
        if (channel != null)
        {
          try
          {
            ((ICommunicationObject)channel).Close();
          }
          catch
          {
            ((ICommunicationObject)channel).Abort();
          }
        }

        CompletionState completionState = new CompletionState(id, runBehavior, state);
        if (context != null)
        {
          context.Post(m_CompletionMethod, completionState);
          context.OperationCompleted();
        }
        else
        {
          this.Completion(completionState);
        }
      }

      return context;
    }

    #endregion

    #region Cancel, Close

    /// <summary>
    /// Cancel sends its request on its own channel and does not wait for the answer. Errors are
    /// ignored, and the channel is closed in the callback once submitted, otherwise in the finally.
    /// </summary>
    private void Cancel(ulong id)
    {
      bool submitted = false;
      IDbService channel = null;
      try
      {
        channel = this.CreateChannel();
        if (channel != null)
        {
          submitted = true;
          channel.BeginCancel(id, false,
            new AsyncCallback(delegate(IAsyncResult ar)
            {
              try
              {
                channel.EndCancel(ar);
              }
              catch { }
              finally
              {
                if (channel != null)
                {
                  try
                  {
                    ((ICommunicationObject)channel).Close();
                  }
                  catch
                  {
                    ((ICommunicationObject)channel).Abort();
                  }
                }
              }
            }), null);
        }
      }
      catch { }
      finally
      {
        if (!submitted)
        {
          if (channel != null)
          {
            try
            {
              ((ICommunicationObject)channel).Close();
            }
            catch
            {
              ((ICommunicationObject)channel).Abort();
            }
          }
        }
      }
    }

    /// <summary>
    /// Closes the server connection the same way Cancel does: fire and forget on a separate
    /// channel.
    /// </summary>
    private void Close(ulong id)
    {
      bool submitted = false;
      IDbService channel = null;
      try
      {
        channel = this.CreateChannel();
        if (channel != null)
        {
          submitted = true;
          channel.BeginClose(id, false,
            new AsyncCallback(delegate(IAsyncResult ar)
            {
              try
              {
                channel.EndClose(ar);
              }
              catch { }
              finally
              {
                if (channel != null)
                {
                  try
                  {
                    ((ICommunicationObject)channel).Close();
                  }
                  catch
                  {
                    ((ICommunicationObject)channel).Abort();
                  }
                }
              }
            }), null);
        }
      }
      catch { }
      finally
      {
        if (!submitted)
        {
          if (channel != null)
          {
            try
            {
              ((ICommunicationObject)channel).Close();
            }
            catch
            {
              ((ICommunicationObject)channel).Abort();
            }
          }
        }
      }
    }

    #endregion

    #region Progress Notification

    /// <summary>
    /// Gets the additional arguments that lets instances of this class pass around
    /// helpful aggregate information when notifying progress in resultsets.
    /// </summary>
    /// <param name="fill">Whether the results were used to fill the instance.</param>
    /// <param name="result">The results to fill the instance.</param>
    /// <param name="state">The state to pass to progress.</param>
    internal virtual object GetProgressState(bool fill, DbResult result, object state)
    {
      return new ProgressState(state) { Packet = result.Table, Fill = fill };
    }

    /// <summary>
    /// The actual progression notification handler passed to SynchronizationContext.Post.
    /// </summary>
    internal virtual void Progress(object arg)
    {
      // Overrides of GetProgressState must return a ProgressState or a derived type, because of
      // this cast.
      ProgressState state = (ProgressState)arg;
      // Chunks read after the first are added to Table when filling.
      if (state.Fill && state.Packet != null)
      {
        if (m_Table == null)
        {
          m_Table = state.Packet;
        }
        else if (m_Table != state.Packet)
        {
          m_Table.Merge(state.Packet);
        }
      }
      this.OnProgressStateChanged(new ExecuteProgressChangedEventArgs(
        state.Packet, state.State));
    }

    /// <summary>
    /// Notifies that the progress of the execute.
    /// </summary>
    /// <param name="e">Arguments to hold applicable events.</param>
    internal virtual void OnProgressStateChanged(ExecuteProgressChangedEventArgs e)
    {
      ExecuteProgressChangedEventHandler handler = this.ExecuteProgress;

      if (handler != null)
      {
        handler(this, e);
      }
    }

    #endregion

    #region Completion Notification

    /// <summary>
    /// The actual completion notification handler passed to SynchronizationContext.Post.
    /// This completion event is notified after all the progression events are complete.
    /// </summary>
    private void Completion(Object arg)
    {
      // count is the number of requests still running for the owner after this one is removed.
      int count = 0;
      bool catchException = true;
      CompletionState state = (CompletionState)arg;

      // The error is taken before handlers run. An exception from ExecuteCompleted or AfterExecute
      // becomes the reported error only when the run itself had none.
      Exception error = m_Error;
      object owner;

      try
      {
        #region Remove Request from Request Tracking Table

        // Remove this instance from the hash table if it was added, using
        // the data as the key.
        if (m_Data != null)
        {
          lock (m_Requests)
          {
            m_Requests.Remove(m_Data);
          }
        }

        #endregion

        #region Remove Request from Owner Tracking Table

        owner = m_Owner;
        if (m_Owner != null)
        {
          List<MetaRequest> operations;

          // Remove this instance from the list of operations.
          lock (m_Owners)
          {
            m_Owners.TryGetValue(m_Owner, out operations);
            if (operations != null)
            {
              // Removing the last request drops the owner key entirely, so the table does not hold
              // on to the owner. count then stays 0.
              if (operations.Count == 1)
              {
                m_Owners.Remove(m_Owner);
              }
              else
              {
                operations.Remove(this);
                count = operations.Count;
              }
            }
          }
        }

        #endregion

        #region Completion

        if (this.ExecuteCompleted != null)
        {
          // An open that succeeded leaves the request open and idle: it completes as OnIdle.
          ExecuteCompletedEventArgs eventArgs = new ExecuteCompletedEventArgs(
            state.Id, state.Behavior == RunBehavior.Open && m_IsOpen ? RunBehavior.OnIdle : state.Behavior, m_Error, m_IsCanceled, state.State);

          // IsExecuting is cleared before ExecuteCompleted is raised, so a handler can start a new
          // run on this same request. Initialize would otherwise refuse it.
          this.IsExecuting = false;

          if (error != null)
          {
            this.NotifyPropertyChanged("Error");
          }

          try
          {
            this.ExecuteCompleted(this, eventArgs);
            // A handler that restarted this request with the same owner re-added it to the owner
            // list, so count is raised to include it.
            if (m_IsExecuting && owner != null && m_Owner == owner)
            {
              count++;
            }
            // A completed handler can clear RequestCatch so its error is not routed to
            // UnhandledException.
            catchException = eventArgs.RequestCatch;
          }
          catch (Exception ex)
          {
            if (error == null)
            {
              error = ex;
            }
          }
        }
        else
        {
          this.IsExecuting = false;
        }

        #endregion
      }
      finally
      {
        try
        {
          #region AfterExecute

          try
          {
            if (AfterExecute != null)
            {
              AfterExecute(this, new CommandExecuteEventArgs(this, count, state.State));
            }
          }
          catch (Exception ex)
          {
            if (error == null)
            {
              error = ex;
              catchException = true;
            }
          }

          #endregion
        }
        finally
        {
          #region Unhandled Exception

          try
          {
            if (error != null && !m_IsExecuting && m_Error == null)
            {
              this.Error = error;
            }

            // An error goes to UnhandledExceptionFilter first, which may cancel routing, and then
            // to UnhandledException, which may mark it Handled. Whatever remains is rethrown only
            // when ThrowException is set, on the context thread when completion was posted.
            if (error != null && catchException)
            {
              if (UnhandledException != null)
              {
                if (UnhandledExceptionFilter != null)
                {
                  CommandUnhandledExceptionFilterEventArgs filterArgs = new CommandUnhandledExceptionFilterEventArgs(error);
                  UnhandledExceptionFilter(this, filterArgs);

                  catchException = filterArgs.RequestCatch;
                }

                if (catchException)
                {
                  CommandUnhandledExceptionEventArgs unhandledException = new CommandUnhandledExceptionEventArgs(error);
                  UnhandledException(this, unhandledException);

                  if (unhandledException.Handled)
                  {
                    catchException = false;
                  }
                }
              }

              if (catchException && m_ThrowException)
              {
                throw error;
              }
            }
          }
          finally
          {
            // The context is kept when a handler started a new run, because that run is using it.
            if (!m_IsExecuting)
            {
              m_Context = null;
            }
          }

          #endregion
        }
      }
    }

    #endregion

    #region Unhandled Exception Members

    #region UnhandledException

    /// <summary>
    /// Occurs when an OnExecuteCompleted callback throws an exception and the
    /// callback does not explicitly catch the exception.
    /// </summary>
    public static event CommandUnhandledExceptionEventHandler UnhandledException;

    #endregion

    #region UnhandledExceptionFilter

    /// <summary>
    /// Occurs when the UnhandledException event is about to be raised.
    /// </summary>
    public static event CommandUnhandledExceptionFilterEventHandler UnhandledExceptionFilter;

    #endregion

    #endregion

    #region Execute Events

    /// <summary>
    /// Occurs before a request starts executing.
    /// </summary>
    public static event CommandExecuteEventHandler BeforeExecute;

    /// <summary>
    /// Occurs after a request has completed executing.
    /// </summary>
    public static event CommandExecuteEventHandler AfterExecute;

    private static void BeforeExecuteCallback(object arg)
    {
      if (BeforeExecute != null)
      {
        // The request is passed as the sender, even when the event was posted to a context.
        CommandExecuteEventArgs e = (CommandExecuteEventArgs)arg;
        BeforeExecute(e.Command, e);
      }
    }

    #endregion

    #region Resources

    private class ProgressState
    {
      public object State;
      public System.Data.DataTable Packet;
      public bool Fill;

      public ProgressState(object state)
      {
        State = state;
      }
    }

    private class CompletionState
    {
      public ulong Id;
      public object State;
      public RunBehavior Behavior;

      public CompletionState(ulong id, RunBehavior behavior, object state)
      {
        Id = id;
        Behavior = behavior;
        State = state;
      }
    }

    #endregion

    #region Initialization

    private int Initialize(RunBehavior runBehavior, bool fill, SynchronizationContext context)
    {
      // Returns -1 to refuse the run. That happens while a run is executing, while the reset event
      // is unsignaled (a previous run has not reached Finalize), on Open when already open, on
      // Commit or Rollback when not open, and for a data object already tracked. Otherwise it
      // returns the owner's operation count including this request, or 0 when there is no owner.
      if (m_IsExecuting || (m_ResetEvent != null && !m_ResetEvent.WaitOne(0)))
      {
        return -1;
      }

      switch (runBehavior)
      {
        case RunBehavior.Open:
          if (m_IsOpen)
          {
            return -1;
          }
          break;
        case RunBehavior.Commit:
        case RunBehavior.Rollback:
          if (!m_IsOpen)
          {
            return -1;
          }
          break;
      }

      #region Data Check and Request Tracking

      if (m_Data != null)
      {
        lock (m_Requests)
        {
          // Only one request may run per data object. A second request with the same Data is
          // refused until Completion removes the first entry.
          if (m_Requests.ContainsKey(m_Data))
          {
            return -1;
          }

          m_Requests[m_Data] = this;
        }
      }

      #endregion

      int count = 0;

      if (m_Owner != null)
      {
        List<MetaRequest> operations;

        lock (m_Owners)
        {
          m_Owners.TryGetValue(m_Owner, out operations);
          if (operations == null)
          {
            m_Owners[m_Owner] = operations = new List<MetaRequest>();
          }
          operations.Add(this);

          count = operations.Count;
        }
      }

      m_Context = context;

      m_CancellationPending = false;
      this.Error = null;
      this.IsCanceled = false;
      this.IsExecuting = true;
      this.Result = null;

      if (fill)
      {
        this.Clear();
      }

      return count;
    }

    #endregion

    #region Begin/EndExecute

    internal IAsyncResult BeginExecute(
      RunBehavior runBehavior, DbTransaction transaction, DbOperation operation,
      DbBehavior behavior, bool fill, int startRecord, int maxRecords, int maxRecordsPerCall,
      int readerTimeout, AsyncCallback callback, object state, SynchronizationContext context)
    {
      lock (this)
      {
        // A refused run gets an already-completed AsyncResult over a signaled event, so EndExecute
        // does not block. No events are raised, and nothing is added to the owner table.
        int count = this.Initialize(runBehavior, fill, context);
        if (count < 0)
        {
          if (m_ResetEvent == null)
          {
            m_ResetEvent = new ManualResetEvent(true);
          }

          return new AsyncResult(m_ResetEvent, state, true);
        }

        if (context != null)
        {
          context.OperationStarted();
        }

        try
        {
          #region BeforeExecute

          if (BeforeExecute != null)
          {
            CommandExecuteEventArgs argument =
              new CommandExecuteEventArgs(this, count, state);

            if (context == null)
            {
              BeforeExecute(this, argument);
            }
            else
            {
              // With a context, BeforeExecute is posted to it. Without one, it runs inline, and an
              // exception from a handler ends the run here. Completion is then raised with id 0
              // and a completed result.
              context.Post(BeforeExecuteMethod, argument);
            }
          }

          #endregion
        }
        catch (Exception e)
        {
          m_Error = e;

          CompletionState completionState = new CompletionState(0, runBehavior, state);
          if (context != null)
          {
            context.Post(m_CompletionMethod, completionState);
            context.OperationCompleted();
          }
          else
          {
            this.Completion(completionState);
          }

          if (m_ResetEvent == null)
          {
            m_ResetEvent = new ManualResetEvent(true);
          }

          return new AsyncResult(m_ResetEvent, state, true);
        }

        // The event is reset only once the run is really starting, so EndExecute waits until
        // Finalize sets it again.
        if (m_ResetEvent == null)
        {
          m_ResetEvent = new ManualResetEvent(false);
        }
        else
        {
          m_ResetEvent.Reset();
        }

        return this.RunAsync(new AsyncResult(m_ResetEvent, state), runBehavior, transaction, operation,
          behavior, fill, startRecord, maxRecords, maxRecordsPerCall, readerTimeout, callback, state, context);
      }
    }

    /// <summary>
    /// Runs on the calling thread: progress and completion are raised before it returns. Returns
    /// false when the run was refused, failed or was canceled.
    /// </summary>
    internal bool Execute(
      RunBehavior runBehavior, DbTransaction transaction, DbOperation operation,
      DbBehavior behavior, bool fill, int startRecord, int maxRecords, int maxRecordsPerCall,
      int readerTimeout, AsyncCallback callback, object state)
    {
      lock (this)
      {
        int count = this.Initialize(runBehavior, fill, null);
        if (count < 0)
        {
          return false;
        }

        try
        {
          if (BeforeExecute != null)
          {
            BeforeExecute(this, new CommandExecuteEventArgs(this, count, state));
          }
        }
        catch (Exception e)
        {
          m_Error = e;
          this.Completion(new CompletionState(0, runBehavior, state));
          return false;
        }

        if (m_ResetEvent == null)
        {
          m_ResetEvent = new ManualResetEvent(false);
        }
        else
        {
          m_ResetEvent.Reset();
        }
      }

      try
      {
        this.Run(runBehavior, transaction, operation, behavior, fill, startRecord, maxRecords,
          maxRecordsPerCall, readerTimeout, state, null);
      }
      finally
      {
        m_ResetEvent.Set();
        if (callback != null)
        {
          callback(new AsyncResult(m_ResetEvent, state, true));
        }
      }

      return m_Error == null && !m_IsCanceled;
    }

    #region Operation Overloads

    // ExecuteScalar
    public IAsyncResult BeginExecuteScalar()
    {
      return this.BeginExecute(RunBehavior.Execute, DbTransaction.None, DbOperation.ExecuteScalar,
        DbBehavior.Default, false, 0, 0, 0, 0, null, null, SynchronizationContext);
    }
    public IAsyncResult BeginExecuteScalar(AsyncCallback callback, object state)
    {
      return this.BeginExecute(RunBehavior.Execute, DbTransaction.None, DbOperation.ExecuteScalar,
        DbBehavior.Default, false, 0, 0, 0, 0, callback, state, SynchronizationContext);
    }
    public IAsyncResult BeginExecuteScalar(AsyncCallback callback, object state, SynchronizationContext context)
    {
      return this.BeginExecuteScalar(DbBehavior.Default, callback, state, context);
    }
    public IAsyncResult BeginExecuteScalar(DbBehavior behavior, AsyncCallback callback, object state, SynchronizationContext context)
    {
      return this.BeginExecute(RunBehavior.Execute, DbTransaction.None, DbOperation.ExecuteScalar,
        behavior, false, 0, 0, 0, 0, callback, state, context);
    }

    // ExecuteNonQuery
    public IAsyncResult BeginExecuteNonQuery()
    {
      return this.BeginExecute(RunBehavior.Execute, DbTransaction.None, DbOperation.ExecuteNonQuery,
        DbBehavior.Default, false, 0, 0, 0, 0, null, null, SynchronizationContext);
    }
    public IAsyncResult BeginExecuteNonQuery(AsyncCallback callback, object state)
    {
      return this.BeginExecute(RunBehavior.Execute, DbTransaction.None, DbOperation.ExecuteNonQuery,
        DbBehavior.Default, false, 0, 0, 0, 0, callback, state, SynchronizationContext);
    }
    public IAsyncResult BeginExecuteNonQuery(AsyncCallback callback, object state, SynchronizationContext context)
    {
      return this.BeginExecuteNonQuery(DbBehavior.Default, callback, state, context);
    }
    public IAsyncResult BeginExecuteNonQuery(DbBehavior behavior, AsyncCallback callback, object state, SynchronizationContext context)
    {
      return this.BeginExecute(RunBehavior.Execute, DbTransaction.None, DbOperation.ExecuteNonQuery,
        behavior, false, 0, 0, 0, 0, callback, state, context);
    }

    // ExecuteReader: the rows come as a DataTable (Table, and the progress packets); fillSchema
    // asks the service for the schema too.
    public IAsyncResult BeginExecuteReader()
    {
      return this.BeginExecuteReader(true, false, null, null, SynchronizationContext);
    }
    public IAsyncResult BeginExecuteReader(bool fill, bool fillSchema, AsyncCallback callback, object state)
    {
      return this.BeginExecuteReader(fill, fillSchema, callback, state, SynchronizationContext);
    }
    public IAsyncResult BeginExecuteReader(bool fill, bool fillSchema, AsyncCallback callback, object state, SynchronizationContext context)
    {
      return this.BeginExecute(RunBehavior.Execute, DbTransaction.None,
        fillSchema ? DbOperation.ExecuteReaderWithFillSchema : DbOperation.ExecuteReader,
        DbBehavior.Default, fill, 0, 0, 0, 0, callback, state, context);
    }
    public IAsyncResult BeginExecuteReader(DbBehavior behavior, bool fill, bool fillSchema, int startRecord, int maxRecords,
      int maxRecordsPerCall, int readerTimeout, AsyncCallback callback, object state)
    {
      return this.BeginExecute(RunBehavior.Execute, DbTransaction.None,
        fillSchema ? DbOperation.ExecuteReaderWithFillSchema : DbOperation.ExecuteReader,
        behavior, fill, startRecord, maxRecords, maxRecordsPerCall, readerTimeout, callback, state, SynchronizationContext);
    }

    // Synchronous
    public bool ExecuteReader()
    {
      return this.Execute(RunBehavior.Execute, DbTransaction.None, DbOperation.ExecuteReader,
        DbBehavior.Default, true, 0, 0, 0, 0, null, null);
    }
    public bool ExecuteNonQuery()
    {
      return this.Execute(RunBehavior.Execute, DbTransaction.None, DbOperation.ExecuteNonQuery,
        DbBehavior.Default, false, 0, 0, 0, 0, null, null);
    }

    // Ping
    public IAsyncResult BeginCheckAccess()
    {
      return this.BeginExecute(RunBehavior.CheckAccess, DbTransaction.None, DbOperation.ExecuteNonQuery,
        DbBehavior.Default, false, 0, 0, 0, 0, null, null, SynchronizationContext);
    }
    public IAsyncResult BeginCheckAccess(AsyncCallback callback, object state)
    {
      return this.BeginExecute(RunBehavior.CheckAccess, DbTransaction.None, DbOperation.ExecuteNonQuery,
        DbBehavior.Default, false, 0, 0, 0, 0, callback, state, SynchronizationContext);
    }
    public IAsyncResult BeginCheckAccess(AsyncCallback callback, object state, SynchronizationContext context)
    {
      return this.BeginExecute(RunBehavior.CheckAccess, DbTransaction.None, DbOperation.ExecuteNonQuery,
        DbBehavior.Default, false, 0, 0, 0, 0, callback, state, context);
    }

    // Open
    public IAsyncResult BeginOpen(bool transaction)
    {
      return this.BeginExecute(RunBehavior.Open, transaction ? DbTransaction.Begin : DbTransaction.None, DbOperation.ExecuteNonQuery,
        DbBehavior.Default, false, 0, 0, 0, 0, null, null, SynchronizationContext);
    }
    public IAsyncResult BeginOpen(bool transaction, AsyncCallback callback, object state)
    {
      return this.BeginExecute(RunBehavior.Open, transaction ? DbTransaction.Begin : DbTransaction.None, DbOperation.ExecuteNonQuery,
        DbBehavior.Default, false, 0, 0, 0, 0, callback, state, SynchronizationContext);
    }
    public IAsyncResult BeginOpen(bool transaction, AsyncCallback callback, object state, SynchronizationContext context)
    {
      return this.BeginExecute(RunBehavior.Open, transaction ? DbTransaction.Begin : DbTransaction.None, DbOperation.ExecuteNonQuery,
        DbBehavior.Default, false, 0, 0, 0, 0, callback, state, context);
    }

    // Commit
    public IAsyncResult BeginCommit()
    {
      return this.BeginCommit(DbBehavior.Default);
    }
    public IAsyncResult BeginCommit(DbBehavior behavior)
    {
      return this.BeginExecute(RunBehavior.Commit, DbTransaction.None, DbOperation.ExecuteNonQuery,
        behavior, false, 0, 0, 0, 0, null, null, SynchronizationContext);
    }
    public IAsyncResult BeginCommit(DbBehavior behavior, AsyncCallback callback, object state)
    {
      return this.BeginExecute(RunBehavior.Commit, DbTransaction.None, DbOperation.ExecuteNonQuery,
        behavior, false, 0, 0, 0, 0, callback, state, SynchronizationContext);
    }
    public IAsyncResult BeginCommit(DbBehavior behavior, AsyncCallback callback, object state, SynchronizationContext context)
    {
      return this.BeginExecute(RunBehavior.Commit, DbTransaction.None, DbOperation.ExecuteNonQuery,
        behavior, false, 0, 0, 0, 0, callback, state, context);
    }

    // Rollback
    public IAsyncResult BeginRollback()
    {
      return this.BeginRollback(DbBehavior.Default);
    }
    public IAsyncResult BeginRollback(DbBehavior behavior)
    {
      return this.BeginExecute(RunBehavior.Rollback, DbTransaction.None, DbOperation.ExecuteNonQuery,
        behavior, false, 0, 0, 0, 0, null, null, SynchronizationContext);
    }
    public IAsyncResult BeginRollback(DbBehavior behavior, AsyncCallback callback, object state)
    {
      return this.BeginExecute(RunBehavior.Rollback, DbTransaction.None, DbOperation.ExecuteNonQuery,
        behavior, false, 0, 0, 0, 0, callback, state, SynchronizationContext);
    }
    public IAsyncResult BeginRollback(DbBehavior behavior, AsyncCallback callback, object state, SynchronizationContext context)
    {
      return this.BeginExecute(RunBehavior.Rollback, DbTransaction.None, DbOperation.ExecuteNonQuery,
        behavior, false, 0, 0, 0, 0, callback, state, context);
    }

    #endregion

    /// <summary>
    /// Associates this instance with the open connection of another request.
    /// This is used to share connections for user-managed transactions.
    /// </summary>
    /// <param name="request">The request whose open connection is used.</param>
    public bool SetConnectionFrom(MetaRequest request)
    {
      lock (this)
      {
        if (m_IsExecuting)
        { return false; }
        if (m_IsOpen)
        { return false; }
        if (!request.m_IsOpen)
        { return false; }

        // Both requests now address the same server connection id, so they share its transaction.
        // The Id setter marks this request open.
        this.Id = request.m_Id;
        this.IsInTransaction = request.m_IsInTransaction;
      }

      return true;
    }

    public void EndExecute()
    {
      SynchronizationContext context = null;
      lock (this)
      {
        context = m_Context;
        if (m_ResetEvent != null)
        {
          // Blocks until Finalize sets the event. The lock is held while waiting.
          m_ResetEvent.WaitOne();
        }
      }

      // Ensure the posted callbacks are done before returning.
      if (context != null)
      {
        // Sending an empty delegate returns only after callbacks already posted to the context
        // have run, as long as that context runs posts in order.
        context.Send(delegate(object arg) { }, null);
      }
    }

    public void Cancel()
    {
      lock (this)
      {
        // This acts once per run. It asks the server to cancel, then aborts the in-flight channel
        // so the pending callback ends and records a cancel rather than an error.
        if (m_IsExecuting && !m_CancellationPending)
        {
          m_CancellationPending = true;

          if (m_IsOpen && m_Id != 0)
          {
            this.Cancel(m_Id);
          }

          if (m_Channel != null)
          {
            ((ICommunicationObject)m_Channel).Abort();
          }
        }
      }
    }

    public void Close()
    {
      lock (this)
      {
        // Unlike Cancel, this also acts on an idle open request, closing its server connection and
        // clearing its id.
        if (m_IsExecuting && !m_CancellationPending || m_IsOpen)
        {
          m_CancellationPending = true;

          if (m_IsOpen)
          {
            this.IsOpen = false;
            if (m_Id != 0)
            {
              this.Close(m_Id);

              m_Id = 0;
            }
          }

          if (m_Channel != null)
          {
            ((ICommunicationObject)m_Channel).Abort();
          }
        }
      }
    }

    #endregion

    private static object m_SyncRoot = new object();
    private static DbServiceClient m_DefaultClient;
    public static DbServiceClient DefaultClient
    {
      get
      {
        lock (m_SyncRoot)
        {
          // The cached client is rebuilt when it or its channel factory is closed, closing or
          // faulted, reusing the old binding and address. Runs close only the channels they take
          // from its factory, so the client itself stays open.
          if (m_DefaultClient == null
            || m_DefaultClient.State == CommunicationState.Closed
            || m_DefaultClient.State == CommunicationState.Closing
            || m_DefaultClient.State == CommunicationState.Faulted
            || m_DefaultClient.ChannelFactory.State == CommunicationState.Closed
            || m_DefaultClient.ChannelFactory.State == CommunicationState.Closing
            || m_DefaultClient.ChannelFactory.State == CommunicationState.Faulted)
          {
            if (m_DefaultClient != null)
            {
              DbServiceClient client = m_DefaultClient;
              m_DefaultClient = new DbServiceClient(client.Endpoint.Binding, client.Endpoint.Address);
              // The new client signs in with the old one's credentials.
              m_DefaultClient.Endpoint.Behaviors.Remove<System.ServiceModel.Description.ClientCredentials>();
              m_DefaultClient.Endpoint.Behaviors.Add(client.ClientCredentials.Clone());
            }
            else
            { m_DefaultClient = new DbServiceClient(); }
          }
        }

        return m_DefaultClient;
      }
      set
      {
        lock (m_SyncRoot)
        { m_DefaultClient = value; }
      }
    }

    #region Request Tracking

    public static MetaRequest Get(object data)
    {
      MetaRequest request;

      lock (m_Requests)
      { m_Requests.TryGetValue(data, out request); }

      return request;
    }

    public static void Cancel(object data)
    {
      MetaRequest request = Get(data);

      if (request != null)
      {
        request.Cancel();
      }
    }

    public static void Close(object data)
    {
      MetaRequest request = Get(data);

      if (request != null)
      {
        request.Close();
      }
    }

    public static void EndExecute(object data)
    {
      MetaRequest request = Get(data);

      if (request != null)
      {
        request.EndExecute();
      }
    }

    #endregion

    #region Owner Tracking

    public static MetaRequest[] GetByOwner(object owner)
    {
      List<MetaRequest> operations;

      lock (m_Owners)
      {
        m_Owners.TryGetValue(owner, out operations);

        // A copy is returned so callers can cancel or close each request while Completion changes
        // the list.
        return operations == null ? new MetaRequest[0] : operations.ToArray();
      }
    }

    public static int CountByOwner(object owner)
    {
      List<MetaRequest> operations;

      lock (m_Owners)
      {
        m_Owners.TryGetValue(owner, out operations);

        return operations == null ? 0 : operations.Count;
      }
    }

    public static void CancelByOwner(object owner)
    {
      foreach (MetaRequest request in GetByOwner(owner))
      {
        request.Cancel();
      }
    }

    public static void CloseByOwner(object owner)
    {
      foreach (MetaRequest request in GetByOwner(owner))
      {
        request.Close();
      }
    }

    public static void EndExecuteByOwner(object owner)
    {
      foreach (MetaRequest request in GetByOwner(owner))
      {
        request.EndExecute();
      }
    }

    #endregion

    private static Dictionary<object, MetaRequest> m_Requests = new Dictionary<object, MetaRequest>();
    private static Dictionary<object, List<MetaRequest>> m_Owners = new Dictionary<object, List<MetaRequest>>();
    private static SendOrPostCallback BeforeExecuteMethod = new SendOrPostCallback(BeforeExecuteCallback);

    #endregion

    #region Fields and Properties

    internal MetaConnection m_Connection;
    internal MetaParameterCollection m_Parameters;

    private DbServiceClient m_Client;
    private IDbService m_Channel;

    private ManualResetEvent m_ResetEvent;

    private SynchronizationContext m_Context;
    private SendOrPostCallback m_ProgressMethod;
    private SendOrPostCallback m_CompletionMethod;

    private Exception m_Error;
    private ulong m_Id;
    private int m_Timeout;
    private string m_Text;
    private object m_Tag;
    private object m_Data;
    private object m_Owner;
    private object m_Result;
    private System.Data.DataTable m_Table;
    private bool? m_IsAccessible;    
    private volatile bool m_IsOpen;
    private volatile bool m_IsInTransaction;
    private volatile bool m_IsExecuting;
    private volatile bool m_IsCanceled;
    private volatile bool m_CancellationPending;
    private bool m_ThrowException;

    #endregion
  }
}
