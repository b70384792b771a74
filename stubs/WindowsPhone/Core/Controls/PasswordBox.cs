// Stand-in for Silverlight's System.Windows.Controls.PasswordBox (the password kept as a value; nothing drawn).
namespace System.Windows.Controls
{
    public sealed class PasswordBox : Control
    {
        public static readonly DependencyProperty PasswordProperty =
            DependencyProperty.Register("Password", typeof(string), typeof(PasswordBox), new PropertyMetadata(""));

        public string Password
        {
            get { return (string)GetValue(PasswordProperty); }
            set { SetValue(PasswordProperty, value ?? ""); }
        }
    }
}
