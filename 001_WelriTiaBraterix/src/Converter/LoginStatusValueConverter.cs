/*
 * Turns a login flag into button text: true gives the logout label and false the login label. A
 * value that is not a bool throws on the cast, and converting back is not supported.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace WelriTia.Braterix.Converter
{
	public class LoginStatusValueConverter : IValueConverter
	{
		#region IValueConverter Members

		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			string result = "";

			bool isLogin = (bool)value;
			result = isLogin ? "退出登录" : "登录";
			
			return result;
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotSupportedException();
		}

		#endregion
	}
}
