// Stand-in for Silverlight's ButtonBase, ToggleButton (Primitives) and Button, HyperlinkButton, CheckBox (Controls).
using System.Windows.Input;

namespace System.Windows.Controls.Primitives
{
    public abstract class ButtonBase : ContentControl
    {
        public event RoutedEventHandler Click;

        // Stand-in extra: a press of the button (nothing happens when it is disabled, as on the phone).
        public void PerformClick()
        {
            if (IsEnabled)
            {
                OnClick();
            }
        }

        protected virtual void OnClick()
        {
            if (Click != null)
            {
                Click(this, new RoutedEventArgs { OriginalSource = this });
            }
        }

        // A tap on the button (or on its content) clicks it and goes no further up the tree.
        internal override void OnTapped(GestureEventArgs e)
        {
            e.Handled = true;
            PerformClick();
        }
    }

    public class ToggleButton : ButtonBase
    {
        public static readonly DependencyProperty IsCheckedProperty =
            DependencyProperty.Register("IsChecked", typeof(bool?), typeof(ToggleButton), new PropertyMetadata(false));

        public bool? IsChecked
        {
            get { return (bool?)GetValue(IsCheckedProperty); }
            set { SetValue(IsCheckedProperty, value); }
        }

        public event RoutedEventHandler Checked;
        public event RoutedEventHandler Unchecked;

        protected override void OnClick()
        {
            IsChecked = IsChecked != true;
            base.OnClick();
        }

        internal override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == IsCheckedProperty)
            {
                RoutedEventHandler handler = (bool?)e.NewValue == true ? Checked : Unchecked;
                if (handler != null)
                {
                    handler(this, new RoutedEventArgs { OriginalSource = this });
                }
            }
        }
    }
}

namespace System.Windows.Controls
{
    public class Button : Primitives.ButtonBase
    {
    }

    public class HyperlinkButton : Primitives.ButtonBase
    {
        public Uri NavigateUri { get; set; }

        public string TargetName { get; set; }
    }

    public class CheckBox : Primitives.ToggleButton
    {
    }
}
