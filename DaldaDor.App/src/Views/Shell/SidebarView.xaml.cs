/*
 * Sidebar of seven navigation buttons, each mapped to an AppPage value. A click only raises
 * NavigateRequested with that page. The highlight moves only when the SelectedPage dependency
 * property changes, because its change callback reruns UpdateActive. ShowOptimizerDot is forwarded
 * straight to the QuickOptimizer button's dot.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using DaldaDor.App.Controls;

namespace DaldaDor.App.Views.Shell;

public sealed partial class SidebarView : UserControl
{
    public SidebarView()
    {
        InitializeComponent();

        NavDashboard.Click += (_, _) => NavigateRequested?.Invoke(this, AppPage.Dashboard);
        NavMonitor.Click += (_, _) => NavigateRequested?.Invoke(this, AppPage.Monitor);
        NavQuickOptimizer.Click += (_, _) => NavigateRequested?.Invoke(this, AppPage.QuickOptimizer);
        NavNetworkSettings.Click += (_, _) => NavigateRequested?.Invoke(this, AppPage.NetworkSettings);
        NavExtraSettings.Click += (_, _) => NavigateRequested?.Invoke(this, AppPage.ExtraSettings);
        NavTools.Click += (_, _) => NavigateRequested?.Invoke(this, AppPage.Tools);
        NavAccount.Click += (_, _) => NavigateRequested?.Invoke(this, AppPage.Account);

        // The property callback runs only when SelectedPage changes from its Dashboard default.
        // This call therefore sets the starting highlight when SelectedPage is never assigned.
        UpdateActive();
    }

    public event EventHandler<AppPage>? NavigateRequested;

    public static readonly DependencyProperty SelectedPageProperty =
        DependencyProperty.Register(nameof(SelectedPage), typeof(AppPage), typeof(SidebarView),
            new PropertyMetadata(AppPage.Dashboard, (d, _) => ((SidebarView)d).UpdateActive()));

    public AppPage SelectedPage
    {
        get => (AppPage)GetValue(SelectedPageProperty);
        set => SetValue(SelectedPageProperty, value);
    }

    public static readonly DependencyProperty ShowOptimizerDotProperty =
        DependencyProperty.Register(nameof(ShowOptimizerDot), typeof(bool), typeof(SidebarView),
            new PropertyMetadata(false, (d, e) => ((SidebarView)d).NavQuickOptimizer.ShowDot = (bool)e.NewValue));

    public bool ShowOptimizerDot
    {
        get => (bool)GetValue(ShowOptimizerDotProperty);
        set => SetValue(ShowOptimizerDotProperty, value);
    }

    /// <summary>
    /// Each button compares its page once, so exactly one button is active for any of the seven
    /// pages, and none is active for any other AppPage value.
    /// </summary>
    private void UpdateActive()
    {
        NavDashboard.IsActive = SelectedPage == AppPage.Dashboard;
        NavMonitor.IsActive = SelectedPage == AppPage.Monitor;
        NavQuickOptimizer.IsActive = SelectedPage == AppPage.QuickOptimizer;
        NavNetworkSettings.IsActive = SelectedPage == AppPage.NetworkSettings;
        NavExtraSettings.IsActive = SelectedPage == AppPage.ExtraSettings;
        NavTools.IsActive = SelectedPage == AppPage.Tools;
        NavAccount.IsActive = SelectedPage == AppPage.Account;
    }
}
