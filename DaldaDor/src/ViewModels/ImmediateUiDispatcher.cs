namespace DaldaDor.ViewModels;

/// <summary>
/// Inline UI dispatcher:
/// every action runs synchronously on the calling thread.
/// </summary>
public sealed class ImmediateUiDispatcher : IUiDispatcher
{
    /// <summary>
    /// Runs before returning; exceptions reach the caller, and a null action throws.
    /// </summary>
    public void Enqueue(Action action) => action();
}
