using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using quarerix.UserConfig;

namespace quarerix
{
    public partial class Connect
    {
        /// <summary>
        /// The start-up update check (AutoCheckUpdate): the update window is made on its own STA
        /// thread, like ProgressWindow, and stays hidden while AutoUpdateCheckTask reads the release
        /// feed at AppSettings.UpdateFeedUrl. It is shown only when the feed offers a newer version;
        /// otherwise, or when the check fails, the thread ends without showing anything.
        /// </summary>
        internal void StartUpdateCheck()
        {
            var thread = new Thread(RunUpdateCheck) { IsBackground = true, Name = "UpdateCheck" };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        private static void RunUpdateCheck()
        {
            try
            {
                var form = new AutoUpdaterForm();
                form.ShowChecking();
                // Invoke needs the window handle, though the window stays hidden.
                IntPtr handle = form.Handle;
                var check = new AutoUpdateCheckTask { Updater = new UpdateDownloader(AppSettings.Instance.UpdateFeedUrl), UpdateForm = form };
                Task task = check.CheckForUpdatesAsync();
                // Messages are served while the feed is read, so the notice's Invoke can run
                // here. (Application.ExitThread is avoided: on Mono it ends the host's own loop.)
                while (!task.IsCompleted)
                {
                    Application.DoEvents();
                    Thread.Sleep(50);
                }
                if (task.IsFaulted)
                {
                    LogWriter.WriteLog("[更新] 检查更新失败: " + task.Exception.GetBaseException().Message);
                }
                if (form.Visible)
                {
                    Application.Run(form);
                }
                else
                {
                    form.Dispose();
                }
            }
            catch (Exception ex)
            {
                LogWriter.WriteLog("[更新] 检查更新失败: " + ex.Message);
            }
        }

        /// <summary>Opens the progress window of the write-back and read jobs (Connect.WriteBack.cs); UpdateProgressForm moves
        /// it on and CloseProgressForm closes it.</summary>
        private ProgressForm OpenProgressForm(string title, string fileName, string message, int percent)
        {
            var progress = new ProgressForm { Text = title };
            progress.SetFileName(fileName);
            progress.Show();
            progress.ShowProgress(message, percent);
            return progress;
        }

        private sealed class UpdateContext
        {
            public AutoUpdateCheckTask context;
            public UpdateManifest Update;

            /// <summary>
            /// Runs on the update window's thread. A feed version above this add-in's version
            /// opens the window with the offer; anything else leaves it hidden.
            /// </summary>
            internal void NotifyUpdate()
            {
                string current = AppInfo.GetAssemblyVersion();
                Version latest;
                Version installed;
                if (Update != null && Version.TryParse(Update.Version, out latest)
                    && (!Version.TryParse(current, out installed) || latest > installed))
                {
                    context.UpdateForm.SetUpdater(context.Updater);
                    context.UpdateForm.ShowUpdateAvailable(Update, current);
                    context.UpdateForm.Show();
                    return;
                }
                LogWriter.WriteLog("[更新] 当前已是最新版本 " + current);
            }
        }
    }
}
