namespace WelriTia.Utility
{
    /// <summary>
    /// Larger values mean higher priority.
    /// </summary>
    public enum WebRequestPriority
    {
        Highest = 8,
        Medium = 4,
        Low = 2
    }
}
