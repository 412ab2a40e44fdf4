/*
 * Runs the install and uninstall UI for a WiX Burn bundle. The constructor subscribes to the
 * engine's detect, plan, execute, error and shutdown events, then fills in a default install
 * folder and its free space. An Install or Uninstall click validates the input, sets engine
 * variables, calls Engine.Plan and swaps the info panel for the progress panel. OnPlanComplete
 * then calls Apply, and the execute callbacks update the status text and progress bar through the
 * window's dispatcher. The isInstalling flag set at click time is read by those later callbacks to
 * choose install or uninstall wording, and a per-user URL scheme is added or removed in the
 * registry around each run.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using System.Windows.Controls;
using WUX = Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System.Windows.Media;
using System.ComponentModel;
using System.Windows.Threading;
using Microsoft.WindowsAPICodePack.Dialogs;
using System.Windows.Media.Animation;
using System.Windows.Controls.Primitives;

namespace CustomBootstrapperApplication
{
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Spinner panel looked up by name in the constructor; FindName yields null when no element
        /// has that name, so every use below is guarded by a null check.
        /// </summary>
        private StackPanel dotAnimation;

        public MainWindow(WUX.BootstrapperApplication bootstrapper)
        {
            InitializeComponent();

            this.Bootstrapper = bootstrapper;
            Bootstrapper.DetectPackageComplete += this.OnDetectPackageComplete;
            Bootstrapper.PlanComplete += this.OnPlanComplete;
            Bootstrapper.ExecuteProgress += this.OnExecuteProgress;
            Bootstrapper.ExecuteComplete += this.OnExecuteComplete;
            Bootstrapper.ExecuteBegin += this.OnExecuteBegin;
            Bootstrapper.Error += this.Bootstrapper_Error;
            Bootstrapper.Shutdown += this.Bootstrapper_Shutdown;

            // Hide text on startup
            InstallErrorText.Visibility = Visibility.Hidden;
            UninstallErrorText.Visibility = Visibility.Hidden;

            // Starts from the expanded Program Files folder, trimming a 32-bit suffix so the
            // default sits under the plain folder, e.g. "C:\Program Files (x86)" ends with ')' and
            // losing its last 6 characters leaves "C:\Program Files".
            string dir = Environment.ExpandEnvironmentVariables("%ProgramFiles%");
            if (dir[dir.Length - 1].Equals(')'))
            {
                dir = dir.Substring(0, dir.Length - 6);
            }
            InstallationPath.Text = dir + "\\BranoroLauncher";

            // Add Loading spinner in progress bar.
           dotAnimation = (StackPanel)FindName("DotAnimationPanel");

            // Field initializers run before this body, so diskSpaceRequired is already 500 MB when
            // the free-space check enables or disables Install here.
            FreeSpaceOnDiskInfo = GetAvailableDiskspace(InstallationPath.Text);
        }

        public WUX.BootstrapperApplication Bootstrapper { get; private set; }

        /// <summary>
        /// Set true by the Install click and false by the Uninstall click; the execute callbacks
        /// read it later to choose their wording and to decide whether a failed run must drop the
        /// URL scheme.
        /// </summary>
        private bool isInstalling;
        /// <summary>
        /// Registry key name under the current user's Classes; shared by RegisterURLScheme and
        /// UnRegisterURLScheme.
        /// </summary>
        public const string SSO_SCHEME = "launcher-vault";

        // reject the installation if path is > 150 characters
        private bool CanInstall(out string errorMessage)
        {
            // Only length is checked: a 151-character path is refused, while a 150-character one
            // passes.
            if (InstallationPath.Text.Length > 150)
            {
                errorMessage = "Error: Path too long";
                return false;
            }

            errorMessage = null;
            return true;
        }

        //Get total available free space on disk
        private string GetAvailableDiskspace(string path)
        {
            try
            {
                // Any exception from the drive lookup is caught below and its message becomes the
                // displayed text, leaving the Install button as it was.
                DriveInfo drive = new DriveInfo(path);
                long freeSpace = drive.TotalFreeSpace;
                // Below 500 MB free, the label turns red and Install is disabled; otherwise
                // Install is re-enabled and the label goes white.
                if (freeSpace < diskSpaceRequired)
                {
                    DiskSpaceLabel.Foreground = new SolidColorBrush(Color.FromRgb(255, 50, 50));
                    Install_Button.IsEnabled = false;
                }
                else
                {
                    Install_Button.IsEnabled = true;
                    DiskSpaceLabel.Foreground = new SolidColorBrush(Color.FromRgb(255, 255, 255));
                }
                return GetReadableBytes(freeSpace);
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }

        public void RegisterURLScheme()
        {
            // The command points at the launcher executable inside the folder typed now, so
            // registering before that folder exists is allowed.
            string exePath = Path.Combine(InstallationPath.Text, "BranoroLauncher.exe");

            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Classes\" + SSO_SCHEME))
            {
                // The default value starting with "URL:" plus an empty "URL Protocol" value is
                // what Windows looks for to treat the key as a URL scheme.
                key.SetValue("", "URL:" + SSO_SCHEME);
                key.SetValue("URL Protocol", "");

                using (RegistryKey commandKey = key.CreateSubKey(@"shell\open\command"))
                {
                    // The exe path is quoted so spaces in it survive, and "%1" hands the clicked
                    // URL to the launcher as its first argument.
                    commandKey.SetValue("", "\"" + exePath + "\" \"%1\"");
                }
            }
        }

        private string freeSpaceOnDiskInfo = string.Empty;
        public string FreeSpaceOnDiskInfo
        {
            get { return freeSpaceOnDiskInfo; }
            set
            {
                freeSpaceOnDiskInfo = value;
                // Raising the notification tells anything bound to this property that the
                // free-space text has changed.
                OnPropertyChanged("FreeSpaceOnDiskInfo");
            }
        }

        private long diskSpaceRequired = 500 * 1024 * 1024; // 500MB

        // Convert Bytes to more readable format
        public static string GetReadableBytes(long fileSize)
        {
            // Each entry pairs a unit threshold with a shift that leaves the value in units of
            // 1024 below that unit, so dividing by 1024 gives the count with a fraction.
            var byteSizes = new[] {
            (size: (long)1 << 60, shift: 50, name: "EB"),
            (size: (long)1 << 50, shift: 40, name: "PB"),
            (size: (long)1 << 40, shift: 30, name: "TB"),
            (size: (long)1 << 30, shift: 20, name: "GB"),
            (size: (long)1 << 20, shift: 10, name: "MB"),
            (size: (long)1 << 10, shift: 00, name: "KB"),
            };

            // Units are tried largest first, so the first threshold met picks the unit, e.g.
            // 1610612736 bytes meets 1<<30, shifts right 20 to 1536 and divides to "1.50 GB".
            foreach (var (size, shift, name) in byteSizes)
            {
                if (fileSize >= size)
                {
                    var output = (fileSize >> shift) / 1024d;
                    return string.Format("{0:0.00} {1}", output, name);
                }
            }

            // Values under 1024, including zero and negatives, fall through and print whole, e.g.
            // 500 gives "500 B".
            return string.Format("{0:0} B", fileSize);
        }

        private void ExitInstaller()
        {
            // Ends the message loop of the dispatcher held by CustomUI, which is how both exit
            // paths stop the UI.
            CustomUI.BootstrapperDispatcher.InvokeShutdown();
        }

        #region Button click events

        private void Exit_Button_Click(object sender, RoutedEventArgs e)
        {
            this.ExitInstaller();
        }
        private void Install_Button_Click(object sender, RoutedEventArgs e)
        {
            isInstalling = true;

            if (CanInstall(out string errorMessage))
            {
                this.Install_Button.Visibility = Visibility.Hidden;
                this.process.Content = "Preparing to Install...";
                // Variables are set before Plan so the engine sees the chosen folder and shortcut
                // choice; IsChecked is a nullable bool, giving "True", "False" or an empty string.
                Bootstrapper.Engine.StringVariables["InstallationPath"] = InstallationPath.Text;
                Bootstrapper.Engine.StringVariables["DesktopShortcut"] = this.CreateShortCut.IsChecked.ToString();
                // Plan only starts planning; Apply follows in OnPlanComplete once the engine
                // reports a successful plan.
                Bootstrapper.Engine.Plan(WUX.LaunchAction.Install);
                InstallErrorText.Visibility = Visibility.Hidden;
                // Registered at click time with the path typed now; OnExecuteComplete removes it
                // again when the install fails or is cancelled.
                RegisterURLScheme();
                InstallUninstallCommon();
            }
            else
            {
                InstallErrorText.Visibility = Visibility.Visible;
                InstallErrorText.Content = errorMessage;
            }
        }

        private void Uninstall_Button_Click(object sender, RoutedEventArgs e)
        {
            if (CanUninstall(out string errorMessage))
            {
                isInstalling = false;
                this.Uninstall_Button.Visibility = Visibility.Hidden;
                this.process.Content = "Preparing to Uninstall...";
                Bootstrapper.Engine.Plan(WUX.LaunchAction.Uninstall);
                UninstallErrorText.Visibility = Visibility.Hidden;
                InstallUninstallCommon();
                // The scheme is removed as soon as uninstall is planned, without waiting for the
                // result of the run.
                UnRegisterURLScheme(SSO_SCHEME);
            }
            else
            {
                UninstallErrorText.Visibility = Visibility.Visible;
                UninstallErrorText.Content = errorMessage;
            }
        }

        private void InstallUninstallCommon()
        {
            this.InfoPanel.Visibility = Visibility.Hidden;
            this.ProgressPanel.Visibility = Visibility.Visible;
            if (dotAnimation != null)
            { this.dotAnimation.Visibility = Visibility.Visible; }
        }

        private bool CanUninstall(out string errorMessage)
        {
            // Refuses while any process with the launcher's name is running, so its files are not
            // in use during removal.
            if (Process.GetProcessesByName("BranoroLauncher").Length > 0)
            {
                errorMessage = "Please close the launcher before uninstalling.";
                return false;
            }

            errorMessage = null;
            return true;
        }
        public void UnRegisterURLScheme(string scheme)
        {
            var regPath = @"SOFTWARE\Classes\" + scheme;
            // The key is opened only to test whether it exists; a missing scheme returns early and
            // nothing is deleted.
            var key = Registry.CurrentUser.OpenSubKey(regPath, true);
            if (key == null)
            {
                return;
            }
            key.Dispose();

            try
            {
                // Deletion errors are swallowed, so a key that cannot be removed is simply left in
                // place.
                Registry.CurrentUser.DeleteSubKeyTree(regPath, true);
            }
            catch (Exception)
            {
            }
        }
        private void Open_Launcher_Button_Click(object sender, RoutedEventArgs e)
        {
            // The window closes and the installer exits only when Process.Start returns a process
            // for the updater in the install folder.
            if (Process.Start(Path.Combine(InstallationPath.Text, "BranoroLauncherUpdater.exe")) != null)
            {
                this.Close();
                this.ExitInstaller();
            }
        }

        private void Close_Button_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
            this.ExitInstaller();
        }
        
        // bring up dialog when user clicks "choose folder" button
        private void Change_Folder_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new CommonOpenFileDialog();
            dialog.InitialDirectory = "C:";
            dialog.IsFolderPicker = true;
            // Cancelling leaves the path unchanged; choosing a folder recomputes free space, which
            // also re-enables or disables Install for the new drive.
            if (dialog.ShowDialog() == CommonFileDialogResult.Ok)
            {
                InstallationPath.Text = dialog.FileName;
                FreeSpaceOnDiskInfo = GetAvailableDiskspace(InstallationPath.Text);
            }
        }
        #endregion
        #region misc

        private void Bootstrapper_Shutdown(object sender, WUX.ShutdownEventArgs e)
        {
            // Engine callbacks may arrive off the UI thread, so Invoke runs the control updates
            // synchronously on the window's dispatcher.
            this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                process.Content = "ShutDown: " + e.ToString();
                Close_Button.Visibility = Visibility.Visible;
                Install_Button.Visibility = Visibility.Hidden;
            }));
        }

        private void Bootstrapper_Error(object sender, WUX.ErrorEventArgs e)
        {
            this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                process.Content = "Error: " + e.ErrorMessage;
                // Making Close visible here is what OnExecuteComplete later checks to keep this
                // message instead of overwriting it.
                this.Close_Button.Visibility = Visibility.Visible;
                this.Install_Button.Visibility = Visibility.Hidden;
            }));
        }

        private void OnExecuteComplete(object sender, WUX.ExecuteCompleteEventArgs e)
        {
            // invoke showing results on UI thread
            this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                this.progressBar.Visibility = Visibility.Hidden;
                // Status is an HRESULT, as in OnPlanComplete: a failed or cancelled run offers only
                // Close, and keeps the message the Error handler has already shown.
                if (e.Status < 0)
                {
                    this.process.Opacity = 1;
                    if (this.Close_Button.Visibility != Visibility.Visible)
                    {
                        // A negative status prints as eight hex digits of its two's complement,
                        // e.g. -1 gives "Install failed: 0xFFFFFFFF".
                        this.process.Content = (this.isInstalling ? "Install" : "Uninstall") + " failed: 0x" + e.Status.ToString("X8");
                    }
                    this.Close_Button.Visibility = Visibility.Visible;
                    if (dotAnimation != null) { this.dotAnimation.Visibility = Visibility.Hidden; }
                    // Only a failed install removes the scheme; a failed uninstall already removed
                    // it at click time.
                    if (this.isInstalling) { UnRegisterURLScheme(SSO_SCHEME); }
                }
                else if (this.isInstalling)
                {

                    this.process.Opacity = 1;
                    this.process.Content = "Install complete!";
                    // Success after install offers the launcher button instead of Close.
                    this.Open_Launcher_Button.Visibility = Visibility.Visible;
                    if (dotAnimation != null) { this.dotAnimation.Visibility = Visibility.Hidden; }
                }
                else
                {
                    this.process.Opacity = 1;
                    this.process.Content = "Uninstalled!";
                    this.Close_Button.Visibility = Visibility.Visible;
                    if (dotAnimation != null) { this.dotAnimation.Visibility = Visibility.Hidden; }
                }
            }));
        }

        private void OnExecuteBegin(object sender, WUX.ExecuteBeginEventArgs e)
        {
            this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                if (isInstalling)
                {
                    this.process.Content = "Installing...";
                    
                    // Once execution starts the spinner is hidden in both branches and the status
                    // text alone shows the phase.
                    if (dotAnimation != null) { this.dotAnimation.Visibility = Visibility.Hidden; }
                }
                else
                {
                    this.process.Content = "Uninstalling...";
                   
                    if (dotAnimation != null) { this.dotAnimation.Visibility = Visibility.Hidden; }
                }
            }));
        }

        #endregion

        #region Bootstrapper callbacks

        private void OnDetectPackageComplete(object sender, WUX.DetectPackageCompleteEventArgs e)
        {
            this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                // Only the package whose id matches this string drives the buttons; detection
                // results for other packages are ignored.
                if (e.PackageId == "BranoroLauncher")
                {
                    // States other than Absent or Present leave both buttons as they were.
                    if (e.State == WUX.PackageState.Absent)
                    {
                        this.Install_Button.Visibility = Visibility.Visible;
                        this.Uninstall_Button.Visibility = Visibility.Hidden;
                    }
                    else if (e.State == WUX.PackageState.Present)
                    {
                        this.Uninstall_Button.Visibility = Visibility.Visible;
                        this.Install_Button.Visibility = Visibility.Hidden;
                        // An already installed package hides the info panel, so only the Uninstall
                        // choice is shown.
                        this.InfoPanel.Visibility = Visibility.Hidden;
                    }
                }
            }));
        }

        private void OnPlanComplete(object sender, WUX.PlanCompleteEventArgs e)
        {
            // The status is an HRESULT: zero or above means success, so only then does Apply run;
            // a failed plan leaves the window waiting with no further step.
            if (e.Status >= 0)
            {
                this.Bootstrapper.Engine.Apply(IntPtr.Zero);
            }
        }

        private void OnExecuteProgress(object sender, WUX.ExecuteProgressEventArgs e)
        {
            this.Dispatcher.Invoke(DispatcherPriority.Normal, new Action(() =>
            {
                // The engine's percentage is handed to ProgressBarAnim.SetSmoothValue rather than
                // set directly on the bar.
                ProgressBarAnim.SetSmoothValue(this.progressBar, e.ProgressPercentage);
            }));
        }

        #endregion


        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged(string name)
        {
            // Copying the handler to a local keeps a subscriber that unsubscribes between the
            // check and the call from causing a null invocation.
            var handler = this.PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        private void OpenLicenseUrl_Click(object sender, RoutedEventArgs e)
        {
            // UseShellExecute lets the shell open the address with the default handler rather than
            // treating it as an executable.
            var psi = new ProcessStartInfo
            {
                FileName = "https://legal.example/launcher-terms.pdf",
                UseShellExecute = true
            };
            Process.Start(psi);
        }
    }


}
