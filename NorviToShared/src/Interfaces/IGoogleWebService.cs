using NorviTo.Shared.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace NorviTo.Shared.Interfaces
{
    /// <summary>
    /// Looks up nearby stations using the device's latitude and longitude.
    /// </summary>
    public interface IGoogleWebService
    {
        /// <summary>
        /// Use to retrieve a list of nearby stations based on the incoming device coordinates...
        /// </summary>
        /// <param name="latitude"></param>
        /// <param name="longitude"></param>
        /// <returns></returns>
        Task<IEnumerable<PlaceItem>> GetNearbyStations(double latitude, double longitude);

        /// <summary>
        /// Used to retrieve the details of a station whose id was provided...
        /// </summary>
        /// <param name="placeId"></param>
        /// <returns></returns>
        Task<PlaceItem> GetPlaceById(string placeId);
    }
}
