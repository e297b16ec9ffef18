/*
 * Declares a WCF service contract for remote database sessions. Open returns a long session id
 * that GetState, Execute, Read, Cancel and Close then take, while OpenExecute opens a connection
 * and runs a command in one call. Every operation uses XmlSerializer formatting.
 */
using System.ServiceModel;

namespace ObnoLia {
    /// <summary>
    /// Defines a service contract.
    /// </summary>
    [ServiceContract(Namespace = "ObnoLia",SessionMode = SessionMode.Allowed)]
    [XmlSerializerFormat]
    public interface IDbService {
        [OperationContract, XmlSerializerFormat]
        bool CheckAccess(string command);

        [OperationContract, XmlSerializerFormat]
        long Open(MetaConnection connection);

        [OperationContract, XmlSerializerFormat]
        DbState GetState(long id);

        [OperationContract, XmlSerializerFormat]
        DbResult Execute(long id, MetaCommand command);

        [OperationContract, XmlSerializerFormat]
        DbResult OpenExecute(MetaConnection connection, MetaCommand command);

        [OperationContract, XmlSerializerFormat]
        DbResult Read(long id);

        /// <summary>
        /// One-way, so the client receives no reply or service fault from this call.
        /// </summary>
        [OperationContract(IsOneWay = true), XmlSerializerFormat]
        void Cancel(long id, bool returnData);

        /// <summary>
        /// One-way like Cancel: the client gets no confirmation or fault from closing.
        /// </summary>
        [OperationContract(IsOneWay = true), XmlSerializerFormat]
        void Close(long id, bool returnData);

        [OperationContract, XmlSerializerFormat]
        string[] GetRoles();

        [OperationContract, XmlSerializerFormat]
        string[] GetProviders();

    }
}
