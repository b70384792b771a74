/*
 * Priority levels; Normal and Middle equal Medium (4), and Immediately equals Highest (8).
 */
namespace WelriTia.Utility
{
    public enum WebRequestPriority
    {
        Highest = 8,
        High = 6,
        Medium = 4,
        Low = 2,
        Normal = Medium,
        Middle = Medium,
        Immediately = Highest,
        Max = 16
    }
}
