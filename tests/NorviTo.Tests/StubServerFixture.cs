using NorviTo.StubServers;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace NorviTo.Tests
{
    /// <summary>
    /// Starts the stand-in servers once for the "StubServer" collection, on a free loopback port
    /// with a copy of the seed data in a temp folder, and points NORVITO_API_URL and
    /// NORVITO_PLACES_URL at it. Tests in the collection run one at a time, so a test may stop
    /// the server or drop a hotspot.txt into DataFolder as long as it puts things back.
    /// </summary>
    public class StubServerFixture : IDisposable
    {
        /// <summary>
        /// The seed users' password ("norvito123") as the app's Crypto hashes it.
        /// </summary>
        public const string PasswordHash = "844952d4ab045986fd1009ea10d5e194";

        public StubServer Server { get; } = new StubServer();
        public string DataFolder { get; } = Path.Combine(Path.GetTempPath(), "norvito-stub-" + Guid.NewGuid().ToString("N"));
        public string Url { get; }

        public StubServerFixture()
        {
            Directory.CreateDirectory(DataFolder);
            foreach (string file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "data")))
                File.Copy(file, Path.Combine(DataFolder, Path.GetFileName(file)));

            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            Server.Start(port, DataFolder);
            Url = "http://127.0.0.1:" + port;
            Environment.SetEnvironmentVariable("NORVITO_API_URL", Url);
            Environment.SetEnvironmentVariable("NORVITO_PLACES_URL", Url);
        }

        public void Dispose()
        {
            Server.Stop();
            Directory.Delete(DataFolder, true);
        }
    }

    [CollectionDefinition("StubServer")]
    public class StubServerCollection : ICollectionFixture<StubServerFixture>
    {
    }
}
