namespace ObnoLia
{
    /// <summary>
    /// Event log ids of the service's entry points: errors of the client calls, the service's start
    /// and its stop.
    /// </summary>
    internal static class DbContext
    {
        public const int Request = DbLog.ErrorEvent;
        public const int Service = DbLog.StartEvent;
        public const int Cache = DbLog.StopEvent;
    }
}
