using System;
using System.Windows;
using System.Windows.Controls;

namespace Perfect_World_Launcher.UI
{
    /// <summary>Attached Text property that sets a TextBlock's text upper-cased with
    /// extra space between characters, approximating CSS letter-spacing (WPF has no
    /// tracking support).</summary>
    public static class Tracking
    {
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.RegisterAttached("Text", typeof(string), typeof(Tracking),
                new PropertyMetadata(null, OnTextChanged));

        public static string GetText(DependencyObject d)
        {
            return (string)d.GetValue(TextProperty);
        }

        public static void SetText(DependencyObject d, string value)
        {
            d.SetValue(TextProperty, value);
        }

        /// <summary>Upper-cases the text and inserts a thin space (U+2009) between
        /// characters (two after a space char).</summary>
        public static string Spread(string s)
        {
            // Null and empty strings are returned unchanged.
            if (string.IsNullOrEmpty(s)) return s;
            var sb = new System.Text.StringBuilder(s.Length * 2);
            // ToUpper follows the current culture, which App sets to Ukrainian.
            string t = s.ToUpper();
            for (int i = 0; i < t.Length; i++)
            {
                sb.Append(t[i]);
                if (i < t.Length - 1)
                    sb.Append(t[i] == ' ' ? "\u2009\u2009" : "\u2009");
            }
            return sb.ToString();
        }

        private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Only TextBlock targets are updated; on any other element the value is stored but has
            // no effect.
            var tb = d as TextBlock;
            if (tb != null)
                tb.Text = Spread(e.NewValue as string);
        }
    }
}
