/*
 * Records service activity in three places: the Windows event log under an "ObnoLia" source, a
 * multi-instance performance counter category with one instance per process, and a "Log" database
 * command run on thread-pool threads. The static constructor sets up the event log and the
 * counters, and sets HasPerformanceCounter only if every step succeeds. A later counter failure
 * clears that flag, and all counter updates then stop. LogParams carries one request's record and
 * SetState packs its status letters. Log(LogParams) hands the record to LogThread, which trims the
 * fields and writes them. AddParameter and AddValue build the tab-separated parameter text stored
 * with the record.
 */
using System;
using System.Web;
using System.Data;
using System.Text;
using System.Data.Common;
using System.Diagnostics;
using System.Security.Principal;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Channels;
using System.Threading;


namespace ObnoLia
{
/// <summary>
/// Holds the fields of one log row. The constructor does not set Time, Records, Columns or State,
/// so they keep their defaults until assigned; Records and Columns are set only by SetState's E
/// branch.
/// </summary>
internal class LogParams
{
  public LogParams(DateTime executed, Int64 id, string user, string request, string parameters, string message, string text, string result, Int32 mode, Int32 cache)
  {
  this.Id = id;
  this.Executed = executed;
  this.User = user; this.Request = request; this.Parameters = parameters; this.Message = message; this.Text = text; this.Result = result;
  this.Mode = mode; this.Cache = cache;
  }
  /// <summary>
  /// Builds State as one-letter flags in a fixed order: O, Q and C for the Open, Executing and
  /// Canceled bits of packet.State, R when rows remain, T for a transaction, one letter for the
  /// operation, then B, M or L for the command's transaction action. Z is chosen when there is no
  /// command, when the command has neither text nor a DbCommand, or for ExecuteScalar. A null
  /// operation with a command gives E and copies the request's affected record and column counts.
  /// Example: Open and Executing with rows, no transaction, ExecuteReader and a Commit command give
  /// "OQRXM".
  /// </summary>
  public void SetState(DbRequest request, DbOperation? operation, bool transaction, DbResult packet)
  {
  StringBuilder state = new StringBuilder();
  if ((packet.State & DbState.Open) == DbState.Open) state.Append('O');
  if ((packet.State & DbState.Executing) == DbState.Executing) state.Append('Q');
  if ((packet.State & DbState.Canceled) == DbState.Canceled) state.Append('C');
  if (packet.HasRows) state.Append('R');
  if (transaction) state.Append('T');
  if (request.m_Command == null || (request.m_DbCommand == null && string.IsNullOrEmpty(request.m_Command.Text)) || operation == DbOperation.ExecuteScalar) state.Append('Z');
  else if (operation == null) { state.Append('E'); Records = request.m_CallRecordsAffected; Columns = request.m_ColumnsAffected; }
  else
    {
    switch (operation.Value)
      {
      case DbOperation.ExecuteScalar: state.Append('A'); break;
      case DbOperation.ExecuteNonQuery: state.Append('N'); break;
      case DbOperation.ExecuteQuery: state.Append('U'); break;
      case DbOperation.ExecuteReader: state.Append('X'); break;
      case DbOperation.ExecuteReaderWithFillSchema: state.Append('S'); break;
      }
    }
  // The transaction letter is added only when an operation was given, so an E state never carries
  // B, M or L.
  if (operation != null && request.m_Command != null)
    switch (request.m_Command.Transaction)
      {
      case DbTransaction.Begin: state.Append('B'); break;
      case DbTransaction.Commit: state.Append('M'); break;
      case DbTransaction.Rollback: state.Append('L'); break;
      }
  State = state.ToString();
  }
  public DateTime Executed;
  public Int64 Id;
  public Int64 Time;
  public Int32 Mode;
  public Int32 Cache;
  public Nullable<Int32> Records;
  public Nullable<Int32> Columns;
  public string User;
  public string Request;
  public string Parameters;
  public string Message;
  public string Text;
  public string Result;
  public string State;
  }
internal static class DbLog
{
  /// <summary>
  /// Null until the static constructor opens the log, and null again after Dispose; the writing
  /// overload checks it, so entries are dropped while it is null.
  /// </summary>
  private static EventLog m_Log = null;
  /// <summary>
  /// Guards every counter update. It is volatile so that a clear made by one thread after a counter
  /// failure is seen by the others. It is set true only as the last step of the static constructor.
  /// </summary>
  public static volatile bool HasPerformanceCounter = false;
  public static PerformanceCounter ProcessorTime;
  public static PerformanceCounter RequestsTotal;
  public static PerformanceCounter RequestsPerSecond;
  public static PerformanceCounter RequestsCount;
  public static PerformanceCounter RequestsExecuting;
  public static PerformanceCounter RequestExecutionTime;
  public static PerformanceCounter RequestsKilled;
  public static PerformanceCounter RequestsKilledPerSecond;
  public static PerformanceCounter RequestsLog;
  public static PerformanceCounter RequestsLogPerSecond;
  public static PerformanceCounter Errors;
  public static PerformanceCounter ErrorsPerSecond;
  public static PerformanceCounter CleanupThreads;
  public static PerformanceCounter Rows;
  public static PerformanceCounter RowsTotal;
  public static PerformanceCounter RowsPerSecond;
  /// <summary>
  /// Event IDs passed to WriteEntry, for example DiagnosticsErrorEvent for counter failures and
  /// LogErrorEvent for failed database log writes.
  /// </summary>
  public const int StartEvent = 1;
  public const int EmptyCacheEvent = 2;
  public const int SwitchMetaBaseEvent = 3;
  public const int MetaErrorEvent = 4;
  public const int ServiceErrorEvent = 5;
  public const int ExecuteErrorEvent = 6;
  public const int ErrorEvent = 7;
  public const int FinalizeErrorEvent = 8;
  public const int LogErrorEvent = 9;
  public const int CleanupEvent = 10;
  public const int ResetEvent = 11;
  public const int ProviderErrorEvent = 12;
  public const int DiagnosticsErrorEvent = 13;
  public const int StopEvent = 14;
  public const int SerializeEvent = 16;
  public const int ReadErrorEvent = 17;
  public const int SchemaErrorEvent = 18;
  public const int ConfigErrorEvent = 19;
  /// <summary>
  /// Creates a writable counter for this process in the ObnoLia category and starts it at 0. The
  /// instance is named by the process ID and has Process lifetime, so it ends with the process.
  /// </summary>
  private static PerformanceCounter CreatePerformanceCounter(string name)
  {
  return new PerformanceCounter
    {
    CategoryName = "ObnoLia",
    CounterName = name,
    InstanceName = Process.GetCurrentProcess().Id.ToString(),
    InstanceLifetime = PerformanceCounterInstanceLifetime.Process,
    ReadOnly = false,
    RawValue = 0,
    };
  }
  /// <summary>
  /// Removes the counter's instance, disposes the counter and nulls the caller's field through ref.
  /// Null fields are skipped.
  /// </summary>
  private static void RemovePerformanceCounter(ref PerformanceCounter counter)
  {
  if (counter != null)
    {
  counter.RemoveInstance();
  counter.Dispose();
    counter = null;
    }
  }
  //
  // DbLog
  //
  static DbLog()
  {
  try
    {
    // Creating the event source or the counter category can fail. The catch then logs the error
    // and HasPerformanceCounter stays false, so the service runs without counters.
    if (!EventLog.SourceExists("ObnoLia"))
      {
      EventLog.CreateEventSource("ObnoLia", "ObnoLia");
      }
    m_Log = new EventLog("ObnoLia", ".", "ObnoLia");
    // Counter definitions are registered only when the category is missing; an existing category
    // is used as it is.
    if (!PerformanceCounterCategory.Exists("ObnoLia"))
      {
      CounterCreationDataCollection counterDatas = new CounterCreationDataCollection();
      counterDatas.Add(new CounterCreationData("Requests Total", "The total number of requests since the service was started.", PerformanceCounterType.NumberOfItems64));
      counterDatas.Add(new CounterCreationData("Requests", "The number of requests.", PerformanceCounterType.NumberOfItems32));
      counterDatas.Add(new CounterCreationData("Requests/Sec", "The number of requests per second.", PerformanceCounterType.RateOfCountsPerSecond32));

      counterDatas.Add(new CounterCreationData("Requests Executing", "The number of requests currently executing.", PerformanceCounterType.NumberOfItems32));
      counterDatas.Add(new CounterCreationData("Request Execution Time", "The number of milliseconds that it took to execute the most recent request.", PerformanceCounterType.NumberOfItems32));

      counterDatas.Add(new CounterCreationData("Requests Killed", "The total number of killed requests since the service was started.", PerformanceCounterType.NumberOfItems32));
      counterDatas.Add(new CounterCreationData("Requests Killed/Sec", "The number of killed requests per second.", PerformanceCounterType.RateOfCountsPerSecond32));

      counterDatas.Add(new CounterCreationData("Errors", "The total number of errors since the service was started.", PerformanceCounterType.NumberOfItems32));
      counterDatas.Add(new CounterCreationData("Errors/Sec", "The number of errors per second.", PerformanceCounterType.RateOfCountsPerSecond32));

      counterDatas.Add(new CounterCreationData("Requests Log", "The number of log threads currently executing.", PerformanceCounterType.NumberOfItems32));
      counterDatas.Add(new CounterCreationData("Requests Log/Sec", "The number of log threads per second.", PerformanceCounterType.RateOfCountsPerSecond32));
      counterDatas.Add(new CounterCreationData("Cleanup Threads", "The number of cleanup threads currently executing.", PerformanceCounterType.NumberOfItems32));

      counterDatas.Add(new CounterCreationData("Rows Total", "The total number of rows that fetched since the service was started.", PerformanceCounterType.NumberOfItems64));
      counterDatas.Add(new CounterCreationData("Rows", "The number of rows that it fetched by the most recent request.", PerformanceCounterType.NumberOfItems32));
      counterDatas.Add(new CounterCreationData("Rows/Sec", "The number of rows per second.", PerformanceCounterType.RateOfCountsPerSecond32));

      PerformanceCounterCategory.Create("ObnoLia", "A set of counters for the ObnoLia Service.", PerformanceCounterCategoryType.MultiInstance, counterDatas);
      }
    RequestsTotal = CreatePerformanceCounter("Requests Total");
    RequestsCount = CreatePerformanceCounter("Requests");
    RequestsPerSecond = CreatePerformanceCounter("Requests/Sec");
    RequestsExecuting = CreatePerformanceCounter("Requests Executing");
    RequestExecutionTime = CreatePerformanceCounter("Request Execution Time");
    RequestsKilled = CreatePerformanceCounter("Requests Killed");
    RequestsKilledPerSecond = CreatePerformanceCounter("Requests Killed/Sec");
    Errors = CreatePerformanceCounter("Errors");
    ErrorsPerSecond = CreatePerformanceCounter("Errors/Sec");
    CleanupThreads = CreatePerformanceCounter("Cleanup Threads");
    RequestsLog = CreatePerformanceCounter("Requests Log");
    RequestsLogPerSecond = CreatePerformanceCounter("Requests Log/Sec");
    Rows = CreatePerformanceCounter("Rows");
    RowsTotal = CreatePerformanceCounter("Rows Total");
    RowsPerSecond = CreatePerformanceCounter("Rows/Sec");
    // Machine-wide total processor usage, opened read-only rather than as a per-process instance.
    ProcessorTime = new PerformanceCounter("Processor", "% Processor Time", "_Total", true);
    HasPerformanceCounter = true;
    }
  catch (Exception exc)
    {
    // m_Log may still be null here, in which case the writing overload drops the entry.
    DbLog.Log(exc, DiagnosticsErrorEvent);
    }
  }
  public static void Dispose()
  {
  // Cleared first, so concurrent callers stop touching the counters before they are removed and
  // set to null.
  HasPerformanceCounter = false;
  try
    {
    RemovePerformanceCounter(ref RequestsTotal);
    RemovePerformanceCounter(ref RequestsCount);
    RemovePerformanceCounter(ref RequestsPerSecond);
    RemovePerformanceCounter(ref RequestsExecuting);
    RemovePerformanceCounter(ref RequestExecutionTime);
    RemovePerformanceCounter(ref RequestsKilled);
    RemovePerformanceCounter(ref RequestsKilledPerSecond);
    RemovePerformanceCounter(ref Errors);
    RemovePerformanceCounter(ref ErrorsPerSecond);
    RemovePerformanceCounter(ref CleanupThreads);
    RemovePerformanceCounter(ref RequestsLog);
    RemovePerformanceCounter(ref RequestsLogPerSecond);
    RemovePerformanceCounter(ref Rows);
    RemovePerformanceCounter(ref RowsTotal);
    RemovePerformanceCounter(ref RowsPerSecond);
    }
  catch (Exception exc)
    {
    DbLog.Log(exc, DiagnosticsErrorEvent);
    }
  if (m_Log != null)
    {
    m_Log.Dispose();
    m_Log = null;
    }
  }
  //
  // EventLog Log
  //
  public static void Log(EventLogEntryType type, string message, int eventId)
  {
  Log(type, message, null, eventId);
  }
  public static void Log(Exception exception, int eventId)
  {
  Log(EventLogEntryType.Error, null, exception, eventId);
  }
  public static void Log(string message, Exception exception, int eventId)
  {
  Log(EventLogEntryType.Error, message, exception, eventId);
  }
  /// <summary>
  /// Bumps both error counters. On failure it clears HasPerformanceCounter before logging, so the
  /// Error entry logged here does not reach IncError again and cannot recurse.
  /// </summary>
  public static void IncError()
  {
  if (HasPerformanceCounter)
    {
    try
      {
      Errors.Increment();
      ErrorsPerSecond.Increment();
      }
    catch (Exception exc)
      {
      HasPerformanceCounter = false;
      DbLog.Log(exc, DiagnosticsErrorEvent);
      }
    }
  }
  /// <summary>
  /// Every Log overload except the LogParams one ends here, and Error entries bump the error
  /// counters first. With an exception, the message is followed by the message and stack trace of
  /// each exception in the InnerException chain, outermost first. The text is then cut to 32766
  /// characters. Any failure while writing is swallowed, so this never throws to the caller. A null
  /// message without an exception fails at the length check, and nothing is written.
  /// </summary>
  public static void Log(EventLogEntryType type, string message, Exception exception, int eventId)
  {
  if (type == EventLogEntryType.Error && HasPerformanceCounter)
    IncError();
  try
    {
    if (exception != null)
      {
      StringBuilder builder = new StringBuilder(message);
      while (exception != null)
        {
        builder.Append("\n\nException message:\n\n");
        builder.Append(exception.Message);
        builder.Append("\n\nException stack trace:\n\n");
        builder.Append(exception.StackTrace);
        exception = exception.InnerException;
        }
      if (builder.Length > 32766) builder.Remove(32766, builder.Length - 32766);
      message = builder.ToString();
      }
    if (message.Length > 32766)
      {
      message = message.Remove(32766);
      }
    if (m_Log != null)
      {
      m_Log.WriteEntry(message, type, eventId);
      }
    }
  catch (Exception)
    {
    }
  } 
  /// <summary>
  /// Joins the messages of the exception and of each inner exception, outermost first and one per
  /// line, without stack traces. For example, an outer "A" wrapping "B" gives "A\nB"; null gives
  /// null.
  /// </summary>
  public static string GetExceptionMessage(Exception exception)
  {
  if (exception == null) return null;
  if (exception.InnerException == null) return exception.Message;
  StringBuilder message = new StringBuilder(exception.Message);
  while (exception.InnerException != null) {
  exception = exception.InnerException; message.Append('\n'); message.Append(exception.Message);
  }
  return message.ToString();
  }
  //
  // Log:
  //
  public static void Log(LogParams arg)
  {
  // RequestsLog is raised here and lowered in LogThread's finally, so it counts log writes that
  // are queued or running. The database write happens later on a thread-pool thread, so the caller
  // neither waits for it nor sees its errors.
  if (HasPerformanceCounter)
    {
    try
      {
      RequestsLog.Increment();
      RequestsLogPerSecond.Increment();
      }
    catch (Exception exc)
      {
      HasPerformanceCounter = false;
      DbLog.Log(exc, DiagnosticsErrorEvent);
      }
    }
  ThreadPool.QueueUserWorkItem(LogThread, arg);
  }
  /// <summary>
  /// Runs the "Log" command from the primary metabase with the record's fields as named parameters.
  /// If no such command is found it returns at once, and the outer finally still lowers
  /// RequestsLog.
  /// </summary>
  private static void LogThread(object arg)
  {
  try
    {
    DbConnection connection; DbCommand command;
    DbCache.GetMetaCommand(DbCache.m_PrimaryMetabase, "Log", DbOperation.ExecuteNonQuery, out connection, out command);
    if (command == null) return;
    DbRequest request = new DbRequest(true, connection);
    try
      {
      try
        {
        // Each text field is cut to a fixed length on the queued object itself; for example, a
        // 3000-character Parameters value keeps its first 2500 characters.
        LogParams param = (LogParams)arg;
        if (param.User != null && param.User.Length > 100) param.User = param.User.Remove(100);
        if (param.Request != null && param.Request.Length > 800) param.Request = param.Request.Remove(800);
        if (param.Parameters != null && param.Parameters.Length > 2500) param.Parameters = param.Parameters.Remove(2500);
        if (param.Message != null && param.Message.Length > 500) param.Message = param.Message.Remove(500);
        if (param.Text != null && param.Text.Length > 1000) param.Text = param.Text.Remove(1000);
        if (param.Result != null && param.Result.Length > 2500) param.Result = param.Result.Remove(2500);
        if (param.State != null && param.State.Length > 10) param.State = param.State.Remove(10);
        // Roles are looked up only for a non-null user, using the name already cut to 100
        // characters, and the result is capped at 500 characters.
        string roles = param.User == null ? null : DbCache.GetRoles(param.User);
        if (roles != null && roles.Length > 500) roles = roles.Remove(500);
        request.Execute(command
                        , new MetaParameter("p_id", param.Id), new MetaParameter("p_start_date", param.Executed), new MetaParameter("p_time", param.Time), new MetaParameter("p_usr", param.User), new MetaParameter("p_request", param.Request), new MetaParameter("p_params", param.Parameters)
                        , new MetaParameter("p_message", param.Message), new MetaParameter("p_text", param.Text), new MetaParameter("p_roles", roles), new MetaParameter("p_state", param.State), new MetaParameter("p_records", param.Records), new MetaParameter("p_columns", param.Columns)
                        , new MetaParameter("p_result", param.Result), new MetaParameter("p_cache", param.Cache), new MetaParameter("p_mode", param.Mode)
                       );
        }
      catch (Exception exc)
        {
        // A failed write goes to the event log under LogErrorEvent and does not affect later
        // writes.
        DbLog.Log(exc, LogErrorEvent);
        }
      }
    finally
      {
      // The request is removed from the cache and closed whether or not the write succeeded.
      DbCache.RemoveRequest(request);
      request.Close();
      }
    }
  finally
  {
  if (HasPerformanceCounter)
    {
    try
      {
      RequestsLog.Decrement();
      }
    catch (Exception exc)
      {
      HasPerformanceCounter = false;
      DbLog.Log(exc, DiagnosticsErrorEvent);
      }
    }  
  }
  }
  /// <summary>
  /// Appends one parameter as a line of tab-separated fields: name, an empty field, direction and
  /// DbType as integers, then the value fields from AddValue. A new line is added only while the
  /// text is under 2500 characters, and the text is afterwards cut back to 2500, the same cap
  /// LogThread applies to Parameters. The value is the given one when useValue is set; otherwise it
  /// is the data parameter's value, or null if there is no data parameter.
  /// </summary>
  public static void AddParameter(StringBuilder parameters, CachedParameter parameter, IDataParameter dataParameter, object value, bool useValue)
  {
  if (parameters.Length < 2500)
  {
  if (parameters.Length > 0) parameters.Append('\n');
  parameters.Append(parameter.ParameterName);
  parameters.Append('\t'); parameters.Append('\t');
  parameters.Append((int)parameter.Direction);
  parameters.Append('\t');
  parameters.Append((int)parameter.DbType);
  AddValue(parameters, useValue ? value : (dataParameter == null ? null : dataParameter.Value));
  }
  if (parameters.Length > 2500)
    {
    parameters.Remove(2500, parameters.Length - 2500);
    }
  }
  /// <summary>
  /// Appends the value's type name, the length of its text and the text itself, each preceded by a
  /// tab; the first tab is left out when the builder is empty. The text is capped at 200 characters
  /// and the length written is that of the capped text. For example, the int 5 gives
  /// "\tSystem.Int32\t1\t5", a 300-character string gives length 200, and null gives an empty type,
  /// 0 and empty text.
  /// </summary>
  public static void AddValue(StringBuilder parameters, object value)
  {
  if (parameters.Length > 0) parameters.Append('\t');
  parameters.Append(value == null ? null : value.GetType().FullName);
  parameters.Append('\t');
  string strvalue = value == null ? string.Empty : value.ToString();
  if (strvalue.Length > 200) strvalue = strvalue.Remove(200);
  parameters.Append(value == null ? 0 : strvalue.Length);
  parameters.Append('\t');
  parameters.Append(strvalue);
  }
}
/// <summary>
/// Holds an allow flag, a role flag and a name; the constructor leaves Sid null, so it must be
/// assigned separately.
/// </summary>
internal class AuthorizationRule
{
  public AuthorizationRule(bool allow, bool role, string name)
  {
  Allow = allow; Role = role; Name = name;
  }
  public bool Allow;
  public bool Role;
  public string Name;
  public SecurityIdentifier Sid;
}
}
