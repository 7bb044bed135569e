namespace NorviTo.Shared.Enumerations
{
    /// <summary>
    /// The values of the station list scope setting: 1 lists the UK stations, 2 the stations
    /// outside the UK and 3 all stations.
    /// </summary>
    public static class StationListScope
    {
        public const int InstalledApp = 1;
        public const int Global = 3;
    }
}
