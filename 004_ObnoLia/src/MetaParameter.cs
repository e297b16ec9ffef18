/*
 * Named, serializable command parameter whose Value setter raises PropertyChanged. Name changes
 * raise nothing. Output is internal and has no DataMember, so it is not serialized.
 * MetaParameterCollection.GetParameters reads it to leave output parameters out.
 */
using System;
using System.Xml.Serialization;
using System.Runtime.Serialization;
using System.ComponentModel;

namespace ObnoLia
{
	[DataContract]
	[KnownType(typeof(DbParameter))]
	[XmlInclude(typeof(DbParameter))]
	[KnownType(typeof(DBNull))]
	[XmlInclude(typeof(DBNull))]
	public class MetaParameter : INotifyPropertyChanged
	{
		private string m_Name;
		private object m_Value;
		private bool m_Output;

		public MetaParameter()
		{
		}
		
		public MetaParameter(string name) : this(name, null) { }
		
		public MetaParameter(string name, object value)
		{
			m_Name = name;
			// Goes through the property rather than the field, but no handler can be attached yet
			// during construction, so no notification reaches anyone.
			Value = value;
		}

		[DataMember]
		public string Name
		{
			get { return m_Name; }
			set { m_Name = value; }
		}

		[DataMember]
		public object Value
		{
			get
			{
				return m_Value;
			}
			set
			{
				m_Value = value;
				NotifyPropertyChanged("Value");
			}
		}

		/// <summary>
		/// Marks a parameter that GetParameters in MetaParameterCollection excludes from the array
		/// it builds.
		/// </summary>
		internal bool Output
		{
			get { return m_Output; }
			set { m_Output = value; }
		}

		public event PropertyChangedEventHandler PropertyChanged;
		
		/// <summary>
		/// The event is read once into the check and again for the call, so a handler removed on
		/// another thread between the two can leave it null.
		/// </summary>
		protected void NotifyPropertyChanged(string property)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(property));
			}
		}

	}
}
