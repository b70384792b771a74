// Stand-in for the toolkit's Microsoft.Phone.Controls.ToggleSwitch (Silverlight for Windows Phone Toolkit): an on/off switch with a header.
using System;
using System.Windows;
using System.Windows.Controls;

namespace Microsoft.Phone.Controls
{
    public class ToggleSwitch : ContentControl
    {
        public static readonly DependencyProperty HeaderProperty =
            DependencyProperty.Register("Header", typeof(object), typeof(ToggleSwitch), null);
        public static readonly DependencyProperty IsCheckedProperty =
            DependencyProperty.Register("IsChecked", typeof(bool?), typeof(ToggleSwitch), new PropertyMetadata(false));

        public object Header
        {
            get { return GetValue(HeaderProperty); }
            set { SetValue(HeaderProperty, value); }
        }

        public bool? IsChecked
        {
            get { return (bool?)GetValue(IsCheckedProperty); }
            set { SetValue(IsCheckedProperty, value); }
        }

        public event EventHandler<RoutedEventArgs> Checked;

        public event EventHandler<RoutedEventArgs> Unchecked;

        public event EventHandler<RoutedEventArgs> Click;

        /// <summary>Stand-in extra: a tap on the switch: IsChecked flips (Checked/Unchecked), then Click.</summary>
        public void PerformClick()
        {
            if (!IsEnabled)
            {
                return;
            }
            IsChecked = IsChecked != true;
            EventHandler<RoutedEventArgs> handler = Click;
            if (handler != null)
            {
                handler(this, new RoutedEventArgs { OriginalSource = this });
            }
        }

        internal override void OnTapped(System.Windows.Input.GestureEventArgs e)
        {
            e.Handled = true;
            PerformClick();
        }

        internal override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == IsCheckedProperty)
            {
                // A null IsChecked raises Unchecked here. The toolkit instead raises
                // Indeterminate, an event this stub does not have.
                EventHandler<RoutedEventArgs> handler = (bool?)e.NewValue == true ? Checked : Unchecked;
                if (handler != null)
                {
                    handler(this, new RoutedEventArgs { OriginalSource = this });
                }
            }
        }
    }
}
