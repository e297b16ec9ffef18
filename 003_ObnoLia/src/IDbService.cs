/*
 * WCF service contract for remote database access, serialized with XmlSerializer. A client opens a
 * connection to get a numeric id, then passes that id to GetState, Execute, Read, Cancel and
 * Close, while OpenExecute opens and executes in one call. Most operations appear twice, as a
 * Begin/End pair and as a synchronous method with the same Action, and WCF merges each pair and
 * its synchronous twin into one operation.
 */
using System;
using System.ServiceModel;

namespace ObnoLia
{
    [ServiceContract(
        Namespace = "ObnoLia",
        Name = "ObnoLia",
        ConfigurationName = "ObnoLia.IDbService")]
    [XmlSerializerFormat()]
    public interface IDbService
    {
        #region Svcutil.exe required method signatures

        /// <summary>
        /// For the asynchronous pattern each Begin method must end with an AsyncCallback and a
        /// state object, and its End method takes only the IAsyncResult; WCF pairs them by the
        /// shared name.
        /// </summary>
        [XmlSerializerFormat]
        [OperationContract(
            AsyncPattern = true,
            Action = "ObnoLia/IDbService/CheckAccess",
            ReplyAction = "ObnoLia/IDbService/CheckAccessResponse")]
        IAsyncResult BeginCheckAccess(
            string command,
            AsyncCallback callback,
            object state);

        bool EndCheckAccess(IAsyncResult result);
    
        [XmlSerializerFormat]
        [OperationContract(
            AsyncPattern = true,
            Action = "ObnoLia/IDbService/Open",
            ReplyAction = "ObnoLia/IDbService/OpenResponse")]
        IAsyncResult BeginOpen(
            MetaConnection connection, 
            AsyncCallback callback,
            object state);
        
        /// <summary>
        /// Yields the connection id that the id-based operations expect.
        /// </summary>
        ulong EndOpen(IAsyncResult result);
        
        [XmlSerializerFormat]
        [OperationContract(
            AsyncPattern = true,
            Action = "ObnoLia/IDbService/GetState",
            ReplyAction = "ObnoLia/IDbService/GetStateResponse")]
        IAsyncResult BeginGetState(
            ulong id,
            AsyncCallback callback,
            object state);
    
        DbState EndGetState(IAsyncResult result);

        [XmlSerializerFormat]
        [OperationContract(
            AsyncPattern = true,
            Action = "ObnoLia/IDbService/Execute",
            ReplyAction = "ObnoLia/IDbService/ExecuteResponse")]
        IAsyncResult BeginExecute(
            ulong id, 
            MetaCommand command,
            AsyncCallback callback,
            object state);
        
        DbResult EndExecute(IAsyncResult result);
        
        [XmlSerializerFormat]
        [OperationContract(
            AsyncPattern = true,
            Action = "ObnoLia/IDbService/OpenExecute",
            ReplyAction = "ObnoLia/IDbService/OpenExecuteResponse")]
        IAsyncResult BeginOpenExecute(
            MetaConnection connection, 
            MetaCommand command,
            AsyncCallback callback,
            object state);
        
        DbResult EndOpenExecute(IAsyncResult result);

        [XmlSerializerFormat]
        [OperationContract(
            AsyncPattern = true,
            Action = "ObnoLia/IDbService/Read",
            ReplyAction = "ObnoLia/IDbService/ReadResponse")]
        IAsyncResult BeginRead(
            ulong id, 
            AsyncCallback callback,
            object state);
        
        DbResult EndRead(IAsyncResult result);

        /// <summary>
        /// One-way, so there is no ReplyAction and EndCancel returns void; the client gets no reply
        /// for this call.
        /// </summary>
        [XmlSerializerFormat]
        [OperationContract(
            AsyncPattern = true,
            IsOneWay = true,
            Action = "ObnoLia/IDbService/Cancel")]
        IAsyncResult BeginCancel(
            ulong id, 
            bool returnData,
            AsyncCallback callback,
            object state);
        
