using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Net;
using System.Windows.Controls;
using System.Windows.Media;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Braterix.Tests
{
    /// <summary>
    /// The server stand-in, started once for all tests; the app reaches it as its HTTP proxy.
    /// </summary>
    public sealed class ServerFixture : IDisposable
    {
        public BraterixServer.Server Server { get; private set; }

        public ServerFixture()
        {
            Server = BraterixServer.Server.Start(0);
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + Server.Port);
        }

        /// <summary>Each test starts from the seed data.</summary>
        public void Reset()
        {
            Server.Reload();
        }

        public void Dispose()
        {
            Server.Stop();
        }
    }

    [CollectionDefinition("app")]
    public class AppCollection : ICollectionFixture<ServerFixture>
    {
    }

    public static class Screens
    {
        /// <summary>Runs the command, then waits until the screen shows every text (some lists fill in steps, e.g. posts are added by a timer).</summary>
        public static string Until(Phone.PhoneDriver phone, string command, params string[] texts)
        {
            string screen = phone.Execute(command);
            for (int i = 0; i < 100 && !Array.TrueForAll(texts, screen.Contains); i++)
            {
                System.Threading.Thread.Sleep(100);
                screen = phone.Execute("wait");
            }
            foreach (string text in texts)
            {
                Assert.Contains(text, screen);
            }
            return screen;
        }

        /// <summary>The page's text takes the theme's foreground colour (e.g. after night mode was switched in a thread).</summary>
        public static void ForegroundIsTheThemes(Phone.PhoneDriver phone)
        {
            Assert.Equal(((SolidColorBrush)phone.App.Resources["PhoneForegroundBrush"]).Color, ((SolidColorBrush)((Control)phone.CurrentPage).Foreground).Color);
        }

        /// <summary>Opens the settings page with the given command and logs in there (SettingsPage's login panel).</summary>
        public static void LogIn(Phone.PhoneDriver phone, string openSettings, string user, string password)
        {
            phone.Execute(openSettings);
            phone.Execute("type userNameBox " + user);
            phone.Execute("type passwordBox " + password);
            Until(phone, "tap loginBtn", "退出登录");
        }
    }

    public static class Store
    {
        public static void Write(string file, string text)
        {
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            using (StreamWriter writer = new StreamWriter(store.OpenFile(file, FileMode.Create, FileAccess.Write)))
            {
                writer.Write(text);
            }
        }

        public static string Read(string file)
        {
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (!store.FileExists(file))
                {
                    return null;
                }
                using (StreamReader reader = new StreamReader(store.OpenFile(file, FileMode.Open, FileAccess.Read)))
                {
                    return reader.ReadToEnd();
                }
            }
        }
    }
}
