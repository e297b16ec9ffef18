/*
 * Runs a query and, when the result has no table, reads the result's XML text into a List<T>
 * through an XmlSerializer cached for each T. Fill stores the whole list without raising a change
 * notice, and NotifyFill raises it afterwards. During asynchronous runs, GetProgressState
 * deserializes each packet and Progress appends it to the collected list before raising the
 * progress event. Results that carry a table go to the base class. The Begin and Execute overloads
 * forward to the base Execute methods with DbTransaction.None, and the shorter ones pass
 * DbBehavior.Default and zeros.
 */
using System;
using System.IO;
using System.Data.Common;
using System.Threading;
using System.Collections.Generic;

using System.Xml;
using System.Xml.Serialization;

namespace ObnoLia
{
	public class MetaQRequest<T> : MetaRequest
	{
		/// <summary>
		/// Carries one packet from GetProgressState to Progress: the list to append to (null when
		/// not filling), the packet itself and the caller's state object.
		/// </summary>
		private class ProgressState
		{
			public object State;
			public List<T> Result ;
			public List<T> Packet ;
			public ProgressState(List<T> result,List<T> packet, object state)
			{
				Result = result;
				Packet = packet ; 
				State = state ;  
			}
		}
		/// <summary>
		/// Fill writes this field directly, so no notice is raised until NotifyFill; the ResultSet
		/// setter always raises one.
		/// </summary>
		private List<T> m_ResultSet = null;
		public MetaQRequest()
			:base()
		{}
		public MetaQRequest(string text)
			:base(text)
		{}
		public MetaQRequest(MetaConnection connection)
			:base(connection)
		{}

		public MetaQRequest(MetaConnection connection,string text)
			:base(connection,text)
		{}
		protected MetaQRequest(MetaConnection connection,string text, MetaParameterCollection parameters)
            : base(connection, text, parameters)
		{}

		public List<T> ResultSet
		{ 
			get
			{
				return m_ResultSet;
			}
			private set
			{
				m_ResultSet = value;
				NotifyPropertyChanged("ResultSet");
			}
		}

		/// <summary>
		/// A static field of a generic class exists once per closed T, and the key is always
		/// typeof(List&lt;T&gt;), so each dictionary holds at most one serializer; the lock keeps
		/// requests of the same T from building it twice at once.
		/// </summary>
		private static Dictionary<Type, XmlSerializer> m_XmlSerializer = new Dictionary<Type, XmlSerializer>();
		
		private List<T> Deserialize(DbResult result)
		{
			XmlSerializer serializer ;
			lock(m_XmlSerializer)
			{
				if(m_XmlSerializer.TryGetValue(typeof(List<T>),out serializer) == false)
				{
					// Only a class named Entity that derives straight from object keeps its
					// default mapping. Every other T is read from elements of type Entity, with an
					// empty namespace if T derives from object and "ObnoLia" otherwise.
					bool noNamespace = (typeof(T).BaseType == typeof(object));
					if(typeof(T).Name == "Entity" && noNamespace)
					{
						serializer = new XmlSerializer(typeof(List<T>)); 
					}
					else
					{
						XmlAttributeOverrides overrides = new XmlAttributeOverrides(); 
						overrides.Add(typeof(T), new XmlAttributes(){XmlType = new XmlTypeAttribute("Entity"){Namespace = noNamespace ? string.Empty : "ObnoLia"}}); 
						serializer = new XmlSerializer(typeof(List<T>),overrides);
					}
					m_XmlSerializer[typeof(List<T>)] = serializer;
				}
			}
			// DTDs are ignored and no resolver is set, so the reader does not fetch external
			// entities named in the result text.
			XmlReaderSettings settings = new XmlReaderSettings(){DtdProcessing = DtdProcessing.Ignore, XmlResolver = null};
			// Fill checks ResultSet for null before calling this method.
			return (List<T>)serializer.Deserialize(XmlReader.Create(new StringReader(result.ResultSet), settings));
		}

		/// <summary>
		/// A non-null ResultSet replaces any earlier list, and a null one leaves the earlier list
		/// in place.
		/// </summary>
		internal override void Fill(DbResult result)
		{
			if(result.Table != null)
			{
				base.Fill(result);
			}
			else
			{
				if(result.ResultSet != null)
				{
                    m_ResultSet = Deserialize(result);
				}
			} 
		}

