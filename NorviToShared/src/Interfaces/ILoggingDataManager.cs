/*
 * Logging contract implemented by LoggingDataManager; its getters return null on repository
 * failure, and AddStationUpdateLog writes nothing when both stations are null.
 */
using NorviTo.Shared.Models;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace NorviTo.Shared.Interfaces
{
    public interface ILoggingDataManager
    {
        Task<bool> AddLogAsync(Log newLog);
        Task AddStationUpdateLog(Station downloadedStation, Station existingStation);
        Task CleanUpLogs(DateTime cutOffDate);
        Task<List<Log>> GetAllLogsAsync();
        Task<List<Log>> GetDebugLogsAsync();
        Task<List<Log>> GetErrorLogsAsync();
        Task<List<Log>> GetInfoLogsAsync();
        Task<List<Log>> GetWarningLogsAsync();
    }
}
