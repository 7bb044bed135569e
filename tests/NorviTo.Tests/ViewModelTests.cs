/*
 * Checks that StationListViewModel.GetStations returns the right stations, in the right order, for
 * each StationListType. It runs against a real repository seeded with three stations.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using NorviTo.Shared.Data;
using NorviTo.Shared.Enumerations;
using NorviTo.Shared.Models;
using NorviTo.Shared.ViewModels;
using Xunit;

namespace NorviTo.Tests
{
    public class ViewModelTests
    {
        /// <summary>
        /// xUnit builds a new class instance for each test, so each test gets its own new database
        /// file.
        /// </summary>
        readonly NorviToRepository _repo = new NorviToRepository(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db3"));

        [Fact]
        public async Task EachListTypeReachesItsList()
        {
            // 1 and 2 are in the UK, 3 in Paris; 2 lies outside a radius of 10 around 1.
            await _repo.InsertStationAsync(new Station { RemoteId = 1, Price = 50m, Latitude = 51.5, Longitude = -0.12, LastUpdated = DateTime.Now });
            await _repo.InsertStationAsync(new Station { RemoteId = 2, Price = 40m, Latitude = 53.5, Longitude = -2.2, LastUpdated = DateTime.Now });
            await _repo.InsertStationAsync(new Station { RemoteId = 3, Price = 45m, Latitude = 48.85, Longitude = 2.35, LastUpdated = DateTime.Now });
            // The device sits on station 1, and the two other constructor arguments are left null.
            var viewModel = new StationListViewModel(_repo, null, null) { Location = new DeviceLocation { Latitude = 51.5, Longitude = -0.12 } };

            // The prices are 50, 40 and 45, so cheapest first gives 2, 3, 1 and dearest first
            // gives 1, 3, 2. The UK lists drop Paris (3), and the non-UK lists keep only it.
            var expected = new Dictionary<StationListType, int[]>
            {
                { StationListType.ClosestStations, new[] { 1 } },
                { StationListType.CheapestStations, new[] { 2, 3, 1 } },
                { StationListType.CheapestUKStations, new[] { 2, 1 } },
                { StationListType.CheapestNonUKStations, new[] { 3 } },
                { StationListType.MostExpensiveStations, new[] { 1, 3, 2 } },
                { StationListType.MostExpensiveUKStations, new[] { 1, 2 } },
                { StationListType.MostExpensiveNonUKStations, new[] { 3 } },
            };
            foreach (var pair in expected)
                Assert.Equal(pair.Value, (await viewModel.GetStations(pair.Key, 10)).Select(s => s.RemoteId));
        }
    }
}
