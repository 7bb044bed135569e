using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;

namespace NorviTo.StubServers
{
    /// <summary>
    /// Stands in for the servers the app calls: the NorviTo API and the Google Places web service,
    /// served together on one loopback port. Its state is in the data folder and is read on each
    /// request, so a tester can edit it between two calls. Requests are answered one at a time.
    /// </summary>
    public class StubServer
    {
        private HttpListener _listener;
        private Thread _thread;

        public int Port { get; private set; }
        public string DataFolder { get; private set; }

        /// <summary>
        /// Each answered request is written here when set (the console program sets it).
        /// </summary>
        public TextWriter Log { get; set; }

        public void Start(int port, string dataFolder)
        {
            Port = port;
            DataFolder = dataFolder;
            var listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", port));
            listener.Start();
            _listener = listener;
            _thread = new Thread(() => Serve(listener)) { IsBackground = true };
            _thread.Start();
        }

        public void Stop()
        {
            _listener?.Close();
            _thread?.Join();
            _listener = null;
            _thread = null;
        }

        private void Serve(HttpListener listener)
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    // Stop closes the listener, which ends the wait.
                    return;
                }

                StubResponse response;
                try
                {
                    response = Answer(context.Request);
                }
                catch (Exception ex)
                {
                    response = new StubResponse(500, "text/plain", ex.Message);
                }

                Log?.WriteLine("{0} {1} -> {2}", context.Request.HttpMethod, context.Request.Url.PathAndQuery, response.Status);
                try
                {
                    context.Response.StatusCode = response.Status;
                    if (response.Location != null)
                        context.Response.RedirectLocation = response.Location;
                    byte[] body = Encoding.UTF8.GetBytes(response.Body ?? string.Empty);
                    context.Response.ContentType = response.ContentType;
                    context.Response.ContentLength64 = body.Length;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
                catch (Exception)
                {
                    // The client went away; nothing to answer.
                }
            }
        }

        private StubResponse Answer(HttpListenerRequest request)
        {
            // A Wifi hotspot's login page: while data/hotspot.txt exists, every request is
            // redirected to the address it holds.
            string hotspot = Path.Combine(DataFolder, "hotspot.txt");
            if (File.Exists(hotspot))
                return new StubResponse(302, "text/plain", string.Empty) { Location = File.ReadAllText(hotspot).Trim() };

            NameValueCollection form = new NameValueCollection();
            if (request.HasEntityBody)
            {
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                    form = HttpUtility.ParseQueryString(reader.ReadToEnd());
            }

            var api = new NorviToApi(DataFolder);
            var places = new PlacesApi(DataFolder);
            switch (request.HttpMethod + " " + request.Url.AbsolutePath)
            {
                case "POST /api/login":
                    return api.Login(form["username"], form["password"]);
                case "POST /api/register":
                    return api.Register(form["username"], form["email"], form["password"]);
                case "GET /api/stations":
                    return api.Stations();
                case "GET /api/stations/deleted":
                    return api.DeletedStations();
                case "GET /api/price-thresholds":
                    return api.PriceThresholds();
                case "POST /api/stations/add":
                    return api.AddStation(form);
                case "POST /api/stations/price":
                    return api.UpdatePrice(form);
                case "GET /api/version-info":
                    return api.VersionInfo();
                case "GET /maps/api/place/nearbysearch/json":
                    return places.NearbySearch(request.QueryString["location"], request.QueryString["radius"], request.QueryString["type"]);
                case "GET /maps/api/place/details/json":
                    return places.Details(request.QueryString["placeid"]);
                default:
                    return new StubResponse(404, "text/plain", "Not found");
            }
        }
    }

    /// <summary>
    /// One answer: status, content type, body and, for a redirect, its target.
    /// </summary>
    public class StubResponse
    {
        public int Status { get; private set; }
        public string ContentType { get; private set; }
        public string Body { get; private set; }
        public string Location { get; set; }

        public StubResponse(int status, string contentType, string body)
        {
            Status = status;
            ContentType = contentType;
            Body = body;
        }
    }
}
