// Stand-in for Microsoft.Phone.Tasks.EmailComposeTask (Microsoft.Phone.dll): Show prints the e-mail the phone would compose.
namespace Microsoft.Phone.Tasks
{
    public sealed class EmailComposeTask
    {
        public string To { get; set; }

        public string Cc { get; set; }

        public string Subject { get; set; }

        public string Body { get; set; }

        public void Show()
        {
            PhoneOutput.Write("e-mail: to=" + To + " subject=" + Subject + " body=" + Body);
        }
    }
}
