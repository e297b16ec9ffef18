/*
 * Delegate types for command execution events and for unhandled-exception notifications and
 * filtering, each taking the sender and its own event-args.
 */
namespace ObnoLia
{
    public delegate void CommandExecuteEventHandler(object sender, CommandExecuteEventArgs e);

    public delegate void CommandUnhandledExceptionEventHandler(object sender, CommandUnhandledExceptionEventArgs e);

    public delegate void CommandUnhandledExceptionFilterEventHandler(object sender, CommandUnhandledExceptionFilterEventArgs e);
}
