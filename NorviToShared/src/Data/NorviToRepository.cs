/*
 * Stores and queries fuel-station and log records in a local SQLite database through one lazily
 * opened async connection that every method shares. The constructor creates the Station and Log
 * tables and blocks until that finishes, so every later query finds them. The cheapest and
 * most-expensive queries filter stations by positive price and a 60-day freshness window. Their UK
 * and non-UK variants then test each row against a fixed boundary polygon in memory. Station
 * writes match rows by RemoteId and report outcomes as StationUpdateResult values. Log queries
 * filter on LogTypeId.
 */
using SQLite;
using System;
using System.Collections.Generic;
using System.Linq;
using NorviTo.Shared.Models;
using System.Threading.Tasks;
using NorviTo.Shared.Enumerations;
using NorviTo.Shared.Interfaces;

namespace NorviTo.Shared.Data
{
    public class NorviToRepository : INorviToRepository
    {
        /// <summary>
        /// Null until the Connection property first runs; after that the same instance serves every
        /// query, insert, update and delete.
        /// </summary>
        SQLiteAsyncConnection dbConn;
        string _dbPath;

        /// <summary>
        /// Opens the connection on first access using the path stored by the constructor. The
        /// constructor sets _dbPath before its first access, so the path is never null here unless
        /// null was passed in.
        /// </summary>
        private SQLiteAsyncConnection Connection
        {
            get
            {
                if (dbConn == null)
                {
                    dbConn = new SQLiteAsyncConnection(_dbPath, true);
                }
                return dbConn;
            }
        }

        /// <summary>
        /// Closed ring of latitude/longitude vertices. The first point is repeated as the last, and
        /// IsUKStation relies on that by skipping the final entry when it counts vertices.
        /// </summary>
        private List<MapPosition> _ukBoundary = new List<MapPosition>
        {
            new MapPosition {Latitude = 49.823809085132496, Longitude = -10.8544921875 },
            new MapPosition {Latitude = 59.478568831926395, Longitude = -10.8544921875 },
            new MapPosition {Latitude = 59.478568831926395, Longitude =    2.021484375000000},
            new MapPosition {Latitude = 51.400000000000000, Longitude =    2.021484375000000},
            new MapPosition {Latitude = 48.900000000000000, Longitude =    0.000000000000000},
            new MapPosition {Latitude = 49.823809085132496, Longitude = -10.8544921875 }
        };

        /// <summary>
        /// Calling Wait() on the table-creation tasks makes construction synchronous. A failure
        /// surfaces here, typically wrapped in an AggregateException, rather than on a later query.
        /// </summary>
        public NorviToRepository(string dbPath)
        {
            _dbPath = dbPath;

            // Create the tables if they don't exist.
            try
            {
                // The table creation is waited for, so a query issued straight after construction
                // finds the tables.
                Connection.CreateTableAsync<Station>().Wait();
                Connection.CreateTableAsync<Log>().Wait();
            }
            catch (Exception e)
            {
                throw;
            }
        }

        /// <summary>
        ///    Gets a list of all stations in the database
        /// </summary>
        /// <returns>A List of Station objects</returns>
        public async Task<List<Station>> GetStationsAsync()
        {
            try
            {
                // Loads every station row into memory; an empty table yields an empty list rather
                // than null.
                return await Connection.Table<Station>().ToListAsync();
            }
            catch (Exception e)
            {
                throw;
            }
        }

        /// <summary>
        ///    Gets a count of the number of stations in the database
        /// </summary>
        /// <returns>integer</returns>
        public async Task<int> GetStationCountAsync()
        {
            try
            {
                // The count runs in SQL, so no station rows are loaded.
                return await Connection.Table<Station>().CountAsync();
            }
            catch (Exception e)
            {
                throw;
            }
        }

        /// <summary>
        ///    Gets a single station by its local id.
        /// </summary>
        /// <param name="stationId">The local station id.</param>
        /// <returns>A Station object</returns>
        public async Task<Station> GetStationByIdAsync(int stationId)
        {
            try
            {
                // Matches on LocalId, not RemoteId, and returns null when no row matches.
                return await Connection.Table<Station>().Where(s => s.LocalId == stationId).FirstOrDefaultAsync();
            }
            catch (Exception e)
            {
                throw;
            }
        }

