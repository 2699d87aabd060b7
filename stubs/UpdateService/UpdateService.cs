// Stand-in for the update service, which is another program. It hosts the client starter's
// service contract over basicHttpBinding and serves a release folder with a subfolder for each
// appid: release.xml (the answer's fields, such as Version, Mandatory, RequiresDownload, IsZip),
// notes.html (the release notes, optional) and package (the update package, optional).
// Usage: UpdateService.exe <release folder> <address>
using System;
using System.IO;
using System.IO.Compression;
using System.ServiceModel;
using System.Text;
using System.Threading;
using DorbeRix.flqtservice;

namespace DorbeRix.Stubs
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class UpdateService : IClientStarterService
    {
        private readonly string releases;

        public UpdateService(string releases)
        {
            this.releases = releases;
        }

        public static ServiceHost Start(string releases, Uri address)
        {
            var host = new ServiceHost(new UpdateService(releases));
            host.AddServiceEndpoint(typeof(IClientStarterService), new BasicHttpBinding(), address);
            host.Open();
            return host;
        }

        // The answer is release.xml with FileSize (the package's length) and ReleaseNotes (the
        // HTML as it is) added before its closing tag, GZip-compressed.
        public byte[] getAppVersion(string appid, string version)
        {
            Console.WriteLine("getAppVersion({0}, '{1}')", appid, version);
            var release = Path.Combine(releases, appid, "release.xml");
            if (!File.Exists(release))
                return null;
            var xml = File.ReadAllText(release).Trim();
            var package = Path.Combine(releases, appid, "package");
            var notes = Path.Combine(releases, appid, "notes.html");
            var added = (File.Exists(package) ? "<FileSize>" + new FileInfo(package).Length + "</FileSize>" : "")
                + (File.Exists(notes) ? "<ReleaseNotes>" + File.ReadAllText(notes) + "</ReleaseNotes>" : "");
            var text = Encoding.UTF8.GetBytes(xml.Insert(xml.LastIndexOf("</"), added));
            var result = new MemoryStream();
            using (var gzip = new GZipStream(result, CompressionMode.Compress))
                gzip.Write(text, 0, text.Length);
            return result.ToArray();
        }

        public byte[] getAppPackage(string appid)
        {
            Console.WriteLine("getAppPackage({0})", appid);
            var package = Path.Combine(releases, appid, "package");
            return File.Exists(package) ? File.ReadAllBytes(package) : null;
        }

        static void Main(string[] args)
        {
            using (Start(args[0], new Uri(args[1])))
            {
                Console.WriteLine("Update service serving '{0}' at {1}", args[0], args[1]);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
