/*
 * A station record stored through sqlite-net, keyed by an auto-incremented local id in column
 * "_id" alongside a separate remote id. GetPriceParts and SetPriceFromParts convert Price to and
 * from PriceParts, and DistanceFromLocation compares coordinates.
 */
using SQLite;
using System;

namespace NorviTo.Shared.Models
{
    public class Station
    {
        [PrimaryKey]
        [AutoIncrement]
        [Column("_id")]
        public int LocalId { get; set; }
        public int RemoteId { get; set; }
        public string Name { get; set; }
        public string Road { get; set; }
        public string PostCode { get; set; }
        public string Carriageway { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public decimal Price { get; set; }
        public DateTime LastUpdated { get; set; }
        public PriceParts GetPriceParts()
        {
            PriceParts pp = new PriceParts();
            // Dividing by 100 then multiplying by 10 leaves Price/10, so 12.3 gives 1.23: tens 1,
            // units 2, decimal 3; 123.4 gives tens 12, units 3, decimal 4. Digits past the first
            // decimal are truncated, not rounded.
            decimal tempPrice = Price / 100;
            // tens
            tempPrice = tempPrice * 10;
            pp.TensValue = (int)decimal.Truncate(tempPrice);
            tempPrice = tempPrice - pp.TensValue;
            tempPrice = tempPrice * 10;
            pp.UnitsValue = (int)decimal.Truncate(tempPrice);
            tempPrice = tempPrice - pp.UnitsValue;
            tempPrice = tempPrice * 10;
            pp.DecimalValue = (int)decimal.Truncate(tempPrice);

            return pp;
        }

        public decimal SetPriceFromParts(PriceParts parts)
        {
            // Inverse of GetPriceParts: parts 1, 2, 3 give 10 + 2 + 0.3 = 12.3; the cast to
            // decimal keeps the tenths that integer division would drop.
            Price = ((parts.TensValue * 10) + parts.UnitsValue) + ((decimal)parts.DecimalValue / 10);
            return Price;
        }

        public double DistanceFromLocation(double deviceLatitude, double deviceLongitude)
        {
            // Straight-line distance in degrees on a flat plane, with no earth curvature or unit
            // conversion.
            return Math.Sqrt(Math.Pow((deviceLatitude - Latitude), 2) + Math.Pow((deviceLongitude - Longitude), 2));
        }
    }
}
