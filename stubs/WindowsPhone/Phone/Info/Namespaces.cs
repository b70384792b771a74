// Stand-in for namespaces the app imports but takes nothing from: Microsoft.Phone, Microsoft.Phone.Net.NetworkInformation, Microsoft.Xna.Framework.
namespace Microsoft.Phone
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace Microsoft.Phone.Net.NetworkInformation
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace Microsoft.Xna.Framework
{
    internal static class NamespacePlaceholder
    {
    }
}