        /// <summary>
        ///    Gets the stations from the database within a radius of a given location
        /// </summary>
        /// <param name="location">The location of the device</param>
        /// <param name="nearbyRadius">The radius to search within</param>
        /// <returns>A List of Station objects</returns>
        public async Task<List<Station>> GetClosestStationsAsync(DeviceLocation location, int nearbyRadius)
        {
            // The radius is scaled by a fixed factor into degrees and applied equally to latitude
            // and longitude, so the search area is a square box rather than a circle. For example,
            // nearbyRadius 10 gives R ≈ 0.1449, and a device at latitude 52.0 searches latitudes
            // 51.855 to 52.145.
            try
            {
                // we have to fudge the radius with a as there are no SQL functions available to calculate distance
                double R = nearbyRadius * 0.0144927536231884;

                // Min/Max latitude and longitude of the device
                double maxLat = location.Latitude + R;
                double minLat = location.Latitude - R;
                double maxLng = location.Longitude + R;
                double minLng = location.Longitude - R;

                // The comparisons are strict, so a station lying exactly on a box edge is
                // excluded. Zero or a negative radius therefore returns no stations.
                return await Connection.Table<Station>().Where(
                    s => s.Latitude < maxLat
                    && s.Latitude > minLat
                    && s.Longitude < maxLng
                    && s.Longitude > minLng
                    ).ToListAsync();
            }
            catch (Exception e)
            {
                throw;
            }
        }

        /// <summary>
        /// Gets x cheapest stations from the database
        /// </summary>
        /// <param name="listSize">The number of results to return</param>
        /// <returns>A List of Station objects</returns>
        public async Task<List<Station>> GetCheapestStationsAsync(int listSize = 15)
        {
            try
            {
                // The cutoff uses local time, so only stations whose LastUpdated is later than 60
                // days before now qualify.
                DateTime threshold = DateTime.Now.AddDays(-60);

                // Filtering, ordering and limiting all run in SQL. A price of zero or less is
                // treated as unknown and left out. If fewer rows qualify, the list is shorter than
                // listSize.
                return await Connection.Table<Station>()
                .Where(s => s.Price > 0 && s.LastUpdated > threshold)
                .OrderBy(s => s.Price)
                .Take(listSize)
                .ToListAsync();
            }
            catch (Exception e)
            {
                throw;
            }
        }

        public async Task<List<Station>> GetCheapestUKStationsAsync(int listSize = 15)
        {
            try
            {
                DateTime threshold = DateTime.Now.AddDays(-60);

                // IsUKStation cannot be translated to SQL. The price and date filter therefore
                // runs in the database, every matching row is loaded, and the polygon test,
                // ordering and Take are applied in memory.
                return (await Connection.Table<Station>()
                .Where(s => s.Price > 0 && s.LastUpdated > threshold)
                .ToListAsync())
                .Where(s => IsUKStation(s.Latitude, s.Longitude))
                .OrderBy(s => s.Price)
                .Take(listSize)
                .ToList();
            }
            catch (Exception e)
            {
                throw;
            }
        }

        public async Task<List<Station>> GetCheapestNonUKStationsAsync(int listSize = 15)
        {
            try
            {
                DateTime threshold = DateTime.Now.AddDays(-60);

                // Same as the UK variant with the polygon test negated, so any station outside the
                // boundary counts, including points far from it.
                return (await Connection.Table<Station>()
                .Where(s => s.Price > 0 && s.LastUpdated > threshold)
                .ToListAsync())
                .Where(s => !IsUKStation(s.Latitude, s.Longitude))
                .OrderBy(s => s.Price)
                .Take(listSize)
                .ToList();
            }
            catch (Exception e)
            {
                throw;
            }
        }

