// Stand-in for the Xceed.Wpf.Toolkit package, which no registry here serves: the numeric
// up/down fields IntegerUpDown and DecimalUpDown, written from what the callers use.
using System.Globalization;
using System.Numerics;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]

namespace Xceed.Wpf.Toolkit
{
    /// <summary>
    /// A numeric field: a text box with up and down buttons. Typed text is committed on Enter or
    /// on losing focus (empty text means null, text that does not parse reverts); the buttons and
    /// the Up/Down keys step by Increment; Value is kept within Minimum and Maximum, where a null
    /// bound is no bound. ValueChanged is raised only when Value actually changes, so handlers
    /// that move another field's bounds settle instead of looping.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class UpDownBase<T> : UserControl where T : struct, INumber<T>
    {
        private readonly TextBox textBox = new TextBox { VerticalContentAlignment = VerticalAlignment.Center };
        private T? current;
        private T? minimum;
        private T? maximum;

        public UpDownBase()
        {
            var buttons = new UniformGrid { Columns = 1, Children = { NewButton("\u25B2", true), NewButton("\u25BC", false) } };
            DockPanel.SetDock(buttons, Dock.Right);
            Content = new DockPanel { Children = { buttons, textBox } };
            textBox.PreviewKeyDown += TextBox_PreviewKeyDown;
            textBox.LostKeyboardFocus += (sender, e) => Commit();
        }

        public event RoutedPropertyChangedEventHandler<object>? ValueChanged;

        public T? Increment { get; set; } = T.One;

        public T? Value
        {
            get => current;
            set
            {
                var old = current;
                current = Clamp(value);
                ShowValue();
                if (!Nullable.Equals(old, current))
                {
                    ValueChanged?.Invoke(this, new RoutedPropertyChangedEventArgs<object>(old!, current!));
                }
            }
        }

        /// <summary>Setting a bound re-clamps the current value.</summary>
        public T? Minimum
        {
            get => minimum;
            set
            {
                minimum = value;
                Value = current;
            }
        }

        public T? Maximum
        {
            get => maximum;
            set
            {
                maximum = value;
                Value = current;
            }
        }

        private T? Clamp(T? value)
        {
            if (value is not T v)
            {
                return null;
            }
            if (maximum is T max && v > max)
            {
                v = max;
            }
            if (minimum is T min && v < min)
            {
                v = min;
            }
            return v;
        }

        private RepeatButton NewButton(string glyph, bool up)
        {
            var button = new RepeatButton { Content = glyph, FontSize = 7, Width = 16, Padding = new Thickness(0), Focusable = false };
            button.Click += (sender, e) => Step(up);
            return button;
        }

        private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                Commit();
                e.Handled = true;
            }
            else if (e.Key == Key.Up || e.Key == Key.Down)
            {
                Step(e.Key == Key.Up);
                e.Handled = true;
            }
        }

        /// <summary>Takes typed text first, then moves by Increment (from 0 when empty).</summary>
        private void Step(bool up)
        {
            Commit();
            var start = current ?? T.Zero;
            var increment = Increment ?? T.One;
            try
            {
                Value = up ? checked(start + increment) : checked(start - increment);
            }
            catch (OverflowException)
            {
                // Past the type's range: the value stays as it is.
            }
        }

        private void Commit()
        {
            var text = textBox.Text.Trim();
            if (text.Length == 0)
            {
                Value = null;
            }
            else if (T.TryParse(text, NumberStyles.Number, CultureInfo.CurrentCulture, out var parsed))
            {
                Value = parsed;
            }
            ShowValue();
        }

        private void ShowValue()
        {
            textBox.Text = current?.ToString() ?? "";
        }
    }

    [SupportedOSPlatform("windows")]
    public class IntegerUpDown : UpDownBase<int>
    {
    }

    [SupportedOSPlatform("windows")]
    public class DecimalUpDown : UpDownBase<decimal>
    {
    }
}
