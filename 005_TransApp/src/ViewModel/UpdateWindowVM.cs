/*
 * Holds the bound state of the update window and runs one Velopack update from click to restart.
 * An update manager and update info can be passed in through SetUpdateInfo, or UpdateDataClick
 * creates and checks them itself. During a download, progress callbacks are marshalled to the main
 * thread to drive the bound progress properties, and every other visible window is hidden. The
 * _isUpdating flag, the cancellation source and the hidden-window list are shared between the
 * click handlers. Any failure or cancel goes through ResetDownloadState, which puts all of them
 * back to idle and shows the hidden windows again.
 */
using CPF;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Threading;
using CPF.Controls;
using CPF.Drawing;
using System.Net.Http;
using RestSharp;
using System.Runtime.InteropServices;
using System.IO;
using Supabase;
using TransApp.Core.Service.impl;
using TransApp.Core.Service;
using TransApp.Core.Utils;
using System.Linq.Expressions;
using TransApp.SupabaseClient.Service.impl;
using static TransApp.SupabaseClient.Models.TasksModel;
using Velopack;
using Velopack.Exceptions;

namespace TransApp.ViewModel
{
    public class UpdateWindowVM : CpfObject
    {
        /// <summary>
        /// Null until SetUpdateInfo runs or UpdateDataClick creates one; it is kept across clicks
        /// so a later click reuses it.
        /// </summary>
        private UpdateManager _updateManager;
        /// <summary>
        /// Null here means no update is pending, which UpdateDataClick reports as already being on
        /// the latest version.
        /// </summary>
        private UpdateInfo _updateInfo;
        /// <summary>
        /// Created fresh for each update attempt, cancelled by CancelUpdateDataClick and disposed
        /// and nulled by ResetDownloadState.
        /// </summary>
        private CancellationTokenSource _downloadCancellationTokenSource;
        /// <summary>
        /// Re-entry guard: it is set before the first await and cleared only by ResetDownloadState,
        /// so on the success path it stays true until the process restarts.
        /// </summary>
        private bool _isUpdating;
        /// <summary>
        /// The two panel visibilities hold Visibility enum names as strings, and the code always
        /// flips them as a pair, so exactly one panel is shown.
        /// </summary>
        [PropertyMetadata("Visible")]
        public string UpdatePanelVisibility
        {
            get
            {
                return (string)this.GetValue("UpdatePanelVisibility");
            }

            set
            {
                this.SetValue(value, "UpdatePanelVisibility");
            }
        }
        [PropertyMetadata("Hidden")]
        public string DownloadPanelVisibility
        {
            get
            {
                return (string)this.GetValue("DownloadPanelVisibility");
            }

            set
            {
                this.SetValue(value, "DownloadPanelVisibility");
            }
        }
        [PropertyMetadata("0.0")]
        public string CurrentVersion
        {
            get
            {
                return (string)this.GetValue("CurrentVersion");
            }

            set
            {
                this.SetValue(value, "CurrentVersion");
            }
        }
        [PropertyMetadata("0.0")]
        public string NewVersion
        {
            get
            {
                return (string)this.GetValue("NewVersion");
            }

            set
            {
                this.SetValue(value, "NewVersion");
            }
        }
        /// <summary>
        /// Total size of the target full release, taken from the update info; it is not changed
        /// while downloading.
        /// </summary>
        [PropertyMetadata(0L)]
        public long DownLoadCount
        {
            get
            {
                return (long)this.GetValue("DownLoadCount");
            }

            set
            {
                this.SetValue(value, "DownLoadCount");
            }
        }

        /// <summary>
        /// Progress value reported by the download callback; UpdateDataClick forces it to 100 once
        /// the download completes.
        /// </summary>
        [PropertyMetadata(0.0)]
        public double DownLoadProcess
        {
            get
            {
                return (double)this.GetValue("DownLoadProcess");
            }

            set
            {
                this.SetValue(value, "DownLoadProcess");
            }
        }

        /// <summary>
        /// The metadata default is "0/0", but SetUpdateInfo and every reset overwrite it with "0%".
        /// </summary>
        [PropertyMetadata("0/0")]
        public string DownLoadRatio
        {
            get
            {
                return (string)this.GetValue("DownLoadRatio");
            }

            set
            {
                this.SetValue(value, "DownLoadRatio");
            }
        }
        [PropertyMetadata("等待下载")]
        public string DownloadStatus
        {
            get
            {
                return (string)this.GetValue("DownloadStatus");
            }

            set
            {
                this.SetValue(value, "DownloadStatus");
            }
        }

        public string url
        {
            get
            {
                return (string)this.GetValue("url");
            }

            set
            {
                this.SetValue(value, "url");
            }
        }
        private readonly List<Window> _hiddenWindows = new List<Window>();
        public UpdateWindowVM()
        {

        }

        public UpdateWindowVM(UpdateManager updateManager, UpdateInfo updateInfo) : this()
        {
            SetUpdateInfo(updateManager, updateInfo);
        }

