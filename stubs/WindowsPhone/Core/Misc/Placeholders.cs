// Stand-in for Silverlight namespaces the app imports without using anything from them (Ink, Documents, Media.Effects).
namespace System.Windows.Ink
{
    internal static class InkPlaceholder
    {
    }
}

namespace System.Windows.Documents
{
    internal static class DocumentsPlaceholder
    {
    }
}

namespace System.Windows.Media.Effects
{
    internal static class EffectsPlaceholder
    {
    }
}
