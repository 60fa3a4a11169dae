/*
 * Maps a bound bool to Visible or Collapsed, with the Invert property swapping the result. It also
 * maps a Visibility back to a bool.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace Gartavia.Installer.UI.Converters
{
    /// <summary>
    /// Converte booleanos para Visibility. Se invert for true, converte true -> Collapsed e false -> Visible.
    /// </summary>
    public sealed class BooleanToVisibilityConverter : IValueConverter
    {
        public bool Invert { get; set; }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Anything other than a boolean true, including null, counts as false, and with Invert
            // that becomes Visible.
            var isTrue = value is bool b && b;
            if (Invert)
            {
                isTrue = !isTrue;
            }

            return isTrue ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Hidden and Collapsed both read back as not visible before Invert is applied.
            var isVisible = value is Visibility v && v == Visibility.Visible;
            return Invert ? !isVisible : isVisible;
        }
    }
}
