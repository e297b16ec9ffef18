/*
 * Enumerates transaction actions; None, listed first, is the default value zero.
 */
namespace ObnoLia {
    /// <summary>
    /// Transaction actions.
    /// </summary>
	public enum DbTransaction {
        None,
        Begin,
        Commit,
        Rollback,
        Metabase,
        Independent,
        MultipleCommit
    }
}
