using System;

namespace ObnoLia {
    /// <summary>
    /// State of a database session.
    /// </summary>
    [Flags]
    public enum DbState {
        /// <summary>
        /// Values are distinct bits, so a session can carry several at once, such as Open |
        /// Executing | Transaction.
        /// </summary>
        Open        = 0x0001,
        Closed      = 0x0002,
        Canceled    = 0x0004,
        Executing   = 0x0008,
        Transaction = 0x0010
    }
}
