/*
 * Powers-of-two values allow bitwise combination, though no Flags attribute is set.
 */
namespace ObnoLia
{
    public enum RunBehavior
    {
        CheckAccess = 1,
        Open        = 2,
        Execute     = 4,
        Commit      = 8,
        Rollback    = 16,
        OnIdle      = 32
    }
}
