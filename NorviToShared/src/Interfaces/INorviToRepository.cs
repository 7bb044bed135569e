/*
 * Local storage contract for stations and log records, used by StationManager and
 * LoggingDataManager. Stations are looked up both by local id and by RemoteId, the id the web
 * service assigns and expects, and StationManager chooses insert over update when
 * GetStationByRemoteIdAsync returns null.
 */
using NorviTo.Shared.Enumerations;
using NorviTo.Shared.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace NorviTo.Shared.Interfaces
{
    public interface INorviToRepository
    {
        /* Station Actions - Stations Table */
        Task<List<Station>> GetStationsAsync();
        Task<int> GetStationCountAsync();
        Task<Station> GetStationByIdAsync(int stationId);
        Task<Station> GetStationByRemoteIdAsync(int remoteId);
        Task<List<Station>> GetClosestStationsAsync(DeviceLocation location, int nearbyRadius);
        /// <summary>
        /// listSize defaults to 15 for each of the ranked price lists.
        /// </summary>
        Task<List<Station>> GetCheapestStationsAsync(int listSize = 15);
        Task<List<Station>> GetCheapestUKStationsAsync(int listSize = 15);
        Task<List<Station>> GetCheapestNonUKStationsAsync(int listSize = 15);
        Task<List<Station>> GetMostExpensiveStationsAsync(int listSize = 15);
        Task<List<Station>> GetMostExpensiveUKStationsAsync(int listSize = 15);
        Task<List<Station>> GetMostExpensiveNonUKStationsAsync(int listSize = 15);
        /// <summary>
        /// AddNewStation counts the local insert as successful only when this returns Added.
        /// </summary>
        Task<StationUpdateResult> InsertStationAsync(Station newStation);
        Task<StationUpdateResult> UpdateStationAsync(Station updatedStation);
        Task<StationUpdateResult> DeleteStationAsync(int remoteId);
        /// <summary>
        /// Takes the local id, not RemoteId; StationManager calls it only after the web service has
        /// accepted the price.
        /// </summary>
        Task<bool> UpdateStationPriceAsync(int stationId, decimal stationPrice);
        Task<bool> AddLogAsync(Log newLog);

        /* Log File Actions - Log Table */
        Task<List<Log>> GetAllLogsAsync();
        Task<List<Log>> GetLogsByType(LogType type);
        Task<List<Log>> GetErrorLogsAsync();
        Task<List<Log>> GetWarningLogsAsync();
        Task<List<Log>> GetInfoLogsAsync();
        Task<List<Log>> GetDebugLogsAsync();
        Task<List<Log>> GetSystemMessageLogsAsync();
        Task<bool> CleanUpLogsAsync(DateTime cutOffDate);
    }
}
