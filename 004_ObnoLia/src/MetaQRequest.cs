/*
 * Adds typed result rows to MetaRequest: the server's result set arrives as an XML string and is
 * deserialized into List<T>. Fill stores the rows without raising a notification, and NotifyFill
 * raises PropertyChanged for ResultSet afterwards. For partial results, GetProgressState
 * deserializes each packet into a ProgressState, and Progress appends it to the stored list when
 * filling and raises the progress event. The BeginExecuteQuery overloads all start an ExecuteQuery
 * operation with no transaction through the base BeginExecute.
 */
namespace ObnoLia
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Threading;
    using System.Xml.Serialization;

    public class MetaQRequest<T> : MetaRequest
    {
        /// <summary>
        /// Static in a generic class, so each closed MetaQRequest&lt;T&gt; has its own dictionary,
        /// shared by all instances of that T.
        /// </summary>
        private static Dictionary<Type, XmlSerializer> m_XmlSerializer = new Dictionary<Type, XmlSerializer>();

        private List<T> m_ResultSet;

        public MetaQRequest()
        {
        }

        public MetaQRequest(string text)
            : base(text)
        {
        }

        public MetaQRequest(MetaConnection connection)
            : base(connection)
        {
        }

        public MetaQRequest(MetaConnection connection, string text)
            : base(connection, text)
        {
        }

        protected MetaQRequest(MetaConnection connection, string text, MetaParameterCollection parameters)
            : base(connection, text, parameters)
        {
        }

        public List<T> ResultSet
        {
            get
            {
                return m_ResultSet;
            }

            // Only Clear goes through this setter; Fill writes the field directly so that the
            // notification can wait for NotifyFill.
            private set
            {
                m_ResultSet = value;
                NotifyPropertyChanged("ResultSet");
            }
        }

        private List<T> Deserialize(DbResult result)
        {
            XmlSerializer xmlSerializer;
            // The lock keeps concurrent first calls from racing on the dictionary; building a
            // serializer, overrides included, happens once per T and is reused afterwards.
            lock (m_XmlSerializer)
            {
                if (!m_XmlSerializer.TryGetValue(typeof(List<T>), out xmlSerializer))
                {
                    // A T whose BaseType is object counts as having no namespace. An interface T
                    // has a null BaseType and so takes the ObnoLia namespace.
                    bool noNamespace = typeof(T).BaseType == typeof(object);
                    // Only a type already named Entity and deriving straight from object matches
                    // the expected XML without overrides.
                    if (typeof(T).Name == "Entity" && noNamespace)
                    {
                        xmlSerializer = new XmlSerializer(typeof(List<T>));
                    }
                    else
                    {
                        // Any other T is renamed to the XML type Entity, so every row type reads
                        // the same element name; derived types keep the ObnoLia namespace.
                        XmlAttributeOverrides attributeOverride = new XmlAttributeOverrides();
                        attributeOverride.Add(typeof(T), new XmlAttributes { XmlType = new XmlTypeAttribute("Entity") { Namespace = noNamespace ? string.Empty : "ObnoLia" } });
                        xmlSerializer = new XmlSerializer(typeof(List<T>), attributeOverride);
                    }

                    m_XmlSerializer[typeof(List<T>)] = xmlSerializer;
                }
            }

            // result.ResultSet holds the XML text; no null check happens here, so callers must
            // ensure it is set.
            return (List<T>)xmlSerializer.Deserialize(new StringReader(result.ResultSet));
        }

        /// <summary>
        /// A result with no result set leaves the current rows untouched, so an earlier list
        /// survives.
        /// </summary>
        internal override void Fill(DbResult result)
        {
            if (result.ResultSet != null)
            {
                m_ResultSet = Deserialize(result);
            }
        }

        /// <summary>
        /// Notifies only when rows exist, so a request that never received a result set raises
        /// nothing.
        /// </summary>
        internal override void NotifyFill()
        {
            if (m_ResultSet != null)
            {
                NotifyPropertyChanged("ResultSet");
            }
        }

        /// <summary>
        /// Setting through the property raises PropertyChanged for ResultSet after the base state
        /// is cleared.
        /// </summary>
        internal override void Clear()
        {
            base.Clear();
            this.ResultSet = null;
        }

        /// <summary>
        /// Carries one progress packet to Progress: the list to append to (or null), the
        /// deserialized packet, and the caller's state.
        /// </summary>
        class ProgressState
        {
            public object State;
            public List<T> Result;
            public List<T> Packet;

            public ProgressState(List<T> result, List<T> packet, object state)
            {
                this.Result = result;
                this.Packet = packet;
                this.State = state;
            }
        }

        /// <summary>
        /// When fill is false, Result is null and Progress only reports the packet. When fill is
        /// true but no rows exist yet, Result is still null and nothing is appended.
        /// </summary>
        internal override object GetProgressState(bool fill, DbResult result, object state)
        {
            return new ProgressState(fill ? m_ResultSet : null, Deserialize(result), state);
        }

        internal override void Progress(object arg)
        {
            ProgressState progressState = arg as ProgressState;
            if (progressState != null)
            {
                if (progressState.Result != null)
                {
                    // Locks the list itself, so a consumer reading ResultSet can lock the same
                    // object while packets arrive.
                    lock (progressState.Result)
                    {
                        progressState.Result.AddRange(progressState.Packet);
                    }
                }

                // The event carries only the new packet, not the accumulated list.
                this.OnProgressStateChanged(new ExecuteProgressChangedEventArgs(progressState.Packet, progressState.State));
                return;
            }

            // Arguments that are not a ProgressState belong to the base request and are handled
            // there.
            base.Progress(arg);
        }

        /// <summary>
        /// Shorthand that fills ResultSet, passes zero for start, limits and reader timeout, and
        /// has no callback; it uses this request's SynchronizationContext.
        /// </summary>
        public IAsyncResult BeginExecuteQuery()
        {
            return base.BeginExecute(RunBehavior.Execute, DbTransaction.None, DbOperation.ExecuteQuery, DbBehavior.Default, true, 0, 0, 0, 0, null, null, this.SynchronizationContext);
        }

        public IAsyncResult BeginExecuteQuery(bool fill, AsyncCallback callback, object state)
        {
            return base.BeginExecute(RunBehavior.Execute, DbTransaction.None, DbOperation.ExecuteQuery, DbBehavior.Default, fill, 0, 0, 0, 0, callback, state, this.SynchronizationContext);
        }

        public IAsyncResult BeginExecuteQuery(bool fill, AsyncCallback callback, object state, SynchronizationContext context)
        {
            return base.BeginExecute(RunBehavior.Execute, DbTransaction.None, DbOperation.ExecuteQuery, DbBehavior.Default, fill, 0, 0, 0, 0, callback, state, context);
        }

        /// <summary>
        /// Arguments reach BeginExecute in the same order as declared here, so startRecord comes
        /// before maxRecords and maxRecordsPerCall.
        /// </summary>
        public IAsyncResult BeginExecuteQuery(DbBehavior behavior, bool fill, int startRecord, int maxRecords, int maxRecordsPerCall, int readerTimeout, AsyncCallback callback, object state)
        {
            return base.BeginExecute(RunBehavior.Execute, DbTransaction.None, DbOperation.ExecuteQuery, behavior, fill, startRecord, maxRecords, maxRecordsPerCall, readerTimeout, callback, state, this.SynchronizationContext);
        }

        public IAsyncResult BeginExecuteQuery(DbBehavior behavior, bool fill, int startRecord, int maxRecords, int maxRecordsPerCall, int readerTimeout, AsyncCallback callback, object state, SynchronizationContext context)
        {
            return base.BeginExecute(RunBehavior.Execute, DbTransaction.None, DbOperation.ExecuteQuery, behavior, fill, startRecord, maxRecords, maxRecordsPerCall, readerTimeout, callback, state, context);
        }
    }
}
