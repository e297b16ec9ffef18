/*
 * Progress event data that carries an arbitrary packet object; the progress percentage is always
 * zero.
 */
using System.ComponentModel;
namespace ObnoLia
{
public class ExecuteProgressChangedEventArgs : ProgressChangedEventArgs
{
	private object m_Packet;
	public ExecuteProgressChangedEventArgs(object packet, object state) : base(0, state)
	{
		m_Packet = packet;
	}
	public object Packet
	{
		get
		{
			return m_Packet;
		}
	}
	public object UserState
	{
		get
		{
			return base.UserState;
		}
	}
}
}
