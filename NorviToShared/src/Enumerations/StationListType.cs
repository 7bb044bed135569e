namespace NorviTo.Shared.Enumerations
{
    /// <summary>
    /// The entries fall into three groups of global, UK and non-UK lists for cheapest and for most
    /// expensive, plus the closest stations.
    /// </summary>
    public enum StationListType
    {
        /// <summary>
        /// list type is the [ global ] cheapest stations...
        /// </summary>
        CheapestStations = 0,

        /// <summary>
        /// list type is the [ in UK ] cheapest stations...
        /// </summary>
        CheapestUKStations,

        /// <summary>
        /// list type is the [ outside UK ] cheapest stations...
        /// </summary>
        CheapestNonUKStations,
        
        /// <summary>
        /// list type is the [ global ] most expensive stations...
        /// </summary>
        MostExpensiveStations,

        /// <summary>
        /// list type is the [ in UK ] most expensive stations...
        /// </summary>
        MostExpensiveUKStations,

        /// <summary>
        /// list type is the [ outside UK ] most expensive stations...
        /// </summary>
        MostExpensiveNonUKStations,

        /// <summary>
        /// list type is the [ global ] closest stations...
        /// </summary>
        ClosestStations
    }
}
