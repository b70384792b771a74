using System.Text;

namespace WelriTia.Braterix.Control
{
    /// <summary>
    /// GBK text, read with .NET's code-page encodings (GBK is code page 936).
    /// </summary>
    public class GBKEncoding
    {
        public static readonly GBKEncoding GBKEncoder = new GBKEncoding();

        public string Read(byte[] bytes, int index, int count)
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding(936).GetString(bytes, index, count);
        }
    }
}
