/*
 * Implements IAsyncResult as a plain holder for a caller-supplied wait handle and state object.
 * Its two completion flags are set at construction or later through internal setters; nothing here
 * signals the handle.
 */
using System;
using System.Threading;

namespace ObnoLia
{
	internal class AsyncResult : IAsyncResult
	{
		private WaitHandle m_WaitHandle;
		private bool m_IsCompleted;
		private bool m_CompletedSynchronously;
		private object m_AsyncState;

		internal AsyncResult(WaitHandle waitEvent, object asyncState, bool isCompleted)
		{
			m_WaitHandle = waitEvent;
			m_AsyncState = asyncState;
			// One argument sets both flags, so a result created already complete also counts as
			// completed synchronously.
			m_CompletedSynchronously = m_IsCompleted = isCompleted;
		}

		/// <summary>
		/// Leaves both flags false, so completion has to be marked later through the internal
		/// setters.
		/// </summary>
		internal AsyncResult(WaitHandle waitEvent, object asyncState)
		{
			m_WaitHandle = waitEvent;
			m_AsyncState = asyncState;
		}

		public object AsyncState
		{
			get { return m_AsyncState; }
		}

		public WaitHandle AsyncWaitHandle
		{
			get { return m_WaitHandle; }
		}

		public bool CompletedSynchronously
		{
			get { return m_CompletedSynchronously; }
			internal set { m_CompletedSynchronously = value; }
		}

		public bool IsCompleted
		{
			get { return m_IsCompleted; }
			internal set { m_IsCompleted = value; }
		}
	}
}
