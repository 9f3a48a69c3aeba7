/*
 * Ties the app's data model to the native ScatterNet layer: it registers native callbacks, signs
 * in with stored credentials, loads the data model, watches the data directory and captures
 * clipboard contents as new items. Connection and sign-in or sign-up callbacks queue their work
 * through App.Instance.BeginInvoke, and the queued actions update the connection dictionaries, the
 * configuration and IsConnected. Each sign-in or sign-up request carries an incremented id, so a
 * reply reaches its callback only if it belongs to the newest pending request. Opened and closed
 * connections are gathered for a short delay and then shown as notify-icon tooltips in one batch
 * by a timer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Windows;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Threading;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace Drarovia.Scatter
{
    public class DataModelService : INotifyPropertyChanged
    {
        #region Data

        DataModel dataModel = new DataModel();
        UpgradeService upgradeService = new UpgradeService();

        /// <summary>
        /// Live connections keyed by connection id. connectedDevices mirrors their values for
        /// binding and is refilled only through UpdateConnectionsList.
        /// </summary>
        Dictionary<string, Connection> connections = new Dictionary<string, Connection>();
        ObservableRangeCollection<Connection> connectedDevices = new ObservableRangeCollection<Connection>();

        private bool isConnected;

        // Used for accumulating connections that have during the last few seconds.
        // For avoiding showing notifications about short-lived connections, and
        // also summarizing notifications if lots of devices are connected at once.
        Dictionary<string, Connection> openedConnections = new Dictionary<string, Connection>();
        Dictionary<string, Connection> closedConnections = new Dictionary<string, Connection>();
        DispatcherTimer connectionNotifyTimer;

        /// <summary>
        /// The last captured text, plus the last single captured file and its last-write time in
        /// ticks, let the clipboard handler skip the same content copied twice in a row.
        /// </summary>
        string lastClipText;
        string lastClipFilePath;
        long lastClipFileVersion;

        FileSystemWatcher watcher;

        // incremented
        int currentSigninSignupRequestId = 1;
        /// <summary>
        /// Callback of the pending request. It is cleared once its reply is handled or the request
        /// is cancelled, and a reply that finds no callback is dropped.
        /// </summary>
        Action<SignUpResult> signupCallback;
        Action<SignInResult> signinCallback;
        /// <summary>
        /// Email of the pending request. It is copied into the configuration only when the reply
        /// reports success.
        /// </summary>
        string signupOrSigninEmail;

        /// <summary>
        /// Limits the protocol-mismatch message box for the background sign-in to one showing per
        /// service instance.
        /// </summary>
        bool backgroundSigninNewVersionDialogShown;

        #endregion

        #region Events

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion

        /// <summary>
        /// The order of steps matters. The net layer is initialized before Connect starts the
        /// background sign-in. The data model is configured before it is loaded, and the watcher is
        /// set up only after the data directories exist.
        /// </summary>
        public void Init()
        {
            App.Instance.ClipboardWatcher.ClipboardChanged += ClipboardWatcher_ClipboardChanged;
            
            Directory.CreateDirectory(PathConfig.RoamingAppdataDirectoryPath);

            // Set up callbacks first, because we might receive a sync message right away.
            ScatterNetNative.SetCallbacks(
                LogMessage,
                SyncMessageReceived,
                ConnectionEstablished,
                ConnectionClosed,
                SignupFinished,
                SigninFinished);

            ReConfigureNetLayer(); // initialize net layer
            Connect();
            dataModel.Configure(); // this sets up the data directories
            CreateFavoritesShortcut();
            dataModel.Load();
            SetupFilesystemWatcher();

            // The timer is created here but not started. The connection handlers start it with a
            // 1-second or 10-second delay.
            connectionNotifyTimer = new DispatcherTimer();
            connectionNotifyTimer.Tick += connectionNotifyTimer_Tick;

            upgradeService.StartCheckingForUpgradesInBackground();
        }

        /// <summary>
        /// Any previous watcher stops raising events before it is replaced, so only the current
        /// data directory is watched. Each change, rename, deletion or creation anywhere below that
        /// directory is passed to DataModel.CheckIfExternallyModified as a one-path array.
        /// </summary>
        void SetupFilesystemWatcher()
        {
            if (watcher != null)
            {
                watcher.EnableRaisingEvents = false;
            }

            watcher = new FileSystemWatcher(Configuration.DataDirectoryPath);
            watcher.IncludeSubdirectories = true;

            watcher.Changed += (sender, e) =>
            {
                if (!e.Name.StartsWith(".")) // ignore .METADATA and temporary .xxx names
                {
                    DataModel.CheckIfExternallyModified(new[] { e.FullPath });
                }
            };
            watcher.Renamed += (sender, e) =>
            {
                if (!e.Name.StartsWith(".")) // ignore .METADATA and temporary .xxx names
                {
                    DataModel.CheckIfExternallyModified(new[] { e.FullPath });
                }
            };
            watcher.Deleted += (sender, e) =>
            {
                if (!e.Name.StartsWith(".")) // ignore .METADATA and temporary .xxx names
                {
                    DataModel.CheckIfExternallyModified(new[] { e.FullPath });
                }
            };
            watcher.Created += (sender, e) =>
            {
                if (!e.Name.StartsWith(".")) // ignore .METADATA and temporary .xxx names
                {
                    DataModel.CheckIfExternallyModified(new[] { e.FullPath });
                }
            };
            // Events are enabled only after all four handlers are attached.
            watcher.EnableRaisingEvents = true;
        }

        public bool IsConnected
        {
            get { return isConnected; }
            // PropertyChanged is raised only when the value actually changes.
            set { if (isConnected != value) { this.isConnected = value; this.OnPropertyChanged("IsConnected"); } }
        }

        public ObservableCollection<Connection> ConnectedDevices
        {
            get { return connectedDevices; }
        }

        void UpdateConnectionsList()
        {
            // We always use this handy function for updating the list content, because the list binding is quite complex.
            connectedDevices.SetContent(connections.Values);
        }

        /// <summary>
        /// Rebuilds every layer for the current configuration. The watcher comes last so it
        /// attaches to the directory the data layer was just configured for.
        /// </summary>
        public void ReConfigureDataDirectories()
        {
            ReConfigureNetLayer();
            ReConfigureDataLayer();
            SetupFilesystemWatcher();
        }

        public void ReConfigureDataLayer()
        {
            DataModel.Configure();
        }

        public void ReConfigureNetLayer()
        {
            // ScatterNet has its own log file and logs heavily. Make sure the temp directory exists to receive the logs.
            Directory.CreateDirectory(Configuration.TempDirectoryPath);

            ScatterNetNative.Initialize(Environment.MachineName, Environment.OSVersion.VersionString, "1.0", Configuration.TempDirectoryPath);
        }

        /// <summary>
        /// IsConnected serves as the signed-in flag here. When it is set, the user must confirm
        /// sign-out; otherwise the sign-in dialog opens.
        /// </summary>
        public void StartSignInOrOut()
        {
            if (App.Instance.Service.IsConnected)
            {
                if (MessageBox.Show("Really sign out?", "Sign out", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    SignOut();
                }
            }
            else
            {
                SignInDialog.Show();
            }
        }

        public void OnUserActionOccurred()
        {
            ScatterNetNative.OnUserActionOccurred();
        }

        /// <summary>
        /// Local state and the device list are cleared before the native sign-out. The email is
        /// then removed from the saved configuration, so at the next start Connect finds no email
        /// and starts no background sign-in.
        /// </summary>
        public void SignOut()
        {
            this.IsConnected = false;
            connections.Clear();
            UpdateConnectionsList();
            ScatterNetNative.Signout();

            Configuration.Email = null;
            Configuration.Save();
        }

        /// <summary>
        /// Stores the email and callback for SigninFinished and sends the newly incremented id with
        /// the request. Example: with the counter at 1 the request goes out with 2; a reply
        /// carrying 2 is delivered, and any older id is ignored.
        /// </summary>
        public void SignIn(string email, string password, Action<SignInResult> done)
        {
            signupOrSigninEmail = email;
            ScatterNetNative.SignIn(email, password, ++currentSigninSignupRequestId);
            this.signinCallback = done;
        }

        /// <summary>
        /// Uses the same id and callback pairing as SignIn, answered in SignupFinished.
        /// </summary>
        public void SignUp(string email, string password, Action<SignUpResult> done)
        {
            signupOrSigninEmail = email;
            ScatterNetNative.SignUp(email, password, ++currentSigninSignupRequestId);
            this.signupCallback = done;
        }

        /// <summary>
        /// Signs the native layer out and orphans the pending request. With pending id 2 the
        /// counter becomes 3, so a late reply carrying 2 fails the id check, and the null callbacks
        /// stop any reply that gets past it.
        /// </summary>
        public void CancelSignupOrSignin()
        {
            ScatterNetNative.Signout();
            currentSigninSignupRequestId++; // any pending sign in/up browser response should be canceled, 
            signinCallback = null;
            signupCallback = null;
        }

        #region Internal methods

        void Connect()
        {
            // A background sign-in runs only when both an email and key data are stored.
            // IsConnected becomes true at once, before any result arrives; an authentication
            // denial later resets it in SigninFinished.
            if (!string.IsNullOrEmpty(Configuration.Email) && !string.IsNullOrEmpty(Configuration.KeyData))
            {
                ScatterNetNative.SignInBackground(Configuration.Email, Configuration.KeyData);
                this.IsConnected = true;
            }
        }

        public DataModel DataModel
        {
            get { return dataModel; }
        }

        public UpgradeService UpgradeService
        {
            get { return upgradeService; }
        }

        /// <summary>
        /// Native callback that asks the data model to continue syncing. Unlike the connection and
        /// sign-in callbacks, it calls the model directly, without BeginInvoke.
        /// </summary>
        private void SyncMessageReceived(IntPtr userData)
        {
            dataModel.ContinueSync();
        }

        //
        // Creates a shortcut "Scatter" in the "Links" folder of the Windows user's profile. 
        // (This enables drag & drop to Scatter from Eclipse and other IDE:s.)
        //
        private void CreateFavoritesShortcut()
        {
            string windowsUserFolder = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string linksFolder = System.IO.Path.Combine(windowsUserFolder, "Links");
            // Returns without doing anything when the profile has no Links folder or the shortcut
            // already exists, so an existing shortcut is never overwritten here.
            if (!Directory.Exists(linksFolder))
            {
                return;
            }

            string scatterShortcut = System.IO.Path.Combine(linksFolder, PathConfig.FavoritesLnkFileName);
            if (System.IO.File.Exists(scatterShortcut))
            {
                return;
            }

            // The shortcut is written through the Windows Script Host COM object and points at the
            // default data directory.
            IWshRuntimeLibrary.IWshShell shell = new IWshRuntimeLibrary.WshShellClass();
            IWshRuntimeLibrary.IWshShortcut shortcut = (IWshRuntimeLibrary.IWshShortcut)shell.CreateShortcut(scatterShortcut);
            shortcut.TargetPath = PathConfig.DefaultDirectoryPath;
            shortcut.Save();
        }

        void LogMessage(IntPtr userData, byte logLevel, string msg)
        {
            // Only the error and verbose levels are forwarded to Logger; any other level is
            // dropped.
            switch ((ScatterNetNative.LogLevel)logLevel)
            {
                case ScatterNetNative.LogLevel.LEVEL_ERROR: Logger.LogError(msg); break;
                case ScatterNetNative.LogLevel.LEVEL_VERBOSE: Logger.LogVerbose(msg); break;
            }
        }

        void ConnectionEstablished(IntPtr userData, string connectionID, string deviceName, string osName, bool isMobile, bool isInternet, bool isWorkstation)
        {
            // The try/catch covers only the queuing of the work. Exceptions thrown inside the
            // queued action are not caught here.
            try
            {
                App.Instance.BeginInvoke(new Action(() =>
                {
                    var con = new Connection(connectionID, deviceName, osName, isMobile, isInternet, isWorkstation);

                    // The indexer replaces any existing entry, so a repeated id updates that
                    // device instead of adding it twice.
                    connections[connectionID] = con;
                    UpdateConnectionsList();

                    if (closedConnections.ContainsKey(connectionID))
                    {
                        // quick reconnect; no need to show a notification
                        closedConnections.Remove(connectionID);
                    }
                    else
                    {
                        openedConnections[connectionID] = con;
                    }

                    // Example: a device drops and reconnects within the 10-second close delay. The
                    // close put it in closedConnections and the reopen removes it, so the tick
                    // shows nothing for that device.
                    connectionNotifyTimer.Interval = new TimeSpan(0, 0, 1);
                    connectionNotifyTimer.Start();
                }));

            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        void ConnectionClosed(IntPtr userData, string connectionID)
        {
            try
            {
                App.Instance.BeginInvoke(new Action(() =>
                {
                    Connection con;
                    // An id that is not in connections is ignored, so a repeated close does
                    // nothing.
                    if (connections.TryGetValue(connectionID, out con))
                    {
                        connections.Remove(connectionID);
                        UpdateConnectionsList();

                        // The device moves from pending opens to pending closes. A device that
                        // both opened and closed before the tick therefore gets only a
                        // Disconnected tooltip.
                        closedConnections[connectionID] = con;
                        openedConnections.Remove(connectionID);

                        // Closes wait 10 seconds so that a quick reconnect can cancel the
                        // notification.
                        connectionNotifyTimer.Interval = new TimeSpan(0, 0, 10);
                        connectionNotifyTimer.Start();
                    }
                }));

            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        void connectionNotifyTimer_Tick(object sender, EventArgs e)
        {
            // The timer stops first so each batch fires once. Closes are shown before opens, and
            // each dictionary is emptied after its tooltips.
            connectionNotifyTimer.Stop();

            if (App.Instance.Configuration.ShowConnectNotifications)
            {
                foreach (var entry in closedConnections.Values)
                {
                    App.Instance.NotifyIconController.ShowTooltip(entry.DeviceName, "Disconnected", 100);
                }
                closedConnections.Clear();
                foreach (var entry in openedConnections.Values)
                {
                    App.Instance.NotifyIconController.ShowTooltip(entry.DeviceName, entry.ConnectionDescription + " connection", 100);
                }
                openedConnections.Clear();
            }
        }

        void SignupFinished(IntPtr userData, string signupResult, string keyData, int requestId)
        {
            App.Instance.BeginInvoke(new Action(() =>
            {
                // This runs inside the queued action. Replies for an older request, or arriving
                // after cancellation, are dropped by the id and callback checks.
                if (requestId != currentSigninSignupRequestId || signupCallback == null)
                {
                    return;
                }
                switch (signupResult)
                {
                    case ScatterNetNative.SIGNUP_ERROR_PROTOCOL_MISMATCH:
                        signupCallback(SignUpResult.ProtocolMismatch);
                        break;
                    case ScatterNetNative.SIGNUP_ERROR_CONNECT:
                    case ScatterNetNative.SIGNUP_ERROR_SERVER:
                        signupCallback(SignUpResult.ServerFailure);
                        break;
                    case ScatterNetNative.SIGNUP_ERROR_EMAIL_EXISTS:
                        signupCallback(SignUpResult.DuplicateEmail);
                        break;
                    // Both success results store the credentials, rebuild the data directories for
                    // the account and mark the service connected before the callback runs, so the
                    // callback already sees the new state. SIGNEDIN_INSTEAD is reported as
                    // SuccessSignedIn.
                    case ScatterNetNative.SIGNUP_SUCCESS:
                    case ScatterNetNative.SIGNUP_SIGNEDIN_INSTEAD:
                        App.Instance.Configuration.Email = signupOrSigninEmail;
                        App.Instance.Configuration.VisibleAccountEmail = signupOrSigninEmail;
                        App.Instance.Configuration.KeyData = keyData;
                        App.Instance.Configuration.Save();
                        ReConfigureDataDirectories();
                        this.IsConnected = true;
                        signupCallback(ScatterNetNative.SIGNUP_SUCCESS == signupResult ? SignUpResult.Success : SignUpResult.SuccessSignedIn);
                        break;
                    default:
                        throw new ArgumentException("Invalid signup result");
                }
                // Clearing the callback turns any further reply for the same id into a no-op.
                signupCallback = null;
            }));
        }

        void SigninFinished(IntPtr userData, string signinResult, string keyData, int requestId)
        {
            App.Instance.BeginInvoke(new Action(() =>
            {
                // Id -1 is handled as the reply to the background sign-in started by Connect. A
                // denial wipes the stored credentials and reopens the sign-in prompt, a protocol
                // mismatch shows its message once, and any other result is ignored.
                if (requestId == -1)
                {
                    switch (signinResult)
                    {
                        case ScatterNetNative.SIGNIN_ERROR_AUTHENTICATION_DENIED:
                            App.Instance.Configuration.Email = null;
                            App.Instance.Configuration.KeyData = null;
                            App.Instance.Configuration.Save();
                            this.IsConnected = false;
                            this.StartSignInOrOut(); // try signing in again
                            break;
                        case ScatterNetNative.SIGNIN_ERROR_PROTOCOL_MISMATCH:
                            if (!backgroundSigninNewVersionDialogShown)
                            {
                                backgroundSigninNewVersionDialogShown = true;
                                MessageBox.Show("Scatter needs to be upgraded to work properly.", "Compatibility problem", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                            }
                            break;
                    }
                    return;
                }
                if (requestId != currentSigninSignupRequestId || signinCallback == null)
                {
                    return;
                }
                switch (signinResult)
                {
                    case ScatterNetNative.SIGNIN_ERROR_PROTOCOL_MISMATCH:
                        signinCallback(SignInResult.ProtocolMismatch);
                        break;
                    case ScatterNetNative.SIGNIN_ERROR_CONNECT:
                    case ScatterNetNative.SIGNIN_ERROR_SERVER:
                        signinCallback(SignInResult.ServerFailure);
                        break;
                    // An email with no account is reported the same way as a denied
                    // authentication.
                    case ScatterNetNative.SIGNIN_ERROR_EMAIL_FREE:
                    case ScatterNetNative.SIGNIN_ERROR_AUTHENTICATION_DENIED:
                        signinCallback(SignInResult.InvalidCredentials);
                        break;
                    case ScatterNetNative.SIGNIN_SUCCESS:
                        App.Instance.Configuration.Email = signupOrSigninEmail;
                        App.Instance.Configuration.VisibleAccountEmail = signupOrSigninEmail;
                        App.Instance.Configuration.KeyData = keyData;
                        App.Instance.Configuration.Save();
                        ReConfigureDataDirectories();
                        this.IsConnected = true;
                        signinCallback(SignInResult.Success);
                        break;
                    default:
                        throw new ArgumentException("Invalid signin result");
                }
                signinCallback = null;
            }));
        }

        #endregion

        /// <summary>
        /// Shortcut to the app-wide configuration used throughout this class.
        /// </summary>
        Configuration Configuration { get { return App.Instance.Configuration; } }

        #region Clipboard

        /// <summary>
        /// Captures at most one kind of content per clipboard change, checked in the order image,
        /// then text, then files. Nothing is captured when capture is switched off.
        /// </summary>
        void ClipboardWatcher_ClipboardChanged(object sender, EventArgs e)
        {
            if (!Configuration.CaptureClipboard)
            {
                return;
            }
            if (Clipboard.ContainsData(DataModel.DataItemsClipboardData)) // check if the copied thing is scatter item. if so, do not capture it. 
            {
                return;
            }

            string text;
            InteropBitmap bitmap;
            ICollection<string> fileDropList;
            if (TryGetClipboardBitmap(out bitmap)) // check image before text, because image will contain a text as well
            {
                // The image is always encoded to a PNG temp file first. The size limit is then
                // checked against the encoded file, and a file over the limit is not added.
                string imageFilePath = GetTemporaryFileName("png");
                using (FileStream stream = new FileStream(imageFilePath, FileMode.Create, FileAccess.Write))
                {
                    PngBitmapEncoder encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(bitmap));
                    encoder.Save(stream);
                }

                if (new FileInfo(imageFilePath).Length <= Configuration.MaxClipboardCaptureSize)
                {
                    dataModel.AddFile(imageFilePath, "", "png", DataLabel.SOURCE_CLIPBOARD);
                }
            }
            else if (TryGetClipboardText(out text))
            {
                if (text.Equals(lastClipText)) // do not add the last copied text again
                {
                    return;
                }
                lastClipText = text;

                string tmpFilePath = GetTemporaryFileName("txt");
                // Text is saved as UTF-8 without a byte-order mark.
                File.WriteAllText(tmpFilePath, text, new UTF8Encoding(false));
                dataModel.AddFile(tmpFilePath, "", "txt", DataLabel.SOURCE_CLIPBOARD);
            }
            else if (TryGetClipboardFileDropList(out fileDropList))
            {
                // first filter out directories
                IList<string> files = new List<string>();
                // Directories fail File.Exists and are skipped. Example: copying a folder together
                // with a 2 MB file keeps only the file, and the 2 MB total must not exceed
                // MaxClipboardCaptureSize.
                long totalSize = 0;
                foreach (var file in fileDropList)
                {
                    if (File.Exists(file))
                    {
                        files.Add(file);
                        totalSize += new FileInfo(file).Length;
                    }
                }
                if (files.Count > 0 && totalSize <= Configuration.MaxClipboardCaptureSize)
                {
                    // do not add the last copied file path and version again
                    if (files.Count <= 1 && files.First().Equals(lastClipFilePath))
                    {
                        // Example: copying the same file twice without saving it in between gives
                        // equal write-time ticks, so the second copy is skipped. After an edit the
                        // ticks differ and the file is captured again.
                        var currentFileVersion = File.GetLastWriteTime(files.First());
                        if (currentFileVersion.Ticks == lastClipFileVersion)
                        {
                            return;
                        }
                    }
                    // Only a single-file drop is remembered. Multi-file drops skip the duplicate
                    // check and leave the remembered file unchanged.
                    if (files.Count == 1)
                    {
                        lastClipFilePath = files.First();
                        lastClipFileVersion = File.GetLastWriteTime(lastClipFilePath).Ticks;
                    }

                    dataModel.AddFiles(files, DataLabel.SOURCE_CLIPBOARD, DataLabel.FOLDER_INBOX, false);
                }
            }
        }

        bool TryGetClipboardText(out string text)
        {
            // Will throw exceptions if the clipboard is written to very often.
            // Wait, try again and give up eventually.

            var sw = Stopwatch.StartNew();
            // Retries for up to one second, sleeping 10 ms after each COMException, which allows
            // roughly a hundred attempts. On timeout it reports no text.
            while (sw.ElapsedMilliseconds < 1000)
            {
                try
                {
                    if (Clipboard.ContainsText())
                    {
                        text = Clipboard.GetText();
                        return true;
                    }
                    else
                    {
                        text = "";
                        return false;
                    }
                }
                catch (COMException)
                {
                    Thread.Sleep(10);
                    continue;
                }
            }

            text = "";
            return false;
        }

        /// <summary>
        /// Uses the same one-second retry as TryGetClipboardText. The data is read in the Bitmap
        /// format and cast to InteropBitmap.
        /// </summary>
        bool TryGetClipboardBitmap(out InteropBitmap bitmap)
        {
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < 1000)
            {
                try
                {
                    if (Clipboard.ContainsImage())
                    {
                        bitmap = (InteropBitmap)Clipboard.GetData(DataFormats.Bitmap);
                        return true;
                    }
                    else
                    {
                        bitmap = null;
                        return false;
                    }
                }
                catch (COMException)
                {
                    Thread.Sleep(10);
                    continue;
                }
            }

            bitmap = null;
            return false;
        }

        /// <summary>
        /// Uses the same retry loop. The FileDrop data is cast to a collection of path strings.
        /// </summary>
        bool TryGetClipboardFileDropList(out ICollection<string> fileDropList)
        {
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < 1000)
            {
                try
                {
                    if (Clipboard.ContainsFileDropList())
                    {
                        fileDropList = (ICollection<string>)Clipboard.GetData(DataFormats.FileDrop);
                        return true;
                    }
                    else
                    {
                        fileDropList = null;
                        return false;
                    }
                }
                catch (COMException)
                {
                    Thread.Sleep(10);
                    continue;
                }
            }

            fileDropList = null;
            return false;
        }

        string GetTemporaryFileName(string extension)
        {
            // The GUID makes every call produce a new file name in the temp directory, such as
            // tmp-<guid>.png.
            return Path.Combine(Configuration.TempDirectoryPath, "tmp-" + Guid.NewGuid().ToString() + "." + extension);
        }

        #endregion
    }
}
