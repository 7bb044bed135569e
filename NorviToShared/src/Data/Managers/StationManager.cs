using NorviTo.Shared.Enumerations;
using NorviTo.Shared.Interfaces;
using NorviTo.Shared.Models;
using NorviTo.Shared.Results;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace NorviTo.Shared.Data.Managers
{
    /// <summary>
    /// Coordinates the local repository and the web service for stations, and caches the two price
    /// thresholds used to colour markers.
    /// </summary>
    public class StationManager : IStationManager
    {
        private INorviToRepository _repo;
        private INorviToWebService _webservice;

        /// <summary>
        /// Seeded from settings in the constructor, then overwritten whenever the web service
        /// returns a valid pair of thresholds.
        /// </summary>
        decimal _lowerThreshold;
        public decimal LowerThreshold
        {
            get { return _lowerThreshold; }
        }

        decimal _upperThreshold;
        public decimal UpperThreshold
        {
            get { return _upperThreshold; }
        }

        ISettings _settings;

        // used as a public event for notifications of the update being completed...
        public event EventHandler StationUpdateCompleted = delegate { };

        /// <summary>
        /// Used to create a new StationManager with the injected Repository and webservice classes...
        /// </summary>
        /// <param name="repo"></param>
        /// <param name="webservice"></param>
        public StationManager(INorviToRepository repo, INorviToWebService webservice, ISettings settings)
        {
            _repo = repo;

            _webservice = webservice;

            _settings = settings;

            // The thresholds start from the values saved in settings, so markers can be coloured
            // before any download has happened.
            _lowerThreshold = _settings.YellowThreshold;
            _upperThreshold = _settings.RedThreshold;
        }

        /// <summary>
        /// Used to  retrieve a complete list of the stations and their details...
        /// </summary>
        /// <returns></returns>
        public async Task<IList<Station>> GetStationsAsync()
        {
            try
            {
                return await _repo.GetStationsAsync();

            }
            catch (Exception)
            {
                // The rethrow keeps the original stack trace; wrapping this would change which
                // exception type callers receive.
                throw;
            }
        }

        /// <summary>
        /// Used to retrieve a single station and its details...
        /// </summary>
        /// <returns></returns>
        public async Task<Station> GetStationAsync(int stationId)
        {
            try
            {
                return await _repo.GetStationByIdAsync(stationId);
            }
            catch (Exception)
            {
                throw;
            }
        }

        public async Task<Station> GetStationByRemoteIdAsync(int stationId)
        {
            try
            {
                // The lookup is by the web service's id, not the local id.
                return await _repo.GetStationByRemoteIdAsync(stationId);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Used to refresh the existing list of stations in the local database...
        /// </summary>
        /// <returns></returns>
        public async Task RefreshStationListAsync()
        {
            // get a list of the latest stations from the webservice...
            IList<Station> downloadedStations = await DownloadStationsAsync().ConfigureAwait(false);

            // itterate through the downloaded list...
            foreach (Station station in downloadedStations)
            {
                // check if the station is NEW or EXISTING...
                if (await _repo.GetStationByRemoteIdAsync(station.RemoteId).ConfigureAwait(false) == null)
                {
                    // if it's a NEW station, add it...
                    await InsertStationAsync(station, false).ConfigureAwait(false);
                }
                else
                {
                    // if the station already exists, update it...
                    await UpdateStationAsync(station, false).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Used to force an update of the station price by an end user...
        /// </summary>
        /// <param name="stationId"></param>
        /// <param name="stationPrice"></param>
        /// <returns></returns>
        public async Task<bool> UpdateStationPriceAsync(int stationId, decimal newStationPrice)
        {
            // The web service is updated first, and the local price is written only if it accepts
            // the change, so the local store never holds a price the server rejected.
            try
            {
                bool outcome = false;

                // get reference to station...
                Station updatedStation = await _repo.GetStationByIdAsync(stationId);

                // make sure it's confirmed...
                if (updatedStation != null)
                {
                    // This changes only the in-memory copy; nothing is saved until both the web
                    // service and the repository calls succeed.
                    updatedStation.Price = newStationPrice;

                    // LoggedInUser must be set before this call; with no signed-in user, reading
                    // it throws and the exception propagates.
                    bool webserviceResult = await _webservice.UpdateStationPriceAsync(_settings.LoggedInUser.MemberId, _settings.LoggedInUser.SessionToken, updatedStation.RemoteId, updatedStation.Price);

                    bool repositoryResult = false;

                    if (webserviceResult)
                    {
                        // update the local database...
                        repositoryResult = await _repo.UpdateStationPriceAsync(stationId, updatedStation.Price);
                    }

                    // True only when both the remote and the local updates succeed; false also
                    // covers the case where the station is not found.
                    outcome = webserviceResult && repositoryResult;
                }

                // refresh the price thresholds...
                await RefreshThresholds();

                // return the final result...
                return outcome;
            }
            catch (Exception)
            {
                throw;
            }
        }

        public async Task<bool> ConfirmStationPriceAsync(int stationId)
        {
            try
            {
                // Confirming a price re-sends the current price unchanged, so the server can
                // record that the price was checked.
                bool outcome = false;

                Station confirmedStation = await _repo.GetStationByIdAsync(stationId);

                if (confirmedStation != null)
                {
                    // Sends RemoteId to the web service, but the local update below uses the local
                    // stationId.
                    bool webserviceResult = await _webservice.UpdateStationPriceAsync(_settings.LoggedInUser.MemberId, _settings.LoggedInUser.SessionToken, confirmedStation.RemoteId, confirmedStation.Price);
                    bool repositoryResult = false;

                    if (webserviceResult)
                        repositoryResult = await _repo.UpdateStationPriceAsync(stationId, confirmedStation.Price);

                    outcome = webserviceResult && repositoryResult;
                }

                // refresh the price thresholds...
                await RefreshThresholds();

                // return the final result...
                return outcome;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Used to  download the latest list of stations for any updates...
        /// </summary>
        /// <returns></returns>
        public async Task<IList<Station>> DownloadStationsAsync()
        {
            // The failure is wrapped in a new exception, so callers see a generic Exception whose
            // InnerException holds the cause.
            try
            {
                // download the list of stations via the webservice...
                return await _webservice.GetStationsAsync();
            }
            catch (Exception ex)
            {
                // if there is an error throw an exception...
                throw new Exception("NorviToWebService.GetStationsAsync failed", ex);
            }
        }

        /// <summary>
        /// Used to  update a local station with the details provided...
        /// </summary>
        /// <param name="updatedStation"></param>
        /// <returns></returns>
        public async Task<StationUpdateResult> UpdateStationAsync(Station updatedStation, bool refreshThresholds = false)
        {
            // Thresholds are refreshed before the save, so if the refresh throws, the station is
            // never updated.
            try
            {
                // refresh the thresholds...
                if (refreshThresholds)
                    await RefreshThresholds();

                // update the Station...
                return await _repo.UpdateStationAsync(updatedStation);
            }
            catch (Exception ex)
            {
                throw new Exception("Exception thrown in NorviToRepository.UpdateStationAsync", ex);
            }
        }

        /// <summary>
        /// Used to add a location station to the list of local stations...
        /// </summary>
        /// <param name="newStation"></param>
        /// <returns></returns>
        public async Task<StationUpdateResult> InsertStationAsync(Station newStation, bool refreshThresholds = false)
        {
            // Unlike UpdateStationAsync, failures here are returned as StationUpdateResult.Error
            // and never thrown.
            try
            {
                // refresh the thresholds...
                if (refreshThresholds)
                    await RefreshThresholds();

                // insert the Station...
                return await _repo.InsertStationAsync(newStation);
            }
            catch (Exception)
            {
                return StationUpdateResult.Error;
            }
        }

        /// <summary>
        /// Used to get the latest price threshold values to determine which stations to highlight...
        /// </summary>
        /// <returns></returns>
        public async Task RefreshThresholds()
        {
            // Any answer that is not exactly two values leaves both the cached and the saved
            // thresholds unchanged.
            try
            {
                // local reference to the threshold array...
                decimal[] thresholds = await _webservice.GetPriceThresholdsAsync();

                // we should have an array of 2 prices - lower then upper...
                if (thresholds != null && thresholds.Length == 2)
                {
                    // The field and the setting are assigned together, so the next StationManager
                    // created from settings starts with the same values.
                    _settings.YellowThreshold = _lowerThreshold = thresholds[0];
                    _settings.RedThreshold = _upperThreshold = thresholds[1];
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Used to retrieve information about whether or not the webservice is available...
        /// </summary>
        /// <returns></returns>
        public async Task<bool> CanConnectToWebserviceAsync()
        {
            // return the webservice connectivity result...
            return await _webservice.CanConnectToWebserviceAsync();
        }

        /// <summary>
        /// Used to retrieve an IList collection of stations for a given postcode prefix...
        /// </summary>
        /// <param name="postcode"></param>
        /// <returns></returns>
        public async Task<IList<Station>> GetStationsByPostCodeAsync(string postcode)
        {
            // create a list of stations - start by collecting all from the datebase...
            try
            {
                // Loads every station and keeps only exact matches, so a partial postcode or a
                // prefix finds nothing.
                return (await _repo.GetStationsAsync().ConfigureAwait(false)).Where(x => x.PostCode == postcode).ToList();
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Always throws, so callers must not rely on this method for area queries.
        /// </summary>
        public Task<IList<Station>> GetStationsInsideAreaAsync(double northEastLat, double northEastLng, double southWestLat, double southWestLng)
        {
            throw new NotSupportedException();
        }

        public async Task<AddStationResult> AddNewStation(Station newStation)
        {
            try
            {
                // first up - add the station via the webservice...
                AddStationResult webserviceResult = await _webservice.AddNewStationAsync(_settings.LoggedInUser.MemberId, _settings.LoggedInUser.SessionToken, newStation);

                bool repositoryResult = false;

                // The station is stored locally only after the server accepts it, because the
                // local record needs the RemoteId the server assigns.
                if (webserviceResult.Successful)
                {
                    // fill in the remoteId from the result...
                    newStation.RemoteId = webserviceResult.StationRemoteId;

                    // stamp the lastUpdated with the current time...
                    newStation.LastUpdated = DateTime.Now;

                    // next on the success, add it to the local database...
                    repositoryResult = await _repo.InsertStationAsync(newStation) == StationUpdateResult.Added;
                }

                // The RemoteId is returned even if the local insert fails, so a caller can still
                // tell that the server-side add went through.
                return new AddStationResult() { Successful = webserviceResult.Successful && repositoryResult, StationRemoteId = webserviceResult.StationRemoteId };
            }
            catch (Exception)
            {
                // pass the exception back...
                throw;
            }
        }
    }
}
