/*
 * Maps a theme name to the background brush that goes with it. The brush is set once in the
 * constructor, so changing ThemeName later does not change ThemeBackgroundBrush.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace WelriTia.Braterix
{
    public class ThemeInfo
    {
        public string ThemeName { get; set; }
        public SolidColorBrush ThemeBackgroundBrush
        {
            get;
            set;
        }


        public ThemeInfo(string name)
        {
            this.ThemeName = name;
            InitColors();
        }

        private void InitColors()
        {
            // Six names are matched exactly. The dark and light tints use fully opaque RGB values,
            // and any other name, including null, falls to the default white brush.
            switch (ThemeName)
            {
                case "黑色":
                    ThemeBackgroundBrush = new SolidColorBrush(Colors.Black);
                    break;
                case "白色":
                    ThemeBackgroundBrush = new SolidColorBrush(Colors.White);
                    break;
                case "深灰":
                    ThemeBackgroundBrush = new SolidColorBrush(Color.FromArgb(255, 41, 50, 52));
                    break;
                case "淡蓝":
                    ThemeBackgroundBrush = new SolidColorBrush(Color.FromArgb(255, 212, 234, 255));
                    break;
                case "深蓝":
                    ThemeBackgroundBrush = new SolidColorBrush(Color.FromArgb(255, 36, 57, 80));
                    break;
                case "淡绿":
                    ThemeBackgroundBrush = new SolidColorBrush(Color.FromArgb(255, 220, 245, 233));
                    break;
                default:
                    ThemeBackgroundBrush = new SolidColorBrush(Colors.White);
                    break;

            }
        }
    }
}
