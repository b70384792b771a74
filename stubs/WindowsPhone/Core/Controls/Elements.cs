// Stand-in for Silverlight's System.Windows.Controls Border, TextBlock, TextBox, Image and ScrollViewer (values kept; nothing drawn; only a TextBlock's height is measured, plainly).
using System.Collections.Generic;
using System.Windows.Markup;
using System.Windows.Input;
using System.Windows.Media;

namespace System.Windows.Controls
{
    [ContentProperty("Child")]
    public sealed class Border : FrameworkElement
    {
        public static readonly DependencyProperty ChildProperty =
            DependencyProperty.Register("Child", typeof(UIElement), typeof(Border), null);
        public static readonly DependencyProperty BackgroundProperty =
            DependencyProperty.Register("Background", typeof(Brush), typeof(Border), null);
        public static readonly DependencyProperty BorderBrushProperty =
            DependencyProperty.Register("BorderBrush", typeof(Brush), typeof(Border), null);

        public UIElement Child
        {
            get { return (UIElement)GetValue(ChildProperty); }
            set { SetValue(ChildProperty, value); }
        }

        public Brush Background
        {
            get { return (Brush)GetValue(BackgroundProperty); }
            set { SetValue(BackgroundProperty, value); }
        }

        public Brush BorderBrush
        {
            get { return (Brush)GetValue(BorderBrushProperty); }
            set { SetValue(BorderBrushProperty, value); }
        }

        internal override IEnumerable<UIElement> GetVisualChildren()
        {
            return Child == null ? new UIElement[0] : new UIElement[] { Child };
        }