        public void SetUpdateInfo(UpdateManager updateManager, UpdateInfo updateInfo)
        {
            _updateManager = updateManager;
            _updateInfo = updateInfo;
            // The current version is a fixed string and is not read from the update manager.
            CurrentVersion = "1.2.6";

            // Without a target release the new version and size keep their previous values, which
            // are the metadata defaults on a new instance.
            if (updateInfo?.TargetFullRelease != null)
            {
                NewVersion = updateInfo.TargetFullRelease.Version.ToString();
                DownLoadCount = updateInfo.TargetFullRelease.Size;
                DownLoadRatio = "0%";
            }
        }
        /// <summary>
        /// Per-OS data directory: AppData on Windows, ~/Library/Application Support on macOS, and
        /// ~/.local/share on Linux; for example, a Linux profile of /home/u gives
        /// /home/u/.local/share plus the fixed subfolder. Other platforms fall back to the
        /// executable's base directory.
        /// </summary>
        public static string Root
        {
            get
            {
                var dataRoot = AppDomain.CurrentDomain.BaseDirectory;
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    dataRoot = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    dataRoot = System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile) + "/Library/Application Support";
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                {
                    dataRoot = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), ".local/share");
                }
                return Path.Combine(dataRoot, "WelvoTec");
            }
        }

        /// <summary>
        /// 立即更新数据事件
        /// </summary>
        /// <param name="wind"></param>
        public async void UpdateDataClick(object wind)
        {
            // A second click during a running update is ignored.
            if (_isUpdating)
                return;

            // The UI switches to the download panel before the update check, so a "no update"
            // result must still go through ResetDownloadState to switch back.
            UpdatePanelVisibility = Visibility.Hidden.ToString();
            DownloadPanelVisibility = Visibility.Visible.ToString();
            DownLoadProcess = 0;
            DownLoadRatio = "0%";
            DownloadStatus = "正在下载";
            _isUpdating = true;
            _downloadCancellationTokenSource = new CancellationTokenSource();

            try
            {
                // Lazily builds the manager and checks the server only when no info was supplied;
                // a null check result means no update exists.
                if (_updateManager == null || _updateInfo == null)
                {
                    _updateManager = Globals.CreateUpdateManager();
                    _updateInfo = await _updateManager.CheckForUpdatesAsync();
                }

                if (_updateInfo == null)
                {
                    await CPF.Controls.MessageBox.Show("当前已经是最新版本。", "提示");
                    ResetDownloadState();
                    return;
                }

                var uiWindow = wind as Window;
                // Other windows are hidden only after an update is confirmed, so the "already
                // latest" path has nothing to restore.
                HideOtherWindows(uiWindow);

                await _updateManager.DownloadUpdatesAsync(_updateInfo, progress =>
                {
                    // The progress callback is marshalled through the main-thread dispatcher so
                    // the bound properties are set on the UI thread.
                    CPF.Threading.Dispatcher.MainThread.Invoke(() =>
                    {
                        DownLoadProcess = progress;
                        DownLoadRatio = $"{progress}%";
                        // A report of 100 shows the preparing-to-install status before the install
                        // step itself begins.
                        DownloadStatus = progress >= 100 ? "准备安装" : "正在下载";
                    });
                }, _downloadCancellationTokenSource.Token);

                DownLoadProcess = 100;
                DownLoadRatio = "100%";
                DownloadStatus = "正在安装，程序将自动重启";
                // Applies the full release and restarts the process; the cleanup in
                // ResetDownloadState is not run on this path.
                _updateManager.ApplyUpdatesAndRestart(_updateInfo.TargetFullRelease);
            }
            catch (OperationCanceledException)
            {
                ResetDownloadState();
            }
            catch (NotInstalledException)
            {
                ResetDownloadState();
                await CPF.Controls.MessageBox.Show("当前程序不是通过安装包安装，无法自动升级。", "提示");
            }
            catch (Exception ex)
            {
                ResetDownloadState();
                await CPF.Controls.MessageBox.Show("更新失败：" + ex.Message, "提示");
            }
        }

        /// <summary>
        /// 取消新版数据下载事件
        /// </summary>
        /// <param name="wind"></param>
        public async void CancelUpdateDataClick(object wind)
        {
            var result = await CPF.Controls.MessageBox.Show("您确定取消更新吗？", "提示");
            if (result != null)
            {
                _downloadCancellationTokenSource?.Cancel();
                (wind as Window).Close();
            }
        }

        /// <summary>
        /// Returns the view model to its idle state: it clears the guard, disposes the cancellation
        /// source, restores the progress text and panels, and shows the windows hidden for the
        /// update.
        /// </summary>
        private void ResetDownloadState()
        {
            _isUpdating = false;
            _downloadCancellationTokenSource?.Dispose();
            _downloadCancellationTokenSource = null;
            DownloadStatus = "等待下载";
            DownLoadProcess = 0;
            DownLoadRatio = "0%";
            UpdatePanelVisibility = Visibility.Visible.ToString();
            DownloadPanelVisibility = Visibility.Hidden.ToString();
            RestoreHiddenWindows();
        }

        private void HideOtherWindows(Window currentWindow)
        {
            // Early return keeps a second call from overwriting the record of windows that are
            // already hidden, so restore still shows the right set.
            if (_hiddenWindows.Count > 0)
                return;

            foreach (var window in Window.Windows)
            {
                if (window == null || window == currentWindow)
                    continue;

                // Only windows that are visible at this moment are recorded, so restoring will not
                // show windows the user had already hidden.
                if (window.Visibility == Visibility.Visible)
                {
                    _hiddenWindows.Add(window);
                    window.Hide();
                }
            }
        }

        private void RestoreHiddenWindows()
        {
            foreach (var window in _hiddenWindows)
            {
                if (window != null)
                {
                    window.Show();
                }
            }

            // Cleared after showing so the next update attempt records its own set of windows.
            _hiddenWindows.Clear();
        }
    }
}
