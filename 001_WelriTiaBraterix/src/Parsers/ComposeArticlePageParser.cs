/*
 * Reads a compose page, either for replying or for a new article, into a form model for a later
 * post. Parse loads the HTML, checks for the re-login notice, and then fills ReplyArticleForm or
 * NewArticleForm depending on the type given to the constructor. Form data comes from the first
 * form's action, a content textarea or sub-category select, and hidden inputs. Errors are logged,
 * so a form property left null means no form was found or parsing failed early.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HtmlAgilityPack;
using WelriTia.Braterix.Models;
using WelriTia.Utility;

namespace WelriTia.Braterix.Parsers
{
    public class ComposeArticlePageParser
    {
        /// <summary>
        /// Base URL used to resolve a relative form action into an absolute link.
        /// </summary>
        private string _curUrl;
        private NewArticleType newArticleType;

        public ReplyArticleForm ReplyArticleForm { get; set; }
        public NewArticleForm NewArticleForm { get; set; }
        public bool LogInExpired { get; set; }

        public ComposeArticlePageParser(NewArticleType type, string curPageUrl)
        {
            newArticleType = type;
            _curUrl = curPageUrl;
        }

        /// <summary>
        /// Call once per page. The result is read afterwards from LogInExpired and from whichever
        /// form property matches the article type.
        /// </summary>
        public void Parse(string pageContent)
        {
            try
            {
                HtmlDocument doc = new HtmlDocument();
                doc.LoadHtml(pageContent);

                // check if need re-login
                if (CheckLoginExpired(doc))
                {
                    return;
                }

                // Any type other than Reply is parsed as a new-article page.
                if (newArticleType == NewArticleType.Reply)
                {
                    ParseReplyArticlePage(doc);
                }
                else
                {
                    ParseNewArticlePage(doc);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString());
            }
        }

        private bool CheckLoginExpired(HtmlDocument doc)
        {
            bool isLoginExpired = false;
            try
            {
                // The notice text is searched in the inner text of every div, nested ones
                // included, so any div containing it counts.
                IEnumerable<HtmlNode> basicNodes = from item in doc.DocumentNode.Descendants("div")
                                                   where item.InnerText.Contains("请重新登录")
                                                   select item;

                // If we get the expiration message, the user needs to log in again.
                var expiredItem = basicNodes.FirstOrDefault();
                LogInExpired = expiredItem != null;
                isLoginExpired = LogInExpired;
            }
            catch (Exception)
            {
                // A failure during the check is treated as an expired login, so Parse stops
                // without filling a form.
                LogInExpired = true;
                isLoginExpired = true;
            }

            return isLoginExpired;
        }

        #region parser - reply page

        private void ParseReplyArticlePage(HtmlDocument doc)
        {
            try
            {
                // Treat form as blocking node. => Otherwise we will lose the form block.
                HtmlNode.ElementsFlags.Remove("form");

                // HtmlNode.ElementsFlags is static, so the removal above stays in effect for every
                // later HTML load in the process, including new-article pages.
                var replyArticleForms = doc.DocumentNode.Descendants("form");
                // Only the first form on the page is used; with none, ReplyArticleForm stays null.
                var replyArticleForm = replyArticleForms.FirstOrDefault();
                if (replyArticleForm != null)
                {
                    ReplyArticleForm = new ReplyArticleForm();

                    var action = replyArticleForm.Attributes.Contains("action") ? replyArticleForm.Attributes["action"].Value : null;
                    if (action != null)
                    {
                        // The action may be relative and HTML-encoded (e.g. "&amp;"), so it is
                        // decoded and then resolved against the page URL.
                        ReplyArticleForm.ActionLink = Utilities.ApplyRelativeurl(_curUrl, HttpUtility.HtmlDecode(action));
                    }
                    // Missing accept-charset or enctype attributes leave these values null.
                    ReplyArticleForm.AcceptCharset = replyArticleForm.Attributes.Contains("accept-charset") ? replyArticleForm.Attributes["accept-charset"].Value : null;
                    ReplyArticleForm.Enctype = replyArticleForm.Attributes.Contains("enctype") ? replyArticleForm.Attributes["enctype"].Value : null;

                    // parse text content
                    IEnumerable<HtmlNode> textareaBlocks = from item in doc.DocumentNode.Descendants("textarea")
                                                           where item.Attributes.Contains("name") && item.Attributes["name"].Value == "content"
                                                           select item;
                    // The textarea is searched across the whole document, not only inside the
                    // form; the first one named "content" wins.
                    var contentNode = textareaBlocks.FirstOrDefault();
                    if (contentNode != null)
                    {
                        ReplyArticleForm.Content = contentNode.InnerText;
                    }

                    // parse hidden html input
                    var hiddenHtmlInputNodes = from item in doc.DocumentNode.Descendants("input")
                                               where item.Attributes.Contains("type") && item.Attributes["type"].Value == "hidden"
                                               select item;
                    // Hidden inputs are gathered from the whole document. Ones with an empty name
                    // or value are skipped. A repeated name makes Add throw, which is logged by
                    // the catch below and leaves the form partly filled.
                    foreach (var node in hiddenHtmlInputNodes.ToArray())
                    {
                        string name = (node.Attributes.Contains("name") ? node.Attributes["name"].Value : null);
                        string value = (node.Attributes.Contains("value") ? node.Attributes["value"].Value : null);
                        if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(value))
                        {
                            ReplyArticleForm.HiddenInputDict.Add(name, value);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString());
            }
        }

        #endregion

        #region parser - new page

        private void ParseNewArticlePage(HtmlDocument doc)
        {
            try
            {
                var newArticleForms = doc.DocumentNode.Descendants("form");
                var newArticleForm = newArticleForms.FirstOrDefault();

                if (newArticleForm != null)
                {
                    NewArticleForm = new NewArticleForm();

                    var action = newArticleForm.Attributes.Contains("action") ? newArticleForm.Attributes["action"].Value : null;
                    if (action != null)
                    {
                        NewArticleForm.ActionLink = Utilities.ApplyRelativeurl(_curUrl, HttpUtility.HtmlDecode(action));
                    }
                    // Unlike the reply page, the charset and encoding are fixed values rather than
                    // read from the form.
                    NewArticleForm.AcceptCharset = "ISO-8859-1,utf-8;q=0.7,*;q=0.3";
                    NewArticleForm.Enctype = "application/x-www-form-urlencoded";


                    // parse sub-category options
                    IEnumerable<HtmlNode> optionsBlocks = from item in doc.DocumentNode.Descendants("select")
                                                          where item.Attributes.Contains("name") && item.Attributes["name"].Value == "subitem"
                                                          select item;
                    // Only the first select named "subitem" is read; with none, SubCategories
                    // stays as the NewArticleForm constructor left it.
                    var optionsNode = optionsBlocks.FirstOrDefault();
                    if (optionsNode != null)
                    {
                        var options = optionsNode.Descendants("option");
                        foreach (var option in options.ToArray())
                        {
                            if (option.Attributes.Contains("value"))
                            {
                                string val = option.Attributes["value"].Value;
                                // An option with an empty value is given a fixed placeholder label
                                // instead. Options without a value attribute are skipped, and page
                                // order is kept.
                                if (val == "")
                                {
                                    val = "类别选择";
                                }


                                NewArticleForm.SubCategories.Add(val);
                            }
                        }
                    }

                    // parse hidden html input
                    var hiddenHtmlInputNodes = from item in doc.DocumentNode.Descendants("input")
                                               where item.Attributes.Contains("type") && item.Attributes["type"].Value == "hidden"
                                               select item;
                    // Same hidden-input rules as the reply page: empty names or values are
                    // skipped, and a duplicate name throws into the catch below.
                    foreach (var node in hiddenHtmlInputNodes.ToArray())
                    {
                        string name = (node.Attributes.Contains("name") ? node.Attributes["name"].Value : null);
                        string value = (node.Attributes.Contains("value") ? node.Attributes["value"].Value : null);
                        if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(value))
                        {
                            NewArticleForm.HiddenInputDict.Add(name, value);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString());
            }
        }

        #endregion
    }
}
