using Microsoft.UI.Xaml.Controls;

namespace DaldaDor.App.Views.Shell;

/// <summary>
/// WinUI allows only one open ContentDialog per XamlRoot. Each dialog is attached to the main
/// window's XamlRoot when one is available, and the gate serializes dialogs: one closes before
/// the next is shown.
/// </summary>
public static class DialogHost
{
    /// <summary>
    /// One permit: at most one dialog is between WaitAsync and Release at any time; later callers
    /// queue.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    public static async Task<ContentDialogResult> ShowAsync(ContentDialog dialog)
    {
        await Gate.WaitAsync();
        try
        {
            // When no main window content exists yet, the dialog keeps whatever XamlRoot the
            // caller set.
            var xamlRoot = App.MainAppWindow?.Content?.XamlRoot;
            if (xamlRoot is not null) dialog.XamlRoot = xamlRoot;
            return await dialog.ShowAsync();
        }
        finally
        {
            // Released in finally so a dialog that throws on show does not block every later
            // dialog forever.
            Gate.Release();
        }
    }
}
