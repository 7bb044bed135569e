namespace NorviTo.Shared.Models
{
    /// <summary>
    /// A point on the map with the zoom level it was seen at.
    /// </summary>
    public class MapPosition
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public float ZoomLevel { get; set; }
    }
}
