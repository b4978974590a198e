/*
 * Handles app startup. The first process to claim the "DaldaDor.Main" instance key becomes the
 * main instance; later launches hand their activation to it, or simply exit if they are background
 * launches, and then quit. The main instance checks the scheduled-task elevation setup and may
 * prompt for it once. It then creates and activates the window, starts the monitor shell with that
 * window, repairs the login-launch entry, and may hide the window. Crashes from every hook are
 * appended to a daily log file.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.Windows.AppLifecycle;
using DaldaDor.Elevation;
using DaldaDor.Monitor;
using System.Runtime.InteropServices;

namespace DaldaDor.App;

public partial class App : Microsoft.UI.Xaml.Application
{
    /// <summary>
    /// Stays null until setup passes; the Activated handler uses null-conditionals, so an early
    /// activation shows nothing.
    /// </summary>
    private MainWindow? _window;
    private Monitor.MonitorShell? _monitor;

    public static MainWindow? MainAppWindow { get; private set; }

    public App()
    {
        this.InitializeComponent();
        // The handlers are registered in the constructor, so failures during OnLaunched are
        // already logged.
        this.UnhandledException += OnUnhandledException;
        // ExceptionObject need not be an Exception, so its ToString text is kept as the fallback.
        AppDomain.CurrentDomain.UnhandledException += (_, e) => LogCrash("AppDomain.UnhandledException", e.ExceptionObject as Exception, e.ExceptionObject?.ToString());
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) => LogCrash("TaskScheduler.UnobservedTaskException", e.Exception, null);
    }

    internal static void LogFailure(string source, Exception exception) => LogCrash(source, exception, null);

    /// <summary>
    /// Logging errors are swallowed so that logging inside an exception handler can never throw
    /// again.
    /// </summary>
    private static void LogCrash(string source, Exception? exception, string? fallbackText)
    {
        try
        {
            var directory = Path.Combine(AppSupport.Directory, "logs");
            Directory.CreateDirectory(directory);
            var path = Path.Combine(directory, $"crash-{DateTime.Now:yyyy-MM-dd}.log");
            // Writes the exception text, or fallbackText when there is no exception; the trailing
            // blank line separates entries.
            File.AppendAllText(path, $"[{DateTime.Now:O}] {source}{Environment.NewLine}{exception?.ToString() ?? fallbackText}{Environment.NewLine}{Environment.NewLine}");
        }
        catch
        {
        }
    }

    private void OnUnhandledException(object sender, Microsoft.UI.Xaml.UnhandledExceptionEventArgs e)
    {
        LogCrash("Application.UnhandledException", e.Exception, e.Message);
        // Marking the exception handled keeps the app running after logging instead of letting the
        // XAML exception end the process.
        e.Handled = true;
    }

    protected override async void OnLaunched(LaunchActivatedEventArgs args)
    {
        // Skip(1) drops the executable path, leaving only the real arguments.
        bool background = DaldaDor.Monitor.StartupArguments.IsBackground(Environment.GetCommandLineArgs().Skip(1));

        try
        {
            // Only the first registrant gets IsCurrent true; every later process is a secondary
            // instance.
            var mainKey = Microsoft.Windows.AppLifecycle.AppInstance.FindOrRegisterForKey("DaldaDor.Main");
            if (!mainKey.IsCurrent)
            {
                // An autostart launch that finds the app already open has nothing to redirect.
                if (background)
                {
                    Environment.Exit(0);
                    return;
                }

                var activation = Microsoft.Windows.AppLifecycle.AppInstance.GetCurrent().GetActivatedEventArgs();
                // The redirect is waited on for at most five seconds on a pool thread, and the
                // process exits either way.
                await Task.Run(() => mainKey.RedirectActivationToAsync(activation).AsTask().Wait(TimeSpan.FromSeconds(5)));
                Environment.Exit(0);
                return;
            }

            mainKey.Activated += (_, activation) =>
            {
                // A background activation (login autostart) must not pop the window.
                if (IsBackgroundActivation(activation))
                {
                    return;
                }
                // Showing the window is posted to the window's dispatcher queue rather than run
                // inside the handler.
                _window?.DispatcherQueue.TryEnqueue(() => _monitor?.ShowMainWindow());
            };
        }
        catch (Exception exception)
        {
            // A registration failure is only logged; startup continues without the redirect
            // handler.
            LogCrash("AppInstance", exception, null);
        }

        try
        {
            var setup = new ScheduledTaskElevationSetup();
            if (!setup.IsConfigured())
            {
                // A background launch never raises the UAC prompt; it exits quietly and leaves
                // setup to the next interactive start.
                if (background)
                {
                    Environment.Exit(0);
                    return;
                }

                // The launcher file is checked before prompting, so a removed file gives a clear
                // message instead of a failed setup.
                if (!File.Exists(Elevation.ElevationTaskAction.LauncherPath(ScheduledTaskElevationSetup.CurrentAgentPath)))
                {
                    ShowNativeMessage("DaldaDor cannot start its elevated helper because \"DaldaDor.Agent.Launcher.cmd\" is missing from the DaldaDor folder. Security software may have removed it. Reinstall DaldaDor, and if it is removed again, tell your security software that this file is safe.");
                    Environment.Exit(1);
                    return;
                }

                if (!await RunOneTimeElevationSetupAsync())
                {
                    ShowNativeMessage("DaldaDor needs administrator rights, once, to set up the elevated helper it uses for Apply and Restore Original Settings. Without it, those two features can never work. Start DaldaDor again and approve the prompt to continue.");
                    Environment.Exit(1);
                    return;
                }
            }
        }
        catch (Exception exception)
        {
            ShowNativeMessage("DaldaDor couldn't start: " + exception.Message);
            Environment.Exit(1);
            return;
        }

        // Surfaced as a crash-log entry instead of failing silently.
        DebugSettings.BindingFailed += (_, e) => LogCrash("BindingFailed", null, e.Message);
        DebugSettings.XamlResourceReferenceFailed += (_, e) => LogCrash("XamlResourceReferenceFailed", null, e.Message);

        // The window must exist before the monitor shell, which is built around it.
        _window = new MainWindow();
        MainAppWindow = _window;
        _window.Activate();

        _monitor = new Monitor.MonitorShell(_window);
        _monitor.Start();

        try
        {
            new LaunchAtLoginService(new Monitor.LaunchAtLoginRegistry(), Environment.ProcessPath).RepairIfStale();
        }
        catch (Exception exception)
        {
            // A repair failure is logged but does not stop startup.
            LogCrash("LaunchAtLogin repair", exception, null);
        }

        // This runs after Start, because the decision depends on whether the monitor managed to
        // show a tray icon.
        if (DaldaDor.Monitor.StartupArguments.ShouldStartHidden(background, _monitor.TrayIconShown))
        {
            _monitor.HideMainWindow();
        }
    }

    private static bool IsBackgroundActivation(Microsoft.Windows.AppLifecycle.AppActivationArguments activation)
    {
        // Only a plain launch whose arguments mark it as background counts; every other activation
        // kind shows the window.
        return activation.Kind == ExtendedActivationKind.Launch
            && activation.Data is Windows.ApplicationModel.Activation.ILaunchActivatedEventArgs launch
            && DaldaDor.Monitor.StartupArguments.IsBackground(launch.Arguments);
    }

    private static async Task<bool> RunOneTimeElevationSetupAsync()
    {
        var agent = ScheduledTaskElevationSetup.CurrentAgentPath;
        HostEnvironment.ClearRuntimeVariablesFromThisProcess();
        // The agent runs through the UAC runner with "register-elevation", and only exit code 0
        // counts as success.
        var result = await new Appliers.UacProcessRunner().RunAsync(agent, ["register-elevation"]).ConfigureAwait(true);
        return result == 0;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBoxW(nint hWnd, string text, string caption, uint type);

    /// <summary>
    /// 0x10 is the MessageBox error icon with an OK button; owner 0 is used because there may be no
    /// window yet.
    /// </summary>
    private static void ShowNativeMessage(string message) => MessageBoxW(0, message, "DaldaDor", 0x10);
}
