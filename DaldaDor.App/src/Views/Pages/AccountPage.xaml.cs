using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using DaldaDor.App.Views.Shell;
using DaldaDor.ViewModels;

namespace DaldaDor.App.Views.Pages;

/// <summary>
/// Account surface — embeds the shared <see cref="AuthView"/>.
/// </summary>
public sealed partial class AccountPage : UserControl
{
    public AccountPage()
    {
        InitializeComponent();
        // AuthPanel exists only after InitializeComponent, so this must follow it; Auth holds the
        // view model the embedded view had at construction.
        Auth = AuthPanel.ViewModel;
    }

    /// <summary>The sign-in/up view model of the embedded view.</summary>
    public AuthViewModel Auth { get; set; }

    /// <summary>Raised to ask the shell to navigate to a page.</summary>
    public event EventHandler<AppPage>? NavigateRequested;
}
