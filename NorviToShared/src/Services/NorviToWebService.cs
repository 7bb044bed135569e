/*
 * Fetches the remote API's answers as strings through the injected IHttpClient and turns them into
 * models, results and plain values by parsing each one with XDocument and reading named child
 * elements. The only state is the client and the culture from the constructor, and no call depends
 * on another having run first. GetStationsResultAsync wraps GetStationsAsync so that a failure
 * comes back inside a result object rather than as a thrown exception. CanConnectToWebserviceAsync
 * sends the thresholds request only to test the connection and ignores what comes back.
 */
using NorviTo.Shared.Interfaces;
using NorviTo.Shared.Models;
using NorviTo.Shared.Results;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace NorviTo.Shared.Services
{
    /// <summary>
    /// Reads the NorviTo API's XML answers into the app's models. Numbers and dates in the answers
    /// are read with the culture given to the constructor; data that is not XML raises the
    /// XmlException that the update paths report.
    /// </summary>
    public class NorviToWebService : INorviToWebService
    {
        private IHttpClient _httpClient;
        private CultureInfo _culture;

        public NorviToWebService(IHttpClient httpClient, CultureInfo culture)
        {
            _httpClient = httpClient;
            _culture = culture;
        }

        public async Task<List<Station>> GetStationsAsync()
        {
            string response = await _httpClient.GetStations().ConfigureAwait(false);

            // <Stations><Station><Id/><Name/>...<LastUpdated/></Station>...</Stations>
            return (from x in XDocument.Parse(response).Root.Elements("Station") select new Station
            {
                // The elements read with .Value (Id, Latitude, Longitude, Price, LastUpdated) must
                // be present, or a NullReferenceException is thrown, which ends the whole list.
                // The (string) casts on Name, Road, PostCode and Carriageway give null when their
                // element is missing.
                RemoteId = int.Parse(x.Element("Id").Value, _culture),
                Name = (string)x.Element("Name"),
                Road = (string)x.Element("Road"),
                PostCode = (string)x.Element("PostCode"),
                Carriageway = (string)x.Element("Carriageway"),
                Latitude = double.Parse(x.Element("Latitude").Value, _culture),
                Longitude = double.Parse(x.Element("Longitude").Value, _culture),
                Price = decimal.Parse(x.Element("Price").Value, _culture),
                LastUpdated = DateTime.Parse(x.Element("LastUpdated").Value, _culture)
            }).ToList();
        }

        public async Task<NorviToWebServiceOperationResult<List<Station>>> GetStationsResultAsync()
        {
            var result = new NorviToWebServiceOperationResult<List<Station>>();
            try
            {
                // Success becomes true only after the fetch and parse both finish. Any exception
                // from either step skips it, so the result comes back with Success false and
                // Result never assigned.
                result.Result = await GetStationsAsync().ConfigureAwait(false);
                result.Success = true;
            }
            catch (Exception ex)
            {
                // The caller decides from the exception's type what to tell the user.
                result.Success = false;
                result.OperationException = ex;
            }
            return result;
        }

        public async Task<User> LoginAsync(string username, string hashedPassword)
        {
            // <User><MemberId/><Username/><SessionToken/></User>, or an empty <User /> when the
            // details don't match.
            XElement user = XDocument.Parse(await _httpClient.Login(username, hashedPassword).ConfigureAwait(false)).Root;
            // Only the presence of SessionToken is tested. A present but empty SessionToken
            // element still counts as a match, and MemberId is parsed only after this check
            // passes.
            if (user.Element("SessionToken") == null)
                return null;

            return new User
            {
                Username = (string)user.Element("Username"),
                MemberId = int.Parse(user.Element("MemberId").Value, _culture),
                HashedPassword = hashedPassword,
                SessionToken = (string)user.Element("SessionToken")
            };
        }

        public async Task<AddStationResult> AddNewStationAsync(int memberId, string sessionToken, Station newStation)
        {
            // The API answers the new station's remote id, or zero when it refuses the station.
            int remoteId = await _httpClient.AddStation(memberId, sessionToken, newStation).ConfigureAwait(false);
            // Example: an answer of 42 gives Successful true with StationRemoteId 42. An answer of
            // 0, or any negative number, gives Successful false and keeps that number as the id.
            return new AddStationResult() { Successful = remoteId > 0, StationRemoteId = remoteId };
        }

        public async Task<int> UpdateStationAsync(User updatingUser, Station station)
        {
            // Only the station's RemoteId and Price are sent, and the API's integer answer is
            // passed back unchanged.
            return await _httpClient.UpdateStation(updatingUser.MemberId, updatingUser.SessionToken, station.RemoteId, station.Price).ConfigureAwait(false);
        }

        public async Task<bool> UpdateStationPriceAsync(int memberId, string sessionToken, int stationId, decimal newStationPrice)
        {
            // This is the same request as UpdateStationAsync, but any answer above zero becomes
            // true, and zero or below becomes false.
            return await _httpClient.UpdateStation(memberId, sessionToken, stationId, newStationPrice).ConfigureAwait(false) > 0;
        }

        public async Task<RegistrationResult> RegisterUserAsync(string username, string emailAddress, string password)
        {
            // <Registration><Success/><Message/></Registration>
            XElement registration = XDocument.Parse(await _httpClient.Register(username, emailAddress, password).ConfigureAwait(false)).Root;
            return new RegistrationResult
            {
                Success = bool.Parse(registration.Element("Success").Value),
                Message = (string)registration.Element("Message")
            };
        }

        public async Task<decimal[]> GetPriceThresholdsAsync()
        {
            // <PriceThresholds><Lower/><Upper/></PriceThresholds>
            XElement thresholds = XDocument.Parse(await _httpClient.GetPriceThresholds().ConfigureAwait(false)).Root;
            // Index 0 holds Lower and index 1 holds Upper, so callers must read the array in that
            // order.
            return new decimal[] { decimal.Parse(thresholds.Element("Lower").Value, _culture), decimal.Parse(thresholds.Element("Upper").Value, _culture) };
        }

        /// <summary>
        /// A DeletedStations root with no Id children gives an empty list, not null.
        /// </summary>
        public async Task<List<int>> GetDeletedStationIdsAsync()
        {
            // <DeletedStations><Id/>...</DeletedStations>
            return (from x in XDocument.Parse(await _httpClient.GetDeletedStations().ConfigureAwait(false)).Root.Elements("Id") select int.Parse(x.Value, _culture)).ToList();
        }

        public async Task<bool> CanConnectToWebserviceAsync()
        {
            // The thresholds are the smallest answer the API gives.
            try
            {
                // The answer is neither parsed nor checked. Any successful reply counts as
                // connected, and only an exception from the request itself gives false.
                await _httpClient.GetPriceThresholds().ConfigureAwait(false);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
