namespace WelriTia.Utility
{
    public class Logger
    {
        public static void Log(string message)
        {
#if DEBUG
            System.Diagnostics.Debug.WriteLine(message);
#endif
        }

        public static void Log(string format, params object[] arg)
        {
#if DEBUG
            System.Diagnostics.Debug.WriteLine(format, arg);
#endif
        }
    }
}
