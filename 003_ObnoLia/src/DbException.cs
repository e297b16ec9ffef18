/*
 * Serializable error record holding a message and an extended error message, both null until set;
 * Clone returns a shallow copy that shares only the immutable strings.
 */
using System;
using System.Runtime.Serialization;
namespace ObnoLia
{
[DataContract]
public class DbException : System.ICloneable
{
	private string m_Message;
	private string m_ExtendedErrorMessage;
	public DbException()
	{
	}
	[DataMember]
	public string Message
	{
		get
		{
			return m_Message;
		}
		set
		{
			m_Message = value;
		}
	}
	[DataMember]
	public string ExtendedErrorMessage
	{
		get
		{
			return m_ExtendedErrorMessage;
		}
		set
		{
			m_ExtendedErrorMessage = value;
		}
	}
	public object Clone()
	{
		return MemberwiseClone();
	}
}
}
