/*
 * Declares what a station manager offers: reading stations from local storage, syncing them with
 * the web service, and sending price changes and new stations to the server before storing them
 * locally. It also exposes two cached price thresholds; RefreshThresholds updates them, and the
 * price update and confirm calls run it even when the station is not found.
 */
using NorviTo.Shared.Enumerations;
using NorviTo.Shared.Models;
using NorviTo.Shared.Results;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace NorviTo.Shared.Interfaces
{
    public interface IStationManager
    {
        /// <summary>
        /// In StationManager this starts from the saved setting and takes the first value of any
        /// two-value threshold answer from the web service.
        /// </summary>
        decimal LowerThreshold { get; }

        decimal UpperThreshold { get; }

        Task<IList<Station>> GetStationsAsync();
        Task<Station> GetStationAsync(int stationId);
        /// <summary>
        /// The id here is the web service's RemoteId, not the local id used by GetStationAsync.
        /// </summary>
        Task<Station> GetStationByRemoteIdAsync(int stationId);
        Task RefreshStationListAsync();
        Task<bool> UpdateStationPriceAsync(int stationId, decimal newStationPrice);
        Task<IList<Station>> DownloadStationsAsync();
        Task<StationUpdateResult> UpdateStationAsync(Station updatedStation, bool refreshThresholds = false);
        Task<StationUpdateResult> InsertStationAsync(Station newStation, bool refreshThresholds = false);

        Task<bool> ConfirmStationPriceAsync(int stationId);
        Task<AddStationResult> AddNewStation(Station newStation);
        Task RefreshThresholds();
        Task<bool> CanConnectToWebserviceAsync();
        Task<IList<Station>> GetStationsByPostCodeAsync(string postcode);
        /// <summary>
        /// The current implementation always throws NotSupportedException.
        /// </summary>
        Task<IList<Station>> GetStationsInsideAreaAsync(double northEastLat, double northEastLng, double southWestLat, double southWestLng);
    }
}
