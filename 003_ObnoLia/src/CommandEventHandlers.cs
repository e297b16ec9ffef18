/*
 * Delegate signatures for command execution, unhandled-exception and exception-filter events; each
 * handler takes the sender and a matching event-arguments object.
 */
namespace ObnoLia
{
    public delegate void CommandExecuteEventHandler(
        object sender,
        CommandExecuteEventArgs e);

    public delegate void CommandUnhandledExceptionEventHandler(
        object sender,
        CommandUnhandledExceptionEventArgs e);

    public delegate void CommandUnhandledExceptionFilterEventHandler(
        object sender,
        CommandUnhandledExceptionFilterEventArgs e);

}
