/*
 * Shows the network optimizer's parameters as titled cards in two columns, or shows a locked or
 * empty placeholder instead. Setting Optimizer moves the PropertyChanged subscription to the new
 * view model. A change to Parameters, a refresh of all properties, or a change to CanUseFeatures
 * each call UpdateState, which picks the visible panel and rebuilds the cards. Requests to open
 * the account or quick-optimizer pages go out through NavigateRequested.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using DaldaDor.App.Controls;
using DaldaDor.App.Views.Shell;
using DaldaDor.Presentation;
using DaldaDor.ViewModels;

namespace DaldaDor.App.Views.Pages;

/// <summary>
/// Read-only view of the network optimizer parameters, grouped into cards.
/// </summary>
public sealed partial class NetworkSettingsPage : UserControl
{
    /// <summary>
    /// Remembers the view model that is currently subscribed to, so its handler can be removed when
    /// Optimizer changes; otherwise a replaced view model would keep refreshing this page.
    /// </summary>
    private OptimizerViewModel? _subscribed;

    public NetworkSettingsPage()
    {
        InitializeComponent();
        ValuesLocked.GoToAccountRequested += (_, _) => NavigateRequested?.Invoke(this, AppPage.Account);
        // Both property defaults (null optimizer, false) count as locked, so the locked
        // placeholder shows before any binding arrives.
        UpdateState();
    }

    public event EventHandler<AppPage>? NavigateRequested;

    public static readonly DependencyProperty OptimizerProperty =
        DependencyProperty.Register(nameof(Optimizer), typeof(OptimizerViewModel), typeof(NetworkSettingsPage),
            new PropertyMetadata(null, (d, e) =>
                ((NetworkSettingsPage)d).OnOptimizerChanged((OptimizerViewModel?)e.NewValue)));

    public OptimizerViewModel? Optimizer
    {
        get => (OptimizerViewModel?)GetValue(OptimizerProperty);
        set => SetValue(OptimizerProperty, value);
    }

    public static readonly DependencyProperty CanUseFeaturesProperty =
        DependencyProperty.Register(nameof(CanUseFeatures), typeof(bool), typeof(NetworkSettingsPage),
            new PropertyMetadata(false, (d, _) => ((NetworkSettingsPage)d).UpdateState()));

    public bool CanUseFeatures
    {
        get => (bool)GetValue(CanUseFeaturesProperty);
        set => SetValue(CanUseFeaturesProperty, value);
    }

    private void OnOptimizerChanged(OptimizerViewModel? vm)
    {
        if (_subscribed is not null)
        {
            _subscribed.PropertyChanged -= OnOptimizerPropertyChanged;
        }

        _subscribed = vm;
        if (vm is not null)
        {
            vm.PropertyChanged += OnOptimizerPropertyChanged;
        }

        UpdateState();
    }

    private void OnOptimizerPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // A null or empty property name means that all properties changed, so those cases also
        // refresh.
        if (e.PropertyName is null or "" or nameof(OptimizerViewModel.Parameters))
        {
            UpdateState();
        }
    }

    private void UpdateState()
    {
        var p = Optimizer?.Parameters;
        // Exactly one of the three panels is visible. Locked takes priority, then empty when there
        // are no parameters, otherwise the grid.
        var locked = Optimizer is null || !CanUseFeatures;
        ValuesLocked.Visibility = locked ? Visibility.Visible : Visibility.Collapsed;
        ValuesEmpty.Visibility = !locked && p is null ? Visibility.Visible : Visibility.Collapsed;
        ValuesGrid.Visibility = !locked && p is not null ? Visibility.Visible : Visibility.Collapsed;

        if (!locked && p is not null)
        {
            // The cards are rebuilt on every refresh with parameters.
            RenderGroups(ParameterRows.Network(p));
        }
    }

    /// <summary>Two-column layout alternating the groups between the columns.</summary>
    private void RenderGroups(IReadOnlyList<ParameterGroup> groups)
    {
        // Clearing first lets repeated refreshes replace the cards rather than append duplicates.
        LeftColumn.Children.Clear();
        RightColumn.Children.Clear();

        // Even indexes go to the left column and odd indexes to the right. For example, five
        // groups put 0, 2 and 4 on the left and 1 and 3 on the right.
        for (var i = 0; i < groups.Count; i++)
        {
            (i % 2 == 0 ? LeftColumn : RightColumn).Children.Add(BuildGroupCard(groups[i]));
        }
    }

    private static Card BuildGroupCard(ParameterGroup group)
    {
        var list = new StackPanel();
        foreach (var row in group.Rows)
        {
            list.Children.Add(new ValueRow { Label = row.Label, Value = row.Value });
        }

        return new Card { Title = group.Title, Content = list };
    }

    private void OnOpenQuickOptimizerClick(object sender, RoutedEventArgs e)
    {
        // Only raises the event; the subscriber performs the actual navigation.
        NavigateRequested?.Invoke(this, AppPage.QuickOptimizer);
    }
}
