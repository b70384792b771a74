// Stand-in for Silverlight's System.Windows.Markup.XmlLanguage.
namespace System.Windows.Markup
{
    public sealed class XmlLanguage
    {
        private XmlLanguage(string ietfLanguageTag)
        {
            IetfLanguageTag = ietfLanguageTag;
        }

        public string IetfLanguageTag { get; private set; }

        /// <summary>
        /// This has no null check, unlike Silverlight, which throws ArgumentNullException.
        /// </summary>
        public static XmlLanguage GetLanguage(string ietfLanguageTag)
        {
            return new XmlLanguage(ietfLanguageTag);
        }
    }
}
