/*
 * A static front end that the service operations call into. Each method wraps a DbRequest or
 * DbCache call in try/catch, logs any exception under DbContext.Request, and returns a fallback
 * instead of throwing: false, 0, DbState.Closed, an empty DbResult or null. A request is created
 * by Open or OpenExecute and gets a long id. Later calls find it again through DbCache.GetRequest.
 * When performance counters are on, OpenExecute, Execute and Read time themselves in a finally
 * block and update the row counters.
 */
using System;
using System.Data.Common;
using System.Diagnostics.Eventing;
using System.Security.Principal;
using System.Threading;

namespace ObnoLia
{
	internal static class DbInterface
	{
		public static bool CheckAccess(string command)
		{
			try
			{ return new DbRequest(false, null).CheckAccess(command); }
			catch (Exception e)
			{ DbLog.Log(e, DbContext.Request); }
			return false;
		}

		public static long Open(MetaConnection connection)
		{
			// An id of 0 is the failure value, and OpenExecute also reads m_Id 0 as "not opened".
			try
			{ return new DbRequest(false, connection).m_Id; }
			catch (Exception e)
			{ DbLog.Log(e, DbContext.Request); }
			return 0L;
		}

		public static DbState GetState(long id)
		{
			try
			{
				// An unknown or removed id gives a null request, which is reported as Closed
				// rather than as an error.
				DbRequest request = DbCache.GetRequest(id);
				if (request == null)
					return DbState.Closed;

				// The flags are added to Open, so a request that is executing inside a transaction
				// reports Open|Executing|Transaction.
				DbState state = DbState.Open;
				if (request.m_Canceled)
					state |= DbState.Canceled;
				if (request.m_Executing)
					state |= DbState.Executing;
				if (request.m_DbTransaction != null)
					state |= DbState.Transaction;
				return state;
			}
			catch (Exception e)
			{ DbLog.Log(e, DbContext.Request); }
			return DbState.Closed;
		}

		public static DbResult OpenExecute(MetaConnection connection, MetaCommand command)
		{
			int records = 0;
			// The start time is taken only when counters are on; the finally block uses it for the
			// elapsed-time counter.
			long ticks = DbLog.HasPerformanceCounter ? Timer.Current() : 0L;
			try
			{
				try
				{
					DbRequest request = new DbRequest(false, connection);
					// A zero id means the request was not set up, so control falls through to the
					// empty DbResult at the end.
					if (request.m_Id != 0L)
					{
						DbResult result = request.Execute(command);
						// The row count is copied before the return so the finally block can see
						// it. On any failure it stays 0.
						records = request.m_CallRecordsAffected;
						return result;
					}
				}
				catch (Exception e)
				{ DbLog.Log(e, DbContext.Request); }
			}
			finally
			{
				// This runs on success, on failure and on early return. After a failure it still
				// sets Rows to 0 and records the duration.
				if (DbLog.HasPerformanceCounter)
				{
					try
					{
						if (records > 0)
						{
							DbLog.RowsTotal.IncrementBy(records);
							DbLog.RowsPerSecond.IncrementBy(records);
						}
						DbLog.Rows.RawValue = records;
						// The duration is divided by TimeSpan.TicksPerMillisecond (10,000) with
						// integer division, so 25,000 becomes 2.
						DbLog.RequestExecutionTime.RawValue = Timer.Duration(ticks) / TimeSpan.TicksPerMillisecond;
					}
					catch (Exception e)
					{
						// Turning the flag off stops all later counter updates after the first
						// counter failure, and the failure is logged under the Service context.
						DbLog.HasPerformanceCounter = false;
						DbLog.Log(e, DbContext.Service);
					}
				}
			}
			// This is reached only when no request was created or an exception was logged.
			return new DbResult();
		}

		public static DbResult Execute(long id, MetaCommand command)
		{
			int records = 0;
			long ticks = DbLog.HasPerformanceCounter ? Timer.Current() : 0L;
			try
			{
				try
				{
					DbRequest request = DbCache.GetRequest(id);
					if (request != null)
					{
						DbResult result = request.Execute(command);
						records = request.m_CallRecordsAffected;
						return result;
					}
				}
				catch (Exception e)
				{ DbLog.Log(e, DbContext.Request); }
			}
			finally
			{
				if (DbLog.HasPerformanceCounter)
				{
					try
					{
						if (records > 0)
						{
							DbLog.RowsTotal.IncrementBy(records);
							DbLog.RowsPerSecond.IncrementBy(records);
						}
						DbLog.Rows.RawValue = records;
						DbLog.RequestExecutionTime.RawValue = Timer.Duration(ticks) / TimeSpan.TicksPerMillisecond;
					}
					catch (Exception e)
					{
						DbLog.HasPerformanceCounter = false;
						DbLog.Log(e, DbContext.Service);
					}
				}
			}
			return new DbResult();
		}

		public static DbResult Read(long id)
		{
			int records = 0;
			long ticks = DbLog.HasPerformanceCounter ? Timer.Current() : 0L;
			try
			{
				try
				{
					DbRequest request = DbCache.GetRequest(id);
					if (request != null)
					{
						DbResult result = request.Read();
						records = request.m_CallRecordsAffected;
						return result;
					}
				}
				catch (Exception e)
				{ DbLog.Log(e, DbContext.Request); }
			}
			finally
			{
				if (DbLog.HasPerformanceCounter)
				{
					try
					{
						if (records > 0)
						{
							DbLog.RowsTotal.IncrementBy(records);
							DbLog.RowsPerSecond.IncrementBy(records);
						}
						DbLog.Rows.RawValue = records;
						DbLog.RequestExecutionTime.RawValue = Timer.Duration(ticks) / TimeSpan.TicksPerMillisecond;
					}
					catch (Exception e)
					{
						DbLog.HasPerformanceCounter = false;
						DbLog.Log(e, DbContext.Service);
					}
				}
			}
			// Unlike Execute, Read's fallback result carries the id it was asked for.
			return new DbResult(id);
		}

		public static void Cancel(long id, bool returnData)
		{
			try
			{
				// Nothing happens unless DbCache.User is a non-empty string; an unknown id is
				// ignored silently.
				if (DbCache.User != string.Empty)
				{
					DbRequest request = DbCache.GetRequest(id);
					if (request != null)
					{
						request.Cancel(returnData);
						DbCache.Close(request);
					}
				}
			}
			catch (Exception e)
			{ DbLog.Log(e, DbContext.Request); }
		}

		public static void Close(long id, bool returnData)
		{
			try
			{
				if (DbCache.User != string.Empty)
				{
					DbRequest request = DbCache.GetRequest(id);
					if (request != null)
					{
						// Unlike Cancel, Close takes the request out of the cache first, so a
						// later GetState for this id reports Closed.
						DbCache.RemoveRequest(request);
						request.Cancel(returnData);
						DbCache.Close(request);
					}
				}
			}
			catch (Exception e)
			{ DbLog.Log(e, DbContext.Request); }
		}

		public static string[] GetProviders()
		{
			try
			{ return DbCache.GetProviders(); }
			catch (Exception e)
			{ DbLog.Log(e, DbContext.Request); }
			// Null here means the lookup failed and was logged.
			return null;
		}

		public static string[] GetRoles()
		{
			try
			{ return DbCache.GetRoles(); }
			catch (Exception e)
			{ DbLog.Log(e, DbContext.Request); }
			return null;
		}
	}
}
