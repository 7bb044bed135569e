/*
 * Outcome of adding a station: success flag and remote id.
 */
namespace NorviTo.Shared.Results
{
    public class AddStationResult
    {
        public bool Successful { get; set; }
        public int StationRemoteId { get; set; }
    }
}
