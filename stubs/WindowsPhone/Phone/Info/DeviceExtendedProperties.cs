// Stand-in for Microsoft.Phone.Info.DeviceExtendedProperties (Microsoft.Phone.dll): the memory figures the app reads.
using System;

namespace Microsoft.Phone.Info
{
    public static class DeviceExtendedProperties
    {
        /// <summary>
        /// ApplicationCurrentMemoryUsage / ApplicationPeakMemoryUsage: the managed heap size (a boxed long, as on the
        /// phone); DeviceTotalMemory: 512 MB. Other names throw as on the phone.
        /// </summary>
        public static object GetValue(string propertyName)
        {
            switch (propertyName)
            {
                case "ApplicationCurrentMemoryUsage":
                case "ApplicationPeakMemoryUsage":
                    return GC.GetTotalMemory(false);
                case "DeviceTotalMemory":
                    return 512L * 1024 * 1024;
                default:
                    throw new ArgumentOutOfRangeException("propertyName", propertyName);
            }
        }
    }
}
