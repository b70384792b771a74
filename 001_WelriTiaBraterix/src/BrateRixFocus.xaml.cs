/*
 * Shows a five-category pivot of article lists backed by the shared MainPageViewModel singleton,
 * loading a category's data when its pivot item loads and collapsing its list when the item
 * unloads. Tapping an article navigates to ArticleView with the URL-encoded title and link in the
 * query string. The page can pin or unpin itself as a Start tile. When opened from that tile
 * (query key fromTile), it logs in and inserts a home button at index 0 of the application bar,
 * which shifts every other button index. It also hooks a back-key prompt that is detached and
 * reattached around navigation and group views. Night mode is rechecked on every arrival.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using WelriTia.Utility;
using System.Windows.Navigation;
using System.Xml.Serialization;
using WelriTia.Braterix.Models;
using WelriTia.Braterix.ViewModels;
using WelriTia.Braterix.Utility;
using System.ComponentModel;
using WelriTia.Braterix.Control;

namespace WelriTia.Braterix
{
	public partial class BrateRixFocus : MyPhoneApplicationPage
	{
		/// <summary>
		/// Shared view model, filled in lazily by whichever of Loaded, OnNavigatedTo or
		/// LoadedPivotItem runs first.
		/// </summary>
		private MainPageViewModel vm;
		/// <summary>
		/// Set once AddHomeButton has inserted the extra button; GetAppBarButton shifts indices by
		/// it and the navigation handlers use it to decide whether the back-key prompt is attached.
		/// </summary>
		private bool showHomeButton = false;
		/// <summary>
		/// Null until the first CheckNightMode call; after that it holds the last seen setting, so
		/// the theme is reapplied only on a change.
		/// </summary>
		private bool? nightModeEnabled = null;

		public BrateRixFocus()
		{
			InitializeComponent();
			this.Loaded += new RoutedEventHandler(BrateRixFocus_Loaded);
			this.Unloaded += new RoutedEventHandler(BrateRixFocus_Unloaded);
		}

		void BrateRixFocus_Unloaded(object sender, RoutedEventArgs e)
		{

		}

		/// <summary>
		/// Reuses the singleton, creating it if absent, and sets DataContext only when nothing was
		/// bound yet, then syncs the pin button text and icon.
		/// </summary>
		private void BrateRixFocus_Loaded(object sender, RoutedEventArgs e)
		{
			try
			{
				if (vm == null)
				{
					if(MainPageViewModel.Instance == null) MainPageViewModel.Instance = new MainPageViewModel();
					vm = MainPageViewModel.Instance;
				}
				if (this.DataContext == null)
				{
					this.DataContext = vm;
				}

				UpdatePinButton();
			}
			catch (Exception exp)
			{
			}
		}

		/// <summary>
		/// The back-key handler is removed here because OnNavigatedTo adds it again on every
		/// arrival; without the removal it would fire once per visit.
		/// </summary>
		protected override void OnNavigatedFrom(NavigationEventArgs e)
		{
			try
			{
				vm.ShowNetworkError = false;

				if (showHomeButton)
				{
					this.BackKeyPress -= this.BraterixFocus_BackKeyPress;
				}

				base.OnNavigatedFrom(e);
			}
			catch (Exception exp)
			{
			}
		}

		protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
		{
			try
			{
				if (vm == null)
				{
					vm = MainPageViewModel.Instance;
				}

				// The !showHomeButton guard makes login and button insertion happen once per page
				// instance, because the fromTile key is still present when the user returns to
				// this page.
				if (NavigationContext.QueryString.ContainsKey("fromTile") && !showHomeButton)
				{
					WelriTia.Braterix.ViewModels.AccountManagerViewModel.SharedInstance.Login(false);
					this.AddHomeButton();
				}

				if (showHomeButton)
				{
					this.BackKeyPress += this.BraterixFocus_BackKeyPress;
				}

				// Clear selection state
				this.articleList.SelectedItem = null;
				// Leaving an item selected would stop a second tap on the same article from
				// raising SelectionChanged; setting null does raise it, but the handler returns
				// early on a null selection.
				this.articleList_Emotion.SelectedItem = null;
				this.articleList_Ent.SelectedItem = null;
				this.articleList_Finance.SelectedItem = null;
				this.articleList_Social.SelectedItem = null;

				// Runs on each arrival so a night-mode setting changed on another page takes
				// effect when returning here.
				this.CheckNightMode();

				base.OnNavigatedTo(e);
			}
			catch (Exception exp)
			{
			}
		}

		/// <summary>
		/// Shared by all five lists. Items that are not MainPageArticleListItem are ignored.
		/// Encoding keeps characters such as &amp; or = inside a title or link from splitting the
		/// query into extra parameters.
		/// </summary>
		private void articleList_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
		{
			try
			{
				LongListSelector list = sender as LongListSelector;
				if (list == null || list.SelectedItem == null)
				{
					return;
				}

				string link = null;
				string title = null;
				MainPageArticleListItem articleListThread = list.SelectedItem as MainPageArticleListItem;
				if (articleListThread != null)
				{
					link = HttpUtility.UrlEncode(articleListThread.Link);
					title = HttpUtility.UrlEncode(articleListThread.Title);
					StringBuilder articleUrl = new StringBuilder("");
					articleUrl.Append("/ArticleView.xaml?");
					articleUrl.Append("ArticleTitle=" + title);
					articleUrl.Append("&ArticleLink=" + link);
					this.NavigationService.Navigate(new Uri(articleUrl.ToString(), UriKind.Relative));
				}
			}
			catch (Exception exp)
			{
			}
		}

		private void Pivot_LoadingPivotItem(object sender, PivotItemEventArgs e)
		{
		}

		/// <summary>
		/// Collapses the list of the item being unloaded; Pivot_LoadedPivotItem makes it visible
		/// again.
		/// </summary>
		private void Pivot_UnloadedPivotItem(object sender, PivotItemEventArgs e)
		{
			try
			{
				PivotItem item = e.Item;
				if (item != null)
				{
					SetPivotItemVisibility(item, Visibility.Collapsed);
				}
			}
			catch (Exception exp)
			{
			}
		}

		/// <summary>
		/// Makes the item's list visible and asks the view model for that category with false,
		/// while RefreshBtn_Click passes true for the same call.
		/// </summary>
		private void Pivot_LoadedPivotItem(object sender, PivotItemEventArgs e)
		{
			try
			{
				PivotItem item = e.Item;
				if (item == null)
				{
					return;
				}

				// The first item can load before the page's Loaded has set vm.
				if (vm == null) BrateRixFocus_Loaded(this, null);
				FocusCategory requestedCategory = GetCurrentDisplayedCategory(item);
				SetPivotItemVisibility(item, Visibility.Visible);
				vm.LoadData(requestedCategory, false);
			}
			catch (Exception exp)
			{
			}
		}

		/// <summary>
		/// Maps a pivot item to its category; a null or unrecognized item falls back to Main.
		/// </summary>
		private FocusCategory GetCurrentDisplayedCategory(PivotItem item)
		{
			FocusCategory wantedCategory = FocusCategory.Main;

			if (item == this.pivotItemMain)
			{
				wantedCategory = FocusCategory.Main;
			}
			else if (item == this.pivotItemSocial)
			{
				wantedCategory = FocusCategory.Social;
			}
			else if (item == this.pivotItemEnt)
			{
				wantedCategory = FocusCategory.Entertainment;
			}
			else if (item == this.pivotItemFinance)
			{
				wantedCategory = FocusCategory.Finance;
			}
			else if (item == this.pivotItemEmotion)
			{
				wantedCategory = FocusCategory.Emotion;
			}

			return wantedCategory;
		}

		/// <summary>
		/// Same item-to-list mapping as GetCurrentDisplayedCategory; an unrecognized item changes
		/// nothing.
		/// </summary>
		private void SetPivotItemVisibility(PivotItem item, Visibility visibility)
		{
			try
			{
				if (item == this.pivotItemMain)
				{
					this.articleList.Visibility = visibility;
				}
				else if (item == this.pivotItemSocial)
				{
					this.articleList_Social.Visibility = visibility;
				}
				else if (item == this.pivotItemEnt)
				{
					this.articleList_Ent.Visibility = visibility;
				}
				else if (item == this.pivotItemFinance)
				{
					this.articleList_Finance.Visibility = visibility;
				}
				else if (item == this.pivotItemEmotion)
				{
					this.articleList_Emotion.Visibility = visibility;
				}

			}
			catch (Exception exp)
			{
			}
		}
		/// <summary>
		/// Values are button positions in the application bar as declared, before any home button
		/// is inserted.
		/// </summary>
		public enum IconButton
		{
			Refresh = 0,
			PinToStart = 1
		}

		/// <summary>
		/// For example, PinToStart is 1, so it reads index 1 normally and index 2 once the home
		/// button sits at 0. An out-of-range index yields null.
		/// </summary>
		private ApplicationBarIconButton GetAppBarButton(IconButton buttonIndex)
		{
			ApplicationBarIconButton btn = null;
			try
			{
				int btnIndex = (int)buttonIndex;
				if (this.showHomeButton)
				{
					btnIndex++;
				}
				if (btnIndex >= 0 && btnIndex < this.ApplicationBar.Buttons.Count)
				{
					btn = this.ApplicationBar.Buttons[btnIndex] as ApplicationBarIconButton;
				}

			}
			catch (Exception exp)
			{
			}

			return btn;
		}

		/// <summary>
		/// The flag is set after the insert because GetAppBarButton relies on it to offset indices.
		/// </summary>
		private void AddHomeButton()
		{
			try
			{
				ApplicationBarIconButton newBtn = new ApplicationBarIconButton();
				newBtn.IconUri = new Uri("/Resources/Dark/home.png", UriKind.Relative);
				newBtn.Text = "首页";
				ApplicationBar.Buttons.Insert(0, newBtn);
				newBtn.Click += new EventHandler(NavigateToHomePage);
				showHomeButton = true;
			}
			catch (Exception exp)
			{
			}
		}

		private void NavigateToHomePage(object sender, EventArgs e)
		{
			try
			{
				var startUri = "/MainPage.xaml";
				this.NavigationService.Navigate(new Uri(startUri, UriKind.Relative));
			}
			catch (Exception exp)
			{
			}
		}

		private void UpdatePinButton()
		{
			try
			{
				// Matches any active tile whose URI contains the page name, so the label reads
				// "unpin" whenever such a tile exists.
				var tile = ShellTile.ActiveTiles.FirstOrDefault(x => x.NavigationUri.ToString().Contains("BrateRixFocus.xaml"));
				ApplicationBarIconButton btn = this.GetAppBarButton(IconButton.PinToStart);
				
				if (tile == null && btn != null)
				{
					btn.Text = "pin to start";
					btn.IconUri = new Uri("/Resources/Dark/appbar.pin.png", UriKind.RelativeOrAbsolute);
				}
				else
				{
					btn.Text = "unpin from start";
					btn.IconUri = new Uri("/Resources/Dark/appbar.unpin.png", UriKind.RelativeOrAbsolute);
				}
			}
			catch (Exception exp)
			{
			}
		}

		private void PinBtn_Click(object sender, EventArgs e)
		{
			try
			{
				// Searches for the same URI that it creates, so a tap on the tile opens this page
				// with the fromTile key that OnNavigatedTo checks.
				var tile = ShellTile.ActiveTiles.FirstOrDefault(x => x.NavigationUri.ToString().Contains("BrateRixFocus.xaml?fromTile=1"));
				if (tile == null)
				{
					//The tile does not exist - create it
					StandardTileData epicTile = new StandardTileData
					{
						Title = "天涯聚焦",
						BackgroundImage = new Uri("/Resources/focus-tile.png", UriKind.RelativeOrAbsolute)
					};
					var tileId = "/BrateRixFocus.xaml?fromTile=1";
					ShellTile.Create(new Uri(tileId, UriKind.RelativeOrAbsolute), epicTile);
				}
				else
				{
					//The tile exists -- delete it
					int? rst = WelriTia.Utility.Utilities.ShowMessage("提示", "从开始页面删除【天涯聚焦】快捷图标?", new string[] { "确认", "取消" });
					// Result 0 is the first dialog button; any other result leaves the tile in
					// place.
					if (rst == 0)
					{
						tile.Delete();
						UpdatePinButton();
					}
				}

			}
			catch (Exception exp)
			{
			}
		}

		private void RefreshBtn_Click(object sender, EventArgs e)
		{
			// Reloads the currently selected pivot category, with true as the second argument.
			FocusCategory requestedCategory = GetCurrentDisplayedCategory(this.pivot.SelectedItem as PivotItem);
			vm.LoadData(requestedCategory, true);
		}


		private void BraterixFocus_BackKeyPress(object sender, System.ComponentModel.CancelEventArgs e)
		{
			try
			{
				if (showHomeButton)
				{
					// Result 1 is the second button: back is cancelled and the page goes to
					// MainPage. Any other result lets the back navigation proceed.
					int? rst = WelriTia.Utility.Utilities.ShowMessage("提示", " ", new string[] { "退出程序", "返回主页面" });
					if (rst == 1)
					{
						e.Cancel = true;
						NavigateToHomePage(null, null);
					}
				}
			}
			catch (Exception exp)
			{
			}

		}

		/// <summary>
		/// While a group view is open, the back-key prompt is detached so back closes the group
		/// view without asking; the closing handler below reattaches it.
		/// </summary>
		private void articleList_GroupViewOpened(object sender, Microsoft.Phone.Controls.GroupViewOpenedEventArgs e)
		{
			try
			{
				if (showHomeButton)
				{
					this.BackKeyPress -= this.BraterixFocus_BackKeyPress;
				}
			}
			catch (Exception exp)
			{
			}

		}

		private void articleList_GroupViewClosing(object sender, Microsoft.Phone.Controls.GroupViewClosingEventArgs e)
		{
			try
			{
				if (showHomeButton)
				{
					this.BackKeyPress += this.BraterixFocus_BackKeyPress;
				}
			}
			catch (Exception exp)
			{
			}

		}

		/// <summary>
		/// The first call only records the setting and does not apply the theme. For example, if
		/// false is stored and the setting is now true, true is stored and ApplyTheme runs.
		/// </summary>
		private void CheckNightMode()
		{
			bool needRefreshing = false;
			if (!nightModeEnabled.HasValue)
			{
				nightModeEnabled = SettingManager.EnableNightMode;
			}
			else
			{
				if (nightModeEnabled.Value != SettingManager.EnableNightMode)
				{
					nightModeEnabled = SettingManager.EnableNightMode;
					needRefreshing = true;
				}
			}

			if (needRefreshing)
			{
				this.ApplyTheme();
			}

		}

		/// <summary>
		/// Reads the brushes and the app bar color from the application resources as they are at
		/// call time.
		/// </summary>
		private void ApplyTheme()
		{
			this.LayoutRoot.Background = Application.Current.Resources["PhoneBackgroundBrush"] as SolidColorBrush;
			this.Background = Application.Current.Resources["PhoneBackgroundBrush"] as SolidColorBrush;
			this.Foreground = Application.Current.Resources["PhoneForegroundBrush"] as SolidColorBrush;
			this.ApplicationBar.BackgroundColor = (Color)Application.Current.Resources["AppBarBackgroundColor"];
		}
	}
}
