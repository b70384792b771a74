// Stand-in for Microsoft.Xna.Framework.GamerServices.Guide and MessageBoxIcon (XNA): the message box is answered at once through System.Windows.MessageBox.Presenter.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Microsoft.Xna.Framework.GamerServices
{
    public enum MessageBoxIcon
    {
        None = 0,
        Alert = 1,
        Error = 2,
        Warning = 3,
    }

    public static class Guide
    {
        public static IAsyncResult BeginShowMessageBox(string title, string text, IEnumerable<string> buttons, int focusButton, MessageBoxIcon icon, AsyncCallback callback, object state)
        {
            string[] labels = buttons.ToArray();
            // This stub ignores focusButton and icon, and runs the callback before
            // BeginShowMessageBox returns. XNA shows the box asynchronously and calls back only
            // after the user answers.
            int chosen = System.Windows.MessageBox.Present(title, text, labels);
            MessageBoxResult result = new MessageBoxResult(state, chosen < 0 ? (int?)null : chosen);
            if (callback != null)
            {
                callback(result);
            }
            return result;
        }

        /// <summary>The index of the button chosen, or null when the box was dismissed (Presenter returned -1).</summary>
        public static int? EndShowMessageBox(IAsyncResult result)
        {
            return ((MessageBoxResult)result).Chosen;
        }

        private sealed class MessageBoxResult : IAsyncResult
        {
            private readonly ManualResetEvent done = new ManualResetEvent(true);

            public MessageBoxResult(object state, int? chosen)
            {
                AsyncState = state;
                Chosen = chosen;
            }

            public int? Chosen { get; private set; }

            public object AsyncState { get; private set; }

            public WaitHandle AsyncWaitHandle
            {
                get { return done; }
            }

            public bool CompletedSynchronously
            {
                get { return true; }
            }

            public bool IsCompleted
            {
                get { return true; }
            }
        }
    }
}
