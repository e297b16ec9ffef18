/*
 * Declares the remote service contract that clients call through the Begin/End asynchronous
 * pattern, with XML serialization for messages. BeginOpen yields a ulong id for an opened
 * connection, and GetState, Execute, Read, Cancel and Close take that id to act on the same
 * session. OpenExecute combines opening and executing in a single call. Cancel and Close are
 * one-way, so no reply message comes back and their End methods return nothing.
 */
namespace ObnoLia
{
    using System;
    using System.ServiceModel;

    /// <summary>
    /// Changing Namespace, Name or the Action strings changes the wire contract, and clients and
    /// server must agree on them.
    /// </summary>
    [ServiceContract(Namespace = "ObnoLia", Name = "ObnoLia", ConfigurationName = "ObnoLia.IDbService")]
    [XmlSerializerFormat]
    public interface IDbService
    {
        [OperationContract(AsyncPattern = true, Action = "ObnoLia/IDbService/CheckAccess", ReplyAction = "ObnoLia/IDbService/CheckAccessResponse")]
        IAsyncResult BeginCheckAccess(string command, AsyncCallback callback, object state);

        bool EndCheckAccess(IAsyncResult result);

        [OperationContract(AsyncPattern = true, Action = "ObnoLia/IDbService/Open", ReplyAction = "ObnoLia/IDbService/OpenResponse")]
        IAsyncResult BeginOpen(MetaConnection connection, AsyncCallback callback, object state);

        ulong EndOpen(IAsyncResult result);

        [OperationContract(AsyncPattern = true, Action = "ObnoLia/IDbService/GetState", ReplyAction = "ObnoLia/IDbService/GetStateResponse")]
        IAsyncResult BeginGetState(ulong id, AsyncCallback callback, object state);

        DbState EndGetState(IAsyncResult result);

        [OperationContract(AsyncPattern = true, Action = "ObnoLia/IDbService/Execute", ReplyAction = "ObnoLia/IDbService/ExecuteResponse")]
        IAsyncResult BeginExecute(ulong id, MetaCommand command, AsyncCallback callback, object state);

        DbResult EndExecute(IAsyncResult result);

        [OperationContract(AsyncPattern = true, Action = "ObnoLia/IDbService/OpenExecute", ReplyAction = "ObnoLia/IDbService/OpenExecuteResponse")]
        IAsyncResult BeginOpenExecute(MetaConnection connection, MetaCommand command, AsyncCallback callback, object state);

        DbResult EndOpenExecute(IAsyncResult result);

        /// <summary>
        /// Read takes only the session id, so it fetches further results from a command already
        /// started on that session.
        /// </summary>
        [OperationContract(AsyncPattern = true, Action = "ObnoLia/IDbService/Read", ReplyAction = "ObnoLia/IDbService/ReadResponse")]
        IAsyncResult BeginRead(ulong id, AsyncCallback callback, object state);

        DbResult EndRead(IAsyncResult result);

        /// <summary>
        /// Being one-way, a Cancel sent to the server cannot report a failure back to the caller.
        /// </summary>
        [OperationContract(AsyncPattern = true, IsOneWay = true, Action = "ObnoLia/IDbService/Cancel")]
        IAsyncResult BeginCancel(ulong id, bool returnData, AsyncCallback callback, object state);

        void EndCancel(IAsyncResult result);

        [OperationContract(AsyncPattern = true, IsOneWay = true, Action = "ObnoLia/IDbService/Close")]
        IAsyncResult BeginClose(ulong id, bool returnData, AsyncCallback callback, object state);

        void EndClose(IAsyncResult result);
    }
}
