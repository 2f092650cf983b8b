// Stand-in for Extended.Wpf.Toolkit's IntegerUpDown, which the package registry does not serve: a
// text box whose Value is the whole number typed in it, kept at or above Minimum. It has no spinner.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]

namespace Xceed.Wpf.Toolkit
{
    /// <summary>
    /// A text box for a whole number. Value follows Text, and is null when the text is empty or not
    /// a number; setting Value rewrites Text.
    /// </summary>
    public class IntegerUpDown : TextBox
    {
        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(
            "Minimum", typeof(int), typeof(IntegerUpDown),
            new PropertyMetadata(int.MinValue, (d, e) => d.CoerceValue(ValueProperty)));

        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            "Value", typeof(int?), typeof(IntegerUpDown),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged, CoerceToMinimum));

        /// <summary>
        /// Set while Value follows typed text, so that the text being typed is not rewritten.
        /// </summary>
        private bool m_bTyping;

        public int Minimum
        {
            get { return (int)GetValue(MinimumProperty); }
            set { SetValue(MinimumProperty, value); }
        }

        public int? Value
        {
            get { return (int?)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        private static object CoerceToMinimum(DependencyObject d, object value)
        {
            int nMinimum = ((IntegerUpDown)d).Minimum;
            int? nValue = (int?)value;
            return (nValue.HasValue && nValue.Value < nMinimum) ? nMinimum : value;
        }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            IntegerUpDown box = (IntegerUpDown)d;
            if (!box.m_bTyping)
            {
                box.Text = Convert.ToString(e.NewValue);
            }
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            int nValue;
            m_bTyping = true;
            Value = int.TryParse(Text, out nValue) ? nValue : (int?)null;
            m_bTyping = false;
        }

        /// <summary>
        /// Text typed below Minimum shows the value it was raised to once the box is left.
        /// </summary>
        protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            base.OnLostKeyboardFocus(e);
            Text = Convert.ToString(Value);
        }
    }
}
