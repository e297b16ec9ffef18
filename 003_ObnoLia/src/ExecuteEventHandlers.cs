/*
 * Delegate signatures for execution-completed and progress-changed events, each taking sender and
 * typed arguments.
 */
namespace ObnoLia
{
    public delegate void ExecuteCompletedEventHandler(
        object sender, 
        ExecuteCompletedEventArgs e);

    public delegate void ExecuteProgressChangedEventHandler(
        object sender,
        ExecuteProgressChangedEventArgs e);
}
