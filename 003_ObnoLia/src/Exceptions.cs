/*
 * Defines an exception that carries an extended error message beside the usual one. It also
 * defines two event-argument types over an exception: one lets handlers mark the exception as
 * Handled, and the other exposes a settable RequestCatch flag.
 */
using System;
namespace ObnoLia
{
public class ExecuteException : System.Exception
{
	private string m_ExtendedErrorMessage;
	/// <summary>
	/// Uses empty strings, not null, for both messages.
	/// </summary>
	public ExecuteException() : this(string.Empty, string.Empty, null)
	{
	}
	public ExecuteException(string message, string extendedErrorMessage) : this(message, extendedErrorMessage, null)
	{
	}
	public ExecuteException(string message, string extendedErrorMessage, Exception innerException) : base(message, innerException)
	{
		m_ExtendedErrorMessage = extendedErrorMessage;
	}
	public string ExtendedErrorMessage
	{
		get
		{
			return m_ExtendedErrorMessage;
		}
	}
}
public class CommandUnhandledExceptionEventArgs : System.EventArgs
{
	/// <summary>
	/// Handled keeps its false default until a handler sets it.
	/// </summary>
	private bool m_Handled;
	private System.Exception m_Exception;
	public CommandUnhandledExceptionEventArgs(System.Exception exception)
	{
		m_Exception = exception;
	}
	public System.Exception Exception
	{
		get
		{
			return m_Exception;
		}
	}
	public bool Handled
	{
		get
		{
			return m_Handled;
		}
		set
		{
			m_Handled = value;
		}
	}
}
public class CommandUnhandledExceptionFilterEventArgs : System.EventArgs
{
	private bool m_RequestCatch;
	private System.Exception m_Exception;
	public CommandUnhandledExceptionFilterEventArgs(System.Exception exception)
	{
		m_Exception = exception;
		// RequestCatch starts true, whereas Handled in the previous type starts false.
		m_RequestCatch = true;
	}
	public System.Exception Exception
	{
		get
		{
			return m_Exception;
		}
	}
	public bool RequestCatch
	{
		get
		{
			return m_RequestCatch;
		}
		set
		{
			m_RequestCatch = value;
		}
	}
}
}
