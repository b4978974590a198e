/*
 * Adapts a WinUI DispatcherQueue to the view-model dispatcher, posting each action to run later on
 * the queue's thread.
 */
using Microsoft.UI.Dispatching;
using DaldaDor.ViewModels;

namespace DaldaDor.App;

public sealed class DispatcherQueueUiDispatcher : IUiDispatcher
{
    private readonly DispatcherQueue _queue;

    public DispatcherQueueUiDispatcher(DispatcherQueue queue) => _queue = queue;

    public void Enqueue(Action action) => _queue.TryEnqueue(() => action());
}
