/*
 * Holds three untyped content values, Left, Middle and Right, as dependency properties so they can
 * be set from markup, bound or styled; the control stores them and runs no change callbacks of its
 * own.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using DaldaDor.App.Views.Pages;
using Windows.Foundation;
using Windows.Foundation.Collections;


namespace DaldaDor.App.Controls;

public sealed partial class ActionBar : UserControl
{
    /// <summary>
    /// Null by default, meaning the slot is empty; typed as object so either an element or a plain
    /// value can be supplied.
    /// </summary>
    public static readonly DependencyProperty LeftProperty = DependencyProperty.Register(
        nameof(Left),
        typeof(object),
        typeof(ActionBar),
        new PropertyMetadata(null));

    public static readonly DependencyProperty MiddleProperty = DependencyProperty.Register(
        nameof(Middle),
        typeof(object),
        typeof(ActionBar),
        new PropertyMetadata(null));

    public static readonly DependencyProperty RightProperty = DependencyProperty.Register(
        nameof(Right),
        typeof(object),
        typeof(ActionBar),
        new PropertyMetadata(null));

    public ActionBar()
    {
        this.InitializeComponent();
    }

    public object Left
    {
        // These wrappers only forward to GetValue and SetValue, because bindings and styles set
        // LeftProperty directly and skip them, so logic added here would not always run.
        get => GetValue(LeftProperty);
        set => SetValue(LeftProperty, value);
    }

    public object Middle
    {
        get => GetValue(MiddleProperty);
        set => SetValue(MiddleProperty, value);
    }

    public object Right
    {
        get => GetValue(RightProperty);
        set => SetValue(RightProperty, value);
    }
}
