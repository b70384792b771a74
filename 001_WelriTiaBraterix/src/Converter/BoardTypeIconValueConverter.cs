using System;
using System.Windows.Data;
using WelriTia.Braterix.Utility;

namespace WelriTia.Braterix.Converter
{
    /// <summary>
    /// Represents a converter that converts the boolean values inside an articlelistitem to icons.
    /// </summary>
    public class BoardTypeIconValueConverter : IValueConverter
    {
        /// <summary>
        /// Converts a value.
        /// </summary>
        /// <param name="value">The value produced by the binding source.</param>
        /// <param name="targetType">The type of the binding target property.</param>
        /// <param name="parameter">The converter parameter to use.</param>
        /// <param name="culture">The culture to use in the converter.</param>
        /// <returns>
        /// A converted value. If the method returns null, the valid null value is used.
        /// </returns>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The value must be a boolean; anything else makes the cast throw.
            string imageUri = "";
            bool flag = (bool)value;
            // True picks the folder icon, false the document icon, each from the folder matching
            // the current theme; the theme is read at each conversion.
            if (flag)
            {
                imageUri = ThemeManager.DarkTheme ? "/Resources/dark/folder.png" : "/Resources/light/folder.png";
            }
            else
            {
                imageUri = ThemeManager.DarkTheme ? "/Resources/dark/docs.png" : "/Resources/light/docs.png";
            }

            return imageUri;
        }

        /// <summary>
        /// Convert value back
        /// </summary>
        /// <param name="value">Value to convert</param>       
        /// <param name="targetType">The type of the binding target property.</param>
        /// <param name="parameter">The converter parameter to use.</param>
        /// <param name="culture">The culture to use in the converter.</param>
        /// <returns>Converted value</returns>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The binding is one-way; converting an icon back to a flag is not supported.
            throw new NotSupportedException();
        }
    }
}
