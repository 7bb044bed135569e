/*
 * A device position as latitude and longitude in double precision.
 */
namespace NorviTo.Shared.Models
{
    public class DeviceLocation
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }
}
