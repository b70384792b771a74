/*
 * Describes one forum board by name and link, and tells whether the link leads to a post list or
 * to a listing of further boards.
 */
using System;
using System.Xml.Serialization;

namespace WelriTia.Braterix.Models
{
    /// <summary>
    /// 论坛版块信息的抽象
    /// 注意:非目录版块链接
    ///     /bbs/list.jsp?item=43&grouptype=%D7%DB%BA%CF&secitem=110
    /// 目录版块链接:
    ///     /bbs/submit.jsp?item=mangzazz&grouptype=%C1%AA%CD%F8%C9%E7%C7%F8&page=1   ---> 需要为这个链接里包含的内容，也是一个版块，新建一个ThreadBoard对象
    /// </summary>
    public class DiscussionBoard
    {
        public String Name { get; set; } // 版块名称
        public String Link { get; set; } // 版块链接，从这个链接中可以获取到该版块下的帖子列表

        /// <summary>
        /// 判断该版块是否指向了子版块的链接
        /// </summary>
        public bool IsDirectory
        {
            // Decided only by the link text: a link containing "bbs/list.jsp" is a post list and
            // gives false, and any other link gives true.
            get
            {
                bool isDir = false;
                if (Link.Contains("bbs/list.jsp"))
                {
                    isDir = false;
                }
                else
                {
                    isDir = true;
                }

                return isDir;
            }
        }

        public DiscussionBoard()
        {
        }

        public DiscussionBoard(string name, string link)
        {
            this.Name = name;
            this.Link = link;
        }
    }
}
