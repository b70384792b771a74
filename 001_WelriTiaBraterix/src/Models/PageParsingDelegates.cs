/*
 * Callback type that receives a downloaded article page with its size, page number and final URL.
 */
using WelriTia.Braterix.Parsers;

namespace WelriTia.Braterix.Models
{
    public delegate void ArticlePageDownloadedCallback(string pageContent, long pageSize, int pageNumber, string realUrl);
}
