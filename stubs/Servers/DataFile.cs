using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace NorviTo.StubServers
{
    /// <summary>
    /// Reads and writes the stand-in servers' JSON data files (camel-case names).
    /// </summary>
    public static class DataFile
    {
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions(JsonSerializerDefaults.Web) { WriteIndented = true };

        public static T Read<T>(string folder, string name)
        {
            return JsonSerializer.Deserialize<T>(File.ReadAllText(Path.Combine(folder, name)), Options);
        }

        public static void Write<T>(string folder, string name, T value)
        {
            File.WriteAllText(Path.Combine(folder, name), JsonSerializer.Serialize(value, Options));
        }
    }

    /// <summary>
    /// A member in users.json; the password is kept as the MD5 hash the app sends.
    /// </summary>
    public class UserRecord
    {
        public int MemberId { get; set; }
        public string Username { get; set; }
        public string Email { get; set; }
        public string PasswordHash { get; set; }
        public List<string> SessionTokens { get; set; } = new List<string>();
    }

    /// <summary>
    /// A station in stations.json; a deleted station stays in the file with Deleted set.
    /// </summary>
    public class StationRecord
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string Road { get; set; }
        public string PostCode { get; set; }
        public string Carriageway { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public decimal Price { get; set; }
        public System.DateTime LastUpdated { get; set; }
        public bool Deleted { get; set; }
    }

    /// <summary>
    /// A place in places.json, with its Google place types and position.
    /// </summary>
    public class PlaceRecord
    {
        public string PlaceId { get; set; }
        public string Name { get; set; }
        public string Vicinity { get; set; }
        public string FormattedAddress { get; set; }
        public List<string> Types { get; set; } = new List<string>();
        public double Lat { get; set; }
        public double Lng { get; set; }
    }
}
