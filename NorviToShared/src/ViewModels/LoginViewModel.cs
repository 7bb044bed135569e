using NorviTo.Shared.BaseClasses;
using NorviTo.Shared.Enumerations;
using NorviTo.Shared.Interfaces;
using NorviTo.Shared.Models;
using System;
using System.Threading.Tasks;

namespace NorviTo.Shared.ViewModels
{
    /// <summary>
    /// Logs a member in and keeps the user in the settings; a failed login is written to the log.
    /// </summary>
    public class LoginViewModel : BaseViewModel
    {
        private INorviToWebService _webService;
        private ICrypto _crypto;
        private ILoggingDataManager _logger;

        public string Username { get; set; }
        public string Password { get; set; }

        public LoginViewModel(INorviToWebService webService, ICrypto crypto, ISettings settings, ILoggingDataManager logger) : base(settings)
        {
            _webService = webService;
            _crypto = crypto;
            _logger = logger;
        }

        /// <summary>
        /// Used to log in with the username and password; exceptions are passed back to the view...
        /// </summary>
        /// <returns></returns>
        public async Task Login()
        {
            IsBusy = true;

            try
            {
                User user = await _webService.LoginAsync(Username, _crypto.hashPassword(Password));

                if (user != null)
                {
                    // keep the user for the rest of the app...
                    settings.LoggedInUser = user;
                }
                else
                {
                    await _logger.AddLogAsync(new Log()
                    {
                        LogTypeId = (int)LogType.Warning,
                        Message = "Login Failed",
                        SubMessage = string.Format("The details for {0} could not be matched", Username),
                        LogDate = DateTime.Now
                    });
                }
            }
            finally
            {
                IsBusy = false;
            }
        }
    }
}
