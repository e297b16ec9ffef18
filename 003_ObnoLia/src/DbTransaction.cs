/*
 * Transaction mode for one command; values are exclusive, not flags.
 */
namespace ObnoLia
{
    public enum DbTransaction
    {
        None        = 0,

        Begin       = 1,
        Commit      = 2,
        Rollback    = 3,
        Metabase    = 4,
        Independent = 5,
        MultipleCommit = 6
    }
}
