// Stand-in for the forum's database: users, boards, threads, bookmarks, messages, micro-blog posts and service settings, loaded from seed.json.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace BraterixServer
{
    public class User
    {
        public int Id;
        public string Name;
        public string Password;
        public List<string> Follows = new List<string>();
    }

    public class Category
    {
        public int Id;
        public string Name;
        public int Parent;
    }

    /// <summary>Type is main, sub or city (the three article rankings); Focus names the focus page that lists it.</summary>
    public class Board
    {
        public string Id;
        public string Name;
        public int Category;
        public string Type;
        public string Focus;
        public List<string> Subitems = new List<string>();
    }

    public class Post
    {
        public string Author;
        public string Time;
        public string Text;
        public string Image;
    }

    /// <summary>A forum thread; its first post is the opening post, so its author is the thread's author.</summary>
    public class Topic
    {
        public int Id;
        public string Board;
        public string Title;
        public int Reads;
        public List<Post> Posts = new List<Post>();

        public string Author { get { return Posts[0].Author; } }
        public string LastTime { get { return Posts[Posts.Count - 1].Time; } }
    }

    public class Bookmark
    {
        public string User;
        public int Thread;
    }

    public class Message
    {
        public string From;
        public string To;
        public string Time;
        public string Text;
    }

    /// <summary>A micro-blog post; ForwardOf is the id of the post it forwards (0 = none).</summary>
    public class Weibo
    {
        public int Id;
        public string Author;
        public string Time;
        public string Text;
        public string Source;
        public string Image;
        public int ForwardOf;
        public List<Post> Comments = new List<Post>();
    }

    public class Data
    {
        public string Version;
        public bool WapOnly;
        public int PageSize = 5;
        /// <summary>A user's next new thread within this many seconds of the last is refused as flooding.</summary>
        public int FloodSeconds;
        public Dictionary<string, DateTime> LastThread = new Dictionary<string, DateTime>();
        public Dictionary<string, string> Ad = new Dictionary<string, string>();
        public List<User> Users = new List<User>();
        public List<Category> Categories = new List<Category>();
        public List<Board> Boards = new List<Board>();
        public List<Topic> Threads = new List<Topic>();
        public List<Bookmark> Bookmarks = new List<Bookmark>();
        public List<Message> Messages = new List<Message>();
        public List<Weibo> Weibo = new List<Weibo>();
        public Dictionary<string, List<string>> Pinyin = new Dictionary<string, List<string>>();

        public static Data Load(string file)
        {
            JsonSerializerOptions options = new JsonSerializerOptions { IncludeFields = true, PropertyNameCaseInsensitive = true };
            return JsonSerializer.Deserialize<Data>(File.ReadAllText(file), options);
        }

        public User FindUser(string name)
        {
            return Users.FirstOrDefault(u => u.Name == name);
        }

        public Board FindBoard(string id)
        {
            return Boards.FirstOrDefault(b => b.Id == id);
        }

        public Topic FindThread(string id)
        {
            return Threads.FirstOrDefault(t => t.Id.ToString() == id);
        }

        public Weibo FindWeibo(string id)
        {
            return Weibo.FirstOrDefault(w => w.Id.ToString() == id);
        }

        public int Forwards(Weibo w)
        {
            return Weibo.Count(x => x.ForwardOf == w.Id);
        }

        /// <summary>Boards of a category and of all its sub-categories.</summary>
        public IEnumerable<Board> BoardsUnder(int category)
        {
            return Boards.Where(b => b.Category == category)
                .Concat(Categories.Where(c => c.Parent == category).SelectMany(c => BoardsUnder(c.Id)));
        }

        public static string Now()
        {
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm");
        }
    }
}
