/*
 * Drives a WPF installer that turns a typed cloud name into a server address, asks that server for
 * its version, asks an update service for the matching client package link, downloads and extracts
 * the package under Program Files, widens the folder's permissions, writes the server address to a
 * settings file and adds a Start Menu shortcut. Install runs these steps in order and stops at the
 * first failure, showing a message box and putting CurrentInstallationStatus back to NotStarted.
 * The bindable properties raise PropertyChanged, including for derived properties such as Domain
 * and the visibility flags, so the view follows the input, download progress and install status.
 * Prefix is the shared input: Url, Domain and GetInstanceSubFolder are recomputed from it on every
 * read.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Windows;

namespace Cyritia.Tools.CloudClientInstaller
{
    public partial class MainWIndowViewModel : INotifyPropertyChanged
    {
        #region Events
        /// <summary>
        /// Raised for every bindable property below, including computed ones whose value depends on
        /// another property's backing field.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Passes the property name as a plain string, so each name must match the bound property
        /// exactly or the view will not refresh.
        /// </summary>
        protected void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        #endregion Events

        #region InstallerBindings - set URL / get Version / Download /Set access rights / Extract / Create Settings / Create Shortcut
        /// <summary>
        /// Starts as an empty string rather than null so that Domain, Url and the Contains checks
        /// can run before anything is typed.
        /// </summary>
        private string _prefix = "";
        public string Prefix
        {
            get
            {
                return _prefix;
            }

            set
            {
                if (_prefix != value)
                {
                    _prefix = value;
                    // Domain has no backing field and is derived from _prefix, so it must be
                    // announced here or the view would keep showing the old suffix.
                    OnPropertyChanged("Prefix");
                    OnPropertyChanged("Domain");
                }
            }
        }

        public string Domain
        {
            get
            {
                if(_prefix.Contains("http") || _prefix.Contains(".") || _prefix.Contains("/"))
                {
                    return "";
                }
                return ".cyritia.cloud";
            }
        }

        private string Url
        {
            get
            {
                string url = "";
                // Lowercasing both lets the scheme check ignore case and means the returned
                // address is always lowercase.
                var checkUrl = _prefix.ToLower();
                if (!checkUrl.Contains("http://") && !checkUrl.Contains("https://"))
                {
                    url += "https://";
                }
                url += checkUrl;
                // The suffix test reads the original _prefix, but dots and slashes are unaffected
                // by case, so it agrees with the lowercased copy.
                if (!_prefix.Contains(".") && !_prefix.Contains("/"))
                {
                    url += ".cyritia.cloud";
                }
                return url;
            }
        }

        /// <summary>
        /// Set from the WebClient progress events during a download and reset by DownloadFiles
        /// before each one starts.
        /// </summary>
        private int _progressBarCurrentValue;
        public int ProgressBarCurrentValue
        {
            get
            {
                return _progressBarCurrentValue;
            }

            set
            {
                if (_progressBarCurrentValue != value)
                {
                    _progressBarCurrentValue = value;
                    OnPropertyChanged("ProgressBarCurrentValue");
                }
            }
        }

        /// <summary>
        /// Holds the total byte count reported by the download, so the bar's range follows the file
        /// size once the first progress event arrives.
        /// </summary>
        private int _progressBarMaxValue;
        public int ProgressBarMaxValue
        {
            get
            {
                return _progressBarMaxValue;
            }

            set
            {
                if (_progressBarMaxValue != value)
                {
                    _progressBarMaxValue = value;
                    OnPropertyChanged("ProgressBarMaxValue");
                }
            }
        }

        /// <summary>
        /// Doubles as the signal that DownloadFiles polls: it is set true before the download
        /// starts and cleared only by the completed handler.
        /// </summary>
        private bool _downloadInProgress;
        public bool DownloadInProgress
        {
            get
            {
                return _downloadInProgress;
            }

            set
            {
                if (_downloadInProgress != value)
                {
                    _downloadInProgress = value;
                    OnPropertyChanged("DownloadInProgress");
                    // NotDownloadInProgress is derived, so it is raised alongside to keep bindings
                    // to the inverse in step.
                    OnPropertyChanged("NotDownloadInProgress");
                }
            }
        }

        public bool NotDownloadInProgress
        {
            get
            {
                return !DownloadInProgress;
            }
        }

        /// <summary>
        /// Install moves through these in order and falls back to NotStarted on any failed step.
        /// </summary>
        public enum InstallationStatuses { NotStarted, Started, Completed };
        private InstallationStatuses _currentInstallationStatus;
        public InstallationStatuses CurrentInstallationStatus
        {
            get
            {
                return _currentInstallationStatus;
            }

            set
            {
                if (_currentInstallationStatus != value)
                {
                    _currentInstallationStatus = value;
                    OnPropertyChanged("CurrentInstallationStatus");
                    // The three visibility properties are computed from the status, so each needs
                    // its own notification whenever the status changes.
                    OnPropertyChanged("NotStartedVisibility");
                    OnPropertyChanged("StartedVisibility");
                    OnPropertyChanged("CompletedVisibility");
                }
            }
        }

        /// <summary>
        /// Because the status holds one value at a time, exactly one of the three visibility
        /// properties is Visible and the other two are Collapsed.
        /// </summary>
        private Visibility GetVisibility(InstallationStatuses status)
        {
            return status == CurrentInstallationStatus ? Visibility.Visible : Visibility.Collapsed;
        }

        public Visibility NotStartedVisibility
        {
            get
            {
                return GetVisibility(InstallationStatuses.NotStarted);
            }
        }
        public Visibility StartedVisibility
        {
            get
            {
                return GetVisibility(InstallationStatuses.Started);
            }
        }
        public Visibility CompletedVisibility
        {
            get
            {
                return GetVisibility(InstallationStatuses.Completed);
            }
        }


        /// <summary>
        /// Holds the text of the current install step, set by Install before each stage.
        /// </summary>
        private string _status;

        public string Status
        {
            get
            {
                return _status;
            }

            set
            {
                if (_status != value)
                {
                    _status = value;
                    OnPropertyChanged("Status");
                }
            }
        }

        /// <summary>
        /// Posts a fixed JSON body to the server's version endpoint and pulls out the value after
        /// "Result" without a JSON parser. Example: {"Result":"5.1.2"} splits on the brace, colon,
        /// quote, comma and bracket characters into "Result" and "5.1.2", so "5.1.2" is returned. A
        /// missing "Result" token or any exception (bad address, no connection) yields null, which
        /// Install reports as an unknown server.
        /// </summary>
        private async Task<string> GetInstanceVersion()
        {
            try
            {
                using (var client = new HttpClient())
                {
                    var uri = Url + "/ServerApi/Logon/GetOfficeVersion";
                    var json = "{ \"OFF_Id\" : \"1\" }";
                    using (var response = await client.PostAsync(uri, new StringContent(json, Encoding.UTF8, "application/json")))
                    {
                        var apiResponse = await response.Content.ReadAsStringAsync();
                        // RemoveEmptyEntries drops the empty pieces between adjacent separators
                        // such as the quote and colon, so the value is the very next token after
                        // "Result".
                        var splitResponse = apiResponse.Split(new[] { '{', ':', '"', ',', '}' , '[', ']' }, StringSplitOptions.RemoveEmptyEntries);
                        bool foundResultProperty = false;
                        foreach (string s in splitResponse)
                        {
                            if(foundResultProperty)
                            {
                                return s;
                            }
                            if(s == "Result")
                            {
                                foundResultProperty = true;
                            }
                        }
                        return null;
                    }
                }

            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Sends the version to the update service and returns the whole response body as the
        /// download address. A non-success status or any exception gives null.
        /// </summary>
        private async Task<string> GetDownloadLink(string version)
        {
            try
            {
                using (var client = new HttpClient())
                {
                    var uri = "https://update.cyritia.com/Client/GetClientDownloadLink";
                    // The version is placed into the JSON text by concatenation, so it is sent
                    // as-is inside the quotes.
                    var json = "{ \"Version\" : \"" + version + "\" }";
                    using (var response = await client.PostAsync(uri, new StringContent(json, Encoding.UTF8, "application/json")))
                    {
                        if (!response.IsSuccessStatusCode)
                        {
                            return null;
                        }
                        return await response.Content.ReadAsStringAsync();
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Downloads the package to a new temporary file and waits until the completed handler
        /// clears DownloadInProgress, then returns that file's path. Exceptions raised while
        /// starting the download show a message box and return null.
        /// </summary>
        private async Task<string> DownloadFiles(string url)
        {
            try
            {
                // A range of 0 to 1 shows an empty bar until the first progress event supplies the
                // real byte counts.
                ProgressBarMaxValue = 1;
                ProgressBarCurrentValue = 0;
                using (WebClient client = new WebClient())
                {
                    client.DownloadProgressChanged += Client_DownloadProgressChanged;
                    client.DownloadFileCompleted += Client_DownloadFileCompleted;
                    // GetTempFileName creates an empty file with a unique name, which the download
                    // then writes into.
                    var tmpPath = System.IO.Path.GetTempFileName();
                    // Must be set before the download starts; otherwise the wait loop below could
                    // see false and return at once.
                    DownloadInProgress = true;
                    // DownloadFileAsync only starts the transfer and returns; completion is
                    // signalled through the DownloadFileCompleted event.
                    await Task.Run(() => client.DownloadFileAsync(new Uri(url), tmpPath));
                    await Task.Run(() =>
                    {
                        // Polls every 20 ms on a thread pool thread, so the caller awaits without
                        // blocking the UI thread.
                        while (DownloadInProgress)
                        {
                            System.Threading.Thread.Sleep(20);
                        }
                    });
                    return tmpPath;
                }
            }
            catch(Exception ex)
            {
                MessageBox.Show("Error: " + ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Ends the wait loop in DownloadFiles; the event is raised when the transfer finishes,
        /// fails or is cancelled.
        /// </summary>
        private void Client_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            DownloadInProgress = false;
        }

        private void Client_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // Both counts are cast to int, so the bar's range and position are in bytes.
            ProgressBarMaxValue = (int)e.TotalBytesToReceive;
            ProgressBarCurrentValue = (int)e.BytesReceived;
        }

/// <summary>
/// Adds an allow or deny rule with the given rights to the folder's ACL for the well-known world
/// SID, inherited by both files and subfolders below it. On any exception it shows the error and
/// returns false, which Install treats as a failed step.
/// </summary>
public bool SetAccessRightsToFolder(string folder, string account, FileSystemRights rights, AccessControlType controlType)
{
    try
    {
        DirectoryInfo folderInfo = new DirectoryInfo(folder);
        DirectorySecurity folderAcl = folderInfo.GetAccessControl();
        IdentityReference sid = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
        // ObjectInherit with ContainerInherit and PropagationFlags.None makes the rule apply to
        // the folder itself and to everything nested in it at any depth.
        folderAcl.AddAccessRule(new FileSystemAccessRule(sid,
            rights,
            InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit,
            PropagationFlags.None, controlType));
        // The rule only takes effect once the modified ACL is written back here; AddAccessRule
        // alone changes just the in-memory copy.
        folderInfo.SetAccessControl(folderAcl);
        return true;
    }
    catch (Exception ex)
    {
        MessageBox.Show("Error: " + ex.ToString());
        return false;
    }
}

        /// <summary>
        /// Extracts a zip archive into a directory. Without overwrite it uses the library's
        /// ExtractToDirectory, which throws if a target file already exists; with overwrite it
        /// walks each entry and replaces existing files. Failures surface as exceptions to the
        /// caller.
        /// </summary>
        public void ExtractZipFileToDirectory(string sourceZipFilePath, string destinationDirectoryName, bool overwrite)
        {
            using (ZipArchive archive = ZipFile.Open(sourceZipFilePath, ZipArchiveMode.Read))
            {

                if (!overwrite)
                {
                    archive.ExtractToDirectory(destinationDirectoryName);
                    return;
                }

                // CreateDirectory returns the existing directory if present, and its FullName
                // gives an absolute path to compare entry paths against.
                string destinationDirectoryFullPath = Directory.CreateDirectory(destinationDirectoryName).FullName;

                foreach (ZipArchiveEntry file in archive.Entries)
                {
                    // GetFullPath resolves ".." segments, so an entry such as "../x.dll" lands
                    // outside the destination and is caught by the check below.
                    string completeFileName = Path.GetFullPath(Path.Combine(destinationDirectoryFullPath, file.FullName));

                    if (!completeFileName.StartsWith(destinationDirectoryFullPath, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new IOException("Trying to extract file outside of destination directory. See this link for more info: https://snyk.io/research/zip-slip-vulnerability");
                    }
                    // An entry whose Name is empty has a FullName ending in a separator, such as
                    // "bin/", so only its folder is created.
                    if (file.Name == "")
                    {
                        // Assuming Empty for Directory
                        Directory.CreateDirectory(Path.GetDirectoryName(completeFileName));
                        continue;
                    }
                    // The parent folder is created first because ExtractToFile does not create
                    // missing directories.
                    Directory.CreateDirectory(Path.GetDirectoryName(completeFileName));
                    file.ExtractToFile(completeFileName, true);
                }
            }
        }

        /// <summary>
        /// Declares the Windows Shell link interface for COM interop; the methods must stay in this
        /// exact order because calls go through the interface's vtable by position.
        /// </summary>
        [ComImportAttribute]
        [GuidAttribute("000214F9-0000-0000-C000-000000000046")]
        [InterfaceTypeAttribute(ComInterfaceType.InterfaceIsIUnknown)]
        internal interface IShellLink
            {
            void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszFile,
                        int cchMaxPath, out IntPtr pfd, int fFlags);

            void GetIDList(out IntPtr ppidl);
            void SetIDList(IntPtr pidl);

            void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszName, int cchMaxName);
            void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);

            void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszDir, int cchMaxPath);
            void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);

            void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszArgs, int cchMaxPath);
            void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string pszArgs);

            void GetHotkey(out short pwHotkey);
            void SetHotkey(short wHotkey);

            void GetShowCmd(out int piShowCmd);
            void SetShowCmd(int iShowCmd);

            void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszIconPath,
                int cchIconPath, out int piIcon);
            void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string pszIconPath, int iIcon);

            void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string pszPathRel, int dwReserved);

            void Resolve(IntPtr hwnd, int fFlags);

            void SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
        }

        /// <summary>
        /// Imported COM class whose instantiation creates the shell link object that CreateShortcut
        /// casts to IShellLink and IPersistFile.
        /// </summary>
        [ComImportAttribute]
        [GuidAttribute("00021401-0000-0000-C000-000000000046")]
        internal class ShellLink
        {
        }

        /// <summary>
        /// Creates a .lnk file pointing at the executable with the given description. On any COM or
        /// file error it shows the message and returns false.
        /// </summary>
        public bool CreateShortcut(string sourceExecutablePath, string linkPath, string descripton)
        {
            try
            {
                // The cast performs a COM QueryInterface on the new shell link object.
                IShellLink link = (IShellLink)new ShellLink();
                link.SetDescription(descripton);
                link.SetPath(sourceExecutablePath);

                // Shell link objects also implement IPersistFile, and Save with false writes the
                // link to linkPath without switching the object to that file.
                System.Runtime.InteropServices.ComTypes.IPersistFile file = (System.Runtime.InteropServices.ComTypes.IPersistFile)link;
                file.Save(linkPath, false);
                return true;
            }

            catch (Exception ex)
            {
                MessageBox.Show("Error:" + ex.ToString());
                return false;
            }
        }
        private string GetInstanceSubFolder()
        {
            return Url.Replace("https://", "").Replace("http://", "").Replace("cyritia.cloud", "").Replace("/", " ").Trim(new char[] { '.' });
        }
        /// <summary>
        /// Runs the whole installation. Each failing step shows a message and resets the status to
        /// NotStarted so the start view returns; only after every step has succeeded is the status
        /// set to Completed.
        /// </summary>
        public async Task Install()
        {
            if (string.IsNullOrEmpty(Prefix))
            {
                MessageBox.Show("You have to enter your cloud name");
                return;
            }
            this.CurrentInstallationStatus = InstallationStatuses.Started;
            // Computed before any network call so the same folder name is used for both the
            // install path and the shortcut name.
            var subFolder = GetInstanceSubFolder();
            var version = await GetInstanceVersion();
            if (string.IsNullOrEmpty(version))
            {
                MessageBox.Show("Cannot find server. Double check the entered name");
                this.CurrentInstallationStatus = InstallationStatuses.NotStarted;
                return;
            }
            var versionUrl = await GetDownloadLink(version);
            if(string.IsNullOrEmpty(versionUrl))
            {
                MessageBox.Show("Cannot find download version. Contact support.");
                this.CurrentInstallationStatus = InstallationStatuses.NotStarted;
                return;
            }

            Status = "Downloading files";
            var tmpPath = await DownloadFiles(versionUrl);
            if (string.IsNullOrEmpty(tmpPath))
            {
                MessageBox.Show("Error downloading files.");
                this.CurrentInstallationStatus = InstallationStatuses.NotStarted;
                return;
            }

            Status = "Exctracting files";
            // Installs to Program Files\Cyritia\<subfolder>\Client, so each cloud name gets its
            // own client folder.
            var installationPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Cyritia", subFolder, "Client");

            try
            {
                System.IO.Directory.CreateDirectory(installationPath);
                // Overwrite is true, so running again for the same cloud replaces the files
                // already there.
                ExtractZipFileToDirectory(tmpPath, installationPath, true);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error extracting files: " + ex.ToString());
                this.CurrentInstallationStatus = InstallationStatuses.NotStarted;
                return;
            }

            Status = "Setting access rights";
            if (!SetAccessRightsToFolder(installationPath, "Everyone", FileSystemRights.FullControl, AccessControlType.Allow))
            {
                MessageBox.Show("Error setting access rights");
                this.CurrentInstallationStatus = InstallationStatuses.NotStarted;
                return;
            }

            Status = "Creating settings";
            try
            {
                // Stores the full server address the installer resolved, scheme and suffix
                // included, next to the client files.
                System.IO.File.WriteAllText(System.IO.Path.Combine(installationPath, "remoteserver.txt"), this.Url);
            }
            catch(Exception ex)
            {
                MessageBox.Show("Error creating setting: " + ex.ToString());
                this.CurrentInstallationStatus = InstallationStatuses.NotStarted;
                return;
            }

            Status = "Creating shortcut";
            try
            {
                // The shortcut goes into the all-users Start Menu and carries the subfolder name,
                // for example "Cyritia (acme).lnk".
                var shortcutPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), "Cyritia (" + subFolder + ").lnk");
                CreateShortcut(Path.Combine(installationPath, "Cyritia.Main.Client.exe"), shortcutPath, "Cyritia (" + subFolder + ")");
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error creating shortcut: " + ex.ToString());
                this.CurrentInstallationStatus = InstallationStatuses.NotStarted;
                return;
            }

            Status = "Done";
            this.CurrentInstallationStatus = InstallationStatuses.Completed;
        }
        #endregion InstallerBindings
    }
}
