/*
 * Hosts a Windows bootstrapper that downloads an installer package described by a remote
 * version_info.xml and runs it through msiexec. Load checks privileges and whether another
 * instance is already running, reads its settings from embedded resources and starts a first
 * download of version_info.xml only. Each completed download starts delayTimer. Its first tick
 * posts WM_DOWNLOAD_FILES, which parses the XML into a file list and a product list and downloads
 * the files. Its second tick posts WM_INSTALL_FILES, which uninstalls listed products, installs
 * the package and records the install in a manifest. Every path ends by posting WM_CLOSEAPP, and
 * the close handlers coordinate with the downloader through canClose.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Resources;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;
using System.Xml;

namespace ObroVik.IE.Bootstrapper
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// WM_USER is the start of the window-message range a window class may use for its own
        /// messages. The three private messages below are spaced 1000 apart from it: 2024, 3024 and
        /// 4024.
        /// </summary>
        public const int WM_USER = 0x400;
        public const int WM_DOWNLOAD_FILES = WM_USER + 1000;
        public const int WM_INSTALL_FILES = WM_USER + 2000;
        public const int WM_CLOSEAPP = WM_USER + 3000;

        /// <summary>
        /// Read as an attribute of the files element in version_info.xml, and reused as the element
        /// name that RegisterInstallation adds to the manifest.
        /// </summary>
        private const string installerAttributeName = "msi";

        /// <summary>
        /// Queues a message to this form's own window and returns at once. The handler then runs
        /// from the message loop after the current event handler has finished.
        /// </summary>
        [DllImport("User32.dll")]
        private static extern Int32 PostMessage(IntPtr hWnd, UInt32 Msg, IntPtr wParam, IntPtr lParam);

        [DllImport("kernel32.dll")]
        public static extern Int32 GetCurrentThreadId();

        /// <summary>
        /// A global atom named after the executable file marks a running instance. Load looks it up
        /// and adds it, and FormClosed deletes it.
        /// </summary>
        [DllImport("Kernel32.dll", CharSet=CharSet.Auto)]
        public static extern Int32 GlobalAddAtom([MarshalAs(UnmanagedType.LPWStr)]string lpString);

        [DllImport("Kernel32.dll", CharSet=CharSet.Auto)]
        public static extern Int32 GlobalDeleteAtom(Int32 nAtom);

        [DllImport("Kernel32.dll", CharSet=CharSet.Auto)]
        public static extern Int32 GlobalFindAtom([MarshalAs(UnmanagedType.LPWStr)]string lpString);

        /// <summary>
        /// Releases the icon handle that Bitmap.GetHicon creates, because Icon.FromHandle does not
        /// take ownership of it.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]        
        public static extern bool DestroyIcon(IntPtr handle);

        /// <summary>
        /// Opened once in Load over the embedded Properties.Resources. All configuration strings
        /// come from it.
        /// </summary>
        private ResourceManager myResources = null;
        private string installationUrl = string.Empty;
        private string projectName = string.Empty;
        private string productName = string.Empty;
        private string productCode = string.Empty;
        private string productGUID = string.Empty;
        /// <summary>
        /// Download folder: InternetCache plus projectName. It is wiped at start-up and again when
        /// the form closes, so the downloaded package does not outlive the process.
        /// </summary>
        private string tempDirectory = string.Empty;

        /// <summary>
        /// Created in Load only after the privilege and single-instance checks pass. Code that runs
        /// earlier or on those exit paths must allow it to be null.
        /// </summary>
        private FileDownloader downloader = null;
        private string fileVersionInfoUrl = string.Empty;
        private string fileVersionInfoPath = string.Empty;
        /// <summary>
        /// False while version_info.xml is being fetched and true once the package files are being
        /// fetched. It selects both the delayTimer_Tick branch and whether progress is shown.
        /// </summary>
        private bool versionInfoCompleted = false;
        /// <summary>
        /// While false, FormClosing refuses to close and re-posts WM_CLOSEAPP. FormClosing clears
        /// it when it stops a busy download, and downloader_Canceled or delayTimer_Tick sets it
        /// back.
        /// </summary>
        private bool canClose = true;
        private string version = string.Empty;
        /// <summary>
        /// The language number from resources. It must equal a product element's language attribute
        /// in version_info.xml for that product's version list to be read.
        /// </summary>
        private Int32 language = 0;
        /// <summary>
        /// These start as true and are overwritten only when the preferences of the matching
        /// version in version_info.xml name them. Otherwise they are passed through unchanged.
        /// </summary>
        private bool showInstallUI = true;
        private bool showUninstallUI = true;
        /// <summary>
        /// Compared case-insensitively against "user". Any other value means the installer needs
        /// administrator rights.
        /// </summary>
        private string privileges = string.Empty;
        /// <summary>
        /// Package file name taken from the files element's attribute. It stays empty when the
        /// matching version has no files element, and WM_INSTALL_FILES then fails with a message.
        /// </summary>
        private string msiInstaller = string.Empty;
        /// <summary>
        /// Zero unless Load registered the instance atom. FormClosed deletes the atom only when
        /// this is non-zero.
        /// </summary>
        private Int32 atomId = 0;
        private string componentId = string.Empty;

        /// <summary>
        /// One installed product that may need removal: its product code, plus the language and
        /// version entry it came from and its UI flags.
        /// </summary>
        struct ProductInfo
        {
            public string code;
            public string version;
            public Int32 language;
            public bool showInstallUI;
            public bool showUninstallUI;
        }
        /// <summary>
        /// Filled by ReadVersionInfo, keyed case-insensitively by code plus language.
        /// WM_INSTALL_FILES uninstalls every entry that is currently installed before it installs.
        /// </summary>
        private List<ProductInfo> m_products = new List<ProductInfo>();

        public MainForm()
        {
            InitializeComponent();
        }

        public string _ProductName
        {
            get { return productName; }
        }

        /// <summary>
        /// Runs two ways. On Vista or later, when the process is not an administrator and the
        /// installer needs more than user rights, it relaunches itself elevated and exits.
        /// Otherwise it sets up the instance atom, icon, texts, temp folder and downloader, then
        /// starts the first download. Any exception ends in a message box and a posted WM_CLOSEAPP.
        /// </summary>
        private void MainForm_Load(object sender, EventArgs e)
        {
            try
            {
                this.progressLbl.Text = string.Empty;
                myResources = new ResourceManager("ObroVik.IE.Bootstrapper.Properties.Resources", typeof(MainForm).Assembly);
                privileges = myResources.GetString("Privileges");
                // Example: privileges "Admin" on Windows 7 with a non-administrator process gives
                // true, so the elevated relaunch happens. With privileges "USER" the comparison
                // matches and the installer continues unelevated.
                if (IsVistaOrLater() && ! IsAdmin() && !CompareADXStrings(privileges, "user")) {
                    System.Diagnostics.Process p = null;
                    System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo();
                    psi.UseShellExecute = true;
                    psi.WorkingDirectory = Environment.CurrentDirectory;
                    psi.FileName = Application.ExecutablePath;
                    psi.Verb = "runas";

                    try
                    {
                        // The "runas" verb with UseShellExecute asks the shell for elevation.
                        // Refusing the prompt throws, and the empty catch turns that into a plain
                        // exit.
                        p = System.Diagnostics.Process.Start(psi);
                    }
                    catch
                    {
                        //The user refused the elevation.
                    }
                    finally
                    {
                        if (p != null) p.Dispose();
                    }
                    // The current, non-elevated instance exits whether or not the relaunch
                    // started. It never adds the instance atom, so the elevated copy does not find
                    // it and stop.
                    Application.Exit();
                }
                else
                {
                    // Any process with the same executable file name that holds the atom makes
                    // this instance exit before it creates the downloader.
                    string atomName = Path.GetFileName(Application.ExecutablePath);
                    if (GlobalFindAtom(atomName) != 0)
                    {
                        Application.Exit();
                        return;
                    }
                    atomId = GlobalAddAtom(atomName);
                    
                    // Before Vista there is no elevation prompt. An installer that needs
                    // administrator rights is rejected, and the catch below shows that case with a
                    // warning icon.
                    if (!IsVistaOrLater() && !IsAdmin() && !CompareADXStrings(privileges, "user")) throw new System.ComponentModel.Win32Exception((int)TInstError.ERROR_INSTALL_PACKAGE_REJECTED);
                    
                    // The resource is used only when it holds raw image bytes. Otherwise the icon
                    // set in InitializeComponent stays.
                    object appIcon = myResources.GetObject("AppIcon");
                    if(appIcon is byte[])
                    {
                        Icon icon = null;
                        Bitmap bmp = null;
                        MemoryStream ms = null;
                        IntPtr hicon = IntPtr.Zero;
                        try
                        {
                            ms = new MemoryStream((byte[])appIcon);
                            bmp = (Bitmap)Bitmap.FromStream(ms);
                            hicon = bmp.GetHicon();
                            icon = Icon.FromHandle(hicon);
                            // A clone is assigned because the handle behind the temporary icon is
                            // destroyed in the finally block below.
                            this.Icon = (Icon)icon.Clone();
                        }
                        finally
                        {
                            if (icon != null) icon.Dispose();
                            // Release order: the Icon wrapper first, then the native handle it
                            // wraps, then the bitmap and the stream the bitmap was decoded from.
                            if (hicon != IntPtr.Zero) DestroyIcon(hicon);
                            if (bmp != null) bmp.Dispose();
                            if (ms != null)
                            {
                                ms.Close();
                                ms.Dispose();
                            }
                        }
                    }
                    productCode = myResources.GetString("ProductCode");
                    this.Text = myResources.GetString("Title");
                    this.progressLbl.Text = myResources.GetString("ProgressLabel");
                    this.cancelBtn.Text = myResources.GetString("CancelButton");
                    installationUrl = myResources.GetString("InstallationUrl");
                    projectName = myResources.GetString("ProjectName");
                    componentId = myResources.GetString("ComponentId");
                    productName = myResources.GetString("Product");
                    version = myResources.GetString("Version");

                    // Convert.ToInt32 returns 0 for a null string and throws FormatException for
                    // text that is not a number. The general catch reports that and closes.
                    language = Convert.ToInt32(myResources.GetString("Language"));
                    tempDirectory = Environment.GetFolderPath(Environment.SpecialFolder.InternetCache);
                    tempDirectory = Path.GetFullPath(Path.Combine(tempDirectory, projectName));
                    if (Directory.Exists(tempDirectory))
                    {
                        try
                        {
                            // A stale folder that cannot be fully deleted, for example because a
                            // file is locked, is reused. CreateDirectory below runs only when the
                            // delete succeeded.
                            Directory.Delete(tempDirectory, true);
                        }
                        catch
                        {
                        }
                    }
                    if (!Directory.Exists(tempDirectory)) Directory.CreateDirectory(tempDirectory);

                    // The window handle is passed along with productName. Event handlers below
                    // update controls directly.
                    downloader = new FileDownloader(this.Handle, productName);
                    downloader.SupportsProgress = true;
                    // With this set, files that finished downloading are kept when a download is
                    // canceled.
                    downloader.DeleteCompletedFilesAfterCancel = false;

                    downloader.StateChanged += new EventHandler(downloader_StateChanged);
                    downloader.CalculatingFileSize += new FileDownloader.CalculatingFileSizeEventHandler(downloader_CalculatingFileSize);
                    downloader.ProgressChanged += new EventHandler(downloader_ProgressChanged);
                    downloader.FileDownloadAttempting += new EventHandler(downloader_FileDownloadAttempting);
                    downloader.FileDownloadStarted += new EventHandler(downloader_FileDownloadStarted);
                    downloader.Completed += new EventHandler(downloader_Completed);
                    downloader.CancelRequested += new EventHandler(downloader_CancelRequested);
                    downloader.DeletingFilesAfterCancel += new EventHandler(downloader_DeletingFilesAfterCancel);
                    downloader.Canceled += new EventHandler(downloader_Canceled);

                    // Plain concatenation, so InstallationUrl must end with a separator. For
                    // example, base + "version_info.xml".
                    fileVersionInfoUrl = installationUrl + "version_info.xml";
                    fileVersionInfoPath = Path.Combine(tempDirectory, "version_info.xml");
                    downloader.LocalDirectory = tempDirectory;
                    // First phase: the list holds only version_info.xml. delayTimer_Tick clears it
                    // again before ReadVersionInfo adds the package files.
                    downloader.Files.Clear();
                    downloader.Files.Add(new FileDownloader.FileInfo(fileVersionInfoUrl));
                    downloader.Start();
                }
            }
            catch (System.ComponentModel.Win32Exception win32Ex)
            {
                // Only the rejected-package code, thrown above for the XP privilege check, gets a
                // warning icon. Every other Win32 error is shown as an error.
                if (win32Ex.NativeErrorCode == (int)TInstError.ERROR_INSTALL_PACKAGE_REJECTED)
                    MessageBox.Show(this, win32Ex.Message, productName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                else
                    MessageBox.Show(this, win32Ex.Message, productName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Closing is deferred through the message queue instead of calling Close inside
                // Load.
                PostMessage(this.Handle, WM_CLOSEAPP, (IntPtr)0, (IntPtr)0);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, productName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                PostMessage(this.Handle, WM_CLOSEAPP, (IntPtr)0, (IntPtr)0);
            }
        }

        /// <summary>
        /// Tests whether the current Windows identity is in the built-in Administrators role. Load
        /// and IsUpdatableForUser combine this with the OS version check.
        /// </summary>
        private bool IsAdmin()
        {
            WindowsIdentity user = WindowsIdentity.GetCurrent();
            WindowsPrincipal principal = new WindowsPrincipal(user);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Major version 6 or higher counts as Vista or later.
        /// </summary>
        private bool IsVistaOrLater()
        {
            return Environment.OSVersion.Version.Major >= 6;
        }

        /// <summary>
        /// Closing is allowed only when no download is in flight. A busy download is stopped and
        /// closing is retried through WM_CLOSEAPP; while canClose is false each attempt is canceled
        /// and re-posted, roughly once a second given the WM_CLOSEAPP delay. Once closing proceeds,
        /// the downloader is disposed and the temp folder is deleted. Errors are shown but do not
        /// cancel the close.
        /// </summary>
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            try
            {
                if (this.downloader != null)
                {
                    if (!this.canClose)
                    {
                        e.Cancel = true;
                        PostMessage(this.Handle, WM_CLOSEAPP, (IntPtr)0, (IntPtr)0);
                        return;
                    }
                    // Stop(false) is called with canClose already false, so later close attempts
                    // keep waiting until downloader_Canceled sets it back to true.
                    if (this.downloader.IsBusy)
                    {
                        e.Cancel = true;
                        this.canClose = false;
                        this.downloader.Stop(false);
                        PostMessage(this.Handle, WM_CLOSEAPP, (IntPtr)0, (IntPtr)0);
                        return;
                    }
                    this.downloader.Dispose();
                }
                // The downloaded package and version_info.xml are removed, so the install must
                // have finished before this point.
                if (!string.IsNullOrEmpty(tempDirectory))
                {
                    if (Directory.Exists(this.tempDirectory))
                    {
                        Directory.Delete(this.tempDirectory, true);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, productName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Goes through FormClosing, so a running download is stopped before the form closes.
        /// </summary>
        private void cancelBtn_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Handles the three private messages in the order delayTimer_Tick and the handlers post
        /// them. Each one sets m.Result to 1 in a finally block. All other messages go to the base
        /// form.
        /// </summary>
        protected override void WndProc(ref System.Windows.Forms.Message m)
        {
            switch (m.Msg)
            {
                case WM_DOWNLOAD_FILES:
                    try
                    {
                        // The downloader has reported completion, but the XML file must actually
                        // be present before it is parsed.
                        if (!File.Exists(fileVersionInfoPath)) throw new FileNotFoundException("Can't find the '" + Path.GetFileName(fileVersionInfoPath) + "' file.");
                        ReadVersionInfo();
                        // ReadVersionInfo adds a URL for each file element of the matching
                        // version. A version without files leaves the list empty, which is
                        // reported here.
                        if (this.downloader.Files.Count == 0) throw new FileNotFoundException("There are no files to download in the list of the 'version_info.xml' file.");
                        this.downloader.Start();
                        break;
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(this, ex.Message, productName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        PostMessage(this.Handle, WM_CLOSEAPP, (IntPtr)0, (IntPtr)0);
                    }
                    finally
                    {
                        m.Result = (IntPtr)1;
                    }
                    break;
                case WM_INSTALL_FILES:
                    try
                    {
                        // Repaints before the blocking work below, which keeps the message loop
                        // busy until msiexec exits.
                        this.Refresh();
                        System.Diagnostics.Process p = null;
                        string quietOption = string.Empty;
                        if (string.IsNullOrEmpty(this.msiInstaller)) throw new FileNotFoundException("The 'msi' attribute is not defined in the 'version_info.xml' file.");

                        System.Diagnostics.Process[] procs;
                        // Installation waits until no process named iexplore is running. Retry
                        // queries again, and Cancel throws the user-exit code, which the catch
                        // shows as a message.
                        procs = System.Diagnostics.Process.GetProcessesByName("iexplore");
                        while (procs.Length > 0)
                        {
                            if (MessageBox.Show(this, "Please close all running instances of Internet Explorer before continuing with the installation", productName, MessageBoxButtons.RetryCancel, MessageBoxIcon.Warning) == DialogResult.Retry)
                            {
                                procs = System.Diagnostics.Process.GetProcessesByName("iexplore");
                                this.Refresh();
                            }
                            else
                            {
                                throw new System.ComponentModel.Win32Exception((int)TInstError.ERROR_INSTALL_USEREXIT);
                            }
                        }

                        System.Diagnostics.ProcessStartInfo psi = new System.Diagnostics.ProcessStartInfo();
                        psi.UseShellExecute = true;
                        psi.FileName = "msiexec.exe";

                        #region Uninstalling previous version
                        Int32 proc_result;

                        // Every listed product that is installed is removed first, including the
                        // product code from resources, so an installed copy of the current product
                        // is also uninstalled before installing.
                        if (this.m_products.Count > 0)
                        {
                            foreach (ProductInfo pi in this.m_products)
                            {
                                if (IsProductInstalled(pi.code))
                                {
                                    // Stops the whole install, with a message, when the current
                                    // account may not replace this installed product.
                                    if (!IsUpdatableForUser(pi.code)) throw new System.ComponentModel.Win32Exception((int)TInstError.ERROR_INSTALL_PACKAGE_REJECTED);

                                    if (pi.showUninstallUI) quietOption = string.Empty;
                                    else quietOption = "/quiet";

                                    // Example: code {X} with showUninstallUI false gives "/x{X}
                                    // /quiet". When UI is shown, the quiet option is empty and the
                                    // arguments end with a space.
                                    psi.Arguments = "/x" + pi.code + " " + quietOption;

                                    try
                                    {
                                        p = System.Diagnostics.Process.Start(psi);
                                        p.WaitForExit();
                                        proc_result = p.ExitCode;
                                        if (proc_result != 0)
                                        {
                                            // A nonzero exit code ends WM_INSTALL_FILES early. The
                                            // outer finally still runs, so the app closes either
                                            // way. Only a failure during a quiet uninstall is
                                            // reported; with UI shown, msiexec has already shown
                                            // its own error.
                                            if (proc_result == (Int32)TInstError.ERROR_INSTALL_USEREXIT)
                                            {
                                                return;
                                            }

                                            if (!pi.showUninstallUI) throw new System.ComponentModel.Win32Exception(proc_result);
                                            return;
                                        }
                                    }
                                    finally
                                    {
                                        if (p != null) p.Dispose();
                                    }
                                }
                            }
                        }
                        #endregion

                        this.Refresh();
                        // Only the install step uses the temp folder as working directory. The
                        // uninstall runs used the default.
                        psi.WorkingDirectory = this.tempDirectory;

                        if (showInstallUI) quietOption = string.Empty;
                        else quietOption = "/quiet";

                        // Example: temp folder T and package "setup.msi" give /i "T\setup.msi"
                        // followed by "/quiet" when showInstallUI is false. The quotes protect
                        // spaces in the cache path.
                        psi.Arguments = "/i \"" + Path.Combine(this.tempDirectory, this.msiInstaller) + "\" " + quietOption;

                        try
                        {
                            p = System.Diagnostics.Process.Start(psi);
                            p.WaitForExit();
                            proc_result = p.ExitCode;
                            if (proc_result != 0)
                            {
                                if (proc_result == (Int32)TInstError.ERROR_INSTALL_USEREXIT)
                                {
                                    // User cancellation during install is not reported. The
                                    // finally below still posts WM_CLOSEAPP.
                                    break;
                                }

                                if (!showInstallUI) throw new System.ComponentModel.Win32Exception(proc_result);
                            }
                            else
                            {
                                // The manifest is updated only after a zero exit code and only
                                // when the component resolves to a path. That path's folder is
                                // used as the install folder.
                                string installPath = GetInstallLocation(componentId);
                                if (!string.IsNullOrEmpty(installPath)) RegisterInstallation(Path.GetDirectoryName(installPath));
                            }
                        }
                        finally
                        {
                            if (p != null) p.Dispose();
                        }
                        break;
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(this, ex.Message, productName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    finally
                    {
                        // Posted on success, error and early return alike, so every install
                        // attempt ends by closing the app.
                        m.Result = (IntPtr)1;
                        PostMessage(this.Handle, WM_CLOSEAPP, (IntPtr)0, (IntPtr)0);
                    }
                    break;
                case WM_CLOSEAPP:
                    try
                    {
                        // Stops a busy download first only when the message carries WParam 1. The
                        // messages posted in this file carry 0.
                        if (m.WParam == (IntPtr)1)
                        {
                            if (this.downloader.IsBusy) this.downloader.Stop(false);
                        }
                        // Blocks the UI thread for one second before Close. This also spaces out
                        // the retry loop when FormClosing cancels and re-posts this message.
                        System.Threading.Thread.Sleep(1000);
                        this.Close();
                    }
                    finally
                    {
                        m.Result = (IntPtr)1;
                    }
                    break;
                default:
                    base.WndProc(ref m);
                    break;
            }
        }

        /// <summary>
        /// Cancel is clickable whenever the downloader can be stopped or is idle, and is disabled
        /// in between.
        /// </summary>
        private void downloader_StateChanged(object sender, EventArgs e)
        {
            this.cancelBtn.Enabled = this.downloader.CanStop || (!this.downloader.IsBusy);
        }

        private void downloader_CalculatingFileSize(object sender, Int32 fileNr)
        {
        }

        private void downloader_ProgressChanged(object sender, EventArgs e)
        {
            if (this.versionInfoCompleted)
            {
                if (this.downloader.SupportsProgress)
                {
                    // Progress is shown only for the package download phase, not while
                    // version_info.xml is fetched.
                    this.progressLbl.Text = string.Format("{0}", FileDownloader.FormatSizeDecimal(this.downloader.TotalProgress));
                    this.progressBar.Value = Convert.ToInt32(this.downloader.TotalPercentage());
                }
            }
        }

        private void downloader_FileDownloadAttempting(object sender, EventArgs e)
        {
        }

        private void downloader_FileDownloadStarted(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Completion is not acted on directly. The timer fires once, one second later, and
        /// delayTimer_Tick picks the next phase.
        /// </summary>
        private void downloader_Completed(object sender, EventArgs e)
        {
            this.delayTimer.Enabled = true;
        }

        private void downloader_CancelRequested(object sender, EventArgs e)
        {
        }

        private void downloader_DeletingFilesAfterCancel(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Ends the wait started in FormClosing. Once canClose is true, the next WM_CLOSEAPP lets
        /// the form close.
        /// </summary>
        private void downloader_Canceled(object sender, EventArgs e)
        {
            this.canClose = true;
            this.progressBar.Value = 0;
            this.progressLbl.Text = string.Empty;
        }

        /// <summary>
        /// Case-insensitive, culture-invariant equality. "User" equals "user", two nulls are equal,
        /// and null never equals a non-null string.
        /// </summary>
        public static bool CompareADXStrings(string str1, string str2)
        {
            if (String.Compare(str1, str2, true, System.Globalization.CultureInfo.InvariantCulture) == 0) return true;
            return false;
        }

        /// <summary>
        /// Parses version_info.xml. The application name must equal projectName, or an exception is
        /// thrown. For the product matching this language, the version matching this.version
        /// supplies the package file URLs, msiInstaller and the UI flags. Other versions of that
        /// language, and versions of other languages that have both a name and a productCode, only
        /// add entries to m_products for uninstalling.
        /// </summary>
        private void ReadVersionInfo()
        {
            XmlTextReader reader = null;
            XmlReader subReader;
            XmlReader subReader1;
            string versionName;
            string value;
            string fileName;
            string filesUrl;
            ProductInfo pi;
            int lang;

            try
            {
                m_products.Clear();
                reader = new XmlTextReader(fileVersionInfoPath);
                // With no resolver, the reader does not fetch external entities or DTDs referenced
                // by the downloaded file.
                reader.XmlResolver = null;
                reader.ReadToFollowing("application");
                value = reader.GetAttribute("name");
                // When no application element exists, value is null and the comparison fails, so a
                // missing element also gives "Wrong product name."
                if (CompareADXStrings(value, projectName))
                {
                    while (reader.ReadToFollowing("product"))
                    {
                        value = reader.GetAttribute("language");
                        if (!String.IsNullOrEmpty(value))
                        {
                            // A product without a language attribute is skipped. A non-numeric one
                            // throws here.
                            lang = Convert.ToInt32(value);
                            if (lang == this.language)
                            {
                                if (reader.ReadToDescendant("version"))
                                {
                                    do
                                    {
                                        versionName = reader.GetAttribute("name");
                                        // The version name is matched case-insensitively against
                                        // the Version resource.
                                        if (CompareADXStrings(versionName, this.version))
                                        {
                                            subReader = null;
                                            try
                                            {
                                                subReader = reader.ReadSubtree();
                                                if (subReader.ReadToDescendant("files"))
                                                {
                                                    subReader1 = null;
                                                    try
                                                    {
                                                        // The package name is read before ReadSubtree, while
                                                        // the reader still sits on the files element.
                                                        this.msiInstaller = subReader.GetAttribute(MainForm.installerAttributeName);
                                                        subReader1 = subReader.ReadSubtree();
                                                        // Example: language 7 and version "2.1" make each
                                                        // file element's text a URL of the form
                                                        // installationUrl + "7/2.1/" + text.
                                                        filesUrl = this.installationUrl + this.language.ToString() + "/" + this.version + "/";
                                                        do
                                                        {
                                                            if (subReader1.NodeType == XmlNodeType.Element)
                                                            {
                                                                if (CompareADXStrings(subReader1.Name, "file"))
                                                                {
                                                                    // Read moves from the file element to its text node,
                                                                    // whose Value is the file name.
                                                                    if (subReader1.Read())
                                                                    {
                                                                        fileName = filesUrl + subReader1.Value;
                                                                        this.downloader.Files.Add(new FileDownloader.FileInfo(fileName));
                                                                    }
                                                                }
                                                            }
                                                        } while (subReader1.Read());
                                                    }
                                                    finally
                                                    {
                                                        if (subReader1 != null) subReader1.Close();
                                                    }
                                                }
                                                // Searched among the siblings after files, so
                                                // preferences is read only when it follows a files
                                                // element.
                                                if (subReader.ReadToNextSibling("preferences"))
                                                {
                                                    subReader1 = null;
                                                    try
                                                    {
                                                        subReader1 = subReader.ReadSubtree();
                                                        do
                                                        {
                                                            if (subReader1.NodeType == XmlNodeType.Element)
                                                            {
                                                                if (CompareADXStrings(subReader1.Name, "showInstallUI"))
                                                                {
                                                                    if (subReader1.Read())
                                                                    {
                                                                        this.showInstallUI = CompareADXStrings(subReader1.Value, "true");
                                                                    }
                                                                }
                                                                else if (CompareADXStrings(subReader1.Name, "showUninstallUI"))
                                                                {
                                                                    if (subReader1.Read())
                                                                    {
                                                                        this.showUninstallUI = CompareADXStrings(subReader1.Value, "true");
                                                                    }
                                                                }
                                                            }
                                                        } while (subReader1.Read());
                                                    }
                                                    finally
                                                    {
                                                        if (subReader1 != null) subReader1.Close();
                                                    }
                                                }
                                            }
                                            finally
                                            {
                                                // Runs in finally, so the resource product code is
                                                // recorded even when the files or preferences
                                                // parsing throws. It uses the current UI flags, and
                                                // a code and language pair already listed is not
                                                // added twice.
                                                if (this.m_products.Exists(p => CompareADXStrings(this.productCode, p.code) && p.language == lang) == false)
                                                {
                                                    pi = new ProductInfo();
                                                    pi.code = this.productCode;
                                                    pi.language = lang;
                                                    pi.version = versionName;
                                                    pi.showInstallUI = this.showInstallUI;
                                                    pi.showUninstallUI = this.showUninstallUI;
                                                    this.m_products.Add(pi);
                                                }
                                                if (subReader != null) subReader.Close();
                                            }
                                        }
                                        else
                                        {
                                            subReader1 = null;
                                            // Other versions of the same language count only when
                                            // they carry a productCode. Their own preferences are
                                            // read by ReadVersionData.
                                            value = reader.GetAttribute("productCode");
                                            if (!string.IsNullOrEmpty(value))
                                            {
                                                if (this.m_products.Exists(p => CompareADXStrings(value, p.code) && p.language == lang) == false)
                                                {
                                                    try
                                                    {
                                                        subReader1 = reader.ReadSubtree();
                                                        this.m_products.Add(ReadVersionData(subReader1, value, versionName, lang));
                                                    }
                                                    finally
                                                    {
                                                        if (subReader1 != null) subReader1.Close();
                                                    }
                                                }
                                            }
                                        }
                                    } while (reader.ReadToNextSibling("version"));
                                }
                            }
                            else
                            {
                                // Products in other languages are collected only for uninstalling.
                                // A version needs both a name and a productCode.
                                if (reader.ReadToDescendant("version"))
                                {
                                    do
                                    {
                                        subReader1 = null;
                                        versionName = reader.GetAttribute("name");
                                        value = reader.GetAttribute("productCode");
                                        if (!string.IsNullOrEmpty(value) && !string.IsNullOrEmpty(versionName))
                                        {
                                            if (this.m_products.Exists(p => CompareADXStrings(value, p.code) && p.language == lang) == false)
                                            {
                                                try
                                                {
                                                    subReader1 = reader.ReadSubtree();
                                                    this.m_products.Add(ReadVersionData(subReader1, value, versionName, lang));
                                                }
                                                finally
                                                {
                                                    if (subReader1 != null) subReader1.Close();
                                                }
                                            }
                                        }
                                    } while (reader.ReadToNextSibling("version"));
                                }
                            }
                        }
                    }
                }
                else throw new System.ApplicationException("Wrong product name.");
            }
            finally
            {
                if (reader != null) reader.Close();
            }
        }

        /// <summary>
        /// Builds a ProductInfo from a version subtree. The UI flags start as false (struct
        /// default) and become true only when a showInstallUI or showUninstallUI element under the
        /// first preferences descendant has text equal to "true", ignoring case.
        /// </summary>
        private ProductInfo ReadVersionData(XmlReader reader, string code, string ver, Int32 lang)
        {
            ProductInfo pi = new ProductInfo();
            pi.code = code;
            pi.language = lang;
            pi.version = ver;

            // When no preferences element exists, both flags stay false, so that product's
            // uninstall runs with /quiet.
            if (reader.ReadToDescendant("preferences"))
            {
                XmlReader subReader1 = null;
                try
                {
                    subReader1 = reader.ReadSubtree();
                    do
                    {
                        if (subReader1.NodeType == XmlNodeType.Element)
                        {
                            if (CompareADXStrings(subReader1.Name, "showInstallUI"))
                            {
                                if (subReader1.Read())
                                {
                                    pi.showInstallUI = CompareADXStrings(subReader1.Value, "true");
                                }
                            }
                            else if (CompareADXStrings(subReader1.Name, "showUninstallUI"))
                            {
                                if (subReader1.Read())
                                {
                                    pi.showUninstallUI = CompareADXStrings(subReader1.Value, "true");
                                }
                            }
                        }
                    } while (subReader1.Read());
                }
                finally
                {
                    if (subReader1 != null) subReader1.Close();
                }
            }
            return pi;
        }

        /// <summary>
        /// Disables itself so each downloader completion causes exactly one step. It also sets
        /// canClose back to true.
        /// </summary>
        private void delayTimer_Tick(object sender, EventArgs e)
        {
            this.delayTimer.Enabled = false;
            this.canClose = true;

            // First completion: version_info.xml is in, so the list is cleared and the package
            // download is requested. Any later completion means the package files are in, and
            // installation starts.
            if (!this.versionInfoCompleted)
            {
                this.versionInfoCompleted = true;
                this.downloader.Files.Clear();
                PostMessage(this.Handle, WM_DOWNLOAD_FILES, (IntPtr)0, (IntPtr)0);
            }
            else
            {
                PostMessage(this.Handle, WM_INSTALL_FILES, (IntPtr)0, (IntPtr)0);
            }
        }

        /// <summary>
        /// Counts a product as installed only when reading its VersionString property succeeds. Any
        /// other MsiError, whatever its cause, counts as not installed.
        /// </summary>
        private bool IsProductInstalled(string productCode)
        {
            UInt32 valueSize = 255;
            StringBuilder value = new StringBuilder((int)valueSize + 1);

            // The buffer holds 256 characters. A longer version string would not return NoError
            // and would therefore count as not installed.
            MsiError ret = MsiInterop.MsiGetProductInfo(productCode, "VersionString", value, ref valueSize);
            if (ret == MsiError.NoError) return true;
            return false;
        }

        /// <summary>
        /// Resolves a component ID to its installed path, using a 2048-character buffer. It returns
        /// an empty string when the state is Unknown or nothing was written.
        /// </summary>
        private string GetInstallLocation(string cId)
        {
            UInt32 valueSize = 2047;
            StringBuilder value = new StringBuilder((int)valueSize + 1);

            MsiInstallState state = MsiInterop.MsiLocateComponent(cId, value, ref valueSize);
            if (state != MsiInstallState.Unknown && value.Length > 0) return value.ToString();
            else return string.Empty;
        }

        /// <summary>
        /// Deletes the instance atom so a later run of the same executable is not turned away.
        /// </summary>
        private void MainForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (atomId != 0)
            {
                GlobalDeleteAtom(atomId);
            }
        }

        /// <summary>
        /// For administrators, the product is queried across all contexts with the SID string and
        /// no output buffers. A failed query allows the update, and a successful one defers to
        /// IsProductInstalled. Non-administrators are allowed on Vista or later, while before Vista
        /// the privileges resource must be "user".
        /// </summary>
        private bool IsUpdatableForUser(string productCode)
        {
            if (IsAdmin())
            {
                UInt32 pcchValue = 0;
                MsiError ret = MsiInterop.MsiEnumProductsEx(productCode, "s-1-1-0", (UInt32)MsiContext.All, 0, IntPtr.Zero, IntPtr.Zero, null, ref pcchValue);
                if (ret != MsiError.NoError) return true;
                else return IsProductInstalled(productCode);
            }
            else
            {
                if (IsVistaOrLater()) return true;
                else return CompareADXStrings(privileges, "user"); //on XP   
            }
        }

        /// <summary>
        /// Adds an element named after installerAttributeName to the root of adxloader.dll.manifest
        /// in the install folder. Its children are installationUrl, language, version and
        /// productCode. Each call appends another such element and leaves existing ones in place.
        /// </summary>
        private void RegisterInstallation(string installPath)
        {
            string fileName = Path.Combine(installPath, @"adxloader.dll.manifest");
            XmlDocument manifestDoc = new XmlDocument();

            XmlTextReader reader = null;
            try
            {
                reader = new XmlTextReader(fileName);
                reader.XmlResolver = null;
                manifestDoc.Load(reader);
            }
            finally
            {
                // The reader is closed before the writer below opens the same file for rewriting.
                if (reader != null) reader.Close();
            }

            XmlElement root = manifestDoc.DocumentElement;
            XmlElement el = manifestDoc.CreateElement(installerAttributeName);
            root.AppendChild(el);

            XmlElement sub = manifestDoc.CreateElement("installationUrl");
            sub.AppendChild(manifestDoc.CreateTextNode(installationUrl));
            el.AppendChild(sub);

            sub = manifestDoc.CreateElement("language");
            sub.AppendChild(manifestDoc.CreateTextNode(language.ToString()));
            el.AppendChild(sub);

            sub = manifestDoc.CreateElement("version");
            sub.AppendChild(manifestDoc.CreateTextNode(version));
            el.AppendChild(sub);

            sub = manifestDoc.CreateElement("productCode");
            sub.AppendChild(manifestDoc.CreateTextNode(productCode));
            el.AppendChild(sub);

            XmlTextWriter writer = null;
            try
            {
                // Rewrites the whole manifest as UTF-8 with indentation. Exceptions propagate to
                // WM_INSTALL_FILES, which reports them after a successful install.
                writer = new XmlTextWriter(fileName, Encoding.UTF8);
                writer.Formatting = Formatting.Indented;
                manifestDoc.WriteTo(writer);
                writer.Flush();
            }
            finally
            {
                if (writer != null) writer.Close();
            }
        }
    }
}
