/*
 * Implements IAsyncResult as a plain holder over a caller-supplied wait handle and state object.
 * It never signals the handle itself, so the completion flags change only through the internal
 * setters.
 */
using System;
using System.Threading;
namespace ObnoLia
{
internal class AsyncResult : System.IAsyncResult
{
	private System.Threading.WaitHandle m_WaitHandle;
	private bool m_IsCompleted;
	private bool m_CompletedSynchronously;
	private object m_AsyncState;
	/// <summary>
	/// Sets both IsCompleted and CompletedSynchronously to isCompleted, for an operation that is
	/// already finished when the result is created; the two-argument constructor leaves both false.
	/// </summary>
	internal AsyncResult(System.Threading.WaitHandle waitEvent, object asyncState, bool isCompleted)
	{
		m_WaitHandle = waitEvent;
		m_AsyncState = asyncState;
		m_CompletedSynchronously = m_IsCompleted = isCompleted;
	}
	internal AsyncResult(System.Threading.WaitHandle waitEvent, object asyncState)
	{
		m_WaitHandle = waitEvent;
		m_AsyncState = asyncState;
	}
	public object AsyncState
	{
		get
		{
			return m_AsyncState;
		}
	}
	public System.Threading.WaitHandle AsyncWaitHandle
	{
		get
		{
			return m_WaitHandle;
		}
	}
	public bool CompletedSynchronously
	{
		get
		{
			return m_CompletedSynchronously;
		}
		internal set
		{
			m_CompletedSynchronously = value;
		}
	}
	public bool IsCompleted
	{
		get
		{
			return m_IsCompleted;
		}
		internal set
		{
			m_IsCompleted = value;
		}
	}
}
}
