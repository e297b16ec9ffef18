/*
 * Event data wrapping an exception with a settable Handled flag, which starts false because it is
 * never assigned in the constructor.
 */
using System;

namespace ObnoLia
{
	public class CommandUnhandledExceptionEventArgs : EventArgs
	{
		private bool m_Handled;
		private Exception m_Exception;
		
		public CommandUnhandledExceptionEventArgs(Exception exception)
		{
			m_Exception = exception;
		}

		public Exception Exception
		{
			get { return m_Exception; }
		}

		public bool Handled
		{
			get { return m_Handled; }
			set { m_Handled = value; }
		}
	}
}
