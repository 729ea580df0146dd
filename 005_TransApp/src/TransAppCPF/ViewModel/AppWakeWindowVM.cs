/*
 * Drives the wake-up window. OneKeyWake walks the app center's app list from last to first,
 * briefly showing and hiding each app that is not the current one, and reports progress. It then
 * starts the timer and user-name lookup of initialized apps that have not finished loading.
 * CancelOneKeyWake sets a flag that the loop checks before each app.
 */
using CPF;
using System.Threading.Tasks;
using TransApp.Utils;
using TransApp.View;

namespace TransApp.ViewModel
{
    internal class AppWakeWindowVM : CpfObject
    {
        private bool _cancelOneKeyWake;

        /// <summary>
        /// 进度展示
        /// </summary>
        public int Progress { get => GetValue<int>(); set => SetValue(value); }
        /// <summary>
        /// 唤醒进度
        /// </summary>
        public string ProgressPercent { get => (string)GetValue(); set => SetValue(value); }
        /// <summary>
        /// 唤醒状态
        /// </summary>
        public string StatusText { get => (string)GetValue(); set => SetValue(value); }

        public AppWakeWindowVM()
        {
            ProgressPercent = "0%";
            StatusText = "准备就绪，可开始一键唤醒。";


        }
        /// <summary>
        /// 一键唤醒
        /// </summary>
        public async Task OneKeyWake(AppWakeWindow wakeWindow, AppCenterView centerView)
        {
            _cancelOneKeyWake = false;
            StatusText = "正在唤醒应用…";
            Progress = 0;
            ProgressPercent = "0%";
            // Before waking starts, the main view model is switched to the first entry of the
            // shared app list.
            if (CurrentAppUtil.Instance.AppList.Count > 0)
            {
                var context = (MainWindowVM)centerView.DataContext;
                context.CurrentAppType = CurrentAppUtil.Instance.AppList[0];
            }
            await Task.Delay(2000);
            // i is decremented at the end of the body, after the app at i is handled.
            for (int i = centerView.AppList.Count - 1; i >= 0;)
            {
                // Cancelling is seen only here, so a delay already running for the current app
                // finishes first.
                if (_cancelOneKeyWake)
                {
                    StatusText = "已取消唤醒";
                    break;
                }
                var app = centerView.AppList[i];

                StatusText = "共" + i + "个，正在唤醒" + app.AppType + ":" + app.AppName;

                if (centerView.CurrentApp != app)
                {
                    app.Visibility = Visibility.Visible;
                    wakeWindow.Focus();

                    await Task.Delay(100);
                    app.Visibility = Visibility.Collapsed;
                    wakeWindow.Focus();
                    await Task.Delay(2000);

                }
                i--;
                // Progress is counted after each app. With 4 apps, after the first (i now 2) it is
                // (4-1-2)*100/4 = 25, and after the last (i now -1) it is 100. The loop body runs
                // only when Count > 0, so the division never sees zero.
                Progress = (centerView.AppList.Count - 1 - i) * 100 / centerView.AppList.Count;
                ProgressPercent = Progress + "%";
            }

            // This pass runs even after a cancel.
            for (int i = centerView.AppList.Count - 1; i >= 0; i--)
            {
                var app = centerView.AppList[i];
                if (app.IsInitialized)
                {
                    if (!app.FinishLoadedApp)
                    {
                        app.TransApptimer();
                        app.GetCurrentUserName();
                    }
                }
            }
            // The bar is left at 99 while the text shows 100%.
            Progress = 99;
            ProgressPercent = "100%";
            if (!_cancelOneKeyWake)
            {
                StatusText = "唤醒完成";
            }
          
        }

        /// <summary>
        /// 取消一键唤醒
        /// </summary>
        public async void CancelOneKeyWake()
        {
            // The running OneKeyWake reads this flag at the start of its next iteration.
            _cancelOneKeyWake = true;
            StatusText = "正在取消唤醒…";
        }
    }
}
