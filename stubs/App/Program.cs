// Stand-in for the application that the client starter launches, which is another program: it
// prints the version it is, its working folder and the arguments it got (each in brackets), and
// adds the same line to app.log beside itself.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace DorbeRix.Stubs
{
    static class Program
    {
        static void Main(string[] args)
        {
            var exe = Assembly.GetExecutingAssembly().Location;
            var line = string.Format("DorbeRixApp {0} in '{1}' with {2}", FileVersionInfo.GetVersionInfo(exe).FileVersion,
                Environment.CurrentDirectory, string.Join(" ", args.Select(a => "[" + a + "]")));
            Console.WriteLine(line);
            File.AppendAllText(Path.Combine(Path.GetDirectoryName(exe), "app.log"), line + Environment.NewLine);
        }
    }
}
