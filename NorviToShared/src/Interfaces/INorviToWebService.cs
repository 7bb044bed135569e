using NorviTo.Shared.Models;
using NorviTo.Shared.Results;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace NorviTo.Shared.Interfaces
{
    /// <summary>
    /// The write operations need a member id and a session token from a signed-in user.
    /// </summary>
    public interface INorviToWebService
    {
        /// <summary>
        /// Used to retrieve a list of ALL the stations that are available
        /// from authenticated members. An exception is thrown if the request is not authenticated...
        /// </summary>
        /// <returns></returns>
        Task<List<Station>> GetStationsAsync();

        /// <summary>
        /// Used to retrieve a list of ALL the available stations without any login. The operation result
        /// details any errors that may have occured while doing this...
        /// </summary>
        /// <returns></returns>
        Task<NorviToWebServiceOperationResult<List<Station>>> GetStationsResultAsync();

        /// <summary>
        /// Used to retrieve the user account information for a provided username and
        /// hashed password. Returns null if the details provided cannot be matched or logged in...
        /// </summary>
        /// <param name="username"></param>
        /// <param name="hashedPassword"></param>
        /// <returns></returns>
        Task<User> LoginAsync(string username, string hashedPassword);

        /// <summary>
        /// Used to add a new station via the remote webservice...
        /// </summary>
        /// <param name="newStation"></param>
        /// <returns></returns>
        Task<AddStationResult> AddNewStationAsync(int memberId, string sessionToken, Station newStation);

        /// <summary>
        /// Used to perform a remote update of a station's details. Returns zero on failure...
        /// </summary>
        /// <param name="updatingUser"></param>
        /// <param name="station"></param>
        /// <returns></returns>
        Task<int> UpdateStationAsync(User updatingUser, Station station);

        /// <summary>
        /// Used to perform a remote update of only the station's price. Returns false on failure...
        /// </summary>
        /// <param name="memberId"></param>
        /// <param name="sessionToken"></param>
        /// <param name="stationId"></param>
        /// <param name="newStationPrice"></param>
        /// <returns></returns>
        Task<bool> UpdateStationPriceAsync(int memberId, string sessionToken, int stationId, decimal newStationPrice);

        /// <summary>
        /// Used to perform the registration of a new user via the remote webservice...
        /// </summary>
        /// <param name="username"></param>
        /// <param name="emailAddress"></param>
        /// <param name="password"></param>
        /// <returns></returns>
        Task<RegistrationResult> RegisterUserAsync(string username, string emailAddress, string password);

        /// <summary>
        /// Returns the price thresholds used to determine the color used for station markers...
        /// </summary>
        /// <returns></returns>
        Task<decimal[]> GetPriceThresholdsAsync();

        /// <summary>
        /// Returns a list of the remote id's of the deleted stations...
        /// </summary>
        /// <returns></returns>
        Task<List<int>> GetDeletedStationIdsAsync();

        /// <summary>
        /// Used to check if the NorviTo Api is accessible or not...
        /// </summary>
        /// <returns></returns>
        Task<bool> CanConnectToWebserviceAsync();
    }
}
