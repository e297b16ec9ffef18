/*
 * Event data that carries a MetaRequest, an integer count and a user state object, each stored as
 * given and exposed read-only.
 */
using System;
namespace ObnoLia
{
public class CommandExecuteEventArgs : EventArgs
{
	private object m_State;
	private int m_Count;
	private MetaRequest m_Command;
	public CommandExecuteEventArgs(MetaRequest command, int count, object state)
	{
		m_Command = command;
		m_Count = count;
		m_State = state;
	}
	public int Count
	{
		get
		{
			return m_Count;
		}
	}
	public MetaRequest Command
	{
		get
		{
			return m_Command;
		}
	}
	public object UserState
	{
		get
		{
			return m_State;
		}
	}
}
}
