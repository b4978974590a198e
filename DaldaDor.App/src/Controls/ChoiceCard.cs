/*
 * A Button restyled as a selectable card with a title, description and tag text. Clicking does not
 * toggle IsSelected here; the owner sets it, and each change moves the control to the "Selected"
 * or "Unselected" visual state. OnApplyTemplate reapplies the current state without animation.
 * Title changes are also copied into the automation name, so assistive tools announce the card by
 * its title.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Foundation;
using Windows.UI;

namespace DaldaDor.App.Controls;

public sealed class ChoiceCard : Button
{
    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(
        nameof(Title),
        typeof(string),
        typeof(ChoiceCard),
        new PropertyMetadata(string.Empty, OnTitleChanged));

    public static readonly DependencyProperty DescriptionProperty = DependencyProperty.Register(
        nameof(Description),
        typeof(string),
        typeof(ChoiceCard),
        new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty TagTextProperty = DependencyProperty.Register(
        nameof(TagText),
        typeof(string),
        typeof(ChoiceCard),
        new PropertyMetadata(string.Empty));

    public static readonly DependencyProperty IsSelectedProperty = DependencyProperty.Register(
        nameof(IsSelected),
        typeof(bool),
        typeof(ChoiceCard),
        new PropertyMetadata(false, OnIsSelectedChanged));

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string Description
    {
        get => (string)GetValue(DescriptionProperty);
        set => SetValue(DescriptionProperty, value);
    }

    public string TagText
    {
        get => (string)GetValue(TagTextProperty);
        set => SetValue(TagTextProperty, value);
    }

    public bool IsSelected
    {
        get => (bool)GetValue(IsSelectedProperty);
        set => SetValue(IsSelectedProperty, value);
    }

    protected override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        // A value set before the template loaded found no visual states to go to, so without this
        // call a card created selected would render as unselected. Transitions are off so the
        // first render does not animate.
        UpdateState(useTransitions: false);
    }

    private static void OnTitleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // NewValue is null when Title is cleared or set to null; the empty-string fallback keeps
        // the automation name a string.
        AutomationProperties.SetName(d, e.NewValue as string ?? string.Empty);
    }

    private static void OnIsSelectedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        ((ChoiceCard)d).UpdateState(useTransitions: true);
    }

    private void UpdateState(bool useTransitions)
    {
        // GoToState returns false and changes nothing if the template defines no state with that
        // name.
        VisualStateManager.GoToState(this, IsSelected ? "Selected" : "Unselected", useTransitions);
    }
}