        private bool IsUKStation(double latitude, double longitude)
        {
            // Ray-casting test with longitude as the x axis and latitude as the y axis. The
            // duplicated closing vertex is dropped, so the ring of six entries gives five edges,
            // numbered 0 to 4.
            int verticesCount = _ukBoundary.Count - 1;
            // Starting j at the last real vertex makes the first edge the one from vertex 4 back
            // to vertex 0, which closes the polygon.
            int j = verticesCount - 1;
            bool result = false;

            // Point in polygon.
            for (int i = 0; i < verticesCount; ++i)
            {
                // The edge counts only when the point's longitude lies between the edge's two
                // longitudes, so that difference is never zero and the division is safe. The
                // second test asks whether the edge passes below the point at that longitude. For
                // example, at latitude 54, longitude -2, only the edge from (48.9, 0) to (49.82,
                // -10.85) crosses, at about latitude 49.07. That gives one toggle, so the point is
                // inside.
                if ((_ukBoundary[i].Longitude < longitude && _ukBoundary[j].Longitude >= longitude ||
                    _ukBoundary[j].Longitude < longitude && _ukBoundary[i].Longitude >= longitude) &&
                    (_ukBoundary[i].Latitude + (longitude - _ukBoundary[i].Longitude)
                    / (_ukBoundary[j].Longitude - _ukBoundary[i].Longitude)
                    * (_ukBoundary[j].Latitude - _ukBoundary[i].Latitude) < latitude))
                {
                    // Each crossing flips the result, so an odd number of crossings means inside
                    // and an even number means outside.
                    result = !result;
                }
                // Moves to the next edge, which runs from the current vertex to the following one.
                j = i;
            }

            return result;
        }

        public async Task<List<Station>> GetMostExpensiveStationsAsync(int listSize = 15)
        {
            try
            {
                DateTime threshold = DateTime.Now.AddDays(-60);

                // Mirrors GetCheapestStationsAsync but sorts by descending price, with the same
                // exclusion of non-positive or stale prices.
                return await Connection.Table<Station>()
                .Where(s => s.Price > 0 && s.LastUpdated > threshold)
                .OrderByDescending(s => s.Price)
                .Take(listSize)
                .ToListAsync();
            }
            catch (Exception e)
            {
                throw;
            }
        }

        public async Task<List<Station>> GetMostExpensiveUKStationsAsync(int listSize = 15)
        {
            try
            {
                DateTime threshold = DateTime.Now.AddDays(-60);

                // The SQL part filters only on price and date; the UK polygon test, the descending
                // sort and the limit run in memory over all rows that pass.
                return (await Connection.Table<Station>()
                .Where(s => s.Price > 0 && s.LastUpdated > threshold)
                .ToListAsync())
                .Where(s => IsUKStation(s.Latitude, s.Longitude))
                .OrderByDescending(s => s.Price)
                .Take(listSize)
                .ToList();
            }
            catch (Exception e)
            {
                throw;
            }
        }

        public async Task<List<Station>> GetMostExpensiveNonUKStationsAsync(int listSize = 15)
        {
            try
            {
                DateTime threshold = DateTime.Now.AddDays(-60);

                // Inverse of the UK filter, applied in memory after loading every fresh, priced
                // station.
                return (await Connection.Table<Station>()
                .Where(s => s.Price > 0 && s.LastUpdated > threshold)
                .ToListAsync())
                .Where(s => !IsUKStation(s.Latitude, s.Longitude))
                .OrderByDescending(s => s.Price)
                .Take(listSize)
                .ToList();
            }
            catch (Exception e)
            {
                throw;
            }
        }

