/*
 * Shows an element when the bound value is present and collapses it when the value is null or a
 * blank string, with Invert swapping the two outcomes. Binding back is not supported.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace Gartavia.Installer.UI.Converters
{
    /// <summary>
    /// Converte valores nulos ou strings vazias para Visibility.
    /// </summary>
    public sealed class NullToVisibilityConverter : IValueConverter
    {
        public bool Invert { get; set; }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Only strings are checked for blank content. An empty collection or a zero counts as
            // present.
            var isEmpty = value == null || (value is string str && string.IsNullOrWhiteSpace(str));
            var isVisible = Invert ? isEmpty : !isEmpty;

            return isVisible ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
