/*
 * Defines a templated card control whose glyph, label, value, unit, sub line and accessory content
 * are dependency properties for its template to bind. Only AccentBrush has a change callback. Both
 * that callback and template application run ApplyAccent, which paints the label, value and unit
 * parts with the accent or clears that color. Either order works, because ApplyAccent finds no
 * parts until the template exists.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace DaldaDor.App.Controls
{
    public sealed class StatCard : Control
    {
        public static readonly DependencyProperty GlyphProperty =
            DependencyProperty.Register(nameof(Glyph), typeof(string), typeof(StatCard), new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty LabelProperty =
            DependencyProperty.Register(nameof(Label), typeof(string), typeof(StatCard), new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register(nameof(Value), typeof(string), typeof(StatCard), new PropertyMetadata(string.Empty));

        /// <summary>
        /// Unit and Sub default to null, unlike the other text properties, which default to an
        /// empty string.
        /// </summary>
        public static readonly DependencyProperty UnitProperty =
            DependencyProperty.Register(nameof(Unit), typeof(string), typeof(StatCard), new PropertyMetadata(null));

        public static readonly DependencyProperty SubProperty =
            DependencyProperty.Register(nameof(Sub), typeof(string), typeof(StatCard), new PropertyMetadata(null));

        /// <summary>
        /// The callback repaints the parts whenever the brush changes after the template has been
        /// applied.
        /// </summary>
        public static readonly DependencyProperty AccentBrushProperty =
            DependencyProperty.Register(nameof(AccentBrush), typeof(Brush), typeof(StatCard),
                new PropertyMetadata(null, (d, _) => ((StatCard)d).ApplyAccent()));

        /// <summary>
        /// Typed as object, so any content or element can be supplied.
        /// </summary>
        public static readonly DependencyProperty AccessoryProperty =
            DependencyProperty.Register(nameof(Accessory), typeof(object), typeof(StatCard), new PropertyMetadata(null));

        public Brush? AccentBrush
        {
            get => (Brush?)GetValue(AccentBrushProperty);
            set => SetValue(AccentBrushProperty, value);
        }

        /// <summary>
        /// This covers a brush that was set before the template existed, when the callback found no
        /// parts to paint.
        /// </summary>
        protected override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            ApplyAccent();
        }

        private void ApplyAccent()
        {
            // With no accent brush, the parts go back to the foreground the template gives them.
            var brush = AccentBrush;

            // A part that is missing or is not a TextBlock is skipped, so a template may leave out
            // any of the three.
            foreach (var name in new[] { "PART_Label", "PART_Value", "PART_Unit" })
            {
                if (GetTemplateChild(name) is TextBlock tb)
                {
                    if (brush is null) tb.ClearValue(TextBlock.ForegroundProperty);
                    else tb.Foreground = brush;
                }
            }
        }

        public string Glyph
        {
            get => (string)GetValue(GlyphProperty);
            set => SetValue(GlyphProperty, value);
        }

        public string Label
        {
            get => (string)GetValue(LabelProperty);
            set => SetValue(LabelProperty, value);
        }

        public string Value
        {
            get => (string)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        public string Unit
        {
            get => (string)GetValue(UnitProperty);
            set => SetValue(UnitProperty, value);
        }

        public string Sub
        {
            get => (string)GetValue(SubProperty);
            set => SetValue(SubProperty, value);
        }

        public object Accessory
        {
            get => GetValue(AccessoryProperty);
            set => SetValue(AccessoryProperty, value);
        }
    }
}
