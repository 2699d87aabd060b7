/*
 * Decides, each time the form is first shown, whether the installed application must be updated,
 * and then starts it. It finds the install folder and reads the installed version from a file's
 * version resource. GetServerAppInfo then fills the server version and its flags into instance
 * fields, which FrmMain_Shown compares and UpdateApplication later reads. An in-place update runs
 * a download worker on a second thread while the UI thread polls it. After a successful update,
 * this executable relaunches itself with /updaterestart=<pid> plus the user's arguments and exits;
 * the new instance waits for that pid and skips cleanup. Otherwise a run-once first usage tool or
 * the configured executable is started and the form closes.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DorbeRix.flqtservice;
using System.Diagnostics;
using DorbeRix.Properties;
using System.Threading;
using System.Reflection;
using log4net;
using Microsoft.Win32;
using System.Text.RegularExpressions;

namespace DorbeRix
{
    /// <summary>
    /// A small splash form with a logo, a status label and a progress bar. All of its work runs on
    /// the UI thread from the Shown handler, and the form closes itself on every path through that
    /// handler.
    /// </summary>
    public class FrmMain : Form
    {
        /// <summary>
        /// One logger shared by every instance, including the static lambdas and the worker
        /// constructor that receives it in UpdateApplication.
        /// </summary>
        static readonly ILog log = LogManager.GetLogger(typeof(FrmMain));

        /// <summary>
        /// Set in FrmMain_Shown from the registry or the startup folder. It is the base for the
        /// executable path and the version file, and it is handed to DownloadWorker.
        /// </summary>
        private string appPath;
        /// <summary>
        /// Raw text between the Version tags of the server reply. It stays null if the service call
        /// fails, and then no update check is made.
        /// </summary>
        private string versionString;
        private bool mandatory = false;
        /// <summary>
        /// The next fields are filled by GetServerAppInfo. Their defaults hold when the service is
        /// unreachable or the reply has no such tag.
        /// </summary>
        private bool requiresDownload = false;
        private bool isZip = false;
        /// <summary>
        /// -1 means the size is unknown. It is kept as -1 when the reply omits FileSize or sends
        /// "-1" or an empty value, and it is passed unchanged to HtmlMessageForm.SetFileSize.
        /// </summary>
        private long fileSize = -1;
        private string releaseNotes;
        /// <summary>
        /// The user's command line arguments. They are forwarded to the started application or to
        /// the relaunched starter, after the restart marker has been taken out.
        /// </summary>
        private string[] args;

        private readonly string exeLocation;
        /// <summary>
        /// True only when this instance was started by a previous starter after an update. In that
        /// case the "*_CLIENTSTARTER_UPDATED_*" cleanup is not done.
        /// </summary>
        readonly bool skipRemovalOfOldFiles;

        private System.ComponentModel.IContainer components;
        private ProgressBar pbProgress;
        private Label lblStatus;
        private PictureBox pbLogo;

        /// <summary>
        /// Records the arguments and, on a restart after an update, waits briefly for the previous
        /// starter process to end before the form is shown.
        /// </summary>
        public FrmMain(string[] inargs)
        {
            log.DebugFormat("Starting client starter '{0}'", string.Join("', '", inargs));
            log.DebugFormat("User={0}, WorkingDirectory='{1}', FileName='{2}'", 
                Environment.UserName, 
                Process.GetCurrentProcess().StartInfo.WorkingDirectory,
                Process.GetCurrentProcess().StartInfo.FileName);

            args = inargs;
            InitializeComponent();
            Text = string.Format("{0} Web Updater", dorberix.Default.ProductName);
            Thread.CurrentThread.Name = "MainUIThread";

            exeLocation = Assembly.GetExecutingAssembly().Location;

            // The search runs on a lowercased copy, so "/UpdateRestart=42" is also found;
            // updaterArg then holds the lowercased text.
            var updaterArg = inargs.Select(s => s.ToLower()).FirstOrDefault(s => s.Trim().StartsWith("/updaterestart"));
            skipRemovalOfOldFiles = updaterArg != null;

            if (updaterArg != null)
            {
                // Except removes the element equal to updaterArg and also returns only distinct
                // elements, so repeated identical arguments are forwarded once.
                args = inargs.Except(new[] {updaterArg}).ToArray();

                log.Info("Client starter started this instace, make sure the old dies before continuing");
                int pid;
                // Example: "/updaterestart=4312" becomes "4312" and parses to pid 4312. A value
                // that does not parse skips the wait entirely.
                if (int.TryParse(updaterArg.Replace("/updaterestart=", string.Empty), out pid))
                {
                    try
                    {
                        // The wait is capped at 2000 ms. If the old process is still alive after
                        // that, startup continues anyway and only a log line records it.
                        int msToWaitForOldProcessToDie = 2000;
                        // GetProcessById throws when no process has that id, for example when the
                        // old one already exited; the catch below logs that and startup continues.
                        Process oldProcess = Process.GetProcessById(pid);
                        if (oldProcess.WaitForExit(msToWaitForOldProcessToDie))
                            log.InfoFormat("Old process {0} is now dead", pid);
                        else
                            log.InfoFormat("Old process {0} is NOT dead, waited {1} ms", pid, msToWaitForOldProcessToDie);
                    }
                    catch (Exception e)
                    {
                        log.Error("Exception while trying to wait on other process", e);
                    }
                }
            }
        }

        /// <summary>
        /// Drives the whole run. Application.DoEvents calls between steps let the label and
        /// progress bar repaint, since no other thread does this work.
        /// </summary>
        private void FrmMain_Shown(object sender, EventArgs e)
        {
            // Overrides the designer's maximum of 50. With a step of 5, twenty PerformStep calls
            // fill the bar.
            pbProgress.Maximum = 100;
            pbProgress.Step = 5;
            pbProgress.PerformStep();
            Application.DoEvents();

            if (skipRemovalOfOldFiles)
            {
                log.Debug("Skipping removal of updated files as its a restart after an update");
            }
            else
            {
                // Clean up from previous update
                log.DebugFormat("Updating client starter. Starting to remove updated files");
                // Deletes files matching the marker pattern next to this executable. Any delete
                // failure here is not caught and ends the handler.
                foreach (var file in Directory.GetFiles(Path.GetDirectoryName(Application.ExecutablePath), "*_CLIENTSTARTER_UPDATED_*"))
                {
                    log.DebugFormat("Removing old client start executable '{0}'", file);
                    File.Delete(file);
                }
            }
            
            // The check is a case-sensitive substring test on the whole startup path; "C:\Program
            // Files\..." contains "Program", so the registry is not consulted there.
            if(Application.StartupPath.IndexOf("Program") == -1)
            {
                appPath = GetAppPath();
            }

            // Falls back to the starter's own folder when the registry gave nothing or was not
            // read.
            if (string.IsNullOrWhiteSpace(appPath))
            {
                appPath = Application.StartupPath;
            }

            log.DebugFormat("AppPath = {0}", appPath);

            var exeName = Path.Combine(appPath, dorberix.Default.exename);
            var versionFileName = Path.Combine(appPath, dorberix.Default.VersionFilePath);

            Version currentVersion = null;
            if (File.Exists(versionFileName))
            {
                // Only FileVersion of the file's version resource is used. A null currentVersion
                // below means "unknown", which always counts as older than the server.
                currentVersion = new Version(FileVersionInfo.GetVersionInfo(versionFileName).FileVersion);
                log.InfoFormat("Current version is {0} for file '{1}'", ToString(currentVersion), versionFileName);
            }
            else
                log.ErrorFormat("File ('{0}') that contains version number could not be found", versionFileName);

            // Must run before serverVersion is built, because versionString, mandatory,
            // requiresDownload, isZip, fileSize and releaseNotes are all set there.
            GetServerAppInfo(currentVersion);

            Version serverVersion = null;
            if (!string.IsNullOrWhiteSpace(versionString))
                serverVersion = new Version(versionString);

            // Cancel is the default, so a path that shows no dialog behaves as if the user
            // declined.
            var result = DialogResult.Cancel;
            if (serverVersion != null)
            {
                log.DebugFormat("Checking if update is required, current version={0}, server version={1}", ToString(currentVersion), ToString(serverVersion));
                // Version comparison is field by field; 2.1.0 > 2.0.9, and a fourth revision part
                // also counts even though ToString shows only three parts.
                if (currentVersion == null || serverVersion > currentVersion)
                {
                    // The in-place update path is taken only when the server does not demand a
                    // manual download.
                    if (!requiresDownload)
                    {
                        log.InfoFormat("Found update from version {0} to version {1}", ToString(currentVersion), ToString(serverVersion));
                        lblStatus.Text = "Installed application version: " + ToString(currentVersion) + ", Available version: " + ToString(serverVersion);
                        pbProgress.PerformStep();
                        Application.DoEvents();

                        if (!string.IsNullOrEmpty(releaseNotes))
                        {
                            // The dialog's result decides the path below. The same dialog is built
                            // with false as its first argument in the manual download branch.
                            using (var dlg = new HtmlMessageForm(true, mandatory))
                            {
                                dlg.SetFileSize(fileSize);
                                dlg.LoadContent(releaseNotes);
                                result = dlg.ShowDialog();
                            }
                        }
                        else
                        {
                            if (mandatory)
                            {
                                result = MessageBox.Show("A mandatory update was found. You need to update the application. Press ok to update or cancel to exit application", "Mandatory update", MessageBoxButtons.OKCancel, MessageBoxIcon.Asterisk);
                                if (result == DialogResult.Cancel)
                                {
                                    Close();
                                    return;
                                }
                            }
                            else
                            {
                                result = MessageBox.Show("A update was found. Do you want to update now?", "Mandatory update", MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk);
                            }
                        }

                        // A mandatory update that is declined ends the program without starting
                        // the installed version.
                        if (mandatory && result == DialogResult.Cancel)
                        {
                            Close();
                            return;
                        }

                        // A declined optional update falls through to starting the installed
                        // version. OK and Yes are both accepted because the two dialogs use
                        // different buttons.
                        if (!mandatory && result != DialogResult.OK && result != DialogResult.Yes)
                        {
                            //finish without updating just start client
                        }
                        else
                        {
                            lblStatus.Text = "Mandatory update of the application found, please wait";

                            // The update is refused while any configured process is running, and
                            // the starter closes without launching anything.
                            var runningAppName = GetActiveProcessName();
                            if (!string.IsNullOrEmpty(runningAppName))
                            {
                                log.InfoFormat("{0} is already running, exiting starter", runningAppName);
                                MessageBox.Show(string.Format("'{0}' has to be updated and it is currently running, please close the application before starting a new instance.", runningAppName), "Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                Close();
                                return;
                            }

                            log.InfoFormat("Application is not running, ready to update");

                            pbProgress.PerformStep();
                            Application.DoEvents();

                            // When this returns false, control leaves both blocks and the
                            // installed version is started as usual.
                            var updateSuccess = UpdateApplication(serverVersion, currentVersion);
                            if (updateSuccess)
                            {
                                log.InfoFormat("Application was updated, lets restart client starter to activate new changes.");
                                // The new starter gets this process id so it waits for this
                                // instance to exit before it launches the application, and the
                                // user's arguments to hand on to it. This instance then exits
                                // without starting anything.
                                new ApplicationRunner("ClientStarter", exeLocation, string.Format("/updaterestart={0} {1}", Process.GetCurrentProcess().Id, string.Join(" ", args.Select(s => string.Format("\"{0}\"", s))))).Run(false, ProcessWindowStyle.Hidden);
                                Close();
                                log.InfoFormat("Exiting quickly.");
                                return;
                            }
                        }
                    }
                }
                // Second check for the manual download case. After the in-place branch above,
                // requiresDownload is false, so this block only acts when it is true.
                if (currentVersion == null || serverVersion > currentVersion)
                {
                    if (requiresDownload)
                    {
                        if (!string.IsNullOrEmpty(releaseNotes))
                        {
                            using (var dlg = new HtmlMessageForm(false, mandatory))
                            {
                                dlg.SetFileSize(fileSize);
                                dlg.LoadContent(releaseNotes);
                                result = dlg.ShowDialog();

                                // Any result other than Cancel continues and starts the installed
                                // version.
                                if (result == DialogResult.Cancel)
                                {
                                    log.InfoFormat("Exiting, user terminated");
                                    Close();
                                    return;
                                }
                            }
                        }
                        else
                        {
                            if (mandatory)
                            {
                                // For a mandatory update that cannot be applied here, the program
                                // exits whichever button is pressed.
                                result = MessageBox.Show("A mandatory update was found. The application cannot be updated automatically, you must download and install the latest version from My ZenneNix/Software Center", "Mandatory update", MessageBoxButtons.OKCancel, MessageBoxIcon.Asterisk);
                                Close();
                                return;
                            }
                            else
                                result = MessageBox.Show("A update was found. The application cannot be updated automatically, we recommend that you download and install the latest version from My ZenneNix/Software Center. Continue (ok) or exit (Cancel)", "Update found", MessageBoxButtons.OKCancel, MessageBoxIcon.Asterisk);

                            // OK on the optional notice continues to start the installed version.
                            if (result == DialogResult.Cancel)
                            {
                                Close();
                                return;
                            }
                        }
                    }
                }
            }

            lblStatus.Text = "Starting application";
            pbProgress.PerformStep();
            Application.DoEvents();

            // Reached after no update, a declined optional update, a failed update or an
            // acknowledged manual download notice.
            var runner = new ApplicationRunner("FirstUsageTool", dorberix.Default.FirstUsageTool, dorberix.Default.FirstUsageToolArguments);

            // Unless the first usage tool ran now
            if (!runner.RunOnce(dorberix.Default.FirstUsageToolRegistryKey, false, ProcessWindowStyle.Normal))
            {
                // ignore command line args if dorberix.Default.IgnoreArgumentsComment is set.
                var argumentString = string.Join(" ", args.Select(s => string.Format("\"{0}\"", s)));
                // Arguments are dropped only when both the warning setting and the argument string
                // are non-empty, so no warning appears when no arguments were given.
                if (!string.IsNullOrEmpty(dorberix.Default.IgnoreArgumentsComment) && !string.IsNullOrEmpty(argumentString))
                {
                    log.InfoFormat("Informed user that the arguments will not be forwarded");
                    MessageBox.Show(dorberix.Default.IgnoreArgumentsComment, "Warning", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    argumentString = string.Empty;
                }

                var startInfo = new ProcessStartInfo(exeName, argumentString);
                // The default working directory is the starter's own folder, not appPath. A
                // non-empty ExeWorkingDirectory setting replaces it.
                startInfo.WorkingDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                if (!string.IsNullOrEmpty(dorberix.Default.ExeWorkingDirectory))
                {
                    startInfo.WorkingDirectory = dorberix.Default.ExeWorkingDirectory;
                }

                log.InfoFormat("Starting '{0} {1}' in '{2}'", startInfo.FileName, startInfo.Arguments,
                    startInfo.WorkingDirectory);
                try
                {
                    // WaitForInputIdle blocks until the started program's message loop is idle.
                    // Any exception from starting or waiting is only logged, and the form still
                    // closes.
                    Process.Start(startInfo).WaitForInputIdle();
                }
                catch (Exception ex)
                {
                    log.Error("Unable to execute firstUsageTool; " + startInfo.FileName + " - " + ex.Message);
                }
            }
            else
            {
                log.InfoFormat("Run-once application already executed, ignoring starting default app '{0}'", exeName);
            }

            // Closing the main form ends this starter process once the application has been
            // launched or skipped.
            Close();
        }

        /// <summary>
        /// Parses the reply by slicing text, not with an XML parser. It finds an opening tag, drops
        /// it, and keeps text up to the next '&lt;'; for example
        /// "&lt;Version&gt;2.3.1&lt;/Version&gt;" yields "2.3.1". Any exception is logged, and
        /// fields set before it keep their new values.
        /// </summary>
        private void GetServerAppInfo(Version currentVersion)
        {
            try
            {
                var flqserv = new ClientStarterServiceClient();
                log.DebugFormat("Get server informationfrom {0}", flqserv.Endpoint.ListenUri);

                // A service address containing either fixed marker turns the form pink and tags
                // the title, so a non-production service is visible to the user.
                if (flqserv.Endpoint.ListenUri.ToString().Contains("10.46.3.23") || flqserv.Endpoint.ListenUri.ToString().Contains("wdev"))
                {
                    this.BackColor = System.Drawing.Color.Pink;
                    this.Text = this.Text + " [LOCAL OR STAGE SERVICE]";
                }

                var appVersionXml = flqserv.getAppVersion(dorberix.Default.appid, currentVersion + "");
                if (appVersionXml == null)
                {
                    log.Warn("Response from client was null when trying to get the appVersion.");
                    return;
                }

                // Decompressor.Decompress turns the service reply into the text that the tag
                // slicing below searches.
                var appVersionInfo = Decompressor.Decompress(appVersionXml);

                var index = appVersionInfo.IndexOf("<Version>");
                var resultString = appVersionInfo.Substring(index);
                resultString = resultString.Replace("<Version>", "");
                index = resultString.IndexOf("<");
                resultString = resultString.Substring(0, index);
                versionString = resultString;
                log.DebugFormat("Server version string = '{0}'", versionString);

                index = appVersionInfo.IndexOf("<Mandatory>");
                resultString = appVersionInfo.Substring(index);
                resultString = resultString.Replace("<Mandatory>", "");
                index = resultString.IndexOf("<");
                resultString = resultString.Substring(0, index);

                // Any value containing "true" in any case, such as "True", sets the flag; every
                // other value clears it.
                if (resultString.ToLower().IndexOf("true") != -1)
                    mandatory = true;
                else
                    mandatory = false;
                log.DebugFormat("Server mandatory version = {0}", mandatory);

                index = appVersionInfo.IndexOf("<RequiresDownload>");
                resultString = appVersionInfo.Substring(index);
                resultString = resultString.Replace("<RequiresDownload>", "");
                index = resultString.IndexOf("<");
                resultString = resultString.Substring(0, index);

                if (resultString.ToLower().IndexOf("true") != -1)
                    requiresDownload = true;
                else
                    requiresDownload = false;
                log.DebugFormat("Server requires download = {0}", requiresDownload);

                index = appVersionInfo.IndexOf("<IsZip>");
                resultString = appVersionInfo.Substring(index);
                resultString = resultString.Replace("<IsZip>", "");
                index = resultString.IndexOf("<");
                resultString = resultString.Substring(0, index);

                if (resultString.ToLower().IndexOf("true") != -1)
                    isZip = true;
                else
                    isZip = false;
                log.DebugFormat("Server file is zip = {0}", isZip);

                // FileSize is optional. When present, "-1" and empty keep the default, and a
                // non-numeric value makes long.Parse throw into the catch below.
                index = appVersionInfo.IndexOf("<FileSize>");
                if(index != -1)
                {
                    resultString = appVersionInfo.Substring(index);
                    resultString = resultString.Replace("<FileSize>", "");
                    index = resultString.IndexOf("<");
                    resultString = resultString.Substring(0, index);

                    if (!resultString.Equals("-1") && !resultString.Equals(""))
                        fileSize = long.Parse(resultString);
                }

                // Release notes are cut at the closing tag rather than at the next '<', so markup
                // inside the notes is kept for HtmlMessageForm.
                index = appVersionInfo.IndexOf("<ReleaseNotes>");
                if(index != -1)
                {
                    resultString = appVersionInfo.Substring(index);
                    resultString = resultString.Replace("<ReleaseNotes>", "");
                    index = resultString.IndexOf("</ReleaseNotes>");
                    resultString = resultString.Substring(0, index);

                    if (!resultString.Equals(""))
                        releaseNotes = resultString;
                }
            }
            catch (Exception e)
            {
                log.Error("Unable to connect to webservice; ", e);
            }
        }

        /// <summary>
        /// Runs the optional pre-update tool, downloads and installs through DownloadWorker, and
        /// shows the outcome to the user. It returns DownloadSuccess, or false on any exception.
        /// </summary>
        private bool UpdateApplication(Version newVersion, Version currentversion)
        {
            try
            {
                if (!string.IsNullOrEmpty(dorberix.Default.PreUpdateTool))
                {
                    new ApplicationRunner("PreUpdateTool", dorberix.Default.PreUpdateTool, dorberix.Default.PreUpdateToolArguments).Run(true, ProcessWindowStyle.Hidden);
                    pbProgress.PerformStep();
                    Application.DoEvents();
                }

                log.Debug("Downloading package");

                // The worker gets the installed version, appPath and the isZip and mandatory flags
                // set by GetServerAppInfo.
                DownloadWorker downloadWorker = new DownloadWorker(log, currentversion, appPath, isZip, mandatory);

                // The download runs on its own STA thread while the UI thread polls
                // downloadWorker.Working.
                var workerThread = new Thread(downloadWorker.StartDownload);
                // The thread is given a single-threaded apartment before Start, which is the only
                // point at which the apartment state can be set.
                workerThread.SetApartmentState(ApartmentState.STA);
                workerThread.Name = "AppDownLoadThread";

                // Start download thread
                workerThread.Start();

                // The empty loop after this spins until the thread is alive or has already
                // finished, before Working is polled.
                log.Debug("Starting worker thread...");
                while (!workerThread.IsAlive && !workerThread.Join(0));

                // Don't stop the dot animation until DONE!

                var numberOfDots = 0;
                lblStatus.Text = "Updating application";
                // The UI thread polls every 200 ms, pumping messages with DoEvents so the window
                // keeps repainting while the worker runs.
                while (downloadWorker.Working)
                {
                    pbProgress.PerformStep();

                    // Adds one dot per tick up to 20 dots, then resets the label text, giving a
                    // repeating animation.
                    if (numberOfDots != 20)
                    {
                        lblStatus.Text = lblStatus.Text + ".";
                        numberOfDots++;
                    }
                    else
                    {
                        lblStatus.Text = "Updating application";
                        numberOfDots = 0;
                    }

                    Application.DoEvents();
                    Thread.Sleep(200);
                    // The bar wraps back to 10 once full, so it keeps moving however long the
                    // download takes.
                    if (pbProgress.Value >= pbProgress.Maximum)
                    {
                        pbProgress.Value = 10;
                    }
                }

                if (!downloadWorker.DownloadSuccess)
                {
                    log.Error("Update application failed. Download success == false");

                    MessageBox.Show("Your application could not be updated, you are stil running " + currentversion, "Update failure", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                else
                {
                    pbProgress.PerformStep();
                    Application.DoEvents();
                    MessageBox.Show("Your application has been successfully updated, you are now running " + newVersion, "Application was updated", MessageBoxButtons.OK, MessageBoxIcon.Information);

                    if (!string.IsNullOrEmpty(dorberix.Default.PostUpdateTool))
                    {
                        new ApplicationRunner("PostUpdateTool", dorberix.Default.PostUpdateTool, dorberix.Default.PostUpdateToolArguments).Run(true, ProcessWindowStyle.Hidden);
                    }

                    pbProgress.PerformStep();
                    Application.DoEvents();

                    log.Debug("Package download complete");
                }
                // The same flag decides whether FrmMain_Shown relaunches the starter.
                return downloadWorker.DownloadSuccess;
            }

            catch (Exception e)
            {
                log.Error("Update application failed; " + e.ToString(), e);

                MessageBox.Show("Your application could not be updated, you are still running " + currentversion , "Update failure", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
        }

        /// <summary>
        /// Reads the "Path" value under the configured key in HKEY_LOCAL_MACHINE. It returns null
        /// when the setting is empty or the key is missing; the cast throws if the value is not a
        /// string.
        /// </summary>
        private string GetAppPath()
        {
            if (!string.IsNullOrEmpty(dorberix.Default.BaseRegistry))
            {
                var reg = Registry.LocalMachine.OpenSubKey(dorberix.Default.BaseRegistry);
                if (reg != null)
                    return (string)reg.GetValue("Path");
            }
            return null;
        }

        /// <summary>
        /// Returns a display name for the first configured process that is running, or null if none
        /// is. The setting is a comma-separated list of entries such as "abc (Display Name)", which
        /// gives "abc" to search for and "Display Name" to show.
        /// </summary>
        private string GetActiveProcessName()
        {
            var processNames = dorberix.Default.appprocessname.Split(',');
            var name = dorberix.Default.ProductName;

            var processes = Process.GetProcesses();
            for (var c = 0; c < processNames.Length; c++)
            {
                var regex = new Regex(@"([\w\.\s]+)\s*(\([\w\s\d]*\))*");

                string processName;
                var match = regex.Match(processNames[c]);
                // When an entry has no parenthesised part, group 2 is empty, so the fallback below
                // supplies the name.
                if (match.Groups.Count == 3)
                {
                    processName = match.Groups[1].Value.Trim();
                    name = match.Groups[2].Value.Replace("(", string.Empty);
                    name = name.Replace(")", string.Empty).Trim();
                }
                else
                {
                    processName = processNames[c];
                }

                if (string.IsNullOrEmpty(name))
                {
                    // An entry without a display name uses ProductName if it is first in the list,
                    // and otherwise its own process name.
                    name = c == 0 ? dorberix.Default.ProductName : processName;
                }    

                log.DebugFormat("Checking if the name of any running process contains '{0}' (name={1})", processName, name);
                // The match is a case-insensitive substring test, so "abc" also matches a running
                // "abcd".
                if (processes.Any(p => p.ProcessName.ToLower().Contains(processName.ToLower())))
                {
                    return name;
                }
            }
            return null;
        }


        private string ToString(Version version)
        {
            if (version == null)
                return "?";

            return string.Format("{0}.{1}.{2}", version.Major, version.Minor, version.Build);
        }

        /// <summary>
        /// Standard form disposal, which releases designer components only when disposing is true.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the layout and wires the Shown event that starts the whole flow. The progress
        /// maximum and the title set here are both replaced later, in FrmMain_Shown and in the
        /// constructor.
        /// </summary>
        private void InitializeComponent()
        {
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(FrmMain));
            pbProgress = new ProgressBar();
            lblStatus = new Label();
            pbLogo = new PictureBox();
            ((System.ComponentModel.ISupportInitialize)pbLogo).BeginInit();
            SuspendLayout();

            // pbProgress
            pbProgress.ForeColor = System.Drawing.Color.Red;
            pbProgress.Location = new System.Drawing.Point(12, 71);
            pbProgress.Maximum = 50;
            pbProgress.Name = "pbProgress";
            pbProgress.Size = new System.Drawing.Size(409, 23);
            pbProgress.TabIndex = 0;

            // lblStatus
            lblStatus.AutoSize = true;
            lblStatus.Location = new System.Drawing.Point(9, 55);
            lblStatus.Name = "lblStatus";
            lblStatus.Size = new System.Drawing.Size(109, 13);
            lblStatus.TabIndex = 1;
            lblStatus.Text = "Starting application....";

            // pbLogo
            pbLogo.Image = Resources.header;
            pbLogo.InitialImage = (System.Drawing.Image)resources.GetObject("pbLogo.InitialImage");
            pbLogo.Location = new System.Drawing.Point(12, 5);
            pbLogo.Name = "pbLogo";
            pbLogo.Size = new System.Drawing.Size(224, 47);
            pbLogo.TabIndex = 2;
            pbLogo.TabStop = false;

            // FrmMain
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = System.Drawing.Color.White;
            ClientSize = new System.Drawing.Size(433, 106);
            Controls.Add(pbLogo);
            Controls.Add(lblStatus);
            Controls.Add(pbProgress);
            Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FrmMain";
            ShowIcon = false;
            StartPosition = FormStartPosition.CenterScreen;
            Text = "ZenneNix Quotation Tool WebUpdater";
            Shown += new EventHandler(FrmMain_Shown);
            ((System.ComponentModel.ISupportInitialize)pbLogo).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
