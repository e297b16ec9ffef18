/*
 * Completion event data adding an id, the run behavior and a RequestCatch flag to the standard
 * error, cancel and state values. RequestCatch starts true.
 */
using System;
using System.ComponentModel;

namespace ObnoLia
{
	public class ExecuteCompletedEventArgs : AsyncCompletedEventArgs
	{
		private ulong m_Id;
		private bool m_RequestCatch;
		private RunBehavior m_Behavior;

		public ExecuteCompletedEventArgs(ulong id, RunBehavior behavior, Exception error, bool canceled, object state) : base(error, canceled, state)
		{
			m_Id = id;
			m_RequestCatch=true;
			m_Behavior=behavior;
		}
		
		public ulong Id
		{
			get { return m_Id; }
		}

		public bool RequestCatch
		{
			get { return m_RequestCatch; }
			set { m_RequestCatch = value; }
		}

		public RunBehavior Behavior
		{
			get { return m_Behavior; }
		}

		/// <summary>
		/// Returns the state object given to the base constructor; it adds no behavior of its own.
		/// </summary>
		public object UserState
		{
			get { return base.UserState; }
		}
	}
}
