/*
 * A place's name, address, coordinates and place id, as filled from Places responses.
 */
namespace NorviTo.Shared.Models
{
    public class PlaceItem
    {
        public string Name { get; set; }
        public string Address { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public string PlaceId { get; set; }
    }
}
