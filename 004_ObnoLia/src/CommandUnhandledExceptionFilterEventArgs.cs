/*
 * Event data wrapping an exception with a settable RequestCatch flag that starts true, so a
 * handler must clear it explicitly to change the default.
 */
using System;

namespace ObnoLia
{
	public class CommandUnhandledExceptionFilterEventArgs : EventArgs
	{
		private bool m_RequestCatch;
		private Exception m_Exception;

		public CommandUnhandledExceptionFilterEventArgs(Exception exception)
		{
			m_Exception = exception;
			m_RequestCatch = true;
		}

		public Exception Exception
		{
			get { return m_Exception; }
		}

		public bool RequestCatch
		{
			get { return m_RequestCatch; }
			set { m_RequestCatch = value; }
		}
	}
}
