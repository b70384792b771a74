/*
 * Models main-page articles as a two-level grouping: items with a title, link and category sit in
 * observable lists, each tagged with a category Key, and those lists sit in an outer observable
 * list.
 */
using System.Xml.Serialization;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net;

namespace WelriTia.Braterix.Models
{
    /// <summary>
    /// Model class for an article item in main page
    /// </summary>
    public class MainPageArticleListItem
    {
        public string Title { get; set; }
        public string Link { get; set; }
        public string Category { get; set; }

        public MainPageArticleListItem()
        {
        }

        public MainPageArticleListItem(string title, string link, string category)
        {
            // Only the link is HTML-decoded, so an entity such as &amp; in a query string becomes
            // &; title and category are stored unchanged.
            Link = HttpUtility.HtmlDecode(link);
            Title = title;
            Category = category;
        }
    }



    /// <summary>
    /// A list where all articles are under the same category
    /// </summary>
    public class MainPageArticleListInCategory : ObservableCollection<MainPageArticleListItem>
    {
        public MainPageArticleListInCategory()
        {
        }

        public MainPageArticleListInCategory(string boardCategory)
        {
            this.Key = boardCategory;
        }

        /// <summary>
        /// Stays null when the parameterless constructor is used, and nothing here checks that it
        /// matches the items' Category values.
        /// </summary>
        public string Key { get; set; }
    }

    public class MainPageArticleListByCategory : ObservableCollection<MainPageArticleListInCategory>
    {
        public MainPageArticleListByCategory()
        {
        }
    }
}
