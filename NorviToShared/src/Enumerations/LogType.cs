namespace NorviTo.Shared.Enumerations
{
    /// <summary>
    /// Values 1 to 5 are general log levels, 6 to 12 are station events, and 99 is a query value
    /// for all types; the numbers are stored as LogTypeId, so changing them alters the meaning of
    /// saved logs.
    /// </summary>
    public enum LogType
    {
        /// <summary>
        /// Used to denote a fatal error...
        /// </summary>
        Error = 1,

        /// <summary>
        /// Used to denote a warning...
        /// </summary>
        Warning = 2,

        /// <summary>
        /// Used to denote an information message...
        /// </summary>
        Information = 3,

        /// <summary>
        /// Used to denote a debug message...
        /// </summary>
        Debug = 4,

        /// <summary>
        /// Used to denote a system information message...
        /// </summary>
        SystemMessage = 5,

        /// <summary>
        /// Used to record when a new station is added...
        /// </summary>
        StationAdded = 6,

        /// <summary>
        /// Used to record when a station is deleted...
        /// </summary>
        StationDeleted = 7,

        /// <summary>
        /// Used to record when the LPG price at a station has gone up...
        /// </summary>
        PriceIncreased = 8,

        /// <summary>
        /// Used to record when the LPG price at a station has reduced...
        /// </summary>
        PriceDecreased = 9,
        
        /// <summary>
        /// Used to reocord when a price has been confirmed...
        /// </summary>
        PriceConfirmed = 10,

        /// <summary>
        /// Used to record when the price at a station is unknown...
        /// </summary>
        PriceUnknown = 11,

        /// <summary>
        /// Used to record when LPG is unavailable at a station...
        /// </summary>
        LpgUnavailable = 12,

        /// <summary>
        /// Use to request ALL log types...
        /// </summary>
        All = 99
    }
}
