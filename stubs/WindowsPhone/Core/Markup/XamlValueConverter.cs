// Stand-in helper for Silverlight's XAML type converters: turns attribute text into property values.
using System.Globalization;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace System.Windows.Markup
{
    internal static class XamlValueConverter
    {
        // value as a type: text is parsed as XAML writes it; other values are converted where the binding engine would.
        internal static object ChangeType(object value, Type type)
        {
            if (value == null)
            {
                return type.IsValueType && Nullable.GetUnderlyingType(type) == null ? Activator.CreateInstance(type) : null;
            }
            if (type.IsInstanceOfType(value))
            {
                return value;
            }
            if (type == typeof(string))
            {
                return System.Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            string text = value as string;
            if (text != null)
            {
                return FromString(text, type);
            }
            Type target = Nullable.GetUnderlyingType(type) ?? type;
            if (target.IsEnum)
            {
                return Enum.ToObject(target, value);
            }
            return System.Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
        }

        internal static object FromString(string text, Type type)
        {
            Type target = Nullable.GetUnderlyingType(type) ?? type;
            if (target == typeof(string) || target == typeof(object))
            {
                return text;
            }
            if (target.IsEnum)
            {
                return Enum.Parse(target, text.Trim(), true);
            }
            if (target == typeof(bool))
            {
                return bool.Parse(text.Trim());
            }
            if (target == typeof(double))
            {
                string t = text.Trim();
                return t == "Auto" ? double.NaN : double.Parse(t, CultureInfo.InvariantCulture);
            }
            if (target.IsPrimitive || target == typeof(decimal))
            {
                return System.Convert.ChangeType(text.Trim(), target, CultureInfo.InvariantCulture);
            }
            if (target == typeof(Thickness))
            {
                double[] n = Numbers(text);
                if (n.Length == 1)
                {
                    return new Thickness(n[0]);
                }
                if (n.Length == 2)
                {
                    return new Thickness(n[0], n[1], n[0], n[1]);
                }
                return new Thickness(n[0], n[1], n[2], n[3]);
            }
            if (target == typeof(Point))
            {
                double[] n = Numbers(text);
                return new Point(n[0], n[1]);
            }
            if (target == typeof(Size))
            {
                double[] n = Numbers(text);
                return new Size(n[0], n[1]);
            }
            if (target == typeof(GridLength))
            {
                string t = text.Trim();
                if (string.Equals(t, "Auto", StringComparison.OrdinalIgnoreCase))
                {
                    return GridLength.Auto;
                }
                if (t.EndsWith("*"))
                {
                    string factor = t.Substring(0, t.Length - 1);
                    return new GridLength(factor.Length == 0 ? 1 : double.Parse(factor, CultureInfo.InvariantCulture), GridUnitType.Star);
                }
                return new GridLength(double.Parse(t, CultureInfo.InvariantCulture));
            }
            if (target == typeof(Color))
            {
                return ParseColor(text);
            }
            if (target == typeof(Brush) || target == typeof(SolidColorBrush))
            {
                return new SolidColorBrush(ParseColor(text));
            }
            if (target == typeof(ImageSource) || target == typeof(BitmapImage) || target == typeof(BitmapSource))
            {
                return new BitmapImage(new Uri(text, UriKind.RelativeOrAbsolute));
            }
            if (target == typeof(Uri))
            {
                return new Uri(text, UriKind.RelativeOrAbsolute);
            }
            if (target == typeof(FontFamily))
            {
                return new FontFamily(text);
            }
            if (target == typeof(Type))
            {
                // Every Type target throws here, whereas Silverlight's parser resolves such a
                // name, as in a Style's TargetType, against the XAML namespaces.
                throw new XamlParseException("a type name needs the XAML namespaces: " + text);
            }
            if (target == typeof(XmlLanguage))
            {
                return XmlLanguage.GetLanguage(text);
            }
            if (target == typeof(TimeSpan))
            {
                return TimeSpan.Parse(text, CultureInfo.InvariantCulture);
            }
            throw new XamlParseException("cannot convert \"" + text + "\" to " + type.FullName);
        }

        internal static Color ParseColor(string text)
        {
            string t = text.Trim();
            if (t.StartsWith("#"))
            {
                string hex = t.Substring(1);
                if (hex.Length == 3 || hex.Length == 4)
                {
                    string wide = "";
                    foreach (char c in hex)
                    {
                        wide += new string(c, 2);
                    }
                    hex = wide;
                }
                if (hex.Length == 6)
                {
                    hex = "FF" + hex;
                }
                uint argb = uint.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                return Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
            }
            System.Drawing.Color known = System.Drawing.Color.FromName(t);
            if (known.IsKnownColor)
            {
                return Color.FromArgb(known.A, known.R, known.G, known.B);
            }
            throw new XamlParseException("unknown colour " + text);
        }

        private static double[] Numbers(string text)
        {
            string[] parts = text.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            double[] numbers = new double[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                numbers[i] = double.Parse(parts[i], CultureInfo.InvariantCulture);
            }
            return numbers;
        }
    }

    /// <summary>
    /// This has no LineNumber or LinePosition, while Silverlight's XamlParseException carries both.
    /// </summary>
    public class XamlParseException : Exception
    {
        public XamlParseException(string message)
            : base(message)
        {
        }

        public XamlParseException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
