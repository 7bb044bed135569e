using System;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using NorviTo.Droid;
using NorviTo.Shared.Data;
using NorviTo.Shared.Data.Managers;
using NorviTo.Shared.Enumerations;
using NorviTo.Shared.Services;
using NorviTo.Shared.ViewModels;
using Xunit;

namespace NorviTo.Tests
{
    /// <summary>
    /// The login and registration view models with the web service as the app builds it, against
    /// the stand-in server.
    /// </summary>
    [Collection("StubServer")]
    public class AccountViewModelTests
    {
        readonly NorviToWebService _webService = new NorviToWebService(new HttpClientWrapper(false), CultureInfo.CreateSpecificCulture("en-GB"));
        readonly TestSettings _settings = new TestSettings();

        public AccountViewModelTests(StubServerFixture server)
        {
        }

        [Fact]
        public async Task LoginKeepsTheUserAndAWrongPasswordKeepsNoneAndIsLogged()
        {
            var repo = new NorviToRepository(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db3"));
            var viewModel = new LoginViewModel(_webService, new Crypto(), _settings, new LoggingDataManager(repo)) { Username = "tester@mail.example", Password = "wrong" };

            await viewModel.Login();
            Assert.Null(_settings.LoggedInUser);
            Assert.Single(await repo.GetLogsByType(LogType.Warning));

            viewModel.Password = "norvito123";
            await viewModel.Login();
            Assert.Equal(2, _settings.LoggedInUser.MemberId);
            Assert.False(string.IsNullOrEmpty(_settings.LoggedInUser.SessionToken));
            Assert.False(viewModel.IsBusy);
        }

        [Fact]
        public async Task RegistrationTakesANewNameAndRefusesATakenOne()
        {
            var viewModel = new RegisterViewModel(_webService, new Crypto(), _settings) { Username = "new-" + Guid.NewGuid().ToString("N"), EmailAddress = "new@mail.example", Password = "password1" };

            await viewModel.RegisterAsync();
            Assert.True(viewModel.RegistrationSuccessful);

            var login = new LoginViewModel(_webService, new Crypto(), _settings, null) { Username = viewModel.Username, Password = "password1" };
            await login.Login();
            Assert.Equal(viewModel.Username, _settings.LoggedInUser.Username);

            await viewModel.RegisterAsync();
            Assert.False(viewModel.RegistrationSuccessful);
            Assert.Equal("That username is already taken", viewModel.RegistrationMessage);
        }
    }
}
