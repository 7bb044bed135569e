/*
 * Answers nearby-search and details requests from places.json; unlike the Google Places web
 * service, it checks no API key, puts no cap on the radius, orders nearby results by distance
 * rather than prominence, and returns them all on one page with no next-page token.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace NorviTo.StubServers
{
    /// <summary>
    /// Stands in for the Google Places web service: nearby search and place details, in the JSON
    /// shape Google answers with, from places.json.
    /// </summary>
    public class PlacesApi
    {
        private string _folder;

        public PlacesApi(string dataFolder)
        {
            _folder = dataFolder;
        }

        /// <summary>
        /// Keeps the places of the asked type (any type when none is asked) within the radius in
        /// metres of "lat,lng", nearest first; ZERO_RESULTS when none is left.
        /// </summary>
        public StubResponse NearbySearch(string location, string radius, string type)
        {
            string[] point = (location ?? string.Empty).Split(',');
            double latitude, longitude, metres;
            if (point.Length != 2 || !double.TryParse(point[0], NumberStyles.Float, CultureInfo.InvariantCulture, out latitude)
                || !double.TryParse(point[1], NumberStyles.Float, CultureInfo.InvariantCulture, out longitude)
                || !double.TryParse(radius, NumberStyles.Float, CultureInfo.InvariantCulture, out metres))
                return Json(new { status = "INVALID_REQUEST", results = new object[0] });

            var results = (from p in DataFile.Read<List<PlaceRecord>>(_folder, "places.json")
                           let distance = Distance(latitude, longitude, p.Lat, p.Lng)
                           where distance <= metres && (string.IsNullOrEmpty(type) || p.Types.Contains(type))
                           orderby distance
                           select new { place_id = p.PlaceId, name = p.Name, vicinity = p.Vicinity, types = p.Types, geometry = Geometry(p) }).ToList();
            return Json(new { status = results.Count == 0 ? "ZERO_RESULTS" : "OK", results = results });
        }

        public StubResponse Details(string placeId)
        {
            var place = DataFile.Read<List<PlaceRecord>>(_folder, "places.json").FirstOrDefault(p => p.PlaceId == placeId);
            if (place == null)
                return Json(new { status = "NOT_FOUND" });
            return Json(new { status = "OK", result = new { place_id = place.PlaceId, name = place.Name, formatted_address = place.FormattedAddress, types = place.Types, geometry = Geometry(place) } });
        }

        private static object Geometry(PlaceRecord place)
        {
            return new { location = new { lat = place.Lat, lng = place.Lng } };
        }

        /// <summary>
        /// Great-circle distance in metres (haversine).
        /// </summary>
        private static double Distance(double lat1, double lng1, double lat2, double lng2)
        {
            double dLat = (lat2 - lat1) * Math.PI / 180, dLng = (lng2 - lng1) * Math.PI / 180;
            double a = Math.Pow(Math.Sin(dLat / 2), 2) + Math.Cos(lat1 * Math.PI / 180) * Math.Cos(lat2 * Math.PI / 180) * Math.Pow(Math.Sin(dLng / 2), 2);
            return 6371000 * 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
        }

        private static StubResponse Json(object value)
        {
            return new StubResponse(200, "application/json", JsonSerializer.Serialize(value));
        }
    }
}
