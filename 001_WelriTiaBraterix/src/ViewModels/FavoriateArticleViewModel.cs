/*
 * Keeps the favourite list and the recently read list shown in the UI in step with
 * FavoriateArticleManager and HistoricalArticleManager. Each stored article is wrapped in a
 * FavoriateArticleWrapper, which carries a ShouldDelete mark and a bindable check-box visibility
 * for multi-select deletion. LoadFavoriateData and LoadRecentArticles read their manager on a
 * background thread through ThreadUtilty and post each wrapper to the UI thread. The other changes
 * to the two ObservableCollections are queued with Dispatcher.BeginInvoke, and deletions also go
 * to the matching manager. The removal-by-link and removal-by-wrapper methods return at once until
 * their list's loaded flag is set.
 */
using System;
using System.Collections.ObjectModel;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Collections.Generic;
using System.Windows;
using WelriTia.Braterix.Models;
using WelriTia.Utility;

namespace WelriTia.Braterix.ViewModels
{
    /// <summary>
    /// Wraps one stored article for display in a list. ShouldDelete marks it for the next
    /// DeleteFavoriateArticles or DeleteHistoryArticles call. A new wrapper starts unmarked with
    /// its check box collapsed.
    /// </summary>
    public class FavoriateArticleWrapper : PageViewModelBase
    {
        private Visibility checkBoxVisibility;

        public AbstractArticleThreadInfo Article { get; set; }
        public bool ShouldDelete { get; set; }
        #region Public properties
        /// <summary>
        /// Raises change notification so that a bound check box shows or hides when
        /// SetCheckBoxVisibility assigns it on the UI thread.
        /// </summary>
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
        #endregion

        #region Constructors
        public FavoriateArticleWrapper()
        {
            this.ShouldDelete = false;
            this.CheckBoxVisibility = Visibility.Collapsed;
        }
        #endregion
    }

    public class FavoriateArticleViewModel : PageViewModelBase
    {
        /// <summary>
        /// Set as soon as a favourite load starts, not when it ends; it also gates both
        /// RemoveArticleFromFavoriate overloads.
        /// </summary>
        bool isFavoriateDataLoaded = false;
        /// <summary>
        /// Set on the background thread only after all recent-article adds have been queued, and
        /// only when the manager's list is non-null.
        /// </summary>
        bool isRecentArticlesLoaded = false;
        bool hasRecentArticleListChanged = false;

        public ObservableCollection<FavoriateArticleWrapper> FavoriateArticles { get; set; }
        public ObservableCollection<FavoriateArticleWrapper> RecentArticles { get; set; }

        public Visibility ShowDeleteCheckBox { get; set; }
        #region Constructors
        public FavoriateArticleViewModel()
        {
            this.FavoriateArticles = new ObservableCollection<FavoriateArticleWrapper>();
            this.RecentArticles = new ObservableCollection<FavoriateArticleWrapper>();
            isFavoriateDataLoaded = false;
            isRecentArticlesLoaded = false;
            this.ShowDeleteCheckBox = Visibility.Collapsed;
        }
        #endregion

        /// <summary>
        /// Flips each favourite wrapper's check box on its own: visible ones collapse and collapsed
        /// ones show.
        /// </summary>
        public void ToggleCheckBoxForFavoriateArticles()
        {
            SetCheckBoxVisibility(true, Visibility.Visible, true);
        }

        public void HideCheckBoxForFavoriateArticles()
        {
            SetCheckBoxVisibility(true, Visibility.Collapsed, false);
        }

        public void ToggleCheckBoxForRecentArticles()
        {
            SetCheckBoxVisibility(false, Visibility.Visible, true);
        }

        public void HideCheckBoxForRecentArticles()
        {
            SetCheckBoxVisibility(false, Visibility.Collapsed, false);
        }

