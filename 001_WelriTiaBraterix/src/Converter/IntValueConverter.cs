using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows;
using WelriTia.Utility;

namespace WelriTia.Braterix.Converter
{
    /// <summary>
    /// Displays a bound int as its decimal text; binding is one-way only, since ConvertBack throws.
    /// </summary>
    public class IntValueConverter : IValueConverter
    {
        //this function convert value to specific string
        public object Convert(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            String result = "";
            // The unboxing cast throws InvalidCastException for null or any non-int value,
            // including long or string.
            result = ((int)value).ToString();
            return result;
        }
        //this function convert value back to specific type
        public object ConvertBack(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            throw new System.NotImplementedException();
        }
    }
}
