/*
 * xUnit tests drive the starter from end to end. Each test's constructor points the reloaded
 * settings at a fresh temp install folder and its own registry key; Serve optionally starts the
 * update service on the client's configured endpoint; the form runs on its own STA thread or as a
 * separate process. Results are read from app.log lines, files in the install folder, and private
 * FrmMain members reached by reflection. Dispose closes the service and removes the registry trees
 * and the folder, and the assembly attribute keeps tests serial because they share settings,
 * registry keys and the build folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using DorbeRix.flqtservice;
using DorbeRix.Stubs;
using log4net;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DorbeRix.Tests
{
    // Each test gets its own install folder (HKLM\<BaseRegistry> "Path") holding the stand-in
    // application 1.0.0, and a release folder for the update service stand-in. Without Serve the
    // service is down.
    public class StarterTests : IDisposable
    {
        /// <summary>
        /// Parent of every test's key; Dispose deletes this whole tree in both HKLM and HKCU, so
        /// per-test subkeys written in either hive go with it.
        /// </summary>
        const string TestKey = @"SOFTWARE\DorbeRixTests";
        static readonly string bin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// A new GUID-named temp folder for each instance; xUnit creates one instance per test, so
        /// no two tests share an install folder.
        /// </summary>
        readonly string install = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        readonly string release;
        ServiceHost service;

        public StarterTests()
        {
            // Reload discards values an earlier test set, since the settings object is one shared
            // instance in the process.
            dorberix.Default.Reload();
            // Named after the install folder, for example SOFTWARE\DorbeRixTests\<guid>, which
            // keeps registry state per test too.
            var key = TestKey + @"\" + Path.GetFileName(install);
            dorberix.Default["BaseRegistry"] = key;
            dorberix.Default["FirstUsageToolRegistryKey"] = key;
            Registry.LocalMachine.CreateSubKey(key).SetValue("Path", install);
            File.Copy(Path.Combine(bin, "DorbeRixApp.exe"), Path.Combine(install, "DorbeRixApp.exe"));
            // Placed inside the install folder so Dispose removes it; the service is later given
            // its parent, which holds one subfolder per appid.
            release = Directory.CreateDirectory(Path.Combine(install, "releases", dorberix.Default.appid)).FullName;
        }

        public void Dispose()
        {
            if (service != null)
                service.Close();
            // The false argument keeps a missing tree from throwing, for example when nothing was
            // written under HKCU.
            Registry.LocalMachine.DeleteSubKeyTree(TestKey, false);
            Registry.CurrentUser.DeleteSubKeyTree(TestKey, false);
            Directory.Delete(install, true);
        }

        void Serve(string versionXml, byte[] package = null, string notes = null)
        {
            File.WriteAllText(Path.Combine(release, "release.xml"), versionXml);
            if (package != null)
                File.WriteAllBytes(Path.Combine(release, "package"), package);
            if (notes != null)
                File.WriteAllText(Path.Combine(release, "notes.html"), notes);
            // The host listens on the very address the generated client proxy is configured for,
            // so the starter reaches it with no extra settings.
            service = UpdateService.Start(Path.GetDirectoryName(release), new ClientStarterServiceClient().Endpoint.Address.Uri);
        }

        static string Release(string version, string more = "")
        {
            // Defaults to a non-mandatory, auto-updatable zip release; tests change fields with
            // string Replace or append elements through more.
            return "<AppVersion><Version>" + version + "</Version><Mandatory>false</Mandatory><RequiresDownload>false</RequiresDownload><IsZip>true</IsZip>" + more + "</AppVersion>";
        }

        // FrmMain names its thread, so each form gets a new one; a dialog that nobody answers
        // fails the test. Under mono, a service call from a thread with the WinForms
        // synchronization context now and then never returns once the process has called the
        // service before (the starter calls it once a run), so the tests' forms go without one.
        static void OnNewThread(Action<FrmMain> test, params string[] args)
        {
            // An unhandled exception on the form's thread would end the whole process, so it is
            // caught here and rethrown on the test thread.
            Exception error = null;
            var thread = new Thread(() =>
            {
                try
                {
                    WindowsFormsSynchronizationContext.AutoInstall = false;
                    test(new FrmMain(args));
                }
                catch (Exception e)
                {
                    error = e;
                }
            });
            // WinForms forms and the WebBrowser control need a single-threaded apartment.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            Assert.True(thread.Join(30000), "the starter did not finish");
            if (error != null)
                throw new Exception("on the form's thread", error);
        }

        // Runs FrmMain as Program.Main does.
        static void Start(params string[] args)
        {
            // Application.Run is the test action, so the form shows and runs its message loop
            // until it closes itself.
            OnNewThread(Application.Run, args);
        }

        // Runs ClientStarter.exe from the build folder, which then is the starter's folder.
        static void RunProgram(params string[] args)
        {
            // Arguments are joined with spaces and not quoted, so each one passed here must be
            // free of spaces.
            var program = Process.Start(Path.Combine(bin, "ClientStarter.exe"), string.Join(" ", args));
            Assert.True(program.WaitForExit(30000), "the starter did not finish");
        }

        // The lines that the stand-in application wrote, once there are as many as expected.
        static string[] AppLog(string folder, int lines = 1)
        {
            var file = Path.Combine(folder, "app.log");
            // Polls up to 100 times at 100 ms, about 10 seconds, because the application runs in
            // another process; after that the file is read anyway, and a missing file throws.
            for (var i = 0; i < 100 && (!File.Exists(file) || File.ReadAllLines(file).Length < lines); i++)
                Thread.Sleep(100);
            return File.ReadAllLines(file);
        }

        static object Call(FrmMain form, string method, params object[] args)
        {
            // A wrong name makes GetMethod return null, so the Invoke call fails with a
            // NullReferenceException.
            return typeof(FrmMain).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, args);
        }

        static object Field(FrmMain form, string field)
        {
            return typeof(FrmMain).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        [Fact]
        public void Start_ShowsTitledSplashAndLogs()
        {
            // The first check only constructs the form; the second runs the real executable so
            // that its own log4net configuration writes the log, deleted first so only this run's
            // lines can match.
            OnNewThread(form => Assert.Equal("DorbeRix Web Updater", form.Text));
            File.Delete(Path.Combine(bin, "ClientStarter.log"));
            RunProgram("x");
            Assert.Contains("Starting client starter 'x'", File.ReadAllText(Path.Combine(bin, "ClientStarter.log")));
        }

        [Fact]
        public void Start_RemovesUpdateLeftoversButNotOnRestart()
        {
            // The numeric suffix has the same form as the tick stamp MoveAside adds.
            var leftover = Path.Combine(bin, "Old.exe_CLIENTSTARTER_UPDATED_1");
            File.WriteAllText(leftover, "");
            File.Delete(Path.Combine(bin, "app.log"));
            // The restart run gets this test process's id and must keep the leftover while still
            // passing on arg; the plain run after it must delete the leftover.
            RunProgram("/updaterestart=" + Process.GetCurrentProcess().Id, "arg");
            Assert.True(File.Exists(leftover));
            Assert.EndsWith("with [arg]", AppLog(bin)[0]);
            RunProgram();
            Assert.False(File.Exists(leftover));
        }

        [Fact]
        public void Start_RunsApplicationOfRegistryInstallFolder_WhenServiceIsDown()
        {
            // No Serve call, so the version check cannot reach the service and the application
            // must still start from the registered folder.
            Start();
            Assert.StartsWith("DorbeRixApp 1.0.0.0", AppLog(install)[0]);
        }

        [Fact]
        public void Start_ForwardsQuotedArgumentsInWorkingDirectory()
        {
            // Points the working directory away from the install folder, so the logged path shows
            // which folder the application started in.
            dorberix.Default["ExeWorkingDirectory"] = release;
            // The space in "a b" must survive as one argument, which the bracketed output checks.
            Start("a b", "c");
            Assert.EndsWith("in '" + release + "' with [a b] [c]", AppLog(install)[0]);
        }

        [Fact]
        public void Start_MissingApplicationIsLoggedNotThrown()
        {
            dorberix.Default["exename"] = "Missing.exe";
            Start();
            // Absence cannot be polled for, so the test waits a fixed second before checking.
            Thread.Sleep(1000);
            Assert.False(File.Exists(Path.Combine(install, "app.log")));
        }

        [Fact]
        public void FirstUsageTool_RunsOnceInsteadOfApplication()
        {
            // The tool is the application itself with a marker argument, so app.log shows which
            // program ran each time.
            dorberix.Default["FirstUsageTool"] = Path.Combine(install, "DorbeRixApp.exe");
            dorberix.Default["FirstUsageToolArguments"] = "/firstusage";
            Start("x");
            Assert.EndsWith("with [/firstusage]", AppLog(install)[0]);
            // The second start must skip the tool and pass x through; AppLog waits until the
            // second line exists.
            Start("x");
            Assert.EndsWith("with [x]", AppLog(install, 2)[1]);
        }

        [Fact]
        public void VersionCheck_SameVersionStartsApplicationWithoutOffer()
        {
            // Same version as installed: no offer may appear, since an open dialog would hold the
            // thread until the 30-second limit.
            Serve(Release("1.0.0"));
            Start();
            Assert.StartsWith("DorbeRixApp 1.0.0.0", AppLog(install)[0]);
        }

        [Fact]
        public void VersionCheck_WithoutVersionFile_GetsEveryField()
        {
            // Mandatory is written as True, capitalised, and a ten-byte package and notes are
            // served, so every field gets a value, FileSize being 10.
            Serve(Release("2.0.0").Replace("<Mandatory>false", "<Mandatory>True"), new byte[10], "<b>New</b>");
            OnNewThread(form =>
            {
                // The null is wrapped in an array; null passed alone to a params parameter would
                // make the argument array itself null.
                Call(form, "GetServerAppInfo", new object[] { null });
                Assert.Equal("2.0.0", Field(form, "versionString"));
                Assert.Equal(true, Field(form, "mandatory"));
                Assert.Equal(true, Field(form, "isZip"));
                Assert.Equal(10L, Field(form, "fileSize"));
                Assert.Equal("<b>New</b>", Field(form, "releaseNotes"));
            });
        }

        /// <summary>
        /// Cases: empty RequiresDownload and IsZip elements; the same plus FileSize -1 and empty
        /// notes; and no Version. All expect fileSize -1 and null notes, and mandatory true only
        /// where Version is present.
        /// </summary>
        [Theory]
        [InlineData("<AppVersion><Version>2.0.0</Version><Mandatory>true</Mandatory><RequiresDownload/><IsZip/></AppVersion>", "2.0.0")]
        [InlineData("<AppVersion><Version>2.0.0</Version><Mandatory>true</Mandatory><RequiresDownload/><IsZip/><FileSize>-1</FileSize><ReleaseNotes></ReleaseNotes></AppVersion>", "2.0.0")]
        [InlineData("<AppVersion><Mandatory>true</Mandatory><RequiresDownload/><IsZip/></AppVersion>", null)]
        public void VersionCheck_KeepsDefaultsForMissingFields(string answer, string version)
        {
            Serve(answer);
            OnNewThread(form =>
            {
                Call(form, "GetServerAppInfo", new Version(1, 0));
                Assert.Equal(version, Field(form, "versionString"));
                Assert.Equal(version != null, Field(form, "mandatory"));
                Assert.Equal(-1L, Field(form, "fileSize"));
                Assert.Null(Field(form, "releaseNotes"));
            });
        }

        // A mandatory offer without release notes is a MessageBox; the user cancels it.
        [Theory]
        [InlineData("false")]
        [InlineData("true")]
        public void MandatoryUpdate_CancelledClosesWithoutStartingApplication(string requiresDownload)
        {
            Serve(Release("2.0.0").Replace("<Mandatory>false", "<Mandatory>true").Replace("<RequiresDownload>false", "<RequiresDownload>" + requiresDownload));
            OnNewThread(form =>
            {
                // A WinForms timer ticks on the form's own thread every 500 ms and cancels any
                // open form other than the starter's, answering whichever offer dialog is shown.
                var answer = new System.Windows.Forms.Timer { Interval = 500, Enabled = true };
                answer.Tick += (s, e) => Application.OpenForms.Cast<Form>().Where(f => f != form).ToList().ForEach(f => f.DialogResult = DialogResult.Cancel);
                Application.Run(form);
            });
            // Gives an application that was wrongly started time to write its log before the
            // check.
            Thread.Sleep(1000);
            Assert.False(File.Exists(Path.Combine(install, "app.log")));
        }

        [Fact]
        public void RunningApplication_IsFoundInProcessNameList()
        {
            // Entries are comma-separated, each with an optional name in parentheses; this
            // process's name in upper case checks that matching ignores case and returns the
            // bracketed name.
            dorberix.Default["appprocessname"] = "NoSuchProcess, " + Process.GetCurrentProcess().ProcessName.ToUpper() + " (Running App)";
            OnNewThread(form =>
            {
                Assert.Equal("Running App", Call(form, "GetActiveProcessName"));
                // With no running match left, the second call must return null.
                dorberix.Default["appprocessname"] = "NoSuchProcess";
                Assert.Null(Call(form, "GetActiveProcessName"));
            });
        }

        DownloadWorker Download(bool isZip)
        {
            // Runs the download on the test thread itself; Working must be true before and false
            // after, as the finally block clears it.
            var worker = new DownloadWorker(LogManager.GetLogger(GetType()), new Version(1, 0), install, isZip, false);
            Assert.True(worker.Working);
            worker.StartDownload();
            Assert.False(worker.Working);
            return worker;
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Download_InstallsPackageAndSetsReplacedFileAside(bool isZip)
        {
            var package = new MemoryStream();
            if (isZip)
            {
                // The archive is disposed before ToArray so its central directory gets written; a
                // disposed MemoryStream still allows ToArray.
                using (var zip = new ZipArchive(package, ZipArchiveMode.Create))
                using (var entry = zip.CreateEntry("DorbeRixApp.exe").Open())
                    entry.Write(Encoding.UTF8.GetBytes("new"), 0, 3);
            }
            else
                package.Write(Encoding.UTF8.GetBytes("new"), 0, 3);
            Serve(Release("2.0.0"), package.ToArray());
            Assert.True(Download(isZip).DownloadSuccess);
            Assert.Equal("new", File.ReadAllText(Path.Combine(install, "DorbeRixApp.exe")));
            // Exactly one renamed copy: the original executable, set aside before the new bytes
            // were written.
            Assert.Single(Directory.GetFiles(install, "DorbeRixApp.exe_CLIENTSTARTER_UPDATED_*"));
        }

        [Fact]
        public void Download_FailureLeavesApplicationAsItIs()
        {
            // Without Serve the package call fails; the "MZ" executable header shows the original
            // file is untouched, and nothing was renamed.
            Assert.False(Download(true).DownloadSuccess);
            Assert.StartsWith("MZ", File.ReadAllText(Path.Combine(install, "DorbeRixApp.exe")));
            Assert.Empty(Directory.GetFiles(install, "*_CLIENTSTARTER_UPDATED_*"));
        }
    }
}
