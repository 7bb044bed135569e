/*
 * Exercises NorviToWebService and StationManager over real HTTP against the stub server shared by
 * the "StubServer" collection. Each manager test logs in with the seed password hash and gets its
 * own new database file, so no local state carries from one test to the next. The last test bends
 * the server by dropping hotspot.txt into its data folder and by stopping it. It restores both in
 * finally blocks so the other tests keep a working server.
 */
using NorviTo.Shared.Data;
using NorviTo.Shared.Data.Managers;
using NorviTo.Shared.Exceptions;
using NorviTo.Shared.Models;
using NorviTo.Shared.Services;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace NorviTo.Tests
{
    /// <summary>
    /// The web service clients as the app builds them, against the stand-in servers.
    /// </summary>
    [Collection("StubServer")]
    public class WebServiceTests
    {
        private readonly StubServerFixture _server;
        /// <summary>
        /// One client is built per test instance and shared by the manager and by the direct checks
        /// against the server.
        /// </summary>
        private readonly NorviToWebService _webService = new NorviToWebService(new HttpClientWrapper(false), CultureInfo.CreateSpecificCulture("en-GB"));

        public WebServiceTests(StubServerFixture server)
        {
            _server = server;
        }

        private async Task<(StationManager, NorviToRepository, TestSettings)> CreateStationManagerAsync()
        {
            var repo = new NorviToRepository(Path.Combine(Path.GetTempPath(), "norvito-" + Guid.NewGuid().ToString("N") + ".db3"));
            // Logging in through the client fills LoggedInUser with the member and the session
            // token that the manager's write calls send.
            var settings = new TestSettings { LoggedInUser = await _webService.LoginAsync("tester@mail.example", StubServerFixture.PasswordHash) };
            return (new StationManager(repo, _webService, settings), repo, settings);
        }

        [Fact]
        public async Task StationManager_AddsStation_KeepsRemoteIdAndStoresItLocally()
        {
            var (manager, repo, _) = await CreateStationManagerAsync();
            var station = new Station { Name = "Levenshulme Filling Station", Road = "Stockport Road", PostCode = "M19 3WX", Carriageway = "", Latitude = 53.444, Longitude = -2.192, Price = 60.9m };

            var result = await manager.AddNewStation(station);

            Assert.True(result.Successful);
            // The id comes from the server, so a positive value shows that the add reached it.
            Assert.True(result.StationRemoteId > 0);
            Assert.Equal("M19 3WX", (await repo.GetStationByRemoteIdAsync(result.StationRemoteId)).PostCode);
            // Reading back from the server confirms the price was stored remotely, not only in the
            // local database.
            Assert.Contains(await _webService.GetStationsAsync(), s => s.RemoteId == result.StationRemoteId && s.Price == 60.9m);
        }

        [Fact]
        public async Task StationManager_UpdatesAndConfirmsPrice_OnlyWhenTheApiTakesIt()
        {
            var (manager, repo, settings) = await CreateStationManagerAsync();
            // A station stored before puts the local ids out of step with the remote ones.
            await repo.InsertStationAsync(new Station { RemoteId = 100000, Name = "Stored" });
            await manager.RefreshStationListAsync();
            // After the refresh, the local table holds every remote station plus the one stored
            // beforehand.
            Assert.Equal((await _webService.GetStationsAsync()).Count + 1, await repo.GetStationCountAsync());
            // Remote id 4 is looked up to get its local id, which the price calls below take
            // instead of the remote id.
            int localId = (await repo.GetStationByRemoteIdAsync(4)).LocalId;

            // taken: the local price follows and the thresholds are refreshed and saved
            Assert.True(await manager.UpdateStationPriceAsync(localId, 55.9m));
            Assert.Equal(55.9m, (await repo.GetStationByIdAsync(localId)).Price);
            Assert.Contains(await _webService.GetStationsAsync(), s => s.RemoteId == 4 && s.Price == 55.9m);
            decimal[] thresholds = await _webService.GetPriceThresholdsAsync();
            // The thresholds are only checked as a sane band, lower above zero and below upper,
            // because their values come from the seed data.
            Assert.True(thresholds[0] > 0 && thresholds[0] < thresholds[1]);
            Assert.Equal(thresholds, new[] { settings.YellowThreshold, settings.RedThreshold });
            Assert.Equal(thresholds, new[] { manager.LowerThreshold, manager.UpperThreshold });
            Assert.True(await manager.ConfirmStationPriceAsync(localId));

            // a wrong session token is refused: nothing changes, remotely or locally
            settings.LoggedInUser = new User { MemberId = settings.LoggedInUser.MemberId, SessionToken = "not-a-session" };
            Assert.False(await manager.UpdateStationPriceAsync(localId, 50.9m));
            // Adding is refused too, and the refusal is reported through Successful rather than an
            // exception.
            Assert.False((await manager.AddNewStation(new Station { Name = "Refused", Latitude = 53.4, Longitude = -2.2, Price = 60.9m })).Successful);
            Assert.Equal(55.9m, (await repo.GetStationByIdAsync(localId)).Price);
            Assert.Contains(await _webService.GetStationsAsync(), s => s.RemoteId == 4 && s.Price == 55.9m);
            Assert.DoesNotContain(await _webService.GetStationsAsync(), s => s.Name == "Refused");
        }

        [Fact]
        public async Task WebService_ReadsStations_AndReportsServerDownAndRedirect()
        {
            var result = await _webService.GetStationsResultAsync();
            Assert.True(result.Success);
            // dates come the en-GB way (day first); deleted stations are only in the deleted list
            Assert.Equal(new DateTime(2026, 12, 10, 9, 15, 0), result.Result.Single(s => s.RemoteId == 1).LastUpdated);
            Assert.DoesNotContain(result.Result, s => s.RemoteId == 7);
            Assert.Contains(7, await _webService.GetDeletedStationIdsAsync());
            Assert.True(await _webService.CanConnectToWebserviceAsync());

            string hotspot = Path.Combine(_server.DataFolder, "hotspot.txt");
            // While hotspot.txt is present, the stub server answers with a redirect to the address
            // written in it.
            File.WriteAllText(hotspot, "http://hotspot.example/login");
            try
            {
                var redirected = await _webService.GetStationsResultAsync();
                Assert.False(redirected.Success);
                // The result carries the redirect as its OperationException instead of throwing,
                // while LoginAsync below throws it.
                var redirect = Assert.IsType<NorviToHttpRedirectException>(redirected.OperationException);
                Assert.Equal("http://hotspot.example/login", redirect.TargetUrl);
                // ResponseOrigin is the stations endpoint the request was sent to.
                Assert.Equal(new Uri(_server.Url + "/api/stations"), redirect.ResponseOrigin);
                await Assert.ThrowsAsync<NorviToHttpRedirectException>(() => _webService.LoginAsync("tester@mail.example", StubServerFixture.PasswordHash));
            }
            finally
            {
                // Deleted in finally so that a failing assertion cannot leave every later request
                // redirected.
                File.Delete(hotspot);
            }

            _server.Server.Stop();
            try
            {
                var down = await _webService.GetStationsResultAsync();
                Assert.False(down.Success);
                // A stopped server shows up as an HttpRequestException inside the result, and the
                // connection check returns false instead of throwing.
                Assert.IsType<HttpRequestException>(down.OperationException);
                Assert.False(await _webService.CanConnectToWebserviceAsync());
            }
            finally
            {
                // Restarted on the same port so the fixture URL and the environment variables stay
                // correct.
                _server.Server.Start(_server.Server.Port, _server.DataFolder);
            }
        }
    }
}
