/*
 * Fetches the update package for the configured appid and writes it into the install folder,
 * either by unpacking each zip entry or by writing the bytes as the single configured executable.
 * Any file about to be overwritten is first renamed with a tick-stamped suffix. Working starts
 * true and is cleared in a finally block, so a poller sees the run end whether it succeeded or
 * threw. DownloadSuccess is set only after every file has been written.
 */
using System;
using System.IO;
using System.IO.Compression;
using DorbeRix.flqtservice;
using log4net;

namespace DorbeRix
{
    // Fetches the update package from the update service and installs it into the install
    // folder. StartDownload runs on its own thread while the UI thread polls Working.
    public class DownloadWorker
    {
        private readonly ILog log;
        private readonly Version currentversion;
        private readonly string appPath;
        private readonly bool isZip;
        private readonly bool mandatory;
        /// <summary>
        /// Volatile so that a thread polling Working sees the write made on the download thread
        /// without any locking.
        /// </summary>
        private volatile bool working = true;

        public DownloadWorker(ILog log, Version currentversion, string appPath, bool isZip, bool mandatory)
        {
            this.log = log;
            this.currentversion = currentversion;
            this.appPath = appPath;
            this.isZip = isZip;
            this.mandatory = mandatory;
        }

        public bool Working
        {
            get { return working; }
        }

        public bool DownloadSuccess { get; private set; }

        public void StartDownload()
        {
            try
            {
                log.InfoFormat("Downloading package to replace version {0} (mandatory={1}, zip={2})", currentversion, mandatory, isZip);
                var package = new ClientStarterServiceClient().getAppPackage(dorberix.Default.appid);
                if (isZip)
                {
                    using (var zip = new ZipArchive(new MemoryStream(package)))
                    {
                        foreach (var entry in zip.Entries)
                        {
                            var target = Path.Combine(appPath, entry.FullName);
                            // The folder is created before the empty-name check, so directory
                            // entries (FullName ending in a slash, Name empty) still get their
                            // folder and are then skipped.
                            Directory.CreateDirectory(Path.GetDirectoryName(target));
                            if (entry.Name.Length == 0)
                                continue;
                            MoveAside(target);
                            entry.ExtractToFile(target);
                        }
                    }
                }
                else
                {
                    var target = Path.Combine(appPath, dorberix.Default.exename);
                    MoveAside(target);
                    File.WriteAllBytes(target, package);
                }
                DownloadSuccess = true;
                log.InfoFormat("Package of {0} bytes installed in '{1}'", package.Length, appPath);
            }
            catch (Exception e)
            {
                log.Error("Download of the package failed", e);
            }
            finally
            {
                working = false;
            }
        }

        // A file in use, such as the running starter, can still be renamed. The next normal
        // start deletes the renamed files.
        private void MoveAside(string file)
        {
            // Ticks keep repeated updates from colliding: App.exe becomes
            // App.exe_CLIENTSTARTER_UPDATED_ followed by the current tick count.
            if (File.Exists(file))
                File.Move(file, file + "_CLIENTSTARTER_UPDATED_" + DateTime.Now.Ticks);
        }
    }
}
