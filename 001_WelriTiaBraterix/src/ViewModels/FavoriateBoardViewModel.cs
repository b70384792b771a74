/*
 * Keeps the user's favourite boards in two lists. A private List is used for duplicate checks and
 * saving, and an ObservableCollection bound to the UI is changed only through the dispatcher.
 * LoadData fills both lists from disk once. Adding or removing updates the private list at once,
 * queues the matching UI change, then saves the whole list on a background thread through
 * FavoriateBoardManager. SharedInstance creates a shared instance lazily on first read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using WelriTia.Braterix.Models;
using System.Windows.Threading;
using System.Windows;
using WelriTia.Utility;
using System.Threading;

namespace WelriTia.Braterix.ViewModels
{
    public class FavoriateBoardViewModel : PageViewModelBase
    {
        /// <summary>
        /// Backing field for SharedInstance; the getter creates it on first use and the setter can
        /// replace it.
        /// </summary>
        private static FavoriateBoardViewModel _instance;
        /// <summary>
        /// Guards LoadData so that a successful read is not repeated and the same boards are not
        /// added twice.
        /// </summary>
        private bool isDataLoaded;
        /// <summary>
        /// Holds the authoritative list for duplicate checks and saves; FavoriateBoards catches up
        /// with it only when the queued dispatcher work runs.
        /// </summary>
        private List<DiscussionBoard> _favoriateBoards;
        public ObservableCollection<DiscussionBoard> FavoriateBoards { get; set; }

        /// <summary>
        /// 单例
        /// </summary>
        public static FavoriateBoardViewModel SharedInstance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new FavoriateBoardViewModel();
                }
                return _instance;
            }

            set
            {
                _instance = value;
            }
        }
        public FavoriateBoardViewModel()
        {
            this.FavoriateBoards = new ObservableCollection<DiscussionBoard>();
            _favoriateBoards = new List<DiscussionBoard>();
            this.isDataLoaded = false;
        }

        /// <summary>
        /// 从磁盘加载收藏的讨论区
        /// </summary>
        public void LoadData()
        {
            try
            {
                if (isDataLoaded)
                {
                    return;
                }
                ThreadStart start = new ThreadStart(() => {
                    DiscussionBoard[] boards = FavoriateBoardManager.LoadFavoriateBoardFromDisk();
                    _favoriateBoards.AddRange(boards);
                    Logger.Log("favoriate boards: " + boards.Length);
                    if (boards != null)
                    {
                        for (int i = 0; i < boards.Length; i++)
                        {
                            // Declared inside the loop body, so each queued lambda captures its
                            // own board instead of the last one.
                            DiscussionBoard board = boards[i];
                            // The UI-bound collection must be changed on the UI thread, so each
                            // add is queued here rather than done directly.
                            Deployment.Current.Dispatcher.BeginInvoke(() =>
                            {
                                this.FavoriateBoards.Add(board);
                            });
                        }
                    }
                });
                // Read here, before an add or remove can change the list, so the stored boards are
                // in it for the duplicate check and for every save.
                start();
                // Set once the read is done; a read that throws is tried again on the next call.
                isDataLoaded = true;
            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString());
            }
        }

        /// <summary>
        /// 将讨论区添加至本地列表
        /// </summary>
        /// <param name="board"></param>
        public void AddBoardToFavoriate(DiscussionBoard board)
        {
            bool alreadyAdded = false;
            try
            {
                //查看是否之前已经添加过
                foreach (DiscussionBoard b in _favoriateBoards)
                {
                    // A board counts as already saved when either its name or its link matches, so
                    // two boards that share only a link are treated as duplicates.
                    if (b.Name == board.Name || b.Link == board.Link)
                    {
                        alreadyAdded = true;
                        break;
                    }
                }
                if (!alreadyAdded)
                {
                    //添加至内存
                    _favoriateBoards.Add(board);
                    //添加至视图
                    Deployment.Current.Dispatcher.BeginInvoke(() =>
                    {
                        this.FavoriateBoards.Add(board);
                    });
                    //持久化
                    this.UpdateIsolatedStorage();
                    //提示
                    App.SharedInstance.NotificationControl.Display("提示", "收藏成功，您可以在首页“我的讨论区”直接进入" + board.Name, null);
                }
                else
                {
                    App.SharedInstance.NotificationControl.Display("提示", "您之前已经收藏了“" + board.Name + "”", null);
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString());
            }
        }

        public void RemoveBoardFromFavoriate(string boardName)
        {
            // Only the first board with a matching name is removed. The break leaves the foreach
            // right after the list changes, so no further enumeration happens over the modified
            // list.
            foreach (DiscussionBoard board in _favoriateBoards)
            {
                if (board.Name == boardName)
                {
                    this.RemoveBoardFromFavoriate(board);
                    break;
                }
            }
        }

        /// <summary>
        /// 从本地列表删除指定讨论区
        /// </summary>
        /// <param name="board"></param>
        public void RemoveBoardFromFavoriate(DiscussionBoard board)
        {
            try
            {
                // Contains relies on DiscussionBoard's equality, so the board passed in must match
                // an entry in the list. An unknown board is ignored and nothing is saved.
                if (_favoriateBoards.Contains(board))
                {
                    _favoriateBoards.Remove(board);
                    Deployment.Current.Dispatcher.BeginInvoke(() =>
                    {
                        this.FavoriateBoards.Remove(board);
                    });
                    this.UpdateIsolatedStorage();
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex.ToString());
            }
        }

        /// <summary>
        /// 将当前收藏的讨论区保存值Isolated Storage
        /// </summary>
        private void UpdateIsolatedStorage()
        {
            // ToArray runs inside the delegate on the background thread, so the file reflects the
            // list at the moment the save executes, not at the moment of the call.
            ThreadUtilty.AsynStartDelegate("Save FavoriateBoard", delegate()
            {
                FavoriateBoardManager.SaveFavoriateBoardToDisk(_favoriateBoards.ToArray());
            });
        }




    }
}
