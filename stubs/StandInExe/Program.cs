// Stands in for the outside programs the product runs by path: VNExtConnector.exe (connector exporter),
// VNConfigUtils.exe (configuration utility) and MqSWDisc.exe (software scanner). A copy under each of those
// names appends "<time> <its file name> <arguments>" to standin-exe.log beside itself and to stdout, then exits 0.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace StandInExe
{
    static class Program
    {
        static int Main(string[] args)
        {
            string exe = Assembly.GetEntryAssembly().Location;
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + Path.GetFileName(exe) + " "
                + string.Join(" ", args.Select(a => a.Length == 0 || a.Contains(" ") ? "\"" + a + "\"" : a));
            Console.WriteLine(line);
            // Several copies may run at once; a busy log file is tried again.
            for (int i = 0; ; i++)
            {
                try
                {
                    File.AppendAllText(Path.Combine(Path.GetDirectoryName(exe), "standin-exe.log"), line + Environment.NewLine);
                    return 0;
                }
                catch (IOException) when (i < 20)
                {
                    Thread.Sleep(50);
                }
            }
        }
    }
}
