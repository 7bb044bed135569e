/*
 * Tests NorviToRepository and LoggingDataManager directly against a SQLite file, without the app.
 * xUnit creates a new class instance for each test, so each test starts on its own empty
 * Guid-named database in the temp folder. NewStation builds the test stations; its default
 * coordinates lie inside the UK. Its name, road and postcode also make up the log message checked
 * at the end.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using NorviTo.Shared.Data;
using NorviTo.Shared.Data.Managers;
using NorviTo.Shared.Enumerations;
using NorviTo.Shared.Models;
using Xunit;

namespace NorviTo.Tests
{
    public class RepositoryTests
    {
        readonly NorviToRepository _repo = new NorviToRepository(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db3"));

        static Station NewStation(int remoteId, decimal price, double lat = 51.5, double lng = -0.12, int daysOld = 1)
        {
            // Price 0 means no price and -1 unavailable in these tests; daysOld sets LastUpdated
            // back from now, which the ranking and update checks rely on.
            return new Station { RemoteId = remoteId, Name = "S" + remoteId, Road = "Road", PostCode = "PC" + remoteId, Price = price, Latitude = lat, Longitude = lng, LastUpdated = DateTime.Now.AddDays(-daysOld) };
        }

        async Task Insert(params Station[] stations)
        {
            // Each insert must report Added, so a bad setup fails here rather than in a later
            // assert.
            foreach (var s in stations)
                Assert.Equal(StationUpdateResult.Added, await _repo.InsertStationAsync(s));
        }

        static int[] Ids(System.Collections.Generic.List<Station> list) => list.Select(s => s.RemoteId).ToArray();

        [Fact]
        public async Task RankedListsKeepRecentPricedStationsInOrderAndSplitByUk()
        {
            // 3 has no price, 4 is older than 60 days, 6 is unavailable, 5 is in Paris.
            await Insert(NewStation(1, 50m), NewStation(2, 40m), NewStation(3, 0m), NewStation(4, 30m, daysOld: 70),
                NewStation(5, 45m, 48.85, 2.35), NewStation(6, -1m));

            // Of the six, only 1 (50), 2 (40) and 5 (45) qualify, giving 2, 5, 1 ascending; a
            // count of 2 keeps the first two.
            Assert.Equal(new[] { 2, 5, 1 }, Ids(await _repo.GetCheapestStationsAsync()));
            Assert.Equal(new[] { 2, 5 }, Ids(await _repo.GetCheapestStationsAsync(2)));
            Assert.Equal(new[] { 1, 5, 2 }, Ids(await _repo.GetMostExpensiveStationsAsync()));
            // The UK lists drop 5, which lies outside the UK, and the non-UK lists hold only 5.
            Assert.Equal(new[] { 2, 1 }, Ids(await _repo.GetCheapestUKStationsAsync()));
            Assert.Equal(new[] { 1 }, Ids(await _repo.GetMostExpensiveUKStationsAsync(1)));
            Assert.Equal(new[] { 5 }, Ids(await _repo.GetCheapestNonUKStationsAsync()));
            Assert.Equal(new[] { 5 }, Ids(await _repo.GetMostExpensiveNonUKStationsAsync()));
        }

        [Fact]
        public async Task ClosestStationsLieInsideTheRadiusBox()
        {
            // A radius of 10 spans 0.145 degrees each way: 2 is 0.1 north, 3 is 0.2 north and 4 is
            // in the box's corner.
            await Insert(NewStation(1, 50m), NewStation(2, 50m, 51.6), NewStation(3, 50m, 51.7), NewStation(4, 50m, 51.62, -0.0));

            // Station 4 is 0.12 degrees off on both axes, so it is inside the box on each one
            // though about 0.17 degrees away in a straight line; finding it shows the query uses a
            // box, not a circle.
            var closest = await _repo.GetClosestStationsAsync(new DeviceLocation { Latitude = 51.5, Longitude = -0.12 }, 10);

            // Sorted because only membership is asserted, not order.
            Assert.Equal(new[] { 1, 2, 4 }, Ids(closest).OrderBy(i => i).ToArray());
        }

        [Fact]
        public async Task InsertUpdateAndDeleteReportTheirOutcome()
        {
            var station = NewStation(7, 50m);
            await Insert(station);

            // A second insert with the same RemoteId is an Error, and so is updating a RemoteId
            // never stored.
            Assert.Equal(StationUpdateResult.Error, await _repo.InsertStationAsync(NewStation(7, 20m)));
            Assert.Equal(StationUpdateResult.Error, await _repo.UpdateStationAsync(NewStation(8, 20m)));
            // The update carries the stored LastUpdated, so it is NoAction even though the price
            // differs; only the newer LastUpdated below (daysOld 0) changes the price.
            Assert.Equal(StationUpdateResult.NoAction, await _repo.UpdateStationAsync(new Station { RemoteId = 7, Price = 20m, LastUpdated = station.LastUpdated }));
            Assert.Equal(50m, (await _repo.GetStationByRemoteIdAsync(7)).Price);

            Assert.Equal(StationUpdateResult.Updated, await _repo.UpdateStationAsync(NewStation(7, 20m, daysOld: 0)));
            Assert.Equal(20m, (await _repo.GetStationByRemoteIdAsync(7)).Price);

            // Deleting an absent RemoteId is NoAction, not Error.
            Assert.Equal(StationUpdateResult.NoAction, await _repo.DeleteStationAsync(8));
            Assert.Equal(StationUpdateResult.Deleted, await _repo.DeleteStationAsync(7));
            Assert.Equal(0, await _repo.GetStationCountAsync());
        }

        [Fact]
        public async Task CleanUpRemovesLogsUpToTheCutOff()
        {
            var logger = new LoggingDataManager(_repo);
            await logger.AddLogAsync(new Log { Message = "old", LogTypeId = 3, LogDate = DateTime.Now.AddDays(-10) });
            await logger.AddLogAsync(new Log { Message = "new", LogTypeId = 3, LogDate = DateTime.Now.AddDays(-1) });

            // With the cut-off 5 days ago, the 10-day-old log goes and the 1-day-old one stays.
            await logger.CleanUpLogs(DateTime.Now.AddDays(-5));

            Assert.Equal(new[] { "new" }, (await logger.GetAllLogsAsync()).Select(l => l.Message));
        }

        [Fact]
        public async Task StationUpdateLogsNameTheChange()
        {
            var logger = new LoggingDataManager(_repo);
            // A null downloaded station means deleted and a null existing one added; otherwise the
            // type follows the price change, with 0 written as Unknown and -1 as Unavailable.
            var cases = new (Station downloaded, Station existing, LogType type, string message)[]
            {
                (NewStation(1, 0.62m), null, LogType.StationAdded, "Added - Initial Price 0.62"),
                (null, NewStation(1, 0m), LogType.StationDeleted, "Deleted - Last Price Unknown"),
                (NewStation(1, 0.65m), NewStation(1, 0.62m), LogType.PriceIncreased, "Price increased from 0.62 to 0.65"),
                (NewStation(1, 0.62m), NewStation(1, -1m), LogType.PriceIncreased, "Price reset to 0.62 (previously Unavailable)"),
                (NewStation(1, 0.60m), NewStation(1, 0.62m), LogType.PriceDecreased, "Price reduced from 0.62 to 0.60"),
                (NewStation(1, 0.62m), NewStation(1, 0.62m), LogType.PriceConfirmed, "Price confirmed as 0.62"),
                (NewStation(1, 0m), NewStation(1, 0.62m), LogType.PriceUnknown, "Price Unknown"),
                (NewStation(1, -1m), NewStation(1, 0.62m), LogType.LpgUnavailable, "LPG Currently Unavailable"),
            };

            foreach (var c in cases)
                await logger.AddStationUpdateLog(c.downloaded, c.existing);

            var logs = await logger.GetAllLogsAsync();
            // Compared in order, so the logs must come back in the order they were added.
            Assert.Equal(cases.Select(c => ((int)c.type, c.message)), logs.Select(l => (l.LogTypeId, l.SubMessage)));
            // Whichever station is given supplies the name, road and postcode, here S1 Road PC1.
            Assert.All(logs, l => Assert.Equal("S1 Road PC1", l.Message));
        }

        [Fact]
        public void PricePartsSplitAndRebuildThePrice()
        {
            // 45.99 splits into tens 4, units 5 and first decimal 9; the second decimal is
            // dropped, so rebuilding gives 45.9, which is both returned and stored in Price.
            var parts = new Station { Price = 45.99m }.GetPriceParts();
            Assert.Equal((4, 5, 9), (parts.TensValue, parts.UnitsValue, parts.DecimalValue));

            var station = new Station();
            Assert.Equal(45.9m, station.SetPriceFromParts(parts));
            Assert.Equal(45.9m, station.Price);
        }
    }
}
