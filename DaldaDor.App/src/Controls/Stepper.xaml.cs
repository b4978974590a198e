// Reusable numbered step indicators connected by lines, with a navigation row beneath them. Steps before
// CurrentIndex are drawn as done, the current one as active and later ones muted; which steps may be
// reopened is decided by DaldaDor.Presentation.OptimizerFlow.
//
// The host supplies the instruction text and the button captions through properties and handles MainClicked
// and SecondaryClicked; stepping back is built in.
//
// The step row is laid out in code: each step is a button holding its indicator and title, with a star-sized
// connector column between steps. Whenever the row is resized the buttons are capped to an even share of its
// width, so long titles wrap instead of pushing the row past the window.
namespace DaldaDor.App.Controls;

using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using System;
using System.Collections.Generic;
using DaldaDor.Presentation;

public sealed partial class Stepper : UserControl
{
    /// <summary>
    /// Rebuilds only when a different list is assigned. Changing the items of the same list in
    /// place does not redraw the row.
    /// </summary>
    public static readonly DependencyProperty StepsProperty =
        DependencyProperty.Register(nameof(Steps), typeof(IList<string>), typeof(Stepper),
            new PropertyMetadata(default(IList<string>), OnLayoutInputChanged));

    public static readonly DependencyProperty CurrentIndexProperty =
        DependencyProperty.Register(nameof(CurrentIndex), typeof(int), typeof(Stepper),
            new PropertyMetadata(0, OnCurrentIndexChanged));

    public static readonly DependencyProperty InstructionTextProperty =
        DependencyProperty.Register(nameof(InstructionText), typeof(string), typeof(Stepper),
            new PropertyMetadata(string.Empty, (d, _) => ((Stepper)d).RefreshNav()));
    public static readonly DependencyProperty MainTextProperty =
        DependencyProperty.Register(nameof(MainText), typeof(string), typeof(Stepper),
            new PropertyMetadata("Next", (d, _) => ((Stepper)d).RefreshNav()));
    public static readonly DependencyProperty IsMainEnabledProperty =
        DependencyProperty.Register(nameof(IsMainEnabled), typeof(bool), typeof(Stepper),
            new PropertyMetadata(false, (d, _) => ((Stepper)d).RefreshNav()));
    public static readonly DependencyProperty SecondaryTextProperty =
        DependencyProperty.Register(nameof(SecondaryText), typeof(string), typeof(Stepper),
            new PropertyMetadata(default(string), (d, _) => ((Stepper)d).RefreshNav()));

    // Every step button, in step order, so the row can be re-capped when it is resized.
    private readonly List<Button> _stepButtons = new List<Button>();

    public Stepper()
    {
        this.InitializeComponent();
        // Subscribed before the first Rebuild so every later resize re-caps whatever buttons exist
        // then.
        this.StepsGrid.SizeChanged += (_, _) => this.CapStepWidths();
        // Steps is still null here, so this builds an empty row and collapses the navigation row
        // until the host sets Steps.
        this.Rebuild();
    }

    public IList<string> Steps { get => (IList<string>)this.GetValue(StepsProperty); set => this.SetValue(StepsProperty, value); }
    public int CurrentIndex { get => (int)this.GetValue(CurrentIndexProperty); set => this.SetValue(CurrentIndexProperty, value); }
    public string InstructionText { get => (string)this.GetValue(InstructionTextProperty); set => this.SetValue(InstructionTextProperty, value); }
    public string MainText { get => (string)this.GetValue(MainTextProperty); set => this.SetValue(MainTextProperty, value); }
    public bool IsMainEnabled { get => (bool)this.GetValue(IsMainEnabledProperty); set => this.SetValue(IsMainEnabledProperty, value); }
    public string SecondaryText { get => (string)this.GetValue(SecondaryTextProperty); set => this.SetValue(SecondaryTextProperty, value); }
    // The secondary button fires this; the control only draws it when SecondaryText is set.
    public event EventHandler? SecondaryClicked;
    public event EventHandler? MainClicked;
    public event EventHandler<int>? StepChanged;

