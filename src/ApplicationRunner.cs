using System;
using System.Diagnostics;
using log4net;
using Microsoft.Win32;

namespace DorbeRix
{
    // Starts a helper program: the first-usage tool, the pre- and post-update tools, or the
    // starter itself after an update.
    public class ApplicationRunner
    {
        static readonly ILog log = LogManager.GetLogger(typeof(ApplicationRunner));

        private readonly string name;
        private readonly string fileName;
        private readonly string arguments;

        public ApplicationRunner(string name, string fileName, string arguments)
        {
            this.name = name;
            this.fileName = fileName;
            this.arguments = arguments;
        }

        public bool Run(bool waitForExit, ProcessWindowStyle style)
        {
            log.InfoFormat("Starting {0} '{1} {2}'", name, fileName, arguments);
            try
            {
                var process = Process.Start(new ProcessStartInfo(fileName, arguments) { WindowStyle = style });
                if (waitForExit)
                    process.WaitForExit();
                return true;
            }
            catch (Exception e)
            {
                log.Error("Unable to execute " + name + "; " + fileName, e);
                return false;
            }
        }

        // Runs the tool unless the registry key (HKCU) records that it has run before. True when
        // it ran in this call.
        public bool RunOnce(string registryKey, bool waitForExit, ProcessWindowStyle style)
        {
            if (string.IsNullOrEmpty(fileName))
                return false;

            using (var key = Registry.CurrentUser.CreateSubKey(registryKey))
            {
                if (key.GetValue(name) != null)
                {
                    log.DebugFormat("{0} has run before", name);
                    return false;
                }
                if (!Run(waitForExit, style))
                    return false;
                key.SetValue(name, DateTime.Now.ToString("s"));
                return true;
            }
        }
    }
}
