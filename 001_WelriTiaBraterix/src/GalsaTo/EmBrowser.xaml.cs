/*
 * Hosts a WebBrowser page with its own address bar, back, forward and refresh buttons, and a
 * hardware back-key handler. OnNavigatedTo reads the url and showUrl query values, and the browser
 * control's Loaded handler then opens URL. History is a list of visited Uris plus an index to the
 * current one. The button handlers navigate to a neighbouring entry and raise a flag.
 * WebBrowser1Navigated uses that flag to move the index instead of recording a new entry, then
 * enables or disables the buttons.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using WelriTia.Utility;

namespace GalsaTo
{
	/// <summary>
	/// 简易浏览器
	/// </summary>
	public partial class EmBrowser : PhoneApplicationPage
	{
		/// <summary>
		/// 要打开的url
		/// </summary>
		public string URL
		{
			get;
			set;
		}

		/// <summary>
		/// Visited pages in order; historyIndex points at the shown entry and stays -1 until the
		/// first navigation completes.
		/// </summary>
		private List<Uri> history;
		private int historyIndex = -1;

		/// <summary>
		/// Each flag marks one pending navigation started from history. WebBrowser1Navigated reads
		/// and clears them in the order forward, back, refresh, so the first set flag decides how
		/// the index moves.
		/// </summary>
		private bool forwardTriggered = false;
		private bool backwardTriggered = false;
		private bool refreshTriggered;


		public EmBrowser()
		{
			try
			{
				InitializeComponent();

				SupportedOrientations = SupportedPageOrientation.PortraitOrLandscape;
				OrientationChanged += new EventHandler<OrientationChangedEventArgs>(EmBrowser_OrientationChanged);

				BackKeyPress += new EventHandler<System.ComponentModel.CancelEventArgs>(EmBrowser_BackKeyPress);

				this.Loaded += new RoutedEventHandler(EmBrowser_Loaded);
				webBrowser1.Loaded += new RoutedEventHandler(webBrowser1_Loaded);
				//构建历史记录
				history = new List<Uri>();
			}
			catch (Exception e)
			{
				Logger.Log(e.ToString());
			}
		}
		private void EmBrowser_Loaded(object sender, RoutedEventArgs e)
		{
			try
			{
				SystemTray.IsVisible = false;

				// Buttons at index 2 and 1 act as forward and back; both stay disabled until a
				// completed navigation fills the history.
				var forwardBtn = GetAppBarButton(2);
				if (forwardBtn != null)
					forwardBtn.IsEnabled = false;

				var backBtn = GetAppBarButton(1);
				if (backBtn != null)
					backBtn.IsEnabled = false;
			}
			catch (Exception ex)
			{
				Logger.Log(ex.ToString());
			}
		}
		void webBrowser1_Loaded(object sender, RoutedEventArgs e)
		{
			try
			{
				// URL stays null when the query had no non-empty url value, and then nothing is
				// opened.
				if (URL != null)
				{
					webBrowser1.Navigate(new Uri(URL, UriKind.RelativeOrAbsolute));
					UrlTextBox.Text = URL;
				}
			}
			catch (Exception ex)
			{
				Logger.Log(ex.ToString());
			}
		}
		private void WebBrowser1Navigated(object sender, System.Windows.Navigation.NavigationEventArgs e)
		{
			try
			{
				if (forwardTriggered)
				{
					++historyIndex;
					forwardTriggered = false;
				}
				else if (backwardTriggered)
				{
					--historyIndex;
					backwardTriggered = false;
				}
				else if (refreshTriggered)
				{
					refreshTriggered = false;
				}
				else
				{
					// A new navigation drops every entry after the current one before appending.
					// Example: history [A,B,C] at index 1 plus a new page D removes C, giving
					// [A,B,D] at index 2. From an empty list at -1 the range removed is (0,0).
					history.RemoveRange(historyIndex + 1, history.Count - historyIndex - 1);
					history.Add(e.Uri);
					++historyIndex;
				}

				var forwardBtn = GetAppBarButton(2);
				if (forwardBtn != null)
					forwardBtn.IsEnabled = ((history.Count > 1) && (historyIndex < (history.Count - 1)));
				var backBtn = GetAppBarButton(1);
				if (backBtn != null)
					backBtn.IsEnabled = ((history.Count > 1) && (historyIndex < (history.Count - 1)));

				// Back ends up enabled only when an earlier entry exists.
				backBtn.IsEnabled = ((history.Count > 1) && (historyIndex > 0));
			}
			catch (Exception ex)
			{
				Logger.Log(ex.ToString());
			}
		}
		private void BackBtn_Click(object sender, EventArgs e)
		{
			try
			{
				// The flag is set after Navigate, and the index itself moves only when
				// WebBrowser1Navigated handles the finished navigation.
				if (historyIndex > 0)
				{
					webBrowser1.Navigate(history[historyIndex - 1]);
					backwardTriggered = true;
				}
			}
			catch (Exception)
			{
			}
		}
		private void ForwardBtn_Click(object sender, EventArgs e)
		{
			try
			{
				if (historyIndex < history.Count - 1)
				{

					webBrowser1.Navigate(history[historyIndex + 1]);
					forwardTriggered = true;
				}
			}
			catch (Exception)
			{
			}
		}
		private void RefreshBtn_Click(object sender, EventArgs e)
		{
			try
			{
				if (historyIndex >= 0)
				{
					// Reloads the current entry; the refresh flag keeps both the list and the
					// index unchanged.
					webBrowser1.Navigate(history[historyIndex]);
					refreshTriggered = true;
				}
			}
			catch (Exception)
			{
			}
		}
		private void EmBrowser_BackKeyPress(object sender, System.ComponentModel.CancelEventArgs e)
		{
			try
			{
				// The back key walks browser history first and cancels leaving the page. At the
				// first entry it detaches the handlers and lets the page close.
				if (historyIndex > 0)
				{
					webBrowser1.Navigate(history[historyIndex - 1]);
					backwardTriggered = true;
					e.Cancel = true;
				}
				else
				{
					//unregiste the events
					this.OrientationChanged -= new EventHandler<OrientationChangedEventArgs>(EmBrowser_OrientationChanged);
					this.BackKeyPress -= new EventHandler<System.ComponentModel.CancelEventArgs>(EmBrowser_BackKeyPress);

					e.Cancel = false;
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Set from the showUrl query value; the portrait branch reads it to decide whether the
		/// address bar comes back.
		/// </summary>
		bool showUrlBar;
		void EmBrowser_OrientationChanged(object sender, OrientationChangedEventArgs e)
		{
			try
			{
				// Portrait shows the application bar, and the address bar unless the page was opened
				// without it; landscape hides both so the page gets the whole screen.
				if ((e.Orientation & PageOrientation.Portrait) == PageOrientation.Portrait)
				{
					this.ApplicationBar.IsVisible = true;
					TitlePanel.Visibility = showUrlBar ? Visibility.Visible : Visibility.Collapsed;
				}
				else
				{
					this.ApplicationBar.IsVisible = false;
					TitlePanel.Visibility = Visibility.Collapsed;
				}
			}
			catch (Exception ex)
			{
				Logger.Log(ex.ToString());
			}
		}

		protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
		{
			try
			{
				string szUrl = "";
				if (this.NavigationContext.QueryString.TryGetValue("url", out szUrl))
				{
					if (!szUrl.Equals(""))
					{
						// The url query value arrives already decoded.
						URL = szUrl;
					}
				}

				// TryGetValue sets the out value to null when the key is missing, so the default
				// "1" is replaced. The null check then treats a missing showUrl as showing the
				// bar; only "0" hides it.
				string szShowUrlBar = "1";
				this.NavigationContext.QueryString.TryGetValue("showUrl", out szShowUrlBar);
				if (szShowUrlBar != null && szShowUrlBar.Equals("0"))
				{
					showUrlBar = false;
					TitlePanel.Visibility = Visibility.Collapsed;
				}
				else
				{
					showUrlBar = true;
				}
				base.OnNavigatedTo(e);
			}
			catch (Exception ex)
			{
				Logger.Log(ex.ToString());
			}
		}
		#region private methods
		//获取button
		private ApplicationBarIconButton GetAppBarButton(int buttonIndex)
		{
			ApplicationBarIconButton button = null;
			try
			{
				// Returns null for an index outside the bar or for a button that is not an
				// ApplicationBarIconButton, so callers check for null.
				if (buttonIndex >= 0 && buttonIndex < this.ApplicationBar.Buttons.Count)
				{
					button = this.ApplicationBar.Buttons[buttonIndex] as ApplicationBarIconButton;
				}
			}
			catch (Exception ex)
			{
				Logger.Log(ex.ToString());
			}
			return button;

		}
		#endregion

		private void UrlTextBox_KeyDown(object sender, KeyEventArgs e)
		{
			try
			{
				if (e.Key == System.Windows.Input.Key.Enter)
				{
					string url = UrlTextBox.Text;
					if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
					{
						url = "http://" + url;
						UrlTextBox.Text = url;
					}

					webBrowser1.Navigate(new Uri(url));
				}
			}
			catch (Exception ex)
			{
				Logger.Log(ex.ToString());
			}
		}
	}
}
