using System;
using System.IO;
using System.Threading;

namespace NorviTo.StubServers
{
    /// <summary>
    /// Starts the stand-in NorviTo API and Google Places servers on 127.0.0.1.
    /// Usage: NorviTo.StubServers PORT [DATA_FOLDER]; the data folder defaults to the data copied
    /// beside the program. Point NORVITO_API_URL and NORVITO_PLACES_URL at http://127.0.0.1:PORT.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port;
            if (args.Length < 1 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("Usage: NorviTo.StubServers PORT [DATA_FOLDER]");
                return 2;
            }

            string dataFolder = Path.GetFullPath(args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "data"));
            var server = new StubServer { Log = Console.Out };
            server.Start(port, dataFolder);
            Console.WriteLine("Serving the NorviTo API and Google Places on http://127.0.0.1:{0} from {1}; Ctrl+C stops.", port, dataFolder);

            var stopped = new ManualResetEventSlim();
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stopped.Set(); };
            stopped.Wait();
            server.Stop();
            return 0;
        }
    }
}
