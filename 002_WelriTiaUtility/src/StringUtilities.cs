/*
 * Converts text to and from Base64 over its UTF-8 bytes, so DecodeFrom64(EncodeTo64(s)) gives back
 * s. Null and empty input are returned unchanged.
 */
using System;
using System.Text;

namespace WelriTia.Utility
{
    public class StringUtilities
    {
        public static string EncodeTo64(string toEncode)
        {
            if (string.IsNullOrEmpty(toEncode))
            {
                return toEncode;
            }

            byte[] toEncodeAsBytes = System.Text.Encoding.UTF8.GetBytes(toEncode);
            string returnValue = System.Convert.ToBase64String(toEncodeAsBytes);
            return returnValue;
        }

        public static string DecodeFrom64(string encodedData)
        {
            if (string.IsNullOrEmpty(encodedData))
            {
                return encodedData;
            }

            // Input that is not valid Base64 makes FromBase64String throw FormatException, and
            // that exception reaches the caller.
            byte[] encodedDataAsBytes = System.Convert.FromBase64String(encodedData);
            string returnValue = System.Text.Encoding.UTF8.GetString(encodedDataAsBytes, 0, encodedDataAsBytes.Length);
            return returnValue;
        }
    }
}
