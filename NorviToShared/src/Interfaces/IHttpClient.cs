/*
 * Raw HTTP contract for the NorviTo calls: most methods return the response text as a string,
 * while station updates and additions return integers.
 */
using NorviTo.Shared.Models;
using System.Threading.Tasks;

namespace NorviTo.Shared.Interfaces
{
    public interface IHttpClient
    {
        bool IsUsingFakeWebService { get; }

        Task<string> Login(string username, string password);
        Task<string> Register(string username, string emailAddress, string password);
        Task<string> GetStations();
        /// <summary>
        /// Returns an int, while the INorviToWebService price update returns a bool.
        /// </summary>
        Task<int> UpdateStation(int memberId, string sessionToken, int stationId, decimal newStationPrice);
        Task<string> GetPriceThresholds();
        Task<string> GetDeletedStations();
        /// <summary>
        /// Takes the same member id and session token pair that StationManager reads from the
        /// logged-in user's settings.
        /// </summary>
        Task<int> AddStation(int memberId, string sessionToken, Station newStation);
    }
}
