// Stand-in for System.Windows.MessageBox, MessageBoxButton and MessageBoxResult (phone platform): the box is printed and answered.
using System;

namespace System.Windows
{
    public enum MessageBoxButton
    {
        OK = 0,
        OKCancel = 1,
    }

    public enum MessageBoxResult
    {
        None = 0,
        OK = 1,
        Cancel = 2,
        Yes = 6,
        No = 7,
    }

    public static class MessageBox
    {
        /// <summary>
        /// Stand-in extra: shows a box (caption, text, button labels) and returns the index of the button chosen.
        /// The phone driver sets it; unset, the box is printed to stdout and button 0 is chosen.
        /// </summary>
        public static Func<string, string, string[], int> Presenter;

        public static MessageBoxResult Show(string messageBoxText)
        {
            return Show(messageBoxText, "", MessageBoxButton.OK);
        }

        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
        {
            string[] labels = button == MessageBoxButton.OKCancel ? new[] { "ok", "cancel" } : new[] { "ok" };
            int chosen = Present(caption, messageBoxText, labels);
            return chosen == 0 ? MessageBoxResult.OK : MessageBoxResult.Cancel;
        }

        /// <summary>Asks the Presenter (or prints and answers 0); shared with XNA's Guide message box.</summary>
        internal static int Present(string caption, string text, string[] labels)
        {
            Func<string, string, string[], int> presenter = Presenter;
            if (presenter != null)
            {
                return presenter(caption ?? "", text ?? "", labels);
            }
            Console.WriteLine("[message box] " + caption + ": " + text + " [" + string.Join(" | ", labels) + "] -> " + (labels.Length > 0 ? labels[0] : ""));
            return 0;
        }
    }
}