        /// <summary>
        /// Picks the collection at call time, then updates every wrapper on the UI thread. When
        /// toggleVisibility is true, the visibility argument is ignored and each wrapper's current
        /// state is inverted; otherwise every wrapper gets the given value. An exception is
        /// swallowed and leaves the remaining wrappers unchanged.
        /// </summary>
        private void SetCheckBoxVisibility(bool isFavoriate, Visibility visibility, bool toggleVisibility)
        {
            var articles = isFavoriate ? FavoriateArticles : RecentArticles;
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    foreach (var articleWrapper in articles)
                    {
                        var newVisibility = visibility;
                        if (toggleVisibility)
                        {
                            newVisibility = (articleWrapper.CheckBoxVisibility == Visibility.Visible) ? Visibility.Collapsed : Visibility.Visible;
                        }
                        articleWrapper.CheckBoxVisibility = newVisibility;
                    }
                }
                catch (Exception)
                {
                }
            });
        }

        public void DeleteFavoriateArticles()
        {
            DeleteArticles(true);
        }


        public void DeleteHistoryArticles()
        {
            DeleteArticles(false);
        }

        /// <summary>
        /// Runs in two passes, gathering the marked wrappers first and removing them afterwards,
        /// because removing from an ObservableCollection while enumerating it throws. Each removed
        /// wrapper's article is also removed from the favourite or history manager, as chosen by
        /// isFavoriate.
        /// </summary>
        private void DeleteArticles(bool isFavoriate)
        {
            var articles = isFavoriate ? FavoriateArticles : RecentArticles;
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    var articlesToDelete = new List<FavoriateArticleWrapper>();
                    foreach (var articleWrapper in articles)
                    {
                        if (articleWrapper.ShouldDelete)
                        {
                            articlesToDelete.Add(articleWrapper);
                        }
                    }

                    foreach (var articleToDelete in articlesToDelete)
                    {
                        articles.Remove(articleToDelete);
                        if (isFavoriate)
                        {
                            FavoriateArticleManager.SharedInstance.RemoveArticle(articleToDelete.Article);
                        }
                        else
                        {
                            HistoricalArticleManager.SharedInstance.RemoveArticle(articleToDelete.Article);
                        }
                    }
                }
                catch (Exception)
                {
                }
            });
        }

        public void LoadFavoriateData()
        {
            try
            {
                #region For Favoriate articles
                // Loads only once. The flag is set before the background load starts, so a second
                // call made before loading ends does not start another load.
                if (this.isFavoriateDataLoaded)
                    return;
                this.isFavoriateDataLoaded = true;
                // The manager is read on the background thread. Each wrapper is posted to the UI
                // thread in its own dispatcher call, so the collection fills in manager order. If
                // the manager's list is null, nothing is added and the flag stays set.
                ThreadUtilty.AsynStartDelegate("Update/Load FavoriateArticle", delegate
                {
                    // Load cache data.
                    FavoriateArticleManager.SharedInstance.LoadFromDisk();
                    if (FavoriateArticleManager.SharedInstance.FavoriateArticles != null)
                    {
                        Logger.Log("favoriate articles: " + FavoriateArticleManager.SharedInstance.FavoriateArticles.Count);
                        for (int i = 0; i < FavoriateArticleManager.SharedInstance.FavoriateArticles.Count; i++)
                        {
                            // A new wrapper is declared in each iteration, so each queued delegate
                            // adds its own article rather than the last one.
                            FavoriateArticleWrapper articleWrapper = new FavoriateArticleWrapper();
                            articleWrapper.Article = FavoriateArticleManager.SharedInstance.FavoriateArticles[i];
                            Deployment.Current.Dispatcher.BeginInvoke(delegate { this.FavoriateArticles.Add(articleWrapper); });
                        }
                    }
                });
                #endregion
            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString());
            }
        }

        /// <summary>
        /// On the UI thread, finds only the first wrapper whose article link equals articleLink
        /// (ordinal string comparison) and passes it to the wrapper overload. That overload queues
        /// the actual removal as a second dispatcher call. With no match, nothing changes.
        /// </summary>
        public void RemoveArticleFromFavoriate(string articleLink)
        {
            if (!this.isFavoriateDataLoaded)
                return;

            Deployment.Current.Dispatcher.BeginInvoke(delegate() 
            {
                foreach (var article in FavoriateArticles)
                {
                    if (articleLink == article.Article.Link)
                    {
                        RemoveArticleFromFavoriate(article);
                        break;
                    }
                }
            });          
        }

        /// <summary>
        /// On the UI thread, removes the wrapper from the list and its article from
        /// FavoriateArticleManager; a failure in either step is logged. A wrapper that is not in
        /// the list still has its article passed to the manager.
        /// </summary>
        public void RemoveArticleFromFavoriate(FavoriateArticleWrapper articleWrapper)
        {
            if (!this.isFavoriateDataLoaded)
                return;

            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    FavoriateArticles.Remove(articleWrapper);
                    FavoriateArticleManager.SharedInstance.RemoveArticle(articleWrapper.Article);
                }
                catch (Exception e)
                {
                    Logger.Log("failed to delete favoriate article");
                }
            });
        }

        public void LoadRecentArticles()
        {
            try
            {
                #region For recent articles
                if (this.isRecentArticlesLoaded)
                    return;

                // Same pattern as the favourite load, but here the loaded flag is set only at the
                // end of the background work.
                ThreadUtilty.AsynStartDelegate("Update/Load Recent Articles", delegate
                {
                    // Load cache data.
                    HistoricalArticleManager.SharedInstance.LoadFromDisk();
                    if (HistoricalArticleManager.SharedInstance.RecentArticles != null)
                    {
                        Logger.Log("Recent articles: " + HistoricalArticleManager.SharedInstance.RecentArticles.Count);
                        for (int i = 0; i < HistoricalArticleManager.SharedInstance.RecentArticles.Count; i++)
                        {
                            FavoriateArticleWrapper articleWrapper = new FavoriateArticleWrapper();
                            articleWrapper.Article = HistoricalArticleManager.SharedInstance.RecentArticles[i];
                            Deployment.Current.Dispatcher.BeginInvoke(delegate { this.RecentArticles.Add(articleWrapper); });
                        }
                        this.isRecentArticlesLoaded = true;
                    }
                });
                #endregion
            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString());
            }
        }
        /// <summary>
        /// Link lookup for the recent list, working like the favourite version: the first match
        /// only, removed in a second dispatcher call.
        /// </summary>
        public void RemoveArticleFromRecent(string articleLink)
        {
            if (!this.isRecentArticlesLoaded)
                return;

            Deployment.Current.Dispatcher.BeginInvoke(delegate()
            {
                foreach (var article in RecentArticles)
                {
                    if (articleLink == article.Article.Link)
                    {
                        RemoveArticleFromRecent(article);
                        break;
                    }
                }
            });
        }

        /// <summary>
        /// Removes the wrapper from RecentArticles and its article from HistoricalArticleManager on
        /// the UI thread; a failure is logged.
        /// </summary>
        public void RemoveArticleFromRecent(FavoriateArticleWrapper articleWrapper)
        {
            if (!this.isRecentArticlesLoaded)
                return;

            Deployment.Current.Dispatcher.BeginInvoke(() =>
                {
                    try
                    {
                        RecentArticles.Remove(articleWrapper);
                        HistoricalArticleManager.SharedInstance.RemoveArticle(articleWrapper.Article);
                    }
                    catch (Exception e)
                    {
                        Logger.Log("failed to delete favoriate article");
                    }
                });
        }

    }
}
