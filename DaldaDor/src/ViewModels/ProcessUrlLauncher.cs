using System.Diagnostics;

namespace DaldaDor.ViewModels;

/// <summary>Opens a URL in the default browser through the shell.</summary>
public sealed class ProcessUrlLauncher : IUrlLauncher
{
    public void Launch(string url)
        => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose();
}
