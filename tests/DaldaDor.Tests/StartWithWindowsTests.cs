/*
 * Exercises LaunchAtLoginService on an in-memory Run value. Turning it on writes the quoted
 * executable path with --background, and turning it off deletes the value. A path under a build
 * folder is refused, and a stored command that points elsewhere is rewritten. TrySet returns null
 * on success and a message when it refuses.
 */
using DaldaDor.Monitor;

namespace DaldaDor.Tests;

/// <summary>Start with Windows through LaunchAtLoginService, on an in-memory store for the Run value.</summary>
public class StartWithWindowsTests
{
    private sealed class MemoryStore : ILaunchAtLoginStore
    {
        public string? Value { get; set; }
        public string? Read() => Value;
        public void Write(string command) => Value = command;
        public void Delete() => Value = null;
    }

    private const string Installed = @"C:\Program Files\DaldaDor\DaldaDor.exe";

    [Fact]
    public void TurningItOnStoresTheBackgroundStartAndOffRemovesIt()
    {
        var store = new MemoryStore();
        var service = new LaunchAtLoginService(store, Installed);

        Assert.Null(service.TrySet(true));
        Assert.Equal($"\"{Installed}\" --background", store.Value);
        Assert.True(service.IsEnabled);

        Assert.Null(service.TrySet(false));
        Assert.Null(store.Value);
        Assert.False(service.IsEnabled);
    }

    [Fact]
    public void ADevelopmentBuildIsRefusedAndAMovedCopyIsRepaired()
    {
        var store = new MemoryStore();
        // The refusal must leave the store untouched, which the next line checks.
        Assert.Equal(LaunchAtLoginService.UnavailableText,
            new LaunchAtLoginService(store, @"C:\src\DaldaDor\bin\Debug\DaldaDor.exe").TrySet(true));
        Assert.Null(store.Value);

        var service = new LaunchAtLoginService(store, Installed);
        // Nothing is stored yet, so there is nothing to repair and it reports false.
        Assert.False(service.RepairIfStale());
        store.Value = @"""D:\Old\DaldaDor.exe"" --background";
        // A command for another path counts as stale and is replaced by the service's own Command.
        Assert.True(service.RepairIfStale());
        Assert.Equal(service.Command, store.Value);
    }
}