        void EndCancel(IAsyncResult result);

        /// <summary>
        /// Also one-way, so it has no ReplyAction and EndClose returns void.
        /// </summary>
        [XmlSerializerFormat]
        [OperationContract(
            AsyncPattern = true,
            IsOneWay = true,
            Action = "ObnoLia/IDbService/Close")]
        IAsyncResult BeginClose(
            ulong id, 
            bool returnData,
            AsyncCallback callback,
            object state);
        
        void EndClose(IAsyncResult result);

        #endregion

        /// <summary>
        /// Action and ReplyAction must stay identical to those of BeginCheckAccess, since both
        /// forms describe the same operation.
        /// </summary>
        [XmlSerializerFormat]
        [OperationContract(
            Action = "ObnoLia/IDbService/CheckAccess",
            ReplyAction = "ObnoLia/IDbService/CheckAccessResponse")]
        bool CheckAccess(string command);

        /// <summary>
        /// Returns the id that GetState, Execute, Read, Cancel and Close later expect.
        /// </summary>
        [XmlSerializerFormat]
        [OperationContract(
            Action = "ObnoLia/IDbService/Open",
            ReplyAction = "ObnoLia/IDbService/OpenResponse")]
        ulong Open(MetaConnection connection);
        
        /// <summary>
        /// The result is a flag set and may combine values, such as Open with Executing.
        /// </summary>
        [XmlSerializerFormat]
        [OperationContract(
            Action = "ObnoLia/IDbService/GetState",
            ReplyAction = "ObnoLia/IDbService/GetStateResponse")]
        DbState GetState(ulong id);

        [XmlSerializerFormat]
        [OperationContract(
            Action = "ObnoLia/IDbService/Execute",
            ReplyAction = "ObnoLia/IDbService/ExecuteResponse")]
        DbResult Execute(ulong id, MetaCommand command);
        
        /// <summary>
        /// Takes a MetaConnection instead of an id, so no separate Open call is needed first.
        /// </summary>
        [XmlSerializerFormat]
        [OperationContract(
            Action = "ObnoLia/IDbService/OpenExecute",
            ReplyAction = "ObnoLia/IDbService/OpenExecuteResponse")]
        DbResult OpenExecute(MetaConnection connection, MetaCommand command);

        /// <summary>
        /// Takes only an id and no command, and answers with a DbResult like Execute.
        /// </summary>
        [XmlSerializerFormat]
        [OperationContract(
            Action = "ObnoLia/IDbService/Read",
            ReplyAction = "ObnoLia/IDbService/ReadResponse")]
        DbResult Read(ulong id);

        /// <summary>
        /// One-way, so the client call returns once the message is sent, without waiting for the
        /// service to act, and no service fault comes back.
        /// </summary>
        [XmlSerializerFormat]
        [OperationContract(
            IsOneWay = true,
            Action = "ObnoLia/IDbService/Cancel")]
        void Cancel(ulong id, bool returnData);

        /// <summary>
        /// One-way as well, which WCF allows only with a void return; the client does not learn
        /// when the close has finished.
        /// </summary>
        [XmlSerializerFormat]
        [OperationContract(
            IsOneWay = true,
            Action = "ObnoLia/IDbService/Close")]
        void Close(ulong id, bool returnData);
        
        /// <summary>
        /// Synchronous only: neither this nor GetProviders has a Begin/End pair.
        /// </summary>
        [XmlSerializerFormat]
        [OperationContract(
            Action = "ObnoLia/IDbService/GetRoles",
            ReplyAction = "ObnoLia/IDbService/GetRolesResponse")]
        string[] GetRoles();
        
        [XmlSerializerFormat]
        [OperationContract(
            Action = "ObnoLia/IDbService/GetProviders",
            ReplyAction = "ObnoLia/IDbService/GetProvidersResponse")]
        string[] GetProviders();
    }
}
