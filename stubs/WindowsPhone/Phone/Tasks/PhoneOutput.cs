// Stand-in extra (no phone counterpart): where the phone stand-in prints what a launcher or chooser would open.
using System;

namespace Microsoft.Phone.Tasks
{
    public static class PhoneOutput
    {
        /// <summary>Receives each printed line; the phone driver may redirect it.</summary>
        public static Action<string> Sink = Console.WriteLine;

        /// <summary>Prints "[phone] " + text as one line.</summary>
        public static void Write(string text)
        {
            Action<string> sink = Sink;
            if (sink != null)
            {
                sink("[phone] " + OneLine(text));
            }
        }

        internal static string OneLine(string text)
        {
            return (text ?? "").Replace("\r\n", "\\n").Replace("\n", "\\n").Replace("\r", "\\n");
        }
    }
}
