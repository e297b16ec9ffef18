using System.ServiceModel;

namespace ObnoLia {
    /// <summary>
    /// Defines a service contract.
    /// </summary>
    [ServiceContract(Namespace = "ObnoLia",SessionMode = SessionMode.Allowed)]
    [XmlSerializerFormat]
    public interface IDbService {
        [OperationContract]
        bool CheckAccess(string command);

        [OperationContract]
        long Open(MetaConnection connection);

        [OperationContract]
        DbState GetState(long id);

        [OperationContract]
        DbResult Execute(long id, MetaCommand command);

        /// <summary>
        /// Opens and executes in a single call, with no session id returned to read further
        /// batches.
        /// </summary>
        [OperationContract]
        DbResult OpenExecute(MetaConnection connection, MetaCommand command);

        /// <summary>
        /// Fetches the next batch of results for an open session.
        /// </summary>
        [OperationContract]
        DbResult Read(long id);

        /// <summary>
        /// One-way: the client gets no reply or fault, so it has to call GetState or Read to see
        /// the outcome.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void Cancel(long id, bool returnData);

        [OperationContract(IsOneWay = true)]
        void Close(long id, bool returnData);

        [OperationContract]
        string[] GetRoles();

        [OperationContract]
        string[] GetProviders();

    }
}
