/*
 * Enumerations for display settings (font family, font size, line spacing, theme) and for the
 * choice of site endpoint. In MyFontFamily, Chinese, DengXian, YaHei and Default are all aliases
 * of Dengxian with value zero. They therefore compare equal to it and to each other.
 */
namespace WelriTia.Braterix.Utility
{
    #region Various Enums
    public enum MyFontFamily
    {
        Dengxian,
        Segoe,
        unknown1,
        unknown2,
        Chinese = Dengxian,
        DengXian = Dengxian,
        YaHei = Dengxian,
        Default = Dengxian
    }
    public enum MyFontSize
    {
        Small,
        Medium,
        Large
    }

    public enum MyLineSpace
    {
        Small,
        Medium,
        Large
    }

    public enum ThemeStyle
    {
        Dark,
        Light,
        System,
        DarkGray,
        LightBlue,
        DarkBlue,
        LightGreen
    }
    #endregion // Various Enums

    public enum BrateRixEndPoint
    {
        Mobile_3G,
        Mobile_Wap
    }
}
