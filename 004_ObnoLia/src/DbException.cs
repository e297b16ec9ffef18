/*
 * Serializable error record with a message and an extended message; it does not derive from
 * Exception and is carried in DbResult.Exception.
 */
using System.Runtime.Serialization;

namespace ObnoLia
{
	[DataContract]
	public class DbException
	{
		private string m_Message;
		private string m_ExtendedErrorMessage;

		public DbException()
		{
		}

		[DataMember]
		public string Message
		{
			get { return m_Message; }
			set { m_Message = value; }
		}

		[DataMember]
		public string ExtendedErrorMessage
		{
			get { return m_ExtendedErrorMessage; }
			set { m_ExtendedErrorMessage = value; }
		}
	}
}
