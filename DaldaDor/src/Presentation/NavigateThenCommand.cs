using System;
using System.Windows.Input;

namespace DaldaDor.Presentation;

/// <summary>
/// Navigates to a page, then runs the inner command if it can still execute there.
/// </summary>
public sealed class NavigateThenCommand(Action navigate, ICommand inner) : ICommand
{
    /// <inheritdoc />
    public event EventHandler? CanExecuteChanged
    {
        // Listeners attach straight to the inner command, so the wrapper raises change events only
        // when the inner command does.
        add => inner.CanExecuteChanged += value;
        remove => inner.CanExecuteChanged -= value;
    }

    /// <inheritdoc />
    public bool CanExecute(object? parameter) => inner.CanExecute(parameter);

    /// <inheritdoc />
    public void Execute(object? parameter)
    {
        // Navigation runs first so the target page is active before the inner command is checked
        // again.
        navigate();

        // Re-check now that the target page is active.
        if (inner.CanExecute(parameter))
        {
            inner.Execute(parameter);
        }
    }
}
