/*
 * Queries the Places web API for stations near a point and for one place's details, turning the
 * JSON responses into PlaceItem objects. Both methods build their URL from a format constant plus
 * the base address in PlacesUrl, send a GET through one static HttpClient shared by all instances,
 * and parse the body as a JObject. Every exception reaches the caller, as each catch rethrows it
 * unchanged.
 */
using NorviTo.Shared.Interfaces;
using NorviTo.Shared.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace NorviTo.Shared.Services
{
    public class GoogleWebService : IGoogleWebService
    {
        /// <summary>
        /// Placeholders are {0} latitude, {1} longitude and {2} base address; the search is limited
        /// to an 8000 metre radius and places of type gas_station.
        /// </summary>
        private const string PLACES_SEARCH_URL = "{2}/maps/api/place/nearbysearch/json?key=YOUR_GOOGLE_API_KEY&location={0},{1}&radius=8000&type=gas_station";
        /// <summary>
        /// Placeholders are {0} place id and {1} base address.
        /// </summary>
        private const string PLACE_DETAILS_URL = "{1}/maps/api/place/details/json?key=YOUR_GOOGLE_API_KEY&placeid={0}";
        private static HttpClient _httpClient = new HttpClient();
        // The Places address comes from the NORVITO_PLACES_URL setting, read on each call.
        private static string PlacesUrl => Environment.GetEnvironmentVariable("NORVITO_PLACES_URL") ?? "https://maps.googleapis.com";

        public async Task<IEnumerable<PlaceItem>> GetNearbyStations(double latitude, double longitude)
        {
            List<PlaceItem> results = new List<PlaceItem>();
            try
            {
                var request = string.Format(PLACES_SEARCH_URL, latitude, longitude, PlacesUrl);
                string responseString = await (await _httpClient.GetAsync(new Uri(request)).ConfigureAwait(false)).Content.ReadAsStringAsync().ConfigureAwait(false);
                JObject responseObject = (JObject)JsonConvert.DeserializeObject(responseString);
                // Only an "OK" status, compared case-insensitively via ToUpper, fills results; any
                // other status returns the empty list. A missing "status" key throws
                // NullReferenceException.
                if (responseObject["status"].ToString().ToUpper() == "OK")
                {
                    // Each result's vicinity becomes Address and geometry.location lat/lng are
                    // parsed as doubles; a result lacking any of these keys throws and ends the
                    // whole call.
                    results = (from x in responseObject["results"] select new PlaceItem
                    {
                        Name = x["name"].ToString(),
                        Address = x["vicinity"].ToString(),
                        Latitude = double.Parse(x["geometry"]["location"]["lat"].ToString()),
                        Longitude = double.Parse(x["geometry"]["location"]["lng"].ToString()),
                        PlaceId = x["place_id"].ToString()
                    }).ToList();
                }
            }
            catch (Exception)
            {
                throw;
            }
            return results;
        }   

        public async Task<PlaceItem> GetPlaceById(string placeId)
        {
            string request = string.Format(PLACE_DETAILS_URL, placeId, PlacesUrl);
            PlaceItem result = null;
            try
            {
                string responseString = await (await _httpClient.GetAsync(new Uri(request)).ConfigureAwait(false)).Content.ReadAsStringAsync().ConfigureAwait(false);
                // The status is not read here; if "result" or a nested key is absent, ToString on
                // the null token throws, so no partial item is returned.
                JObject responseObject = (JObject)JsonConvert.DeserializeObject(responseString);
                result = new PlaceItem
                {
                    Name = responseObject["result"]["name"].ToString(),
                    Address = responseObject["result"]["formatted_address"].ToString(),
                    Latitude = double.Parse(responseObject["result"]["geometry"]["location"]["lat"].ToString()),
                    Longitude = double.Parse(responseObject["result"]["geometry"]["location"]["lng"].ToString())
                };
            }
            catch (Exception)
            {
                throw;
            }

            return result;
        }
    }
}
