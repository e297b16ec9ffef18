using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;

namespace ObnoLia
{
	/// <summary>
	/// The parameters of a assembly command, in the order they are passed to the called method.
	/// </summary>
	public class AssemblyParameterCollection : DbParameterCollection
	{
		private List<System.Data.Common.DbParameter> m_Items = new List<System.Data.Common.DbParameter>();

		public override int Count
		{
			get { return m_Items.Count; }
		}

		public override object SyncRoot
		{
			get { return ((ICollection)m_Items).SyncRoot; }
		}

		public override int Add(object value)
		{
			m_Items.Add((AssemblyParameter)value);
			return m_Items.Count - 1;
		}

		public override void AddRange(Array values)
		{
			foreach (object value in values)
			{
				Add(value);
			}
		}

		public override void Clear()
		{
			m_Items.Clear();
		}

		public override bool Contains(object value)
		{
			return m_Items.Contains((System.Data.Common.DbParameter)value);
		}

		public override bool Contains(string value)
		{
			return IndexOf(value) >= 0;
		}

		public override void CopyTo(Array array, int index)
		{
			((ICollection)m_Items).CopyTo(array, index);
		}

		public override IEnumerator GetEnumerator()
		{
			return m_Items.GetEnumerator();
		}

		public override int IndexOf(object value)
		{
			return m_Items.IndexOf((System.Data.Common.DbParameter)value);
		}

		public override int IndexOf(string parameterName)
		{
			return m_Items.FindIndex(item => item.ParameterName == parameterName);
		}

		public override void Insert(int index, object value)
		{
			m_Items.Insert(index, (AssemblyParameter)value);
		}

		public override void Remove(object value)
		{
			m_Items.Remove((System.Data.Common.DbParameter)value);
		}

		public override void RemoveAt(int index)
		{
			m_Items.RemoveAt(index);
		}

		public override void RemoveAt(string parameterName)
		{
			m_Items.RemoveAt(GetIndex(parameterName));
		}

		protected override System.Data.Common.DbParameter GetParameter(int index)
		{
			return m_Items[index];
		}

		protected override System.Data.Common.DbParameter GetParameter(string parameterName)
		{
			return m_Items[GetIndex(parameterName)];
		}

		protected override void SetParameter(int index, System.Data.Common.DbParameter value)
		{
			m_Items[index] = (AssemblyParameter)value;
		}

		protected override void SetParameter(string parameterName, System.Data.Common.DbParameter value)
		{
			m_Items[GetIndex(parameterName)] = (AssemblyParameter)value;
		}

		private int GetIndex(string parameterName)
		{
			int index = IndexOf(parameterName);
			if (index < 0)
			{
				throw new IndexOutOfRangeException("The parameter " + parameterName + " is not in the collection.");
			}
			return index;
		}
	}
}
