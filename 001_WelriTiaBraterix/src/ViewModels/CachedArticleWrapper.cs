/*
 * Wraps an offline cached article with a checked flag and a checkbox visibility for a selectable
 * list; both setters raise change notification even when the value is unchanged, so bound controls
 * refresh. New instances start unchecked with the checkbox collapsed.
 */
using System.Windows;
using System.Security.Cryptography;
using System.IO.IsolatedStorage;
using System.Xml.Serialization;
using System.Windows.Controls;
using WelriTia.Braterix.Parsers;
using WelriTia.Utility;
using WelriTia.Braterix.Control;
using WelriTia.Braterix.Models;
using WelriTia.Braterix.Utility;



namespace WelriTia.Braterix.ViewModels
{
	/// <summary>
	/// Describes the CachedArticles object.
	/// </summary>
	public class CachedArticleWrapper : PageViewModelBase
	{
		private bool _checked;
		private Visibility checkBoxVisibility;
		public OfflineCachedArticleThread ArticleThread { get; set; }
		public bool Checked
		{
			get
			{
				return _checked;
			}
			set
			{
				_checked = value;
				NotifyPropertyChanged("Checked");
			}
		}
		public Visibility CheckBoxVisibility
		{
			get
			{
				return checkBoxVisibility;
			}
			set
			{
				checkBoxVisibility = value;
				NotifyPropertyChanged("CheckBoxVisibility");
			}
		}

		public CachedArticleWrapper()
		{
			Checked = false;
			CheckBoxVisibility = Visibility.Collapsed;
		}

	}
}
