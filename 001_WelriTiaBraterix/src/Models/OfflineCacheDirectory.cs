/*
 * An empty model with only a parameterless constructor and no state.
 */
using WelriTia.Utility;

namespace WelriTia.Braterix.Models
{
    /// <summary>
    /// 离线媒体缓存目录
    /// </summary>
    public class OfflineCacheDirectory
    {
        public OfflineCacheDirectory( )
        {
        }
    }
}
