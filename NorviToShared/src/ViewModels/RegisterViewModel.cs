using NorviTo.Shared.BaseClasses;
using NorviTo.Shared.Interfaces;
using NorviTo.Shared.Results;
using System.Threading.Tasks;

namespace NorviTo.Shared.ViewModels
{
    /// <summary>
    /// Registers a new member with the hashed password and keeps the outcome for the view.
    /// </summary>
    public class RegisterViewModel : BaseViewModel
    {
        private INorviToWebService _webService;
        private ICrypto _crypto;

        public string Username { get; set; }
        public string EmailAddress { get; set; }
        public string Password { get; set; }

        public bool RegistrationSuccessful { get; private set; }
        public string RegistrationMessage { get; private set; }

        public RegisterViewModel(INorviToWebService webService, ICrypto crypto, ISettings settings) : base(settings)
        {
            _webService = webService;
            _crypto = crypto;
        }

        /// <summary>
        /// Used to register the new member via the webservice...
        /// </summary>
        /// <returns></returns>
        public async Task RegisterAsync()
        {
            IsBusy = true;

            try
            {
                RegistrationResult result = await _webService.RegisterUserAsync(Username, EmailAddress, _crypto.hashPassword(Password));

                RegistrationSuccessful = result.Success;
                RegistrationMessage = result.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }
    }
}
