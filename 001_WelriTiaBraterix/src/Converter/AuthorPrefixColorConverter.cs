/*
 * Turns a boolean binding value into a theme brush from the application resources, looked up on
 * every call: true gives the phone accent brush and false the foreground brush, so author entries
 * stand out in the accent colour. Converting back is not supported.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows;

namespace WelriTia.Braterix.Converter
{
    public class AuthorPrefixColorConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter,
            CultureInfo culture)
        {
            SolidColorBrush ret = null;
            // The unboxing cast throws on null or non-boolean input, so the bound value must
            // always be a bool.
            bool isAuthor = (bool)value;
            if (isAuthor)
            {
                ret = Application.Current.Resources["PhoneAccentBrush"] as SolidColorBrush;
            }
            else
            {
                ret = Application.Current.Resources["PhoneForegroundBrush"] as SolidColorBrush;
            }
            return ret;
        }

        public object ConvertBack(object value, Type targetType, object parameter,
            CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