        internal override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == ChildProperty)
            {
                RemoveChild((UIElement)e.OldValue);
                AddChild((UIElement)e.NewValue);
            }
        }
    }

    [ContentProperty("Text")]
    public sealed class TextBlock : FrameworkElement
    {
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text", typeof(string), typeof(TextBlock), new PropertyMetadata(""));
        public static readonly DependencyProperty FontFamilyProperty =
            DependencyProperty.Register("FontFamily", typeof(FontFamily), typeof(TextBlock), null);
        public static readonly DependencyProperty FontSizeProperty =
            DependencyProperty.Register("FontSize", typeof(double), typeof(TextBlock), new PropertyMetadata(20.0));
        public static readonly DependencyProperty ForegroundProperty =
            DependencyProperty.Register("Foreground", typeof(Brush), typeof(TextBlock), null);
        public static readonly DependencyProperty LineHeightProperty =
            DependencyProperty.Register("LineHeight", typeof(double), typeof(TextBlock), null);
        public static readonly DependencyProperty LineStackingStrategyProperty =
            DependencyProperty.Register("LineStackingStrategy", typeof(LineStackingStrategy), typeof(TextBlock), null);
        public static readonly DependencyProperty TextWrappingProperty =
            DependencyProperty.Register("TextWrapping", typeof(TextWrapping), typeof(TextBlock), new PropertyMetadata(TextWrapping.NoWrap));
        public static readonly DependencyProperty TextTrimmingProperty =
            DependencyProperty.Register("TextTrimming", typeof(TextTrimming), typeof(TextBlock), null);

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public FontFamily FontFamily
        {
            get { return (FontFamily)GetValue(FontFamilyProperty); }
            set { SetValue(FontFamilyProperty, value); }
        }

        public double FontSize
        {
            get { return (double)GetValue(FontSizeProperty); }
            set { SetValue(FontSizeProperty, value); }
        }

        public Brush Foreground
        {
            get { return (Brush)GetValue(ForegroundProperty); }
            set { SetValue(ForegroundProperty, value); }
        }

        public double LineHeight
        {
            get { return (double)GetValue(LineHeightProperty); }
            set { SetValue(LineHeightProperty, value); }
        }

        public LineStackingStrategy LineStackingStrategy
        {
            get { return (LineStackingStrategy)GetValue(LineStackingStrategyProperty); }
            set { SetValue(LineStackingStrategyProperty, value); }
        }

        public TextWrapping TextWrapping
        {
            get { return (TextWrapping)GetValue(TextWrappingProperty); }
            set { SetValue(TextWrappingProperty, value); }
        }

        public TextTrimming TextTrimming
        {
            get { return (TextTrimming)GetValue(TextTrimmingProperty); }
            set { SetValue(TextTrimmingProperty, value); }
        }

        /// <summary>
        /// The plainest measure that lets the app page long text (FullTextViewModel.GetPageRange): every
        /// character is FontSize wide, a wrapped line holds Width / FontSize characters, each line break
        /// starts a line, and a line is LineHeight high (FontSize when none is set).
        /// </summary>
        public override double ActualHeight
        {
            get
            {
                if (string.IsNullOrEmpty(Text))
                {
                    return 0;
                }
                // For example, Width 200 and FontSize 20 give 10 characters a line, so a
                // 25-character paragraph counts (25 - 1) / 10 + 1 = 3 lines and an empty one 1;
                // with LineHeight unset that is 60 and 20 high.
                int perLine = TextWrapping == TextWrapping.Wrap && Width > 0 ? Math.Max(1, (int)(Width / FontSize)) : int.MaxValue;
                int lines = 0;
                foreach (string paragraph in Text.Replace("\r\n", "\n").Split('\n', '\r'))
                {
                    lines += paragraph.Length == 0 ? 1 : (paragraph.Length - 1) / perLine + 1;
                }
                return lines * (LineHeight > 0 ? LineHeight : FontSize);
            }
        }
    }

    public enum LineStackingStrategy
    {
        MaxHeight,
        BlockLineHeight
    }

    public class TextBox : Control
    {
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text", typeof(string), typeof(TextBox), new PropertyMetadata(""));
        public static readonly DependencyProperty IsReadOnlyProperty =
            DependencyProperty.Register("IsReadOnly", typeof(bool), typeof(TextBox), null);
        public static readonly DependencyProperty TextWrappingProperty =
            DependencyProperty.Register("TextWrapping", typeof(TextWrapping), typeof(TextBox), new PropertyMetadata(TextWrapping.NoWrap));

        private int selectionStart;
        private int selectionLength;

        public string Text
        {
            get { return (string)GetValue(TextProperty) ?? ""; }
            set { SetValue(TextProperty, value ?? ""); }
        }

        public bool IsReadOnly
        {
            get { return (bool)GetValue(IsReadOnlyProperty); }
            set { SetValue(IsReadOnlyProperty, value); }
        }

        public TextWrapping TextWrapping
        {
            get { return (TextWrapping)GetValue(TextWrappingProperty); }
            set { SetValue(TextWrappingProperty, value); }
        }

        public int SelectionStart
        {
            get { return selectionStart; }
            set
            {
                selectionStart = Math.Max(0, Math.Min(value, Text.Length));
                selectionLength = Math.Min(selectionLength, Text.Length - selectionStart);
            }
        }

        public int SelectionLength
        {
            get { return selectionLength; }
            set { selectionLength = Math.Max(0, Math.Min(value, Text.Length - selectionStart)); }
        }

        // The selected part of Text; setting it replaces the selection and leaves the caret after the new text.
        public string SelectedText
        {
            get { return Text.Substring(selectionStart, selectionLength); }
            set
            {
                string text = Text;
                string inserted = value ?? "";
                Text = text.Substring(0, selectionStart) + inserted + text.Substring(selectionStart + selectionLength);
                selectionStart += inserted.Length;
                selectionLength = 0;
            }
        }

        internal override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == TextProperty)
            {
                SelectionStart = selectionStart;
            }
        }

        // Stand-in extra: one key of the on-screen keyboard: KeyDown, the character replaces the selection, KeyUp.
        public void TypeCharacter(char c)
        {
            char letter = char.ToUpperInvariant(c);
            Key key = letter >= 'A' && letter <= 'Z' ? Key.A + (letter - 'A') : c >= '0' && c <= '9' ? Key.D0 + (c - '0') : c == ' ' ? Key.Space : Key.Unknown;
            RaiseKeyEvent(KeyDownEvent, key);
            SelectedText = c.ToString();
            RaiseKeyEvent(KeyUpEvent, key);
        }
    }

    public sealed class Image : FrameworkElement
    {
        public static readonly DependencyProperty SourceProperty =
            DependencyProperty.Register("Source", typeof(ImageSource), typeof(Image), null);
        public static readonly DependencyProperty StretchProperty =
            DependencyProperty.Register("Stretch", typeof(Stretch), typeof(Image), new PropertyMetadata(Stretch.Uniform));

        public ImageSource Source
        {
            get { return (ImageSource)GetValue(SourceProperty); }
            set { SetValue(SourceProperty, value); }
        }

        public Stretch Stretch
        {
            get { return (Stretch)GetValue(StretchProperty); }
            set { SetValue(StretchProperty, value); }
        }
    }

    // Offsets are plain values: nothing is measured, so the scrollable extent is 0.
    public sealed class ScrollViewer : ContentControl
    {
        public static readonly DependencyProperty VerticalOffsetProperty =
            DependencyProperty.Register("VerticalOffset", typeof(double), typeof(ScrollViewer), null);

        public double VerticalOffset
        {
            get { return (double)GetValue(VerticalOffsetProperty); }
            private set { SetValue(VerticalOffsetProperty, value); }
        }

        public double ScrollableHeight
        {
            get { return 0; }
        }

        /// <summary>
        /// The offset is stored as given, even when negative or past the content, whereas
        /// Silverlight's ScrollViewer keeps it between 0 and ScrollableHeight.
        /// </summary>
        public void ScrollToVerticalOffset(double offset)
        {
            VerticalOffset = offset;
        }
    }
}
