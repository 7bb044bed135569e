using NorviTo.Shared.BaseClasses;
using NorviTo.Shared.Enumerations;
using NorviTo.Shared.Interfaces;
using NorviTo.Shared.Models;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace NorviTo.Shared.ViewModels
{
    /// <summary>
    /// Gives the station lists: the closest stations around Location, or a ranked list.
    /// </summary>
    public class StationListViewModel : BaseViewModel
    {
        private INorviToRepository _repo;

        public DeviceLocation Location { get; set; }

        public StationListViewModel(INorviToRepository repo, ISettings settings, INorviToLocationManager locationManager) : base(settings)
        {
            _repo = repo;
        }

        /// <summary>
        /// Used to retrieve the stations of a list type; the size is the radius for the closest
        /// stations and the number of stations for the ranked lists...
        /// </summary>
        /// <param name="listType"></param>
        /// <param name="size"></param>
        /// <returns></returns>
        public async Task<List<Station>> GetStations(StationListType listType, int size)
        {
            switch (listType)
            {
                case StationListType.ClosestStations:
                    return await _repo.GetClosestStationsAsync(Location, size);
                case StationListType.CheapestUKStations:
                    return await _repo.GetCheapestUKStationsAsync(size);
                case StationListType.CheapestNonUKStations:
                    return await _repo.GetCheapestNonUKStationsAsync(size);
                case StationListType.MostExpensiveStations:
                    return await _repo.GetMostExpensiveStationsAsync(size);
                case StationListType.MostExpensiveUKStations:
                    return await _repo.GetMostExpensiveUKStationsAsync(size);
                case StationListType.MostExpensiveNonUKStations:
                    return await _repo.GetMostExpensiveNonUKStationsAsync(size);
                default:
                    return await _repo.GetCheapestStationsAsync(size);
            }
        }
    }
}
