namespace DaldaDor.ViewModels;

/// <summary>
/// Inline-UI-Dispatcher:
/// jede Action läuft synchron im aufrufenden Thread.
/// </summary>
public sealed class ImmediateUiDispatcher : IUiDispatcher
{
    /// <summary>
    /// Runs before returning; exceptions reach the caller, and a null action throws.
    /// </summary>
    public void Enqueue(System.Action action) => action();
}
