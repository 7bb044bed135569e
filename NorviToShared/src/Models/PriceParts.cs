/*
 * A price split into tens, units and one decimal digit.
 */
namespace NorviTo.Shared.Models
{
    public class PriceParts
    {
        public int TensValue;
        public int UnitsValue;
        public int DecimalValue;
    }
}
