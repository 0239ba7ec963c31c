namespace BimPlusExcelIntegration.Classes
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Net;
    using System.Threading.Tasks;
    using System.Windows.Forms;

    /// <summary>
    /// The arguments of DownloadUpdateCompleted: where the downloaded installer was saved.
    /// </summary>
    public class DownloadUpdateCompletedArgs : EventArgs
    {
        public DownloadUpdateCompletedArgs(string downloadFileName)
        {
            DownloadFileName = downloadFileName;
        }

        public string DownloadFileName { get; }
    }

    /// <summary>
    /// Checks in the background whether a newer version is published. The info file's first line is
    /// the published version; when it is newer than the running add-in and the user agrees, the
    /// installer is downloaded to the temp folder and DownloadUpdateCompleted is raised.
    /// </summary>
    public class AutoUpdate
    {
        private readonly string _infoUrl;
        private readonly string _exeUrl;
        private readonly string _localFileName;
        private readonly IStartDownload _confirm;
        private readonly TextWriter _log;

        public AutoUpdate(string infoUrl, string exeUrl, string localFileName, IStartDownload confirm, TextWriter log)
        {
            _infoUrl = infoUrl;
            _exeUrl = exeUrl;
            _localFileName = localFileName;
            _confirm = confirm;
            _log = log;
        }

        public IWin32Window Window { get; set; }

        public event DownloadUpdateCompletedHandler DownloadUpdateCompleted;

        /// <summary>Starts the check; its result arrives through DownloadUpdateCompleted, if at all.</summary>
        public Task StartDownload()
        {
            return Task.Run(() =>
            {
                try
                {
                    using (var client = new WebClient())
                    {
                        var published = Version.Parse(client.DownloadString(_infoUrl).Split('\n')[0].Trim());
                        if (published <= Version.Parse(ThisAddIn.AssemblyInfoHelper.AssemblyVersion) || !_confirm.StartDownload())
                        {
                            return;
                        }
                        var fileName = Path.GetTempPath() + _localFileName.TrimStart('\\', '/');
                        client.DownloadFile(_exeUrl, fileName);
                        DownloadUpdateCompleted?.Invoke(this, new DownloadUpdateCompletedArgs(fileName));
                    }
                }
                catch (Exception e) when (e is WebException || e is FormatException || e is ArgumentException || e is IOException)
                {
                    _log?.WriteLine("Update check failed: " + e.Message);
                }
            });
        }

        /// <summary>Starts a program or installer without waiting for it; false when it cannot start.</summary>
        public static bool StartProcessAsynchron(string fileName)
        {
            try
            {
                return Process.Start(new ProcessStartInfo(fileName) { UseShellExecute = true }) != null;
            }
            catch (Exception e) when (e is System.ComponentModel.Win32Exception || e is InvalidOperationException || e is FileNotFoundException)
            {
                return false;
            }
        }
    }
}
