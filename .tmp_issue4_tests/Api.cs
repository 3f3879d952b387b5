using System; using System.Diagnostics; using System.IO; using System.Net; using System.Net.Sockets; using System.Threading;
namespace Tests {
    public sealed class StandInApi : IDisposable
    {
        public readonly string Data = Path.Combine(Path.GetTempPath(), "vn-api-" + Guid.NewGuid().ToString("N"));
        public readonly int Port;
        private readonly Process _server;

        public StandInApi()
        {
            string sample = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../stubs/StandInServer/sample-data"));
            foreach (string f in Directory.GetFiles(sample, "*", SearchOption.AllDirectories))
            {
                string to = Path.Combine(Data, f.Substring(sample.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(f, to);
            }
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            Port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            _server = Process.Start(new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "StandInServer.exe") + " --port " + Port + " --data " + Data) { UseShellExecute = false });
            for (int i = 0; ; i++)
            {
                try
                {
                    using (TcpClient c = new TcpClient("127.0.0.1", Port))
                        break;
                }
                catch (SocketException) when (i < 100)
                {
                    Thread.Sleep(100);
                }
            }
        }

        public string URL => "http://127.0.0.1:" + Port + "/";

        public void Dispose()
        {
            _server.Kill();
            _server.Dispose();
            Directory.Delete(Data, true);
        }
    }
}
