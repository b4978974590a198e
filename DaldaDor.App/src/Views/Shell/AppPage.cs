namespace DaldaDor.App.Views.Shell;

/// <summary>
/// Navigation destinations for the shell's NavigationView.
/// </summary>
public enum AppPage
{
    /// <summary>
    /// Order is declaration order; inserting members shifts the numeric values of later ones.
    /// </summary>
    Dashboard,
    Monitor,
    QuickOptimizer,
    NetworkSettings,
    ExtraSettings,
    Tools,
    Account,
}
