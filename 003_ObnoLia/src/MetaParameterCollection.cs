using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace ObnoLia
{
	public class MetaParameterCollection : List<MetaParameter>, INotifyPropertyChanged, ICloneable
	{
		#region Constructors

		/// <summary>
		/// Initializes a new instance of the <see cref="MetaParameterCollection"/> class.
		/// </summary>
		public MetaParameterCollection()
			: base()
		{
		}

		#region INotifyPropertyChanged Members

		/// <summary>
		/// Occurs when a property value changes.
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged;

		#endregion

		#endregion

		/// <summary>
		/// Add a range of Parameters.
		/// </summary>
		/// <param name="values"></param>
		public void AddRange(MetaParameter[] values)
		{
			// The array goes straight into the list and no PropertyChanged is raised.
			base.AddRange(values);
		}

		/// <summary>
		/// Notifies the property changed.
		/// </summary>
		/// <param name="property">The property.</param>
		protected void NotifyPropertyChanged(string property)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(property));
			}
		}


		#region ICloneable Members

		/// <summary>
		/// Clones this instance.
		/// </summary>
		public Object Clone()
		{
			MetaParameterCollection param = new MetaParameterCollection();
			foreach (MetaParameter item in this)
			{
				// Each item is cloned, so the copy holds its own parameters without their
				// handlers.
				param.Add((MetaParameter)item.Clone());
			}
			return param;
		}

		#endregion

		#region Internal Methods

		/// <summary>
		/// We Do not want to pass output paramters nor null parameters
		/// </summary>
		internal MetaParameter[] GetParameters()
		{
			List<MetaParameter> param = new List<MetaParameter>(Count);

			foreach (MetaParameter item in this)
			{
				// Only a reference-null Value is dropped; DBNull.Value still passes. For example,
				// items {output, null, DBNull} yield just the DBNull one. List order is kept.
				if (!item.Output && item.Value != null)
				{
					param.Add(item);
				}
			}

			return param.ToArray();
		}
		#endregion

		#region Public Properties

		/// <summary>
		/// Gets a paramter by Name.
		/// </summary>
		public MetaParameter this[string parameterName]
		{
			get
			{
				// A null or empty name returns null without scanning.
				if (!string.IsNullOrEmpty(parameterName))
				{
					foreach (MetaParameter parameter in this)
					{
						// The comparison is case- and culture-sensitive, and the first match wins,
						// so later duplicates are never returned.
						if (string.Compare(parameter.Name, parameterName) == 0)
						{
							return parameter;
						}
					}
				}
				return null;
			}
			set
			{
				// Assigning null is ignored.
				if (value != null)
				{
					for (int index = 0; index < Count; index++)
					{
						if (string.Compare(this[index].Name, parameterName) == 0)
						{
							// The first matching slot is replaced; the new item keeps its own
							// Name, since the key only picks the slot.
							this[index] = value;
                            return;
						}
					}
                    // When no name matches, the item is appended.
                    Add(value);
                }
			}
		}
		#endregion
	}
}
