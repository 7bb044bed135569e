using System;

namespace NorviTo.Shared.ViewModels
{
    /// <summary>
    /// The station details that the map shows, mapped from a Station.
    /// </summary>
    public class StationViewModel
    {
        public int LocalId { get; set; }
        public string Name { get; set; }
        public string Road { get; set; }
        public string PostCode { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public decimal Price { get; set; }
        public DateTime LastUpdated { get; set; }
    }
}
