/*
 * List of MetaParameter with name-based access. It adds an indexer by name that finds or replaces
 * the first matching item, and an internal filter that builds the array of input parameters.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace ObnoLia
{
	public class MetaParameterCollection : List<MetaParameter>, INotifyPropertyChanged
	{
		public MetaParameterCollection()
		{}

		/// <summary>
		/// Hides the inherited AddRange with an array-typed overload that passes straight through
		/// to List.AddRange.
		/// </summary>
		public void AddRange(MetaParameter[] values)
		{
			base.AddRange(values);
		}

		public event PropertyChangedEventHandler PropertyChanged;
		
		protected void NotifyPropertyChanged(string property)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(property));
			}
		}

		/// <summary>
		/// Builds a new array of the items that are not marked Output and whose Value is not null,
		/// keeping their order. Example: parameters a=1, b=null and output c give an array holding
		/// only a.
		/// </summary>
		internal MetaParameter[] GetParameters()
		{
			List<MetaParameter> parameters = new List<MetaParameter>(this.Count);
			foreach (MetaParameter p in this)
			{
				if(!p.Output && p.Value != null)
					parameters.Add(p);
			}
			return parameters.ToArray();
		}

		public MetaParameter this[string parameterName]
		{
			get
			{
				// A null or empty name returns null without scanning; otherwise the first item
				// with an equal case-sensitive name is returned.
				if (!String.IsNullOrEmpty(parameterName))
				{
					foreach (MetaParameter p in this)
					{
						if (String.Compare(p.Name, parameterName) == 0)
							return p;
					}
				}
				return null;
			}
			// Assigning null is ignored. Otherwise the first item with an equal name is replaced
			// in place, or the value is appended if none matches. The name is compared against
			// each item's Name, not against value.Name, so the two can differ.
			set
			{
				if(value != null)
				{
					for (int i = 0; i < Count; i++)
					{
						if (String.Compare(this[i].Name, parameterName) == 0)
						{
							this[i] = value;
							return;
						}
					}
					this.Add(value);
				}
			}
		}
	}
}
