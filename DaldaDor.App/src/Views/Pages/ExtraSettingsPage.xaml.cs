/*
 * Shows the optimizer's extra parameter groups as cards split across two columns, or a locked
 * panel or an empty panel instead. Setting Optimizer moves the PropertyChanged subscription to the
 * new view model. Construction, a CanUseFeatures change and a Parameters change all lead to
 * UpdateState, which chooses one panel and rebuilds the cards. The locked panel's account request
 * and the quick-optimizer button both raise NavigateRequested with the target page.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using DaldaDor.Api;
using DaldaDor.App.Controls;
using DaldaDor.App.Views.Shell;
using DaldaDor.Presentation;
using DaldaDor.ViewModels;

namespace DaldaDor.App.Views.Pages;

/// <summary>
/// Read-only extra values of the optimizer, grouped into cards and spread
/// over two columns.
/// </summary>
public sealed partial class ExtraSettingsPage : UserControl
{
    public static readonly DependencyProperty OptimizerProperty =
        DependencyProperty.Register(
            nameof(Optimizer),
            typeof(OptimizerViewModel),
            typeof(ExtraSettingsPage),
            new PropertyMetadata(null, (d, e) => ((ExtraSettingsPage)d).OnOptimizerChanged((OptimizerViewModel?)e.NewValue)));

    public event EventHandler<AppPage>? NavigateRequested;

    /// <summary>Shared optimizer state.</summary>
    public OptimizerViewModel? Optimizer
    {
        get => (OptimizerViewModel?)GetValue(OptimizerProperty);
        set => SetValue(OptimizerProperty, value);
    }

    public static readonly DependencyProperty CanUseFeaturesProperty =
        DependencyProperty.Register(
            nameof(CanUseFeatures),
            typeof(bool),
            typeof(ExtraSettingsPage),
            new PropertyMetadata(false, (d, _) => ((ExtraSettingsPage)d).UpdateState()));

    /// <summary>True when the user may see the optimizer's values.</summary>
    public bool CanUseFeatures
    {
        get => (bool)GetValue(CanUseFeaturesProperty);
        set => SetValue(CanUseFeaturesProperty, value);
    }

    /// <summary>
    /// Holds the view model that currently has the handler attached, so it can be detached when
    /// Optimizer is replaced; otherwise the old view model would keep updating this page.
    /// </summary>
    private OptimizerViewModel? _subscribed;

    public ExtraSettingsPage()
    {
        InitializeComponent();
        ValuesLocked.GoToAccountRequested += (_, _) => NavigateRequested?.Invoke(this, AppPage.Account);
        // With Optimizer still null at this point, this shows the locked panel until a view model
        // is assigned.
        UpdateState();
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
        // A null or empty property name means every property may have changed, so it is handled
        // like a Parameters change.
        if (e.PropertyName is null or "" or nameof(OptimizerViewModel.Parameters))
        {
            UpdateState();
        }
    }

    private void UpdateState()
    {
        QuickOptimizerParameters? parameters = Optimizer?.Parameters;

        // Locked takes precedence, so exactly one of the three panels is visible. With Optimizer
        // set, CanUseFeatures true and Parameters null, only ValuesEmpty shows.
        bool locked = Optimizer is null || !CanUseFeatures;
        ValuesLocked.Visibility = locked ? Visibility.Visible : Visibility.Collapsed;
        ValuesEmpty.Visibility = !locked && parameters is null ? Visibility.Visible : Visibility.Collapsed;
        ValuesGrid.Visibility = !locked && parameters is not null ? Visibility.Visible : Visibility.Collapsed;

        // Cards are rebuilt only when the grid is visible; otherwise the previous cards stay in
        // the hidden columns.
        if (!locked && parameters is not null)
        {
            RenderGroups(ParameterRows.Extra(parameters));
        }
    }

    private void RenderGroups(IReadOnlyList<ParameterGroup> groups)
    {
        // Every update rebuilds all cards, so clearing first prevents duplicates.
        LeftColumn.Children.Clear();
        RightColumn.Children.Clear();

        for (int i = 0; i < groups.Count; i++)
        {
            // Even indexes go left and odd ones right, so five groups give 0, 2, 4 on the left and
            // 1, 3 on the right.
            StackPanel column = i % 2 == 0 ? LeftColumn : RightColumn;
            column.Children.Add(BuildGroupCard(groups[i]));
        }
    }

    private static Card BuildGroupCard(ParameterGroup group)
    {
        var stack = new StackPanel();
        foreach (ParameterRow row in group.Rows)
        {
            stack.Children.Add(new ValueRow { Label = row.Label, Value = row.Value });
        }
        return new Card { Title = group.Title, Content = stack };
    }

    private void OnOpenQuickOptimizerClick(object sender, RoutedEventArgs e)
    {
        NavigateRequested?.Invoke(this, AppPage.QuickOptimizer);
    }
}
