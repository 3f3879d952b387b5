using System;
using System.Diagnostics;
using System.IO;
using MqCenCore;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// A fresh install in a temp folder (VN_INSTALL_DIR), set up by the product's own setup.
    /// </summary>
    public sealed class TestInstall : IDisposable
    {
        public string Root { get; private set; }

        public TestInstall(bool setup = true)
        {
            Root = Path.Combine(Path.GetTempPath(), "vn-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Root);
            Environment.SetEnvironmentVariable("VN_INSTALL_DIR", Root);
            if (setup)
                new ApplicationSetup().ForceSetup();
        }

        /// <summary>
        /// A trusted session on this install, as the programs open it.
        /// </summary>
        public MqCensusSessionCore Open()
        {
            MqCensusSessionCore session = new MqCensusSessionCore();
            VNLogonInfoFile logon = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
            Assert.True(session.OpenTrustedSession(logon.User, logon.CenSessionFile, "<test>"));
            return session;
        }

        public string Log(string program)
        {
            string file = Path.Combine(Root, "Logs", program + ".log");
            return File.Exists(file) ? File.ReadAllText(file) : "";
        }

        /// <summary>
        /// Runs a program of the build under Mono with this install, and waits for it.
        /// </summary>
        public Process Start(string exe, string args = "")
        {
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe) + "\" " + args) { UseShellExecute = false };
            psi.EnvironmentVariables["VN_INSTALL_DIR"] = Root;
            return Process.Start(psi);
        }

        public void Run(string exe, string args = "")
        {
            using (Process p = Start(exe, args))
                Assert.True(p.WaitForExit(120000), exe + " did not end");
        }

        /// <summary>
        /// A loopback port that nothing listens on.
        /// </summary>
        public static int FreePort()
        {
            System.Net.Sockets.TcpListener l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            l.Start();
            int port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>
        /// Starts the stand-in server on a free loopback port with the data of this folder, and waits until it listens.
        /// </summary>
        public static Process StandInServer(string data, out int port)
        {
            port = FreePort();
            Process server = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "StandInServer.exe") + "\" --port " + port + " --data \"" + data + "\"") { UseShellExecute = false });
            for (int i = 0; ; i++, System.Threading.Thread.Sleep(100))
            {
                try
                {
                    using (new System.Net.Sockets.TcpClient("127.0.0.1", port))
                        return server;
                }
                catch (System.Net.Sockets.SocketException) when (i < 100)
                {
                }
            }
        }

        /// <summary>
        /// Runs one of the repository's scripts/ and checks that it succeeds.
        /// </summary>
        public static void Script(string name, string args)
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "scripts", name)))
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            using (Process p = Process.Start(new ProcessStartInfo("bash", Path.Combine(dir, "scripts", name) + " " + args) { UseShellExecute = false }))
            {
                Assert.True(p.WaitForExit(180000), name + " did not end");
                Assert.Equal(0, p.ExitCode);
            }
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("VN_INSTALL_DIR", null);
            try
            {
                Directory.Delete(Root, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
