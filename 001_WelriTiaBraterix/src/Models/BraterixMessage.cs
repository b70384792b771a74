/*
 * Holds one message's author, post date and content as strings.
 */
namespace WelriTia.Braterix.Models
{
    public class BraterixMessage
    {
        public string Author { get; set; }
        public string PostDate { get; set; }
        public string Content { get; set; }
    }
}