    /// <summary>
    /// A null Steps counts as no steps, so Rebuild and CapStepWidths never index into it.
    /// </summary>
    private int Count => this.Steps?.Count ?? 0;

    private static void OnLayoutInputChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => ((Stepper)d).Rebuild();
    /// <summary>
    /// Runs only when the value really changes, so setting the current index again neither rebuilds
    /// nor raises StepChanged. The row is rebuilt before the event so handlers see the new state
    /// drawn.
    /// </summary>
    private static void OnCurrentIndexChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var view = (Stepper)d;
        view.Rebuild();
        view.StepChanged?.Invoke(view, view.CurrentIndex);
    }

    /// <summary>
    /// Clamped at 0, although the button is hidden on the first step anyway.
    /// </summary>
    private void OnBackClick(object sender, RoutedEventArgs e) => this.CurrentIndex = Math.Max(0, this.CurrentIndex - 1);
    private void OnMainClick(object sender, RoutedEventArgs e) => this.MainClicked?.Invoke(this, EventArgs.Empty);
    private void OnSecondaryClick(object sender, RoutedEventArgs e) => this.SecondaryClicked?.Invoke(this, EventArgs.Empty);

    // Copies the host's text and enabled state onto the navigation row.
    private void RefreshNav()
    {
        this.InstructionBlock.Text = this.InstructionText;
        this.MainButton.Content = this.MainText;
        this.SecondaryButton.Content = this.SecondaryText;
        // SecondaryText defaults to null, so the button stays hidden until the host gives it text.
        this.SecondaryButton.Visibility = string.IsNullOrEmpty(this.SecondaryText) ? Visibility.Collapsed : Visibility.Visible;
        this.MainButton.IsEnabled = this.IsMainEnabled;
        // Keeps the accessible name in line with the caption whenever the host changes it.
        AutomationProperties.SetName(this.MainButton, this.MainText);
    }

    private void Rebuild()
    {
        // The children, the columns and _stepButtons are cleared together so they are refilled in
        // step.
        this.StepsGrid.Children.Clear();
        this.StepsGrid.ColumnDefinitions.Clear();
        this._stepButtons.Clear();

        var stepCount = this.Count;
        var current = this.CurrentIndex;
        for (var i = 0; i < stepCount; i++)
        {
            // Step columns size to their button; the connector columns between them share the rest.
            this.StepsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var step = this.BuildStepButton(i, this.Steps[i], i < current, i == current);
            // Only steps the flow allows from the current one can be opened.
            step.IsEnabled = OptimizerFlow.CanReachStep(current, i);
            this._stepButtons.Add(step);
            // Step i always lands in column 2 * i, and its connector, if any, in column 2 * i + 1.
            Grid.SetColumn(step, this.StepsGrid.ColumnDefinitions.Count - 1);
            this.StepsGrid.Children.Add(step);

            // The last step gets no connector, so n steps use 2 * n - 1 columns.
            if (i < stepCount - 1)
            {
                this.StepsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 0 });
                var line = new Border
                {
                    Height = 2,
                    Margin = new Thickness(10, 0, 10, 0),
                    CornerRadius = new CornerRadius(1),
                    VerticalAlignment = VerticalAlignment.Center,
                    // Connector lines show progress: green once passed, the neutral line colour otherwise.
                    Background = Res(i < current ? "SCGreenBrush" : "SCLineBrush"),
                };
                Grid.SetColumn(line, this.StepsGrid.ColumnDefinitions.Count - 1);
                this.StepsGrid.Children.Add(line);
            }
        }

        // With no steps there is nothing to navigate, so the whole navigation row is hidden.
        this.NavGrid.Visibility = stepCount > 0 ? Visibility.Visible : Visibility.Collapsed;
        this.BackButton.Visibility = current > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Run on every rebuild as well, so the navigation row is filled even if the host never
        // changes its text.
        this.RefreshNav();
        this.CapStepWidths();
    }

    // Step columns are auto-sized (see Rebuild), so without a cap a step with a long title claims the
    // leftover width. Capping every button to an even share of the row makes long titles wrap instead.
    // Nothing is done before the grid has a width to divide.
    private void CapStepWidths()
    {
        var availableWidth = this.StepsGrid.ActualWidth;
        // ActualWidth is 0 until the first layout pass, so the first real cap comes from the
        // SizeChanged handler.
        if (availableWidth <= 0 || this._stepButtons.Count == 0)
        {
            return;
        }

        // 110 is the floor for a step; 24 is set aside for each connector between steps.
        var cap = Math.Max(110, (availableWidth - ((this._stepButtons.Count - 1) * 24)) / this._stepButtons.Count);
        foreach (var step in this._stepButtons)
        {
            step.MaxWidth = cap;
        }
    }

    // The button is the whole step: its content is the indicator and the title, and clicking it moves to
    // the step when the flow allows it.
    private Button BuildStepButton(int index, string title, bool done, bool active)
    {
        // The circle sits in a fixed 34px box so it keeps its size whatever the button's width.
        var markLayer = new Grid { Width = 34, Height = 34, VerticalAlignment = VerticalAlignment.Top };
        markLayer.Children.Add(new Ellipse
        {
            Fill = Res(done ? "SCGreenBrush" : active ? "SCBlueBrush" : "SCSurfaceBrush"),
            Stroke = Res(done ? "SCGreenBrush" : active ? "SCBlueBrush" : "SCLineBrush"),
            StrokeThickness = 2,
        });
        if (done)
        {
            // The tick marking a finished step.
            markLayer.Children.Add(new FontIcon
            {
                Glyph = "\uE73E",
                FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                Foreground = Res("SCWhiteBrush"),
                FontSize = 14,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            });
        }
        else
        {
            // A step that is not finished shows its number instead of a tick.
            markLayer.Children.Add(new TextBlock
            {
                Text = (index + 1).ToString(System.Globalization.CultureInfo.InvariantCulture),
                FontSize = 13.5,
                FontWeight = FontWeights.Bold,
                Foreground = Res(active ? "SCWhiteBrush" : "SCMutedBrush"),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            });
        }

        var label = new Grid { ColumnSpacing = 11 };
        label.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        label.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        label.Children.Add(markLayer);

        var titleText = new TextBlock
        {
            Text = title,
            FontSize = 13.5,
            FontWeight = FontWeights.Bold,
            Foreground = Res(active || done ? "SCInkBrush" : "SCMutedBrush"),
            VerticalAlignment = VerticalAlignment.Center,
            // MaxWidth on the button caps the column; wrapping fits a long title inside it rather than past it.
            TextWrapping = TextWrapping.Wrap,
            TextTrimming = TextTrimming.None,
        };
        Grid.SetColumn(titleText, 1);
        label.Children.Add(titleText);

        var step = new Button
        {
            Content = label,
            Style = (Style)Application.Current.Resources["SCStepButtonStyle"],
            // Left-aligned so the button is not stretched across its column.
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        // Gives screen readers the position and the title, since the visible number is replaced by
        // a tick once the step is done.
        AutomationProperties.SetName(step, $"Step {index + 1}: {title}");
        step.Click += (_, _) =>
        {
            // Checked again at click time against the live CurrentIndex rather than trusting the
            // enabled state set when the button was built.
            if (OptimizerFlow.CanReachStep(this.CurrentIndex, index))
            {
                // Setting the property goes through OnCurrentIndexChanged, which rebuilds the row
                // and raises StepChanged.
                this.CurrentIndex = index;
            }
        };
        return step;
    }

    private static Brush Res(string key) => (Brush)Application.Current.Resources[key];
}
