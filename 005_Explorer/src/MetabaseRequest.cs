/*
 * A MetaRequest that, when given a command text, binds to the shared Meta.Connection. Every
 * command it builds runs under the metabase transaction, whatever transaction the caller passes.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using ObnoLia;
using List = System.Collections.Generic.List<object>;
using Query = System.Collections.Generic.Dictionary<string, ObnoLia.MetaRequest>;
using Column = System.Collections.Generic.Dictionary<string, string>;
using Columns = System.Collections.Generic.Dictionary<string, System.Collections.Generic.Dictionary<string, string>>;
namespace Explorer
{
    class MetabaseRequest: MetaRequest
    {
        public MetabaseRequest()
            : base()
        { }
        public MetabaseRequest(string text)
            : base(Meta.Connection, text)
        { }
        protected override MetaCommand GetCommand(DbTransaction transaction, DbOperation operation, DbBehavior behavior, int readerTimeout, int startRecord, int maxRecordsPerCall, int maxRecords)
        {
            // The caller's transaction argument is dropped and DbTransaction.Metabase is used in
            // its place. Operation, behavior, timeout and paging values pass through unchanged.
            return base.GetCommand(DbTransaction.Metabase, operation, behavior, readerTimeout, startRecord, maxRecordsPerCall, maxRecords);
        }
    }
}
