/*
 * Plain data holder for a chosen place: name, road, postcode, coordinates and a place identifier.
 */
namespace NorviTo.Droid.Models
{
    public class PickedPlace
    {

        public string Name { get; set; }
        public string Road { get; set; }
        public string PostCode { get; set; }

        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public string PlaceId { get; set; }
    }
}