        /// <summary>
        ///    Updates a single station in the database with the values of a changed station.
        /// </summary>
        /// <param name="updatedStation">The station with the updated values</param>
        /// <returns>An enumeration describing the result of the action</returns>
        public async Task<StationUpdateResult> UpdateStationAsync(Station updatedStation)
        {
            try
            {
                // The local row is found by RemoteId, so the incoming station's LocalId is never
                // used.
                Station stationToUpdate = await GetStationByRemoteIdAsync(updatedStation.RemoteId);

                if (stationToUpdate != null)
                {
                    // Has the station been updated?
                    if (stationToUpdate.LastUpdated != updatedStation.LastUpdated)
                    {
                        // Any difference in LastUpdated triggers the copy, whether the incoming
                        // value is newer or older. Only these six fields are overwritten; location
                        // and ids keep their stored values.
                        stationToUpdate.LastUpdated = updatedStation.LastUpdated;
                        stationToUpdate.Price = updatedStation.Price;
                        stationToUpdate.Name = updatedStation.Name;
                        stationToUpdate.Road = updatedStation.Road;
                        stationToUpdate.PostCode = updatedStation.PostCode;
                        stationToUpdate.Carriageway = updatedStation.Carriageway;

                        // The stored row object is written back, so its primary key identifies
                        // which row changes.
                        await Connection.UpdateAsync(stationToUpdate);
                        return StationUpdateResult.Updated;
                    }

                    return StationUpdateResult.NoAction;
                }
                else
                {
                    // Thrown inside the try, so the catch below turns a missing station into Error
                    // rather than letting it reach the caller.
                    throw new Exception(string.Format("Station Update Failed: Station with RemoteID {0} does not exist in local database", updatedStation.RemoteId));
                }
            }
            catch (Exception e)
            {
                // Every failure, whether a lookup error, a write error or a missing station, is
                // reported as Error with no further detail.
                return StationUpdateResult.Error;
            }
        }

        /// <summary>
        ///    Inserts a new station into the database
        /// </summary>
        /// <returns>An enumeration describing the result of the action</returns>
        public async Task<StationUpdateResult> InsertStationAsync(Station newStation)
        {
            try
            {
                // Duplicate detection relies on RemoteId; a station with a new RemoteId is
                // inserted even if its other fields match an existing row.
                Station stationToUpdate = await GetStationByRemoteIdAsync(newStation.RemoteId);

                if (stationToUpdate == null)
                {
                    await Connection.InsertAsync(newStation);
                    return StationUpdateResult.Added;
                }
                else
                {
                    // Caught immediately below, so an existing RemoteId makes the method return
                    // Error.
                    throw new Exception(string.Format("Station Insert Failed: Station with RemoteID {0} already exists in local database", newStation.RemoteId));
                }
            }
            catch (Exception e)
            {
                return StationUpdateResult.Error;
            }
        }

        /// <summary>
        ///    updates the price of a given station in the database by the localstationid
        /// </summary>
        /// <param name="stationId">The LocalId of the station</param>
        /// <param name="stationPrice">The price to be updated with</param>
        /// <returns>Boolean</returns>
        public async Task<bool> UpdateStationPriceAsync(int stationId, decimal stationPrice)
        {
            try
            {
                // Unlike UpdateStationAsync, this looks the station up by LocalId.
                Station stationToUpdate = await Connection.Table<Station>().Where(s => s.LocalId == stationId).FirstOrDefaultAsync();

                // does the station exist?
                if (stationToUpdate != null)
                {
                    try
                    {
                        // update the price
                        stationToUpdate.Price = stationPrice;
                        // Stamping the current time also puts the station back inside the 60-day
                        // window used by the cheapest and most-expensive queries.
                        stationToUpdate.LastUpdated = DateTime.Now;
                        await Connection.UpdateAsync(stationToUpdate);
                    }
                    catch (Exception ex)
                    {
                        // Only a failure of the price write returns false; a failure of the lookup
                        // above reaches the outer catch and is rethrown.
                        return false; // record not updated
                    }
                }

                // Returned both after a successful update and when no station has that LocalId, so
                // true does not show that a row changed.
                return true;
            }
            catch (Exception e)
            {
                throw;
            }
        }

        /// <summary>
        /// Deletes a station record
        /// </summary>
        /// <returns>An enumeration describing the result of the action</returns>
        public async Task<StationUpdateResult> DeleteStationAsync(int remoteId)
        {
            try
            {
                // Matched by RemoteId; if several rows shared one, only the first found would be
                // deleted.
                Station stationToDelete = await Connection.Table<Station>().Where(s => s.RemoteId == remoteId).FirstOrDefaultAsync();

                // does the station exist?
                if (stationToDelete != null)
                {
                    await Connection.DeleteAsync(stationToDelete);
                    return StationUpdateResult.Deleted;
                }
                else
                {
                    // A missing station is not an error here, unlike in UpdateStationAsync.
                    return StationUpdateResult.NoAction;
                }
            }
            catch (Exception e)
            {
                return StationUpdateResult.Error;
            }
        }

