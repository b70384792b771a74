/*
 * String extension methods: relative URL resolution delegated to Utilities, and Substring
 * overloads. Each Substring returns the text between the first startTag and the next endTag after
 * it, or null when either tag is missing. Overloads without a StringComparison match
 * case-insensitively by ordinal comparison.
 */
namespace WelriTia.Utility
{
    using System;

    public static class String_Extention
    {
        public static string ApplyRelativeurl(this string baseurl, string relativeUrl)
        {
            return Utilities.ApplyRelativeurl(baseurl, relativeUrl);
        }

        public static string Substring(this string str, string startTag, string endTag)
        {
            return Substring(str, startTag, endTag, StringComparison.OrdinalIgnoreCase);
        }

        public static string Substring(this string str, string startTag, string endTag, StringComparison comparison)
        {
            int startTagIndex = str.IndexOf(startTag, comparison);
            int contentStartIndex = startTagIndex + startTag.Length;
            // IndexOf returns -1 when startTag is absent, which makes contentStartIndex one less
            // than the tag length. E.g. "<b>hi</b>" with "<b>" and "</b>" finds the start tag at
            // 0, content from 3 and the end tag at 5, giving "hi".
            if (contentStartIndex < startTag.Length)
            {
                return null;
            }

            int endTagIndex = str.IndexOf(endTag, contentStartIndex, comparison);
            if (endTagIndex < 0 || endTagIndex < contentStartIndex)
            {
                return null;
            }

            return str.Substring(contentStartIndex, endTagIndex - contentStartIndex);
        }

        public static string Substring(this string str, string startTag, string endTag, int startIndex)
        {
            return Substring(str, startTag, endTag, startIndex, StringComparison.OrdinalIgnoreCase);
        }

        public static string Substring(this string str, string startTag, string endTag, int startIndex, StringComparison comparison)
        {
            // A negative startIndex yields null instead of reaching IndexOf with an invalid index.
            if (startIndex < 0)
            {
                return null;
            }

            int startTagIndex = str.IndexOf(startTag, startIndex, comparison);
            int contentStartIndex = startTagIndex + startTag.Length;
            if (startTagIndex < 0)
            {
                return null;
            }

            int endTagIndex = str.IndexOf(endTag, contentStartIndex, comparison);
            if (endTagIndex < 0 || endTagIndex < contentStartIndex)
            {
                return null;
            }

            return str.Substring(contentStartIndex, endTagIndex - contentStartIndex);
        }
    }
}
