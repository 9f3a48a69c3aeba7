/*
 * Checks periodically for a newer client. It fetches a JSON version record, compares it with the
 * entry assembly's version, downloads a newer installer into an Upgrade folder under local app
 * data, verifies its SHA-1 and asks the user whether to run it. WebClient completions and timer
 * ticks are marshalled through App.Instance.BeginInvoke, so the state and path fields are changed
 * there. The state field stops a new check from starting while the info request or file download
 * is in progress. WindowsUpgradeInfoJson holds the three fields read from the response.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;

namespace Drarovia.Scatter {
    /* Update process
     * 
     * 1) Request info about the latest version from remote server right away, then every 30 minutes. 
     * Do not send any information on current version or client identity. If successful, compare version numbers
     * 2) If a new version is available and we don't already have it on disk:
     * 2.1) Empty the update directory, creating it if needed
     * 2.2) Download new version to the update directory
     * 2.3) Verify downloaded file against expected checksum
     * 2.4) Ask the user whether to install; if so, run the install file
     */
    public class UpgradeService {
        /// <summary>
        /// DOWNLOADING_UPGRADE_INFO also covers the installer download that follows a successful
        /// info request.
        /// </summary>
        private enum State {
            IDLE, DOWNLOADING_UPGRADE_INFO
        };
        /// <summary>
        /// Timer period in milliseconds: 1,800,000 ms is 30 minutes.
        /// </summary>
        private const int upgradeDelay = 1800000;
        private const string upgradeInformationUrl = "https://dl.updates.example/scatter/windowsversioninfo/";

        private WebClient webClient;
        private State state;
        private string tempUpgradeFilePath;
        private string finalUpgradeFilePath;
        /// <summary>
        /// The installer the user was last asked about, so later checks that find the same file on
        /// disk neither verify it nor prompt again.
        /// </summary>
        private string lastReportedUpgradeFilePath = String.Empty;
        /// <summary>
        /// Taken from the latest info response and compared in VerifyChecksumAsync.
        /// </summary>
        private string upgradeFileSha1;
        private Timer upgradeTimer;
        
        public UpgradeService() {
            webClient = new WebClient();
            webClient.DownloadStringCompleted += webClient_DownloadStringCompleted;
            webClient.DownloadFileCompleted += webClient_DownloadFileCompleted;
            webClient.DownloadProgressChanged += webClient_DownloadProgressChanged;
        }

        private void webClient_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e) {
        }

        /// <summary>
        /// After a failure the partial file is left behind; the next download empties the directory
        /// first. On success the randomly named file gets its final name and is verified in the
        /// background, while the state returns to idle at once.
        /// </summary>
        private void webClient_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e) {
            App.Instance.BeginInvoke(() => {
                if (e.Cancelled || e.Error != null) {
                    state = State.IDLE;
                    return;
                }

                File.Move(tempUpgradeFilePath, finalUpgradeFilePath);
                VerifyChecksumAsync(finalUpgradeFilePath);
                state = State.IDLE;
            });
        }

        private void VerifyChecksumAsync(string filePath) {
            // Captured now, so a later info response cannot change the value this verification
            // compares against.
            var expectedSha1 = upgradeFileSha1;
            ThreadPool.QueueUserWorkItem(y => {
                using (var sha1 = SHA1.Create()) {
                    using (var file = File.OpenRead(filePath)) {
                        var hash = sha1.ComputeHash(file);
                        // Closed before the result is handed on, so the UI thread may delete it.
                        file.Close();
                        // Two lowercase hex characters per byte, so a 20-byte SHA-1 gives 40
                        // characters, compared case-insensitively with the trimmed expected value.
                        var hashStr = String.Concat(Array.ConvertAll(hash, x => x.ToString("x2")));

                        if (StringComparer.OrdinalIgnoreCase.Equals(hashStr, expectedSha1)) {
                            App.Instance.BeginInvoke(() => ReportFileDownloaded(filePath));
                        }
                        else {
                            App.Instance.BeginInvoke(() => {
                                // The rejected file is removed, and clearing the reported path
                                // lets a fresh download be reported again.
                                File.Delete(filePath);
                                lastReportedUpgradeFilePath = null;
                                state = State.IDLE;
                            });
                        }
                    }
                }
            });
        }

        /// <summary>
        /// The path is recorded before asking, so declining also suppresses further prompts for
        /// this file; on Yes the installer is started with "/passive".
        /// </summary>
        private void ReportFileDownloaded(string filePath) {
            this.lastReportedUpgradeFilePath = filePath;
            if (MessageBox.Show("A new version of Scatter has been downloaded. Install now?", "New version", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes) {
                var psi = new ProcessStartInfo {
                    FileName = filePath,
                    Arguments = "/passive",
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Normal
                };
                Process.Start(psi);
            }
        }

        /// <summary>
        /// Any failure in parsing the JSON, version or URL is logged and returns the service to
        /// idle. The checksum is stored before the versions are compared, for example 1.2.0 against
        /// 1.1.9, where only a newer remote version leads on to the download.
        /// </summary>
        private void webClient_DownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e) {
            App.Instance.BeginInvoke(() => {
                if (e.Cancelled || e.Error != null || e.Result == null) {
                    state = State.IDLE;
                    return;
                }

                var serializer = new DataContractJsonSerializer(typeof (WindowsUpgradeInfoJson));
                using (var data = new MemoryStream(Encoding.UTF8.GetBytes(e.Result))) {
                    try {
                        var json = (WindowsUpgradeInfoJson) serializer.ReadObject(data);

                        var version = Version.Parse(json.WindowsClientVersion);
                        var url = new Uri(json.WindowsClientDownloadUrl);
                        upgradeFileSha1 = json.WindowsClientSHA1.Trim();

                        if (version > Assembly.GetEntryAssembly().GetName().Version) {
                            MayDownloadNewVersionAsync(url);
                        }
                        else {
                            state = State.IDLE;
                        }
                    }
                    catch (Exception ex) {
                        state = State.IDLE;
                        Logger.LogException(ex);
                    }
                }
            });
        }

        /// <summary>
        /// Will check for upgrades now, and then after a delay.
        /// See CheckForUpgradesNowIfIdle.
        /// </summary>
        public void StartCheckingForUpgradesInBackground() {
            // A due time of 0 runs the first check immediately, then every upgradeDelay; callbacks
            // come on a thread-pool thread, hence the marshalling in TimerCallback.
            upgradeTimer = new Timer(TimerCallback, null, 0, upgradeDelay);
        }

        /// <summary>
        /// Will check for upgrades unless there is an ongoing or pending check.
        /// </summary>
        public void CheckForUpgradesNowIfIdle() {
            // A manual check follows the same idle guard as the timer, so it does nothing while a
            // check or download is running.
            App.Instance.BeginInvoke(CheckForUpdatesAsync);
        }

        private void TimerCallback(object o) {
            App.Instance.BeginInvoke(CheckForUpdatesAsync);
        }

        private void CheckForUpdatesAsync() {
            if (state != State.IDLE) {
                return;
            }

            // Set before the request starts, so calls that arrive before completion return at the
            // guard.
            state = State.DOWNLOADING_UPGRADE_INFO;
            webClient.DownloadStringAsync(new Uri(upgradeInformationUrl));
        }

        private void MayDownloadNewVersionAsync(Uri uri) {
            // The final name is the last segment of the download URL, inside the upgrade
            // directory.
            finalUpgradeFilePath = Path.Combine(TempDownloadDirectory, Path.GetFileName(uri.LocalPath));
            // An installer already on disk is verified and offered again unless it was already
            // reported, and no download happens.
            if (File.Exists(finalUpgradeFilePath)) {
                if (lastReportedUpgradeFilePath != finalUpgradeFilePath) {
                    VerifyChecksumAsync(finalUpgradeFilePath);
                }
                state = State.IDLE;
                return;
            }

            CleanTempDownloadDirectory();
            if (!Directory.Exists(TempDownloadDirectory)) {
                Directory.CreateDirectory(TempDownloadDirectory);
            }
            Directory.CreateDirectory(TempDownloadDirectory);
            // The download goes to a random name and is renamed only on completion, so a partial
            // file never has the final name.
            tempUpgradeFilePath = GetTempDownloadFilename();
            webClient.DownloadFileAsync(uri, tempUpgradeFilePath);
        }

        private void CleanTempDownloadDirectory() {
            if (Directory.Exists(TempDownloadDirectory)) {
                foreach (var file in Directory.GetFiles(TempDownloadDirectory)) {
                    File.Delete(file);
                }
            }
        }
        
        private string TempDownloadDirectory {
            // Placed under local app data, not roaming.
            get { return Path.Combine(PathConfig.LocalAppdataDirectoryPath, "Upgrade"); }
        }

        private string GetTempDownloadFilename() {
            return Path.Combine(TempDownloadDirectory, Path.GetRandomFileName());
        }
    }

    [DataContract]
    public class WindowsUpgradeInfoJson {
        [DataMember]
        public String WindowsClientVersion;
        [DataMember]
        public String WindowsClientDownloadUrl;
        [DataMember]
        public String WindowsClientSHA1;
    }
}
