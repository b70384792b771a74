/*
 * Tells replying apart from composing a new article; ReplyArticle is another name for Reply.
 */
using HtmlAgilityPack;
using WelriTia.Braterix.Models;
using WelriTia.Braterix.Utility;

namespace WelriTia.Braterix
{
    public enum NewArticleType
    {
        Reply,
        ComposeNew,
        ReplyArticle = Reply,
    }

}
