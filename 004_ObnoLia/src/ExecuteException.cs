/*
 * Exception carrying an ExtendedErrorMessage alongside the standard message. Every constructor
 * chains to the three-argument one, and the parameterless form uses empty strings for both
 * messages and no inner exception.
 */
using System;

namespace ObnoLia
{
	public class ExecuteException : Exception
	{
		private string m_ExtendedErrorMessage;

		public ExecuteException() : this(string.Empty, string.Empty, null) { }

		public ExecuteException(string message, string extendedErrorMessage) : this(message, extendedErrorMessage, null) { }
		
		public ExecuteException(string message, string extendedErrorMessage, Exception innerException) : base (message, innerException)
		{
			m_ExtendedErrorMessage = extendedErrorMessage;
		}

		public string ExtendedErrorMessage
		{
			get { return m_ExtendedErrorMessage; }
		}
	}
}
