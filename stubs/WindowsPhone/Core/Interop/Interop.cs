// Stand-in for Silverlight's System.Windows.Interop.SilverlightHost and Settings.
namespace System.Windows.Interop
{
    public sealed class SilverlightHost
    {
        public SilverlightHost()
        {
            Settings = new Settings();
        }

        public Settings Settings { get; private set; }
    }

    public sealed class Settings
    {
        /// <summary>
        /// Only stored here; Silverlight draws the counter when it is true.
        /// </summary>
        public bool EnableFrameRateCounter { get; set; }
    }
}
