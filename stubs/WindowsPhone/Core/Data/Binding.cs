// Stand-in for Silverlight's System.Windows.Data.Binding, BindingMode, IValueConverter and System.Windows.PropertyPath.
using System.Globalization;

namespace System.Windows.Data
{
    public class Binding
    {
        public Binding()
            : this("")
        {
        }

        public Binding(string path)
        {
            Path = new PropertyPath(path ?? "");
            Mode = BindingMode.OneWay;
        }

        public PropertyPath Path { get; set; }

        public BindingMode Mode { get; set; }

        public object Source { get; set; }

        public IValueConverter Converter { get; set; }

        public object ConverterParameter { get; set; }

        public CultureInfo ConverterCulture { get; set; }
    }

    public enum BindingMode
    {
        OneWay = 1,
        OneTime = 2,
        TwoWay = 3
    }

    public interface IValueConverter
    {
        object Convert(object value, Type targetType, object parameter, CultureInfo culture);

        object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture);
    }
}

namespace System.Windows
{
    public sealed class PropertyPath
    {
        public PropertyPath(string path, params object[] pathParameters)
        {
            // pathParameters are ignored here, unlike Silverlight.
            Path = path;
        }

        public string Path { get; private set; }
    }
}
