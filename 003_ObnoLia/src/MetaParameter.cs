using System;
using System.Data.Common;
using System.Runtime.Serialization;
using System.ComponentModel;
using System.Xml.Serialization;

namespace ObnoLia
{
	/// <summary>
	/// Represents an parameter to a database SP or query.
	/// </summary>
	[KnownType(typeof(DbParameter))]
	[XmlInclude(typeof(DbParameter))]
	[DataContract]
	[KnownType(typeof(DBNull))]
	[XmlInclude(typeof(DBNull))]
	[XmlType(Namespace = "ObnoLia")]
    public class MetaParameter:  INotifyPropertyChanged, ICloneable
	{
		#region Contructors

		/// <summary>
		/// Initializes a new instance of the <see cref="MetaParameter"/> class.
		/// </summary>
		public MetaParameter()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="MetaParameter"/> class.
		/// </summary>
		/// <param name="name">Name.</param>
		public MetaParameter(string name):this( name, null)
		{
			
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="MetaParameter"/> class.
		/// </summary>
		/// <param name="name">Name.</param>
		/// <param name="value">Value.</param>
		public MetaParameter(string name, Object value)
		{
			// Name is stored directly, but Value goes through its setter; the new instance has no
			// subscribers yet, so no change event reaches anyone.
			m_Name = name;
			Value = value;
		}


		#endregion

		#region Properties

		/// <summary>
		/// Gets or sets the name.
		/// </summary>
		/// <value>The name.</value>
		[DataMember]
		public string Name
		{
			get
			{
				return m_Name;
			}
			set
			{
				m_Name = value;
			}
		}

		/// <summary>
		/// Gets or sets the value.
		/// </summary>
		/// <value>The value.</value>
		[DataMember]
		public Object Value
		{
			get
			{
				return m_Value;
			}
			set
			{
				m_Value = value;
				// Only Value raises PropertyChanged; Name and Output change silently.
				NotifyPropertyChanged("Value");
			}
		}

		/// <summary>
		/// Gets or sets a value indicating whether this <see cref="MetaParameter"/> is output.
		/// </summary>
		/// <value><c>true</c> if output; otherwise, <c>false</c>.</value>
		internal bool Output
		{
			get
			{
				// Output carries no DataMember attribute, so it is not part of the data contract.
				return m_Output;
			}
			set
			{
				m_Output = value;
			}
		}

		#endregion
		#region INotifyPropertyChanged Members

		/// <summary>
		/// Occurs when property changed.
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged;

		#endregion
		#region ICloneable Members

		/// <summary>
		/// Clone this instance.
		/// </summary>
		public Object Clone()
		{
			// MemberwiseClone is shallow: a reference-type Value is shared with the original, and
			// the event's handlers are copied along.
			MetaParameter param = (MetaParameter)MemberwiseClone();
			// Cleared so that changes on the copy never notify the original's subscribers.
			param.PropertyChanged = null;
			return param;
		}
		#endregion

		#region Private Properties
		/// <summary>
		/// Notifies the property changed.
		/// </summary>
		/// <param name="property">The property.</param>
		protected void NotifyPropertyChanged(string property)
		{
			// With no subscribers the event is null and nothing is raised.
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(property));
			}
		}
		#endregion
		#region Fields

		private string m_Name;
		private Object m_Value;
		/// <summary>
		/// Parameters are inputs unless marked otherwise.
		/// </summary>
		private bool m_Output = false;

		#endregion



	}


}
