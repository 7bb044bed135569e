using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace NorviTo.StubServers
{
    /// <summary>
    /// Stands in for the NorviTo API. Answers are XML (numbers and dates written the en-GB way),
    /// except version-info (JSON from version.json) and the add and price calls, which answer the
    /// station's id as plain text, or 0 when refused. The write calls need the member id and a
    /// session token that login issued to that member.
    /// </summary>
    public class NorviToApi
    {
        private static readonly CultureInfo EnGb = CultureInfo.GetCultureInfo("en-GB");
        private string _folder;

        public NorviToApi(string dataFolder)
        {
            _folder = dataFolder;
        }

        /// <summary>
        /// Checks the name and the password hash; a match gets a new session token.
        /// </summary>
        public StubResponse Login(string username, string passwordHash)
        {
            var users = DataFile.Read<List<UserRecord>>(_folder, "users.json");
            var user = users.FirstOrDefault(u => string.Equals(u.Username, username, StringComparison.OrdinalIgnoreCase)
                && string.Equals(u.PasswordHash, passwordHash, StringComparison.OrdinalIgnoreCase));
            if (user == null)
                return Xml(new XElement("User"));

            string token = Guid.NewGuid().ToString("N");
            user.SessionTokens.Add(token);
            DataFile.Write(_folder, "users.json", users);
            return Xml(new XElement("User", new XElement("MemberId", user.MemberId), new XElement("Username", user.Username), new XElement("SessionToken", token)));
        }

        /// <summary>
        /// Adds a member unless a field is empty or the name is taken; the password is stored as
        /// sent (the app sends its MD5 hash).
        /// </summary>
        public StubResponse Register(string username, string email, string passwordHash)
        {
            var users = DataFile.Read<List<UserRecord>>(_folder, "users.json");
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(passwordHash))
                return Registration(false, "Username, email address and password are required");
            if (users.Any(u => string.Equals(u.Username, username, StringComparison.OrdinalIgnoreCase)))
                return Registration(false, "That username is already taken");

            users.Add(new UserRecord { MemberId = users.Select(u => u.MemberId).DefaultIfEmpty(0).Max() + 1, Username = username, Email = email, PasswordHash = passwordHash });
            DataFile.Write(_folder, "users.json", users);
            return Registration(true, "Registration successful, you can now log in");
        }

        public StubResponse Stations()
        {
            var stations = DataFile.Read<List<StationRecord>>(_folder, "stations.json");
            return Xml(new XElement("Stations", from s in stations where !s.Deleted select new XElement("Station",
                new XElement("Id", s.Id),
                new XElement("Name", s.Name),
                new XElement("Road", s.Road),
                new XElement("PostCode", s.PostCode),
                new XElement("Carriageway", s.Carriageway),
                new XElement("Latitude", s.Latitude.ToString(EnGb)),
                new XElement("Longitude", s.Longitude.ToString(EnGb)),
                new XElement("Price", s.Price.ToString(EnGb)),
                new XElement("LastUpdated", s.LastUpdated.ToString("dd/MM/yyyy HH:mm:ss", EnGb)))));
        }

        public StubResponse DeletedStations()
        {
            var stations = DataFile.Read<List<StationRecord>>(_folder, "stations.json");
            return Xml(new XElement("DeletedStations", from s in stations where s.Deleted select new XElement("Id", s.Id)));
        }

        /// <summary>
        /// From the current prices of the stations not deleted, in order: Lower is the price a
        /// third of the way up the list, Upper the one two thirds up (both 0 with no prices).
        /// </summary>
        public StubResponse PriceThresholds()
        {
            var prices = DataFile.Read<List<StationRecord>>(_folder, "stations.json").Where(s => !s.Deleted && s.Price > 0).Select(s => s.Price).OrderBy(p => p).ToList();
            decimal lower = prices.Count == 0 ? 0 : prices[prices.Count / 3];
            decimal upper = prices.Count == 0 ? 0 : prices[prices.Count * 2 / 3];
            return Xml(new XElement("PriceThresholds", new XElement("Lower", lower.ToString(EnGb)), new XElement("Upper", upper.ToString(EnGb))));
        }

        /// <summary>
        /// Adds the station with the next id and the current date.
        /// </summary>
        public StubResponse AddStation(NameValueCollection form)
        {
            double latitude, longitude;
            decimal price;
            if (Member(form) == null || string.IsNullOrWhiteSpace(form["name"])
                || !double.TryParse(form["latitude"], NumberStyles.Float, EnGb, out latitude)
                || !double.TryParse(form["longitude"], NumberStyles.Float, EnGb, out longitude)
                || !decimal.TryParse(form["price"], NumberStyles.Number, EnGb, out price))
                return Text(0);

            var stations = DataFile.Read<List<StationRecord>>(_folder, "stations.json");
            var station = new StationRecord
            {
                Id = stations.Select(s => s.Id).DefaultIfEmpty(0).Max() + 1,
                Name = form["name"],
                Road = form["road"] ?? string.Empty,
                PostCode = form["postCode"] ?? string.Empty,
                Carriageway = form["carriageway"] ?? string.Empty,
                Latitude = latitude,
                Longitude = longitude,
                Price = price,
                LastUpdated = DateTime.Now
            };
            stations.Add(station);
            DataFile.Write(_folder, "stations.json", stations);
            return Text(station.Id);
        }

        /// <summary>
        /// Sets (or, with the same price, confirms) a station's price and stamps the date.
        /// </summary>
        public StubResponse UpdatePrice(NameValueCollection form)
        {
            int stationId;
            decimal price;
            var stations = DataFile.Read<List<StationRecord>>(_folder, "stations.json");
            if (Member(form) == null || !int.TryParse(form["stationId"], out stationId) || !decimal.TryParse(form["price"], NumberStyles.Number, EnGb, out price) || price <= 0)
                return Text(0);

            var station = stations.FirstOrDefault(s => s.Id == stationId && !s.Deleted);
            if (station == null)
                return Text(0);

            station.Price = price;
            station.LastUpdated = DateTime.Now;
            DataFile.Write(_folder, "stations.json", stations);
            return Text(station.Id);
        }

        public StubResponse VersionInfo()
        {
            return new StubResponse(200, "application/json", File.ReadAllText(Path.Combine(_folder, "version.json")));
        }

        /// <summary>
        /// The member whose id and session token the form carries, or null.
        /// </summary>
        private UserRecord Member(NameValueCollection form)
        {
            int memberId;
            if (!int.TryParse(form["memberId"], out memberId) || string.IsNullOrEmpty(form["sessionToken"]))
                return null;
            return DataFile.Read<List<UserRecord>>(_folder, "users.json").FirstOrDefault(u => u.MemberId == memberId && u.SessionTokens.Contains(form["sessionToken"]));
        }

        private static StubResponse Registration(bool success, string message)
        {
            return Xml(new XElement("Registration", new XElement("Success", success), new XElement("Message", message)));
        }

        private static StubResponse Xml(XElement root)
        {
            return new StubResponse(200, "application/xml", root.ToString());
        }

        private static StubResponse Text(int value)
        {
            return new StubResponse(200, "text/plain", value.ToString(CultureInfo.InvariantCulture));
        }
    }
}