		/// <summary>
		/// The notice is raised only when Fill has produced a list.
		/// </summary>
		internal override void NotifyFill()
		{
			if(m_ResultSet != null)
			{
				NotifyPropertyChanged("ResultSet");
			}
		}

		internal override void Clear()
		{
			base.Clear();
			// Goes through the property so that listeners see the reset to null.
			ResultSet = null;
		}

		internal override object GetProgressState(bool fill,DbResult result,object state)
		{
			if(result.Table == null)
			{
				// When fill is true, the packet is later appended to the current m_ResultSet; if
				// that list is still null, or fill is false, only the progress event carries the
				// packet.
				return new ProgressState(fill ? m_ResultSet : null, Deserialize(result), state);
			}
			else
			{
				return base.GetProgressState(fill, result, state);
			}
		}

		internal override void Progress(object arg)
		{
			ProgressState state = arg as ProgressState ;
			if(state != null)
			{
				if(state.Result != null)
				{
					// Guards against two appends running on the shared list at the same time.
					lock(state.Result)
					{   // Result is null if fill == false 
						state.Result.AddRange(state.Packet);
					}
				}
				OnProgressStateChanged(new ExecuteProgressChangedEventArgs(state.Packet,state.State));
			}
			else
			{
				// Any other argument comes from the base GetProgressState for table results.
				base.Progress(arg);
			}
		}

		/// <summary>
		/// Fills the result, with zero for the start, the limits and the timeout, no callback or
		/// state, and the request's own SynchronizationContext.
		/// </summary>
		public IAsyncResult BeginExecuteQuery()
		{
			return BeginExecute(RunBehavior.Execute,DbTransaction.None,DbOperation.ExecuteQuery,DbBehavior.Default,
				                 true,0,0,0,0,null,null,SynchronizationContext);
		}
		public IAsyncResult BeginExecuteQuery(bool fill, AsyncCallback callback, object state)
		{
			return BeginExecute(RunBehavior.Execute,DbTransaction.None,DbOperation.ExecuteQuery,DbBehavior.Default,
				                 fill,0,0,0,0,callback,state,SynchronizationContext);
		}
        public IAsyncResult BeginExecuteQuery(bool fill, AsyncCallback callback, object state,SynchronizationContext context)
		{
			return BeginExecute(RunBehavior.Execute,DbTransaction.None,DbOperation.ExecuteQuery,DbBehavior.Default,
				                 fill,0,0,0,0,callback,state,context);
		}

		public IAsyncResult BeginExecuteQuery(DbBehavior behavior,bool fill, int startRecord, int maxRecords, int maxRecordsPerCall, int readerTimeout, AsyncCallback callback, object state)
		{
			return BeginExecute(RunBehavior.Execute,DbTransaction.None,DbOperation.ExecuteQuery,
				                behavior,fill,startRecord,maxRecords,maxRecordsPerCall,readerTimeout,callback,state,SynchronizationContext);
		}
        public IAsyncResult BeginExecuteQuery(DbBehavior behavior, bool fill, int startRecord, int maxRecords, int maxRecordsPerCall, int readerTimeout, AsyncCallback callback, object state,SynchronizationContext context)
		{
            return BeginExecute(RunBehavior.Execute, DbTransaction.None, DbOperation.ExecuteQuery,
				                behavior,fill,startRecord,maxRecords,maxRecordsPerCall,readerTimeout,callback,state,context);
        }

		/// <summary>
		/// Runs synchronously with the same defaults and returns the bool from the base Execute.
		/// </summary>
		public bool ExecuteQuery()
		{
			return Execute(RunBehavior.Execute,DbTransaction.None,DbOperation.ExecuteQuery,DbBehavior.Default,
				                 true,0,0,0,0,null,null);
		}
		public bool ExecuteQuery(bool fill, object state)
		{
			return Execute(RunBehavior.Execute,DbTransaction.None,DbOperation.ExecuteQuery,DbBehavior.Default,
				                 fill,0,0,0,0,null,state);
		}

		public bool ExecuteQuery(DbBehavior behavior,bool fill, int startRecord, int maxRecords, int maxRecordsPerCall, int readerTimeout,object state)
		{
			return Execute(RunBehavior.Execute,DbTransaction.None,DbOperation.ExecuteQuery,behavior,
				                fill,startRecord,maxRecords,maxRecordsPerCall,readerTimeout,null,state);
		}
	}
}
