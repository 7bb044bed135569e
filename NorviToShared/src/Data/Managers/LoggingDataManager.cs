using NorviTo.Shared.Enumerations;
using NorviTo.Shared.Interfaces;
using NorviTo.Shared.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace NorviTo.Shared.Data.Managers
{
    /// <summary>
    /// Wraps the repository log calls so that read failures come back as null and add failures as
    /// false, rather than as exceptions.
    /// </summary>
    public class LoggingDataManager : ILoggingDataManager
    {
        INorviToRepository _repo;

        /// <summary>
        /// Creates a new instance of a LoggingDataManager class...
        /// </summary>
        /// <param name="repo"></param>
        public LoggingDataManager(INorviToRepository repo)
        {
            _repo = repo;
        }

        /// <summary>
        /// Used to add a new Log message to the database...
        /// </summary>
        /// <param name="newLog"></param>
        /// <returns></returns>
        public async Task<bool> AddLogAsync(Log newLog)
        {
            // Any exception from the repository is swallowed, and false is returned instead, so a
            // logging failure never breaks the station update that triggered it.
            try
            {
                // push the new log to the repo...
                await _repo.AddLogAsync(newLog);

                // return true for success...
                return true;
            }
            catch (Exception)
            {
                // return false for failure...
                return false;
            }
        }

        /// <summary>
        /// Used to add a specific log message if anything changed during an update...
        /// </summary>
        /// <param name="downloadedStation"></param>
        /// <param name="existingStation"></param>
        /// <returns></returns>
        public async Task AddStationUpdateLog(Station downloadedStation, Station existingStation)
        {
            // just return in there's nothing to work with...
            if (downloadedStation == null && existingStation == null)
                return;

            // default the message and type...
            string message = string.Empty;
            // Information acts as a "nothing to log" marker here: if no branch below replaces it,
            // the method returns without writing a log.
            LogType lType = LogType.Information;
            // A deleted station has no download to take a date from, so its action date falls back
            // to DateTime.MinValue.
            DateTime lActionDate = downloadedStation == null ? DateTime.MinValue : downloadedStation.LastUpdated;

            // first off, determine the type and generate the message
            // BASED on whether there is:
            // - an incoming or deleted station
            // - an updated station
            if (downloadedStation == null)
            {
                // if the incoming station is null, we are deleting the station locally...
                message = string.Format("Deleted - Last Price {0}", existingStation.Price == -1 ? "Unavailable" : existingStation.Price == 0 ? "Unknown" : existingStation.Price.ToString());
                // Price -1 means unavailable and 0 means unknown, so the message shows those words
                // instead of the number, for example "Deleted - Last Price Unknown".
                lType = LogType.StationDeleted;
            }
            else if (existingStation == null)
            {
                // if the existing station is null, then we are ADDING a station locally...
                message = string.Format("Added - Initial Price {0}", downloadedStation.Price == -1 ? "Unavailable" : downloadedStation.Price == 0 ? "Unknown" : downloadedStation.Price.ToString());
                // New stations use the same -1/0 wording, for example "Added - Initial Price
                // Unavailable".
                lType = LogType.StationAdded;
            }
            else
            {
                // if both stations have values, we are UPDATING them...
                if (downloadedStation.Price < 0)
                {
                    // Every negative price counts as unavailable here, not only -1, and this check
                    // runs before any comparison with the old price.
                    message = string.Format("LPG Currently Unavailable");
                    lType = LogType.LpgUnavailable;
                }
                else if (downloadedStation.Price == 0)
                {
                    // Zero is tested before the comparisons, so a drop from 0.65 to 0 is logged as
                    // PriceUnknown, never as PriceDecreased.
                    message = string.Format("Price Unknown");
                    lType = LogType.PriceUnknown;
                }
                else if (downloadedStation.Price > existingStation.Price)
                {
                    // A rise from 0 (unknown) or -1 (unavailable) is a reset, not a real increase,
                    // so it gets separate wording, for example "Price reset to 0.62 (previously
                    // Unknown)".
                    if (existingStation.Price > 0)
                        message = string.Format("Price increased from {0} to {1}", existingStation.Price, downloadedStation.Price);
                    else
                        message = string.Format("Price reset to {0} (previously {1})", downloadedStation.Price, existingStation.Price == 0 ? "Unknown" : "Unavailable");

                    // Resets are still stored with the PriceIncreased type.
                    lType = LogType.PriceIncreased;
                }
                else if (downloadedStation.Price < existingStation.Price)
                {
                    // The new price is known to be positive by this point, but the old price is
                    // also greater, so the message always shows two real prices.
                    message = string.Format("Price reduced from {0} to {1}", existingStation.Price, downloadedStation.Price);
                    lType = LogType.PriceDecreased;
                }
                else if (downloadedStation.Price == existingStation.Price)
                {
                    // An unchanged price is still logged, as a confirmation, so every update with
                    // a positive price produces a log entry.
                    message = string.Format("Price confirmed as {0}", existingStation.Price);
                    lType = LogType.PriceConfirmed;
                }
            }

            // if there's nothing to update, just return...
            if (lType == LogType.Information)
                return;

            // gather up the station name and location...
            int stationId = downloadedStation != null ? downloadedStation.RemoteId : existingStation.RemoteId;
            // The downloaded station wins whenever it exists; the existing station supplies these
            // details only when the log is for a deletion.
            string name = downloadedStation != null ? downloadedStation.Name : existingStation.Name;
            string road = downloadedStation != null ? downloadedStation.Road : existingStation.Road;
            string postCode = downloadedStation != null ? downloadedStation.PostCode : existingStation.PostCode;

            // create a new log and...
            Log newLog = new Log()
            {
                StationId = stationId,
                Message = string.Format("{0} {1} {2}", name, road, postCode),
                SubMessage = message,
                LogTypeId = (int)lType,
                LogDate = DateTime.Now,
                ActionDateTime = lActionDate
            };

            // ...save it...
            await AddLogAsync(newLog);
        }

        /// <summary>
        /// Used to  retrieve a complete list of ALL the logging messages currently in the database...
        /// Catches any exceptions and returns null...
        /// </summary>
        /// <returns></returns>
        public async Task<List<Log>> GetAllLogsAsync()
        {
            // Returns null on failure, so callers must check for null as well as for an empty
            // list.
            try
            {
                return await _repo.GetAllLogsAsync();
            }
            catch (Exception)
            {
                // Null means the read failed, as opposed to an empty list, which means there are
                // no logs.
                return null;
            }
        }

        /// <summary>
        /// Used to  retrieve a complete list of all ERRROR logging messages currently in the database...
        /// Catches any exceptions and returns null...
        /// </summary>
        /// <returns></returns>
        public async Task<List<Log>> GetErrorLogsAsync()
        {
            try
            {
                // Same null-on-failure rule as GetAllLogsAsync.
                return await _repo.GetErrorLogsAsync();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Used to  retrieve a complete list of all WARNING logging messages currently in the database...
        /// Catches any exceptions and returns null...
        /// </summary>
        /// <returns></returns>
        public async Task<List<Log>> GetWarningLogsAsync()
        {
            try
            {
                // Same null-on-failure rule as GetAllLogsAsync.
                return await _repo.GetWarningLogsAsync();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Used to  retrieve a complete list of all just INFORMATION logging messages currently in the database...
        /// Catches any exceptions and returns null...
        /// </summary>
        /// <returns></returns>
        public async Task<List<Log>> GetInfoLogsAsync()
        {
            try
            {
                // Same null-on-failure rule as GetAllLogsAsync.
                return await _repo.GetInfoLogsAsync();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Used to  retrieve a complete list of all DEBUG logging messages currently in the database...
        /// Catches any exceptions and returns null...
        /// </summary>
        /// <returns></returns>
        public async Task<List<Log>> GetDebugLogsAsync()
        {
            try
            {
                // Same null-on-failure rule as GetAllLogsAsync.
                return await _repo.GetDebugLogsAsync();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Used to clear out any log records older than the cut off date...
        /// </summary>
        /// <param name="cutOffDate"></param>
        /// <returns></returns>
        public async Task CleanUpLogs(DateTime cutOffDate)
        {
            // call the repo clean up method...
            await _repo.CleanUpLogsAsync(cutOffDate);
        }
    }
}