        public async Task<Station> GetStationByRemoteIdAsync(int remoteId)
        {
            try
            {
                // Returns null when no row has this RemoteId; UpdateStationAsync and
                // InsertStationAsync both use that null to choose their result.
                return await Connection.Table<Station>().Where(s => s.RemoteId == remoteId).FirstOrDefaultAsync();
            }
            catch (Exception e)
            {
                throw;
            }
        }

        /// <summary>
        ///    Adds a log record to the database
        /// </summary>
        /// <param name="newLog">A Log object that is to be added</param>
        /// <returns>Boolean value indicating success</returns>
        public async Task<bool> AddLogAsync(Log newLog)
        {
            try
            {
                // The Log object is handed to the connection as is, and any insert failure becomes
                // a false return.
                await Connection.InsertAsync(newLog);
                return true;
            }
            catch (Exception e)
            {
                return false;
            }
        }

        /// <summary>
        ///    Gets a list of Log objects from the database
        /// </summary>
        /// <returns>A list of Log objects</returns>
        public async Task<List<Log>> GetAllLogsAsync()
        {
            try
            {
                return await Connection.Table<Log>().ToListAsync();
            }
            catch (Exception e)
            {
                throw;
            }
        }

        /// <summary>
        ///    Gets a list of Log objects of a specified LogType from the database
        /// </summary>
        /// <returns>A list of Log objects</returns>
        public async Task<List<Log>> GetLogsByType(LogType type)
        {
            try
            {
                // The enum is cast to its integer value because LogTypeId is stored as an int.
                return await Connection.Table<Log>().Where(l => l.LogTypeId == (int)type).ToListAsync();
            }
            catch (Exception e)
            {
                throw;
            }
        }

        public async Task<List<Log>> GetErrorLogsAsync()
        {
            try
            {
                // Fixed-type shortcut with the same filter as GetLogsByType(LogType.Error); the
                // other shortcuts below differ only in the LogType value.
                return await Connection.Table<Log>().Where(l => l.LogTypeId == (int)LogType.Error).ToListAsync();
            }
            catch (Exception e)
            {
                throw;
            }
        }

        public async Task<List<Log>> GetWarningLogsAsync()
        {
            try
            {
                return await Connection.Table<Log>().Where(l => l.LogTypeId == (int)LogType.Warning).ToListAsync();
            }
            catch (Exception e)
            {
                throw;
            }
        }
        public async Task<List<Log>> GetInfoLogsAsync()
        {
            try
            {
                return await Connection.Table<Log>().Where(l => l.LogTypeId == (int)LogType.Information).ToListAsync();
            }
            catch (Exception e)
            {
                throw;
            }
        }
        public async Task<List<Log>> GetDebugLogsAsync()
        {
            try
            {
                return await Connection.Table<Log>().Where(l => l.LogTypeId == (int)LogType.Debug).ToListAsync();
            }
            catch (Exception e)
            {
                throw;
            }
        }
        public async Task<List<Log>> GetSystemMessageLogsAsync()
        {
            try
            {
                return await Connection.Table<Log>().Where(l => l.LogTypeId == (int)LogType.SystemMessage).ToListAsync();
            }
            catch (Exception e)
            {
                throw;
            }
        }

        public async Task<bool> CleanUpLogsAsync(DateTime cutOffDate)
        {
            try
            {
                // The comparison is inclusive, so logs dated exactly at cutOffDate are removed
                // too.
                var logs = await Connection.Table<Log>().Where(x => x.LogDate <= cutOffDate).ToListAsync();
                foreach (var log in logs)
                {
                    // Each log is deleted in its own call, so if one fails, the deletions before
                    // it remain done.
                    await Connection.DeleteAsync(log);
                }                
                return true;
            }
            catch (Exception e)
            {
                // Any failure, during the query or partway through deleting, is reported only as
                // false.
                return false;
            }
        }
    }
}
