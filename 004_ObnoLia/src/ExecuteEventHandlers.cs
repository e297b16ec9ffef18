/*
 * Delegate types for the completion and progress events of asynchronous execution.
 */
namespace ObnoLia
{
    public delegate void ExecuteCompletedEventHandler(object sender, ExecuteCompletedEventArgs e);

    public delegate void ExecuteProgressChangedEventHandler(object sender, ExecuteProgressChangedEventArgs e);
}
