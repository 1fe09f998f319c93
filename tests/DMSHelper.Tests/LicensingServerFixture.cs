using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;

namespace DMSHelper.Tests
{
    /// <summary>
    /// Runs the licensing service's stand-in (stubs/LicensingServer) in the test process, on a free
    /// port of 127.0.0.1.
    /// </summary>
    public class LicensingServerFixture
    {
        public string Url { get; }

        public static int FreePort()
        {
            // Port 0 lets the system choose a free port. The listener stops at once, so the port
            // is free but not held, and another process could take it before the server binds.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public LicensingServerFixture()
        {
            int port = FreePort();
            Url = $"http://127.0.0.1:{port}";

            var entryPoint = Assembly.Load("LicensingServer").EntryPoint;
            var args = new[] { "--urls", Url, "--Logging:LogLevel:Default=Warning" };
            // The thread is a background thread, so the blocking app.Run inside the entry point
            // does not keep the test process alive.
            new Thread(() => entryPoint.Invoke(null, new object[] { args })) { IsBackground = true }.Start();
            // The first 100 failed connects are each followed by a 100 ms sleep, about 10 s in
            // all. The 101st failure's SocketException escapes the constructor and fails the
            // tests.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    using var client = new TcpClient();
                    client.Connect(IPAddress.Loopback, port);
                    return;
                }
                catch (SocketException) when (attempt < 100)
                {
                    Thread.Sleep(100);
                }
            }
        }
    }
}
